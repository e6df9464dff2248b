/*
 * Chooses the creature to step to with the mouse wheel. Only candidates within radius of the
 * current one count. dir chooses the side by angle, and among those on that side the nearest by
 * distance wins. It uses only System types.
 */
using System;
using System.Collections.Generic;

namespace BallisticLock
{
    // A creature flattened to what the picker needs: its angle, which orders the crowd,
    // and its world position, which measures how far it is from the current one.
    public readonly struct Candidate
    {
        public readonly float Angle;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public Candidate(float angle, float x, float y, float z)
        {
            Angle = angle;
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Straight-line distance in world units.
        /// </summary>
        public float DistanceTo(in Candidate o)
        {
            float dx = X - o.X;
            float dy = Y - o.Y;
            float dz = Z - o.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    // Picks the creature that should be locked when stepping through the crowd with the
    // mouse wheel. Pure on purpose: no Unity types, so it can be checked off-line.
    public static class Neighbor
    {
        // the nearest creature on the chosen side within radius, else wraps to the one
        // farthest round on the other side; -1 when none
        public static int Pick(
            in Candidate current, IReadOnlyList<Candidate> candidates, int dir, float radius)
        {
            int lockAhead = -1;
            int wrapped = -1;
            float nearestAhead = float.MaxValue;
            // Most negative turn seen so far, which marks the candidate farthest round on the
            // other side.
            float extreme = 0f;

            for (int i = 0; i < candidates.Count; i++)
            {
                Candidate c = candidates[i];
                float dist = c.DistanceTo(in current);
                if (dist > radius)
                {
                    continue;
                }

                // turn above 0 means the chosen side; an equal angle, such as the current creature
                // itself if it is in the list, counts with the other side. Example: current angle
                // 10 and dir 1, with 15 at 3 m, 30 at 2 m and −20 at 4 m inside radius 5, picks
                // 30; with nothing ahead it wraps to −20.
                float turn = dir * (c.Angle - current.Angle);
                if (turn > 0f)
                {
                    if (dist < nearestAhead)
                    {
                        lockAhead = i;
                        nearestAhead = dist;
                    }
                }
                else if (wrapped < 0 || turn < extreme)
                {
                    wrapped = i;
                    extreme = turn;
                }
            }

            // Ahead wins over wrap; -1 only when nothing lies within radius.
            return lockAhead >= 0 ? lockAhead : wrapped;
        }
    }
}
