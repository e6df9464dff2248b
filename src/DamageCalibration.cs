/*
 * Keeps one running ratio of actual to predicted damage, blended over hits and reset to 1 when its
 * owner says so.
 */
namespace BallisticLock
{
    // Tracks how far our hit predictions have been off, as a ratio rather than a number.
    //
    // A fixed figure is unusable here: vanilla's caps do not scale with the hit, so a flat
    // amount averages wrong at every range. The ratio of outcome to prediction is what the
    // game is actually doing to a hit.
    public sealed class DamageCalibration
    {
        // how fast a new hit moves the rate: low enough not to chase one freak hit,
        // high enough that a change settles inside a few hits
        private const float Blend = 0.5f;

        public int Samples { get; private set; }

        public void Add(float predicted, float actual)
        {
            // A non-positive prediction or loss carries no ratio, for example a hit that took no
            // health.
            if (predicted <= 0f || actual <= 0f)
            {
                return;
            }

            // the first sample sets the rate; later ones blend into it
            float sample = actual / predicted;
            // Example: a first hit predicted 40, lost 30 sets 0.75; a second predicted 40, lost 36
            // (0.9) moves it to 0.75 + 0.15 × 0.5 = 0.825.
            Factor = Samples == 0 ? sample : Factor + (sample - Factor) * Blend;
            Samples++;
        }

        public void Reset()
        {
            Factor = 1f;
            Samples = 0;
        }

        public float Factor { get; private set; } = 1f;
    }
}
