/*
 * Draws the flight path while the player aims a ranged weapon, once a frame from Plugin.LateUpdate.
 * Without a lock it is the shot as aimed now, traced until it first hits something solid. With a
 * lock it is the shot BallisticAim would fire, drawn only when something blocks it, in red up to
 * the hit, or for a bomb, with a ring as wide as its blast where it lands. Two LineRenderers are
 * made on first use and hidden when there is nothing to draw.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BallisticLock;

internal static class Trajectory
{
    // metres between the sampled points of the path
    private const float Spacing = 0.5f;
    private const int RingPoints = 32;
    private const float Width = 0.05f;

    private static LineRenderer _path;
    private static LineRenderer _ring;
    private static readonly List<(float x, float y)> _profile = new List<(float x, float y)>();
    private static readonly List<Vector3> _points = new List<Vector3>();

    internal static void Tick(Player p)
    {
        WeaponProfile w = p != null && Plugin.ShowTrajectory.Value ? WeaponProfile.ForEquipped(p) : null;
        if (w == null || (w.BowDraw && !p.IsDrawingBow()))
        {
            Hide();
            return;
        }

        Vector3 origin = p.m_eye.position;
        float speed = w.SpeedAt(w.BowDraw ? p.GetAttackDrawPercentage() : 1f);
        bool bomb = w.Projectile.m_aoe > 0f;
        if (!TargetLock.Locked)
        {
            // the look direction with the attack's launch angle folded in, as BallisticAim does
            Vector3 look = p.m_eye.forward;
            float elevation = Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg - w.Attack.m_launchAngle;
            Draw(w, origin, new Vector3(look.x, 0f, look.z).normalized, speed, elevation, float.PositiveInfinity, Color.white, bomb);
            return;
        }

        AimPlan.Shot plan = AimPlan.ForLock(p, w, speed, origin);
        Vector3 flat = new Vector3(plan.Delta.x, 0f, plan.Delta.z);
        if (!plan.Blocked && !bomb || flat.magnitude < 0.25f)
        {
            Hide();
            return;
        }

        Draw(w, origin, flat.normalized, speed, plan.Elevation, flat.magnitude, plan.Blocked ? Color.red : Color.white, bomb);
    }

    // samples the path along the bearing and cuts it where it first meets something solid
    private static void Draw(
        WeaponProfile w, Vector3 origin, Vector3 flat, float speed, float elevation, float untilX, Color colour, bool ring)
    {
        Reach.Path(speed, elevation, w.Gravity, w.Drag, WeaponProfile.Dt, w.Steps, untilX, Spacing, _profile);
        _points.Clear();
        _points.Add(origin);
        for (int i = 1; i < _profile.Count; i++)
        {
            Vector3 next = origin + flat * _profile[i].x + Vector3.up * _profile[i].y;
            if (Physics.Linecast(_points[_points.Count - 1], next, out RaycastHit hit, AimPlan.SolidMask, QueryTriggerInteraction.Ignore))
            {
                _points.Add(hit.point);
                break;
            }

            _points.Add(next);
        }

        Lines();
        Show(_path, _points, colour, false);
        if (!ring)
        {
            _ring.enabled = false;
            return;
        }

        Vector3 landing = _points[_points.Count - 1];
        _points.Clear();
        for (int i = 0; i < RingPoints; i++)
        {
            float a = i * 2f * Mathf.PI / RingPoints;
            _points.Add(landing + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * w.Projectile.m_aoe);
        }

        Show(_ring, _points, colour, true);
    }

    private static void Show(LineRenderer line, List<Vector3> points, Color colour, bool loop)
    {
        line.positionCount = points.Count;
        for (int i = 0; i < points.Count; i++)
        {
            line.SetPosition(i, points[i]);
        }

        line.startColor = line.endColor = colour;
        line.loop = loop;
        line.enabled = true;
    }

    private static void Lines()
    {
        if (_path != null)
        {
            return;
        }

        _path = NewLine("BallisticLock trajectory");
        _ring = NewLine("BallisticLock blast ring");
    }

    private static LineRenderer NewLine(string name)
    {
        LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
        line.material = new Material(Shader.Find("Sprites/Default"));
        line.widthMultiplier = Width;
        return line;
    }

    private static void Hide()
    {
        if (_path != null)
        {
            _path.enabled = _ring.enabled = false;
        }
    }
}
