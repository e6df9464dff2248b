/*
 * Keeps a fixed aim point that the player picks by looking at a surface. The point is stored in
 * the local space of the hit collider's transform, so it follows that object as it moves. Acquire
 * sets it; Clear, or a grapple taking hold for the local player, drops it. AimPlan reads Active
 * and Point on each shot, and Attachable records whether the projectile could stick there.
 */
using HarmonyLib;
using UnityEngine;

namespace BallisticLock;

// A fixed point picked under the camera: while it is set, the aim follows that spot
// instead of the lock.
internal static class Anchor
{
    /// <summary>
    /// Unlike AimPlan's blocker mask this includes piece_nonsolid, so a point can be picked on a
    /// non-solid building piece that the blocker test then passes through.
    /// </summary>
    private static int _mask;
    private static int Mask
    {
        get
        {
            return _mask == 0
                ? _mask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "vehicle")
                : _mask;
        }
    }

    private static Transform _on;
    /// <summary>
    /// The picked point in _on's local space; Point converts it back to world space on every read,
    /// so read Point only while Active.
    /// </summary>
    private static Vector3 _local;

    /// <summary>
    /// A destroyed transform compares equal to null in Unity, so Active turns false once the object
    /// the point sat on is gone.
    /// </summary>
    internal static bool Active => _on != null;

    internal static Vector3 Point => _on.TransformPoint(_local);

    // whether the weapon's projectile would stick where the spot was picked
    internal static bool Attachable { get; private set; }

    // the rope is part of the weapon data, so a mod raising it is followed
    internal static float RopeLength(WeaponProfile w) => w.Grapple.m_maxLength;

    // picks the solid point under the camera's centre, within range, and keeps it relative
    // to the collider it lies on so it moves along with it
    internal static bool Acquire(WeaponProfile w)
    {
        GameCamera camera = GameCamera.instance;
        if (camera == null)
        {
            return false;
        }

        Transform eye = camera.transform;
        // Trigger colliders are ignored and the pick reaches at most MaxRange; a miss leaves any
        // earlier anchor in place.
        if (!Physics.Raycast(
                eye.position, eye.forward, out RaycastHit hit, Plugin.MaxRange.Value,
                Mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        _on = hit.collider.transform;
        _local = _on.InverseTransformPoint(hit.point);
        // Attachable is worked out once, for the projectile passed in at pick time, and is not
        // updated if the weapon changes later.
        Attachable = CanAttach(w.Projectile, hit.collider);

        // hand the view back to the follow
        CameraFollow.Reset();
        return true;
    }

    internal static void Clear()
    {
        _on = null;
    }

    // whether the projectile would stick to this collider, by its own hit flags; never
    // on a grappling blocker
    private static bool CanAttach(Projectile proj, Collider collider)
    {
        // Each projectile flag can rule the collider out in turn: terrain, building pieces,
        // anything but ground, and moving or destructible objects for static-only shots.
        GameObject go = Projectile.FindHitObject(collider);
        if (collider.GetComponent<Heightmap>() != null && !proj.m_spawnOnTerrain)
        {
            return false;
        }

        if (go.GetComponent<WearNTear>() != null && !proj.m_spawnOnWearNTear)
        {
            return false;
        }

        if (proj.m_groundHitOnly && go.GetComponent<Heightmap>() == null)
        {
            return false;
        }

        if (proj.m_staticHitOnly
            && (collider.attachedRigidbody != null || go.GetComponent<IDestructible>() != null))
        {
            return false;
        }

        return go.GetComponent<GrapplingBlocker>() == null;
    }

    // a grapple taking hold for the local player ends the anchor
    [HarmonyPatch(typeof(GrapplingPoint), "Activate")]
    private static class ActivatePatch
    {
        private static void Postfix(Character character)
        {
            if (character != null && character == Player.m_localPlayer)
            {
                Clear();
            }
        }
    }
}
