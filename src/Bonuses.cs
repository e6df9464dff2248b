/*
 * Supplies the backstab and stagger multipliers that HitTracker folds into its prediction. Each
 * returns 1 when its bonus does not apply, so a normal hit is left unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace BallisticLock;

// The multipliers a hit may carry beyond its base damage, for the hit prediction.
internal static class Bonuses
{
    // the sneak bonus is granted only once per this window
    private const float SneakCooldown = 300f;

    private static readonly AccessTools.FieldRef<Character, float> BackstabTime =
        AccessTools.FieldRefAccess<Character, float>("m_backstabTime");

    // the weapon's backstab factor on an unalerted target whose last backstab is past
    // the cooldown, else 1
    internal static float Sneak(Character target, ItemDrop.ItemData weapon)
    {
        BaseAI ai = target.GetBaseAI();
        float factor = weapon.m_shared.m_backstabBonus;
        // Returns 1 when the target has no AI, is alerted, when the factor would not raise damage,
        // or when the last backstab was within 300 s; a backstab 100 s ago gives 1.
        return ai == null || ai.IsAlerted() || factor <= 1f
            || Time.time - BackstabTime(target) <= SneakCooldown
            ? 1f
            : factor;
    }

    // a staggered target takes double damage
    internal static float Stagger(Character target)
    {
        return target.IsStaggering() ? 2f : 1f;
    }
}
