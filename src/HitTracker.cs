/*
 * Learns how far damage predictions miss for the local player's shots. A prefix on the
 * projectile's hit records the predicted immediate damage and the locked target's health whenever
 * one of the player's own projectiles strikes that target. Tick reads the health back 0.5 s later
 * and feeds the predicted and lost amounts into the shared calibration. Only one hit is pending at
 * a time, and Tick does nothing before the settle time, so it must be called repeatedly. For
 * returns the calibration, resetting it when the weapon or ammo changes.
 */
using HarmonyLib;
using UnityEngine;

namespace BallisticLock;

// Learns the correction factor from outcomes instead of adding a constant.
//
// Vanilla's caps and the HP clamp sit between prediction and outcome, and none of them is
// linear: measuring "what was predicted" against "what the target actually lost" settles
// the model to what the game does.
[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class HitTracker
{
    // one rate for the current weapon and ammo, reset when either changes
    private static readonly DamageCalibration _calibration = new DamageCalibration();

    // how long after the hit the target's health is read back
    private const float SettleSeconds = 0.5f;

    private static ItemDrop.ItemData _weapon;
    private static ItemDrop.ItemData _ammo;
    private static Character _pending;
    private static bool _hasPending;
    private static float _healthBefore;
    private static float _predicted;
    private static float _due;

    internal static DamageCalibration For(WeaponProfile w)
    {
        // Compared by reference: a different item instance resets the rate even when it is the
        // same kind of item.
        if (!ReferenceEquals(w.Weapon, _weapon) || !ReferenceEquals(w.Ammo, _ammo))
        {
            _weapon = w.Weapon;
            _ammo = w.Ammo;
            _calibration.Reset();
        }

        return _calibration;
    }

    private static readonly AccessTools.FieldRef<Projectile, Character> Owner =
        AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

    private static void Prefix(Projectile __instance, Collider collider)
    {
        Player player = Player.m_localPlayer;
        Character target = TargetLock.Target;
        // While a sample is pending, later hits are ignored, so two hits inside the window never
        // share one health reading.
        if (_hasPending || player == null || target == null || collider == null)
        {
            return;
        }

        // only the player's own projectiles
        if (Owner(__instance) != player)
        {
            return;
        }

        // only hits on any collider of the locked target
        if (collider.GetComponentInParent<Character>() != target)
        {
            return;
        }

        WeaponProfile w = WeaponProfile.ForEquipped(player);
        if (w == null)
        {
            return;
        }

        // Draw is applied only to bow-drawn weapons, using the draw recorded by BallisticAim's
        // last shot.
        float draw = w.BowDraw ? BallisticAim.LastDraw : 1f;

        // immediate damage only, with the weak-spot factor, the draw and the bonuses
        // folded in
        _predicted = AimPlan.BaseDamage(target, w, collider.GetComponent<WeakSpot>(), immediate: true)
            * draw * Bonuses.Sneak(target, w.Weapon) * Bonuses.Stagger(target);
        // Read in the prefix, before OnHit applies the hit.
        _healthBefore = target.GetHealth();
        _pending = target;
        _hasPending = true;
        _due = Time.time + SettleSeconds;
    }

    internal static void Tick(Player p)
    {
        if (!_hasPending || Time.time < _due)
        {
            return;
        }

        Character t = _pending;
        _pending = null;
        _hasPending = false;
        // A target that died or went away drops the sample.
        if (t == null || t.IsDead() || p == null)
        {
            return;
        }

        // the sample goes to the calibration of what is equipped when it settles
        WeaponProfile w = WeaponProfile.ForEquipped(p);
        if (w == null)
        {
            return;
        }

        float healthAfter = t.GetHealth();
        // Lost can be zero or negative when the target healed; DamageCalibration.Add ignores
        // those.
        float lost = _healthBefore - healthAfter;
        // If the weapon or ammo changed during the 0.5 s, For resets the rate first and this
        // sample becomes the new rate's first.
        For(w).Add(_predicted, lost);
        Diag(t, lost);
    }

    // with DebugLog on: each sample's prediction against the actual loss
    private static void Diag(Character t, float lost)
    {
        if (Plugin.DebugLog.Value)
        {
            Plugin.Log.LogInfo(
                $"Hit on {t.m_name}: predicted {_predicted:0.0}, lost {lost:0.0}, " +
                $"correction x{_calibration.Factor:0.00} after {_calibration.Samples} hit(s)");
        }
    }
}
