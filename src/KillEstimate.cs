/*
 * Counts the arrows needed to bring an estimated health to zero, with only the first arrow
 * carrying its multiplier.
 */
using System;

namespace BallisticLock
{
    // Pure arithmetic behind the "shooting N at this aim" readout: how many arrows of a
    // given damage an estimated hit total needs, counting the first shot's own multiplier.
    public static class KillEstimate
    {
        // Shots to reach `health`, or -1 when an arrow does no damage at all. firstShotMultiplier
        // is applied to the first arrow's contribution only (never below 1); the arrows after
        // it count at face value.
        public static int Shots(float health, float perShot, float firstShotMultiplier)
        {
            if (perShot <= 0f)
            {
                return -1;
            }

            if (health <= 0f)
            {
                return 0;
            }

            float first = perShot * Math.Max(firstShotMultiplier, 1f);
            if (first >= health)
            {
                return 1;
            }

            // A small backoff so a total that lands exactly on k * perShot is k shots, not
            // k + 1: without it a hit that merely reaches the mark counts as one arrow short.
            return 1 + (int)Math.Ceiling((health - first) / perShot - 0.0001f);
        }
    }
}
