/*
 * Finds the launch elevation by simulation. HeightError flies the shot with the stepped
 * gravity-and-drag model and reports how far above the target height it passes at the target's
 * horizontal distance. Solve scans upward from −85° until that error first turns non-negative,
 * then bisects the last interval, so it returns the lower, flatter of the possible arcs. When no
 * angle reaches, it returns the elevation that came closest, with its flight time: the highest
 * one passing below the point, or, when no shot even gets as far as the point, the one whose shot
 * gets farthest toward it (the straight line to it when nothing bends the flight).
 */
namespace BallisticLock
{
    // finds the launch elevation that hits a point, including air drag, by shooting for the point
    // and reading how far off a shot misses
    public static class Solver
    {
        /// <summary>
        /// Reach also uses this as the upper bound of its range scan.
        /// </summary>
        public const float MaxElevation = 85f;
        /// <summary>
        /// From −85° to 85° in 2.5° steps, at most 69 elevations are simulated.
        /// </summary>
        private const float ScanStep = 2.5f;
        /// <summary>
        /// Twenty halvings shrink the 2.5° interval to about 0.0000024°.
        /// </summary>
        private const int Bisections = 20;

        // elevation in degrees that puts the shot at x,y; false if unreachable at any angle,
        // then the elevation that came closest
        public static bool Solve(float speed, float gravity, float drag, float dt, int maxSteps,
                                 float x, float y, out float elevation, out float flightTime)
        {
            // scan upward from the lowest elevation
            float lo = -MaxElevation;
            float loErr = HeightError(speed, lo, x, y, gravity, drag, dt, maxSteps, out flightTime);
            float best = lo, bestErr = loErr;
            // When even the lowest angle passes above the point, the steepest downward shot is
            // taken as the answer.
            if (loErr >= 0f) { elevation = lo; return true; }

            for (float hi = lo + ScanStep; hi <= MaxElevation + 0.001f; hi += ScanStep)
            {
                float hiErr = HeightError(speed, hi, x, y, gravity, drag, dt, maxSteps, out _);
                // Keeps the closest miss, which is returned if no angle reaches but some shot gets as far.
                if (hiErr > bestErr) { bestErr = hiErr; best = hi; }
                // The first sign change is taken, so a higher arc that would also hit is never
                // searched.
                if (hiErr >= 0f)
                {
                    float a = lo, b = hi;
                    for (int i = 0; i < Bisections; i++)
                    {
                        float mid = (a + b) * 0.5f;
                        if (HeightError(speed, mid, x, y, gravity, drag, dt, maxSteps, out _) >= 0f) b = mid; else a = mid;
                    }
                    elevation = b;
                    // Simulated again so flightTime belongs to the final elevation and not to a
                    // scan sample.
                    HeightError(speed, elevation, x, y, gravity, drag, dt, maxSteps, out flightTime);
                    return true;
                }
                lo = hi;
            }
            // No shot gets as far as the point: the straight line to it, unless a scanned
            // elevation's shot gets farther toward it.
            if (float.IsNegativeInfinity(bestErr))
            {
                best = (float)(System.Math.Atan2(y, x) * 180.0 / System.Math.PI);
                float bestProgress = Progress(speed, best, x, y, gravity, drag, dt, maxSteps);
                for (float e = -MaxElevation; e <= MaxElevation + 0.001f; e += ScanStep)
                {
                    float progress = Progress(speed, e, x, y, gravity, drag, dt, maxSteps);
                    if (progress > bestProgress) { bestProgress = progress; best = e; }
                }
            }
            elevation = best;
            HeightError(speed, elevation, x, y, gravity, drag, dt, maxSteps, out flightTime);
            return false;
        }

        private static readonly System.Collections.Generic.List<(float x, float y)> _path =
            new System.Collections.Generic.List<(float x, float y)>();

        // how far the shot gets along the line toward x,y, scaled by that line's length
        private static float Progress(float speed, float elevationDeg, float x, float y, float gravity,
                                      float drag, float dt, int maxSteps)
        {
            Reach.Path(speed, elevationDeg, gravity, drag, dt, maxSteps, x, 0.5f, _path);
            float farthest = float.NegativeInfinity;
            foreach ((float px, float py) in _path) farthest = System.Math.Max(farthest, px * x + py * y);
            return farthest;
        }

        // how far above the aimed point the shot passes at its own range, with its flight time;
        // negative when it falls short
        public static float HeightError(float speed, float elevationDeg, float x, float y, float gravity,
                                        float drag, float dt, int maxSteps, out float time)
        {
            double r = elevationDeg * System.Math.PI / 180.0;
            float vx = speed * (float)System.Math.Cos(r);
            float vy = speed * (float)System.Math.Sin(r);
            float px = 0f, py = 0f;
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
                float nx = px + vx * dt, ny = py + vy * dt;
                if (nx >= x)
                {
                    float f = (x - px) / (nx - px);
                    // Example: crossing during step 40 with f = 0.5 and dt = 0.02 gives 0.81 s.
                    time = (i + f) * dt;
                    return py + (ny - py) * f - y;
                }
                // Once the horizontal speed is spent, the shot cannot reach x, so it reports
                // negative infinity like a run that ran out of steps.
                if (vx <= 0.0001f) break;
                px = nx; py = ny;
            }
            time = 0f;
            // Negative infinity compares below every real error, so any shot that reaches x counts
            // as closer.
            return float.NegativeInfinity;
        }
    }
}
