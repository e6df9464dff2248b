/*
 * Holds the lock: the creature, or the anchor point when no creature was in view. Tick runs once a
 * frame from Plugin.Update. ToggleKey first reloads an edited config file, then locks the listed
 * creature closest to the screen centre, or releases; Next and Prev move the lock sideways through
 * Neighbor.Pick; a target hidden for LostSightSeconds, or dead, is released. A creature can be
 * locked within LockAngle of the centre, within the lock distance of the weapon in hand and in
 * sight: not behind cover, not hidden by fog or mist, and in full darkness only near.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BallisticLock;

internal static class TargetLock
{
    // the fog factor below which a creature is lost in exponential-squared fog
    private const float FogVisible = 0.05f;

    internal static Character Target { get; private set; }

    // the lock was set through LockApi
    internal static bool ByApi { get; private set; }

    // a creature or an anchor point
    internal static bool Locked => Target != null || Anchor.Active;

    internal static Vector3 LookPoint => Target != null ? Target.GetHeadPoint() : Anchor.Point;

    // the lock was set by ToggleKey, so Hold mode lets it go with the key
    private static bool _byKey;

    // seconds in a row the target has been out of sight
    private static float _hidden;

    private static readonly List<Candidate> _candidates = new List<Candidate>();
    private static readonly List<Character> _crowd = new List<Character>();

    internal static void Tick(Player p)
    {
        if (p == null || p.IsDead())
        {
            ReleaseAll();
            return;
        }

        if (Target == null || Target.IsDead())
        {
            Target = null;
            ByApi = false;
        }

        GameCamera camera = GameCamera.instance;
        KeyCode key = Plugin.ToggleKey.Value;
        if (Input.GetKeyDown(key))
        {
            Plugin.ReloadIfEdited();
            if (Plugin.Mode.Value == LockMode.Toggle && Locked)
            {
                ReleaseAll();
            }
            else if (camera != null)
            {
                Lock(p, camera.transform);
            }
        }
        else if (Plugin.Mode.Value == LockMode.Hold && _byKey && Input.GetKeyUp(key))
        {
            ReleaseAll();
        }

        if (Target == null || camera == null)
        {
            return;
        }

        Transform eye = camera.transform;
        int dir = Input.GetKeyDown(Plugin.NextTargetKey.Value) ? 1 : Input.GetKeyDown(Plugin.PrevTargetKey.Value) ? -1 : 0;
        if (dir != 0)
        {
            Switch(p, eye, dir);
        }

        _hidden = Visible(eye.position, Target) ? 0f : _hidden + Time.deltaTime;
        if (_hidden >= Plugin.LostSightSeconds.Value)
        {
            ReleaseAll();
        }
    }

    // locks c for another mod; the answer is what LockApi hands back
    internal static string SetByApi(Player p, Character c)
    {
        if (c.IsDead())
        {
            return "that creature is dead";
        }

        Anchor.Clear();
        Target = c;
        ByApi = true;
        _byKey = false;
        _hidden = 0f;
        return "locked";
    }

    internal static void ReleaseAll()
    {
        Target = null;
        ByApi = false;
        _byKey = false;
        Anchor.Clear();
    }

    private static void Lock(Player p, Transform eye)
    {
        float reach = LockDistance(p);
        Character best = null;
        float bestAngle = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!Lockable(p, eye, c, Plugin.LockAngle.Value, reach))
            {
                continue;
            }

            float angle = Vector3.Angle(eye.forward, c.GetCenterPoint() - eye.position);
            if (angle < bestAngle)
            {
                best = c;
                bestAngle = angle;
            }
        }

        if (best != null && !Listed(best))
        {
            string prefab = Utils.GetPrefabName(best.gameObject);
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Lang.T($"{prefab} is not in Targets", $"{prefab} no está en Targets"));
            return;
        }

        WeaponProfile w = WeaponProfile.ForEquipped(p);
        if (best == null && (w == null || !Anchor.Acquire(w)))
        {
            return;
        }

        if (best != null)
        {
            Anchor.Clear();
        }

        Target = best;
        ByApi = false;
        _byKey = true;
        _hidden = 0f;
    }

    // to the nearest listed creature on that side of the current one
    private static void Switch(Player p, Transform eye, int dir)
    {
        float reach = LockDistance(p);
        _candidates.Clear();
        _crowd.Clear();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != Target && Listed(c) && Lockable(p, eye, c, Plugin.SwitchAngle.Value, reach))
            {
                _crowd.Add(c);
                _candidates.Add(Flatten(eye, c));
            }
        }

        int pick = Neighbor.Pick(Flatten(eye, Target), _candidates, dir, Plugin.SwitchRadius.Value);
        if (pick >= 0)
        {
            Target = _crowd[pick];
            ByApi = false;
            _hidden = 0f;
        }
    }

    // the signed horizontal angle from the camera's forward, right positive, and the position
    private static Candidate Flatten(Transform eye, Character c)
    {
        Vector3 at = c.GetCenterPoint();
        Vector3 to = at - eye.position;
        float angle = Mathf.DeltaAngle(
            Mathf.Atan2(eye.forward.x, eye.forward.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
        return new Candidate(angle, at.x, at.y, at.z);
    }

    // a wild creature within the angle and the lock distance, in sight, and in darkness only near
    private static bool Lockable(Player p, Transform eye, Character c, float maxAngle, float reach)
    {
        if (c == p || c.IsDead() || c.IsTamed())
        {
            return false;
        }

        Vector3 at = c.GetCenterPoint();
        float distance = Vector3.Distance(eye.position, at);
        return Vector3.Angle(eye.forward, at - eye.position) <= maxAngle
            && distance <= reach
            && Visible(eye.position, c)
            && (distance <= reach * Plugin.DarkRangeFactor.Value || !InDarkness(at));
    }

    // MaxRange caps it; below that, MeleeRange without a ranged weapon, else where its full-draw shot
    // lands or its spread reaches MaxSpreadMeters, whichever is closer
    private static float LockDistance(Player p)
    {
        WeaponProfile w = WeaponProfile.ForEquipped(p);
        float reach = Plugin.MeleeRange.Value;
        if (w != null)
        {
            reach = w.LevelRange;
            if (!w.Volley)
            {
                reach = Mathf.Min(reach, Reach.SpreadLimit(w.AccuracyAt(1f, p), Plugin.MaxSpreadMeters.Value));
            }
        }

        return Mathf.Min(Plugin.MaxRange.Value, reach);
    }

    // not behind solid cover and, with WeatherLimits on, not lost in fog or Mistlands mist
    private static bool Visible(Vector3 eye, Character c)
    {
        Vector3 at = c.GetCenterPoint();
        if (Physics.Linecast(eye, at, AimPlan.SolidMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        if (!Plugin.WeatherLimits.Value)
        {
            return true;
        }

        float distance = Vector3.Distance(eye, at);
        if (RenderSettings.fog && RenderSettings.fogDensity > 0f
            && distance > Mathf.Sqrt(-Mathf.Log(FogVisible)) / RenderSettings.fogDensity)
        {
            return false;
        }

        EnvMan env = EnvMan.instance;
        return env == null || env.GetCurrentBiome() != Heightmap.Biome.Mistlands || distance <= Plugin.MistRange.Value;
    }

    // night with no moon, and no light reaching the point
    private static bool InDarkness(Vector3 at)
    {
        EnvMan env = EnvMan.instance;
        if (env == null || !env.IsNight() || env.IsMoonlit())
        {
            return false;
        }

        foreach (Light light in Object.FindObjectsOfType<Light>())
        {
            if (light.enabled && Vector3.Distance(light.transform.position, at) <= light.range)
            {
                return false;
            }
        }

        return true;
    }

    // Targets is a comma separated list of prefab names, or * for any
    private static bool Listed(Character c)
    {
        string prefab = Utils.GetPrefabName(c.gameObject);
        foreach (string name in Plugin.Targets.Value.Split(','))
        {
            string entry = name.Trim();
            if (entry == "*" || entry == prefab)
            {
                return true;
            }
        }

        return false;
    }
}
