/*
 * Estimates reach with the same stepped flight model that Solver uses. On each step, gravity
 * lowers the vertical speed, quadratic drag then slows the velocity along its own direction by
 * v²·drag·dt, and the position advances. MaxLevelRange scans elevations for the farthest return to
 * launch height, and MinDraw bisects the draw fraction by calling Solver. SpreadAt and SpreadLimit
 * convert an accuracy cone into metres, and Path samples the arc for drawing. Every x is
 * horizontal distance and every y is height, both measured from the launch point.
 */
using System;
using System.Collections.Generic;

namespace BallisticLock
{
    // how far a shot travels before it finishes falling back to the aiming height
    public static class Reach
    {
        /// <summary>
        /// Half-degree steps from 0 to MaxElevation mean 171 simulations for each MaxLevelRange
        /// call.
        /// </summary>
        private const float ScanStep = 0.5f;
        /// <summary>
        /// Fourteen halvings narrow the draw to 1/16384 of a full draw.
        /// </summary>
        private const int Bisections = 14;

        // max distance over all aiming angles
        public static float MaxLevelRange(float speed, float gravity, float drag, float dt, int maxSteps)
        {
            float best = 0f;
            // Elevations below zero are not scanned, because a shot fired downward never climbs
            // back to launch height.
            for (float e = 0f; e <= Solver.MaxElevation; e += ScanStep)
                best = Math.Max(best, LevelDistance(speed, e, gravity, drag, dt, maxSteps));
            return best;
        }

        // smallest draw, 0..1, whose shot reaches the aim point; NaN if not even a full draw does
        public static float MinDraw(Func<float, float> speedAtDraw, float gravity, float drag, float dt, int maxSteps, float x, float y)
        {
            // Full draw is tested first; the bisection that follows assumes that once a draw
            // reaches the point, every larger draw does too.
            if (!Reaches(speedAtDraw(1f), gravity, drag, dt, maxSteps, x, y)) return float.NaN;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < Bisections; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Reaches(speedAtDraw(mid), gravity, drag, dt, maxSteps, x, y)) hi = mid; else lo = mid;
            }
            // Returns hi, the smallest draw already shown to reach, so the result always reaches
            // and is at most 1/16384 above the exact threshold.
            return hi;
        }

        public static bool Reaches(float speed, float gravity, float drag, float dt, int maxSteps, float x, float y)
        {
            // Speeds of 0.1 or less count as unreachable without simulating, which also covers a
            // zero draw.
            return speed > 0.1f && Solver.Solve(speed, gravity, drag, dt, maxSteps, x, y, out _, out _);
        }

        // sideways spot of a shot landing x m away, with the weapon's accuracy cone in degrees
        public static float SpreadAt(float x, float accuracyDeg)
        {
            // Example: 50 m with a 1° cone gives 50·tan 1° ≈ 0.87 m.
            return x * (float)Math.Tan(accuracyDeg * System.Math.PI / 180.0);
        }

        // distance at which an accuracy cone reaches maxSpread
        public static float SpreadLimit(float accuracyDeg, float maxSpread)
        {
            // A cone of 0.001° or less gives an unbounded distance instead of dividing by a
            // tangent near zero; otherwise, for example, 1 m at 1° gives 1 / tan 1° ≈ 57.3 m.
            if (accuracyDeg <= 0.001f) return float.PositiveInfinity;
            return maxSpread / (float)Math.Tan(accuracyDeg * System.Math.PI / 180.0);
        }

        // the flight path as x,y points, one per `spacing` of arc, up to untilX
        public static void Path(float speed, float elevationDeg, float gravity, float drag, float dt, int maxSteps,
                                float untilX, float spacing, List<(float x, float y)> points)
        {
            // The caller's list is reused, and any points from an earlier call are dropped.
            points.Clear();
            double r = elevationDeg * System.Math.PI / 180.0;
            float vx = speed * (float)System.Math.Cos(r);
            float vy = speed * (float)System.Math.Sin(r);
            float x = 0f, y = 0f;
            float lastX = 0f, lastY = 0f;
            points.Add((0f, 0f));
            for (int i = 0; i < maxSteps; i++)
            {
                vy -= gravity * dt;
                float v = (float)System.Math.Sqrt(vx * vx + vy * vy);
                if (v > 0f)
                {
                    float k = v * v * drag * dt;
                    vx -= vx / v * k;
                    vy -= vy / v * k;
                }
                float nx = x + vx * dt, ny = y + vy * dt;
                // The step that crosses untilX is cut by linear interpolation, so the last point
                // lies exactly at untilX.
                if (nx >= untilX)
                {
                    float f = (untilX - x) / (nx - x);
                    points.Add((untilX, y + (ny - y) * f));
                    return;
                }
                x = nx; y = ny;
                float dx = x - lastX, dy = y - lastY;
                // A point is kept only after the shot has moved spacing metres from the last kept
                // point, so the spacing stays even at any speed.
                if (dx * dx + dy * dy >= spacing * spacing) { points.Add((x, y)); lastX = x; lastY = y; }
            }
            // When maxSteps runs out before untilX, the path ends at the last simulated position.
            points.Add((x, y));
        }

        // distance at which a shot fired at elevDeg comes back to the aiming height
        private static float LevelDistance(float speed, float elevDeg, float gravity, float drag, float dt, int maxSteps)
        {
            double r = elevDeg * System.Math.PI / 180.0;
            float vx = speed * (float)System.Math.Cos(r);
            float vy = speed * (float)System.Math.Sin(r);
            float x = 0f, y = 0f;
            for (int i = 0; i < maxSteps; i++)
            {
                vy -= gravity * dt;
                float v = (float)System.Math.Sqrt(vx * vx + vy * vy);
                if (v > 0f)
                {
                    float k = v * v * drag * dt;
                    vx -= vx / v * k;
                    vy -= vy / v * k;
                }
                float nx = x + vx * dt, ny = y + vy * dt;
                // The i > 0 guard matters for a 0° shot: its first step already dips below zero
                // from y = 0, and interpolating there would return 0. Later crossings are
                // interpolated within the step.
                if (ny < 0f && i > 0) return x + (nx - x) * (y / (y - ny));
                x = nx; y = ny;
            }
            // A shot that has not come down within maxSteps reports the distance it reached.
            return x;
        }
    }
}
