/*
 * While a lock is held and the option is on, runs after the player controller each frame and eases
 * the local player's private look yaw and pitch toward TargetLock.LookPoint. A larger mouse move
 * sets a pause deadline, during which both this follow and BallisticAim stand aside. Outside a
 * pause, smaller mouse input is zeroed so it cannot fight the follow. Reset ends the pause at
 * once; Anchor calls it after picking a point.
 */
using HarmonyLib;
using UnityEngine;

namespace BallisticLock;

// Swings the view onto the locked target's head every frame, while the lock is held.
//
// Runs after PlayerController.LateUpdate and eases the look yaw and pitch toward the
// target, so the turn stays smooth.
internal static class CameraFollow
{
    // below this horizontal distance the target is straight above or below: leave the view
    private const float TakeOverDistance = 0.5f;

    // mouse input pauses the follow until this time
    private static float _manualUntil;

    /// <summary>
    /// True only while locked, so a deadline left over from an earlier lock has no effect once the
    /// lock is released.
    /// </summary>
    internal static bool Manual => TargetLock.Locked && Time.time < _manualUntil;

    // ends a manual pause at once
    internal static void Reset()
    {
        _manualUntil = 0f;
    }

    private static bool Active(Player p)
    {
        return Plugin.CameraFollow.Value
            && p != null && p == Player.m_localPlayer
            && TargetLock.Locked;
    }

    private static readonly AccessTools.FieldRef<Character, Quaternion> LookYaw =
        AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");

    private static readonly AccessTools.FieldRef<Player, float> LookPitch =
        AccessTools.FieldRefAccess<Player, float>("m_lookPitch");

    // a real mouse move (or running during a pause) extends the manual pause; otherwise
    // small mouse input is dropped while the follow is in control
    [HarmonyPatch(typeof(Player), "SetMouseLook")]
    private static class SetMouseLookPatch
    {
        private static void Prefix(Player __instance, ref Vector2 mouseLook)
        {
            if (!Active(__instance))
            {
                return;
            }

            // sqrMagnitude above 0.25 means a mouse move longer than 0.5; running keeps extending
            // a pause that has already started, but never starts one.
            if (mouseLook.sqrMagnitude > 0.25f
                || (Manual && __instance.IsRunning()))
            {
                _manualUntil = Time.time + Plugin.ResumeDelay.Value;
                return;
            }

            if (!Manual)
            {
                // Outside a pause, mouse input below the threshold is discarded entirely.
                mouseLook = Vector2.zero;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController), "LateUpdate")]
    private static class LateUpdatePatch
    {
        private static void Postfix()
        {
            Player player = Player.m_localPlayer;
            GameCamera camera = GameCamera.instance;
            if (!Active(player) || Manual || camera == null)
            {
                return;
            }

            Vector3 delta = TargetLock.LookPoint - camera.transform.position;
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            if (flat.magnitude < TakeOverDistance)
            {
                return;
            }

            // Frame-rate independent easing: with a speed of 10 and a 0.016 s frame, t is about
            // 0.148, and the same share of the turn remains after a given time at any frame rate.
            float t = 1f - Mathf.Exp(-Plugin.CameraSpeed.Value * Time.deltaTime);
            ref Quaternion yaw = ref LookYaw(player);
            yaw = Quaternion.Slerp(yaw, Quaternion.LookRotation(flat), t);

            ref float pitch = ref LookPitch(player);
            // Looking up is a negative pitch here, so the elevation of the look point is negated;
            // the result is clamped to ±89.
            float wanted = -Mathf.Atan2(delta.y, flat.magnitude) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(Mathf.LerpAngle(pitch, wanted, t), -89f, 89f);
        }
    }
}
