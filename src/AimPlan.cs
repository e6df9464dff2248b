/*
 * Works out where and how steeply to aim a shot from the weapon's speed, gravity and drag, and
 * whether the flight path would run into solid geometry. BallisticAim patches the game's
 * projectile spawn point call and, while a lock is held, asks ForLock for a plan and rewrites the
 * aim direction from it. Make tries the target's weak spots in damage order before its centre.
 * Every candidate goes through Solve, which settles the lead over a few passes and then traces the
 * sampled path in segments. The spot lists are static scratch state that RankSpots refills on
 * every Make call.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BallisticLock;

internal static class AimPlan
{
    // fixed-point iterations: aiming at a point ahead of a runner shifts the point
    private const int LeadIterations = 3;

    // cap on how far ahead a target's motion is projected
    private const float MaxLeadSeconds = 3f;

    /// <summary>
    /// Spacing handed to Reach.Path for the sampled flight profile; PathBlocked casts one segment
    /// per consecutive pair of samples, so a smaller value means more linecasts per shot.
    /// </summary>
    private const float PathSpacing = 1f;

    // the last stretch is never tested - nothing stands against a wall
    private const float AnchorMargin = 0.3f;

    /// <summary>
    /// Zero doubles as "not built yet": the first read builds the mask from the named layers and
    /// later reads return the cached value.
    /// </summary>
    private static int _solidMask;
    internal static int SolidMask
    {
        get
        {
            return _solidMask == 0
                ? _solidMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle")
                : _solidMask;
        }
    }

    // the shot a shooter would get right now: at the anchor while one is set,
    // otherwise at the lock
    internal static Shot ForLock(Player shooter, WeaponProfile w, float speed, Vector3 origin)
    {
        // While an anchor is set the lock target is ignored: no weak spot ranking happens, and the
        // anchor is solved as a still point.
        if (!Anchor.Active)
        {
            return Make(shooter, TargetLock.Target, w, speed, origin);
        }

        return SolveToPoint(w, speed, origin, Anchor.Point);
    }

    // the shot onto a fixed point, with no moving target - only the blockers matter
    internal static Shot SolveToPoint(WeaponProfile w, float speed, Vector3 origin, Vector3 point)
    {
        // Zero velocity makes Solve stop after one pass. The fixed 0.3 margin keeps the surface
        // the point lies on out of the blocker test.
        return Solve(w, speed, origin, point, Vector3.zero, AnchorMargin);
    }

    /// <summary>
    /// Result of one solve. Blocked is only ever set on a reachable shot, because the path test
    /// runs only when Solver reports the point in reach.
    /// </summary>
    internal struct Shot
    {
        public Vector3 Point;

        // origin to the point aimed at, lead included
        public Vector3 Delta;
        /// <summary>
        /// Elevation is in degrees above the horizontal and Time is the flight time that Solver
        /// reports; Solve caps its use for lead at MaxLeadSeconds.
        /// </summary>
        public float Elevation;
        public float Time;
        public bool Reachable;
        public bool Blocked;
        public string Spot;

        // the spot aimed at, or null for the centre
        public WeakSpot SpotObject;
        /// <summary>
        /// Stays 1 for a centre shot; for a spot it is that spot's damage divided by the centre's,
        /// so 2 means twice the centre's damage.
        /// </summary>
        public float Gain;
    }

    /// <summary>
    /// Order of preference: the first ranked spot that is visible from the camera, reachable and
    /// unblocked. Then the centre, if it is reachable and unblocked. Then the first spot that was
    /// reachable but blocked. Last comes the centre, even when it is out of reach. Example: head
    /// reachable but blocked, tail out of reach, centre blocked: the head is kept as fallback and
    /// returned.
    /// </summary>
    internal static Shot Make(
        Player shooter, Character target, WeaponProfile w, float speed, Vector3 origin)
    {
        Shot fallback = default;
        bool haveFallback = false;
        if (Plugin.AimWeakSpots.Value)
        {
            RankSpots(shooter, target, w);
            // Visibility is judged from the camera rather than from the spawn point; the origin
            // stands in only when there is no camera.
            Vector3 eye = GameCamera.instance != null ? GameCamera.instance.transform.position : origin;
            foreach (int index in _order)
            {
                WeakSpot spot = _spots[index];
                Vector3 point = SpotPoint(spot);

                // the weak spot cannot be hit if its centre is behind cover
                if (Physics.Linecast(eye, point, SolidMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                Shot shot = SolveTo(target, w, speed, origin, point);
                shot.Spot = SpotLabel(spot.gameObject.name);
                shot.SpotObject = spot;
                shot.Gain = _damage[index];
                if (shot.Reachable && !shot.Blocked)
                {
                    return shot; // the best spot the weapon can reach and hit
                }

                if (!haveFallback && shot.Reachable)
                {
                    fallback = shot;
                    haveFallback = true;
                }
            }
        }

        // Reached only when no spot qualified outright, or when weak spots are off; the centre is
        // solved with the same lead and margin as a spot.
        Shot centre = SolveTo(target, w, speed, origin, target.GetCenterPoint());
        if (!centre.Reachable || centre.Blocked)
        {
            // no spot could be taken either: the first one still reachable beats the centre
            if (haveFallback)
            {
                return fallback;
            }
        }

        return centre;
    }

    // leads a moving target, and shortens the tested path by the target's radius so the
    // target's own surroundings do not count as a blocker
    internal static Shot SolveTo(
        Character target, WeaponProfile w, float speed, Vector3 origin, Vector3 point)
    {
        // With lead turned off the point is solved as if still. A target that is not flying has
        // its vertical velocity dropped, so only its horizontal motion is led.
        Vector3 velocity = Plugin.LeadMovingTargets.Value ? target.GetVelocity() : Vector3.zero;
        if (!target.IsFlying())
        {
            velocity.y = 0f;
        }

        // The blocker margin is the target's radius, but never more than 0.5.
        return Solve(
            w, speed, origin, point, velocity, Mathf.Min(target.GetRadius(), 0.5f));
    }

    /// <summary>
    /// Fixed-point lead loop. On the first pass Time is 0, so Delta points at the point itself.
    /// Later passes add velocity times the last flight time, capped at 3 s. Example: target at 4
    /// m/s sideways with a 0.8 s flight gives a second pass that aims 3.2 m ahead; the third pass
    /// uses the flight time to that new point.
    /// </summary>
    private static Shot Solve(
        WeaponProfile w, float speed, Vector3 origin, Vector3 point, Vector3 velocity, float margin)
    {
        Shot shot = new Shot { Point = point, Gain = 1f };
        for (int i = 0; i < LeadIterations; i++)
        {
            shot.Delta = point + velocity * Mathf.Min(shot.Time, MaxLeadSeconds) - origin;
            float reach = new Vector2(shot.Delta.x, shot.Delta.z).magnitude;
            // A horizontal reach under 0.25 skips Solver: elevation becomes atan2 of height over
            // reach, with reach floored at 0.001, so a point straight above gives nearly 90. This
            // early return leaves Blocked false and Time at its value from the previous pass,
            // which is 0 on the first.
            if (reach < 0.25f)
            {
                // dead ahead or above: no elevation to speak of
                shot.Reachable = true;
                shot.Elevation =
                    Mathf.Atan2(shot.Delta.y, Mathf.Max(reach, 0.001f)) * Mathf.Rad2Deg;
                return shot;
            }

            // Solver's return decides Reachable; Elevation and Time come back through its out
            // parameters.
            shot.Reachable = Solver.Solve(
                speed, w.Gravity, w.Drag, WeaponProfile.Dt, w.Steps,
                reach, shot.Delta.y, out shot.Elevation, out shot.Time);
            // Below 0.1 units per second of speed, extra passes would land on the same point.
            if (velocity.sqrMagnitude < 0.01f)
            {
                break; // the point does not move: one pass is enough
            }
        }

        // The blocker test runs once, on the final lead, and only for a reachable shot.
        shot.Blocked = shot.Reachable
            && PathBlocked(w, speed, shot.Elevation, origin, shot.Delta, margin);
        return shot;
    }

    /// <summary>
    /// Reused by every PathBlocked call: x is the horizontal distance along the aim bearing and y
    /// the height, both relative to the origin.
    /// </summary>
    private static readonly List<(float x, float y)> _path = new List<(float x, float y)>();

    private static bool PathBlocked(
        WeaponProfile w, float speed, float elevation,
        Vector3 origin, Vector3 delta, float margin)
    {
        // The margin comes off the horizontal reach; when nothing is left, the point sits within
        // the margin and is never reported blocked.
        float reach = new Vector2(delta.x, delta.z).magnitude - margin;
        if (reach <= 0f)
        {
            return false;
        }

        Reach.Path(
            speed, elevation, w.Gravity, w.Drag, WeaponProfile.Dt, w.Steps,
            reach, PathSpacing, _path);

        // The profile is laid out along this horizontal unit direction toward the aimed point, so
        // every sample lies in that one vertical plane.
        Vector3 flat = new Vector3(delta.x, 0f, delta.z).normalized;
        Vector3 previous = origin;

        // profile index 0 is the origin itself
        for (int i = 1; i < _path.Count; i++)
        {
            Vector3 next = origin + flat * _path[i].x + Vector3.up * _path[i].y;
            // The first segment that touches a solid collider reports the path blocked; trigger
            // colliders are ignored.
            if (Physics.Linecast(previous, next, SolidMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            previous = next;
        }

        return false;
    }

    /// <summary>
    /// Parallel lists: _spots[i] and _damage[i] describe the same spot, and _order holds indices
    /// into them, best first.
    /// </summary>
    private static readonly List<float> _damage = new List<float>();
    private static readonly List<WeakSpot> _spots = new List<WeakSpot>();
    private static readonly List<int> _order = new List<int>();

    // ranks the active weak spots: Make then tries them in order
    private static void RankSpots(Player shooter, Character target, WeaponProfile w)
    {
        _spots.Clear();
        _damage.Clear();
        _order.Clear();
        // With no weak spots, _order stays empty and Make falls through to the centre.
        if (target.m_weakSpots == null || target.m_weakSpots.Length == 0)
        {
            return;
        }

        HitData baseHit = BaseHit(w);
        float centre = DamageWith(baseHit, target.GetDamageModifiers());
        // A centre damage of zero or less also leaves the ranking empty, and it keeps the division
        // below from running on zero.
        if (centre <= 0f)
        {
            return;
        }

        foreach (WeakSpot spot in target.m_weakSpots)
        {
            // A spot is skipped when it is null, has no collider, its collider is disabled or its
            // object is inactive in the hierarchy.
            if (spot == null || spot.m_collider == null
                || !spot.m_collider.enabled || !spot.gameObject.activeInHierarchy)
            {
                continue;
            }

            _spots.Add(spot);
            _damage.Add(DamageWith(baseHit, target.GetDamageModifiers(spot)));
        }

        // ranked against the centre shot, then each spot's damage kept as a multiple of it
        SpotRanking.Rank(centre, _damage, _order);
        for (int i = 0; i < _damage.Count; i++)
        {
            // Example: centre 40 and head 100 leave the head's entry at 2.5, which Make copies
            // into Shot.Gain.
            _damage[i] /= centre;
        }
    }

    // the damage a shot to this spot, or to the body when there is none, would land
    // before any bonus
    internal static float BaseDamage(
        Character target, WeaponProfile w, WeakSpot spot, bool immediate = false)
    {
        // HitTracker calls this with immediate set; a null spot uses the body's modifiers.
        return DamageWith(
            BaseHit(w), spot != null ? target.GetDamageModifiers(spot) : target.GetDamageModifiers(),
            immediate);
    }

    // the per-arrow damage of a shot, base: what the weapon and the arrow deal
    private static HitData BaseHit(WeaponProfile w)
    {
        // Weapon damage plus ammo damage, with no draw, bonus or skill applied.
        HitData hit = new HitData();
        hit.m_damage.Add(w.Weapon.GetDamage());
        if (w.Ammo != null)
        {
            hit.m_damage.Add(w.Ammo.GetDamage());
        }

        return hit;
    }

    private static float DamageWith(HitData hit, HitData.DamageModifiers mods, bool immediate = false)
    {
        // Resistance is applied to hit.Clone() rather than to hit, because RankSpots passes the
        // same baseHit for the centre and for every spot.
        HitData forTarget = hit.Clone();
        forTarget.ApplyResistance(mods, out _);

        // fire, poison and spirit land over time: only what the target loses on the
        // spot counts when immediate
        if (immediate)
        {
            forTarget.m_damage.m_fire = forTarget.m_damage.m_poison = forTarget.m_damage.m_spirit = 0f;
        }

        return forTarget.GetTotalDamage();
    }

    private static Vector3 SpotPoint(WeakSpot spot)
    {
        // Aims at the centre of the collider's world-space bounding box.
        return spot.m_collider.bounds.center;
    }

    // short label from the weak spot's object name, matched loosely
    private static string SpotLabel(string objectName)
    {
        // Matching is on the lowercased name and the first match wins in the order head, eggs,
        // ass, eye; an unmatched name comes back unchanged, in its own case.
        string name = objectName.ToLowerInvariant();
        return name.Contains("head") ? "head"
            : name.Contains("eggs") ? "eggs"
            : name.Contains("ass") ? "tail"
            : name.Contains("eye") ? "eye"
            : objectName;
    }

    // player-facing name: Spanish on a Spanish game
    internal static string SpotDisplay(WeakSpot spot)
    {
        // Same matching as SpotLabel, but translated through Lang.T, so the two must be kept in
        // step; an unmatched name is shown raw.
        string name = spot.gameObject.name;
        string lower = name.ToLowerInvariant();
        return lower.Contains("head") ? Lang.T("head", "cabeza")
            : lower.Contains("eggs") ? Lang.T("eggs", "huevos")
            : lower.Contains("ass") ? Lang.T("tail", "cola")
            : lower.Contains("eye") ? Lang.T("eye", "ojo")
            : name;
    }
}

/// <summary>
/// Postfix on the attack's spawn point call: it leaves spawnPoint as it is and replaces aimDir for
/// the local player's shots while a lock is held.
/// </summary>
[HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
internal static class BallisticAim
{
    /// <summary>
    /// Field refs reach private Attack fields by name; they read the shooter, weapon, ammo and draw
    /// fraction of the current attack.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackAmmo =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");

    private static readonly AccessTools.FieldRef<Attack, float> AttackDraw =
        AccessTools.FieldRefAccess<Attack, float>("m_attackDrawPercentage");

    // the draw of the last shot, for the prediction HitTracker records
    internal static float LastDraw { get; private set; } = 1f;

    private static void Postfix(
        Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
    {
        Player player = Player.m_localPlayer;
        if (player == null || AttackCharacter(__instance) != player)
        {
            return;
        }

        // recorded whether or not this shot will be corrected, so HitTracker
        // always sees the draw
        LastDraw = AttackDraw(__instance);
        // With no lock, or during a manual pause, the shot keeps the stock aim, but the draw has
        // already been recorded above.
        if (!TargetLock.Locked || CameraFollow.Manual)
        {
            return;
        }

        WeaponProfile w = WeaponProfile.Build(
            __instance, AttackWeapon(__instance), AttackAmmo(__instance));
        if (w == null)
        {
            return;
        }

        // Launch speed scales with the draw, so a half-drawn bow is solved with its slower speed.
        float speed = w.SpeedAt(LastDraw);
        AimPlan.Shot plan = AimPlan.ForLock(player, w, speed, spawnPoint);
        Vector2 flat = new Vector2(plan.Delta.x, plan.Delta.z);
        // Same threshold as Solve's dead-ahead case, where the elevation is not a ballistic
        // solution.
        if (flat.magnitude < 0.25f)
        {
            return; // point-blank: stock angle
        }

        // fold the attack's launch angle into the pitch
        float pitch = Mathf.Clamp(plan.Elevation + __instance.m_launchAngle, -89f, 89f);
        float yaw = Mathf.Atan2(plan.Delta.x, plan.Delta.z) * Mathf.Rad2Deg;

        // Unity's positive x rotation tips forward downward, so pitch is negated; yaw from
        // atan2(x, z) is the bearing with 0 along +Z.
        aimDir = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;

        if (Plugin.DebugLog.Value)
        {
            Plugin.Log.LogInfo(
                $"Shot at {(TargetLock.Target != null ? TargetLock.Target.m_name : "anchor")}: " +
                $"speed {speed:0.0}, gravity {w.Gravity:0.00}, " +
                $"drag {w.Drag:0.0000}, draw {LastDraw:0.00}, elevation {plan.Elevation:0.0}, " +
                $"flight {plan.Time:0.00}s, at {plan.Spot ?? "centre"}" +
                (plan.Spot != null ? $" x{plan.Gain:0.00}" : "") +
                (plan.Blocked ? ", BLOCKED" : "") +
                (plan.Reachable ? "" : ", OUT OF RANGE"));
        }
    }
}
