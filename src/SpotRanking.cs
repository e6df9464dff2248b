/*
 * Chooses weak spots from how much damage each deals compared with the body, and writes the chosen
 * indices into the caller's list, strongest first.
 */
using System.Collections.Generic;

namespace BallisticLock
{
    // which weak spots deserve the shot: only ones worth flying for, and the strongest first
    public static class SpotRanking
    {
        // a spot scoring under 5% more than the body is noise, not worth the flight
        public const float MinGain = 1.05f;

        // orders the candidates that deal at least MinGain times the body, strongest first.
        // With nothing worth it, the body was as strong as any spot: nothing to add
        public static void Rank(float bodyDamage, IReadOnlyList<float> spotDamage, List<int> order)
        {
            order.Clear();
            // With zero or negative body damage, no spot is ranked and the list stays empty.
            if (bodyDamage <= 0f) return;
            for (int i = 0; i < spotDamage.Count; i++)
                if (spotDamage[i] >= bodyDamage * MinGain) order.Add(i);
            // List.Sort is not stable, so spots with equal damage may come out in any order.
            order.Sort((a, b) => spotDamage[b].CompareTo(spotDamage[a]));
        }
    }
}
