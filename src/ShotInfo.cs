/*
 * Computes, at most ten times a second, the status and text that the marker shows for the equipped
 * weapon. Update gets the weapon from WeaponProfile, plans a full-draw shot with AimPlan toward
 * the locked target, or toward Anchor.Point without one, and uses Reach.MinDraw to find the
 * smallest bow draw. When the current draw is enough, it solves the shot again at that draw. It
 * then picks one State in fixed priority order and adds lines for the draw, the weak spot, a kill
 * estimate and the weapon and ammo names. Status, Text and Spot keep their values between
 * refreshes; a call for another target refreshes at once.
 */
using UnityEngine;

namespace BallisticLock
{
    // reads the weapon, eye position and target in the main thread; the marker only draws this
    internal static class ShotInfo
    {
        /// <summary>
        /// None means no weapon in use and no missing ammo to report.
        /// </summary>
        internal enum State { None, Reaches, NeedsMoreDraw, OutOfRange, Blocked, NoAmmo }

        internal static State Status { get; private set; }
        internal static string Text { get; private set; } = "";
        // weak spot the displayed shot is aimed at; null when the body is the target
        internal static string Spot { get; private set; }

        private const float Interval = 0.1f;
        /// <summary>
        /// Time of the next allowed refresh; earlier calls for the same target return and leave the
        /// previous values in place.
        /// </summary>
        private static float _next;
        // the target of the last refresh, null for the anchor
        private static Character _for;

        internal static void Update(Player p, Character target)
        {
            if (Time.time < _next && target == _for) return;
            _next = Time.time + Interval;
            _for = target;
            // Cleared first, so the no-weapon return below leaves no stale weak spot.
            Spot = null;

            var w = WeaponProfile.ForEquipped(p);
            if (w == null)
            {
                // no usable weapon: say which ammo is missing, if any
                string missing = WeaponProfile.MissingAmmo(p);
                Status = missing != null ? State.NoAmmo : State.None;
                Text = missing != null ? Lang.T("no " + missing, "sin " + missing) : "";
                return;
            }

            Vector3 eye = p.m_eye.position;
            bool drawing = w.BowDraw && p.IsDrawingBow();
            // A bow uses its current draw fraction while drawing and 0 otherwise; any other weapon
            // counts as fully drawn.
            float charge = w.BowDraw ? (drawing ? p.GetAttackDrawPercentage() : 0f) : 1f;

            // full-draw shot at the locked target, else at the anchor point
            var best = target != null
                ? AimPlan.Make(p, target, w, w.SpeedAt(1f), eye)
                : AimPlan.SolveToPoint(w, w.SpeedAt(1f), eye, Anchor.Point);
            var d = best.Delta;
            float reach = new Vector2(d.x, d.z).magnitude;
            float distance = (best.Point - eye).magnitude;
            bool fullDraw = best.Reachable;
            // Computed only for bows whose full draw reaches. Otherwise it stays NaN, and the
            // comparison below is then false.
            float minDraw = w.BowDraw && fullDraw ? Reach.MinDraw(w.SpeedAt, w.Gravity, w.Drag, WeaponProfile.Dt, w.Steps, reach, d.y) : float.NaN;
            // Example: charge 0.5 with minDraw 0.62 gives false, which later becomes NeedsMoreDraw
            // while the full-draw plan stays in use.
            bool reaches = w.BowDraw ? fullDraw && charge >= minDraw : fullDraw;

            // with a bow that reaches, the shot is solved again for the current draw toward the same point
            var plan = !reaches || !w.BowDraw ? best
                : target != null ? AimPlan.SolveTo(target, w, w.SpeedAt(charge), eye, best.Point)
                : AimPlan.SolveToPoint(w, w.SpeedAt(charge), eye, best.Point);

            // The rope limit applies only with no target and a grapple; otherwise it is infinite,
            // so the distance check cannot fail.
            float ropeMax = target == null && w.Grapple != null ? Anchor.RopeLength(w) : float.PositiveInfinity;
            // The first matching case wins: hook cannot attach, then out of rope, then out of
            // range, then blocked, then reaches or needs more draw.
            if (target == null && w.Grapple != null && !Anchor.Attachable)
            {
                Status = State.Blocked;
                Text = $"{distance:0} m · " + Lang.T("the hook can't attach here", "el gancho no engancha aquí");
            }
            else if (Vector3.Distance(p.transform.position, best.Point) > ropeMax)
            {
                Status = State.OutOfRange;
                Text = $"{distance:0} m · " + Lang.T($"out of rope (max {ropeMax:0} m)", $"fuera de la cuerda (máx {ropeMax:0} m)");
            }
            else if (!fullDraw)
            {
                Status = State.OutOfRange;
                Text = $"{distance:0} m · " + Lang.T($"out of range (max {w.LevelRange:0} m)", $"fuera de alcance (máx {w.LevelRange:0} m)");
            }
            else if (plan.Blocked)
            {
                Status = State.Blocked;
                Text = $"{distance:0} m · " + Lang.T("obstacle in the way", "obstáculo en el camino");
            }
            else
            {
                Status = reaches ? State.Reaches : State.NeedsMoreDraw;
                // For a bow, accuracy is taken at the larger of the current and minimum draw.
                // Example: charge 0.3 with minDraw 0.6 uses 0.6, the spread once the draw is
                // enough.
                float accuracy = w.AccuracyAt(w.BowDraw ? Mathf.Max(charge, minDraw) : 1f, p);
                float spread = Reach.SpreadAt(distance, accuracy);
                // Spread under 5 cm is left out of the text.
                Text = $"{distance:0} m · {plan.Time:0.0} s" + (spread >= 0.05f ? $" · ±{spread:0.0} m" : "");
            }

            // Skipped when the shot is blocked or out of range, so a NaN minimum draw is never
            // printed.
            string draw = w.BowDraw && fullDraw && Status != State.Blocked
                ? "\n" + Lang.T($"draw {charge * 100f:0}% (min {minDraw * 100f:0}%)", $"tensado {charge * 100f:0}% (mín. {minDraw * 100f:0}%)") : "";

            // Taken from the full-draw plan, even when the displayed plan was solved again.
            Spot = best.Spot;
            if (best.Spot != null)
                draw += "\n" + Lang.T($"weak spot: {AimPlan.SpotDisplay(best.SpotObject)} ×{best.Gain:0.0}", $"punto débil: {AimPlan.SpotDisplay(best.SpotObject)} ×{best.Gain:0.0}");
            if (target != null) draw += "\n" + Estimate(p, target, w, best);

            string weapon = Localization.instance.Localize(w.Weapon.m_shared.m_name);
            if (w.Ammo != null) weapon += " · " + Localization.instance.Localize(w.Ammo.m_shared.m_name);
            Text = Text + draw + "\n" + weapon;
        }

        // shots needed to kill the target at the aimed spot, corrected by what this weapon
        // has already done in earlier hits, with the sneak and stagger bonuses
        private static string Estimate(Player p, Character target, WeaponProfile w, AimPlan.Shot best)
        {
            // Damage of one shot at the aimed spot, scaled by this weapon's factor from HitTracker
            // and by the stagger multiplier, goes to KillEstimate.Shots with the target's health
            // and the sneak multiplier. A negative result reads as "no damage", and the count is
            // marked as estimated while no samples are recorded.
            var cal = HitTracker.For(w);
            float sneak = Bonuses.Sneak(target, w.Weapon);
            float stagger = Bonuses.Stagger(target);
            float strongest = AimPlan.BaseDamage(target, w, best.SpotObject, false) * cal.Factor
                              * stagger;
            int shots = KillEstimate.Shots(target.GetHealth(), strongest, sneak);
            string text = shots < 0 ? Lang.T("no damage", "sin daño")
                : $"~{shots} {ShotWord(w)}" + (cal.Samples == 0 ? Lang.T(" (estimated)", " (estimado)") : "");
            if (sneak > 1f) text += Lang.T($" · sneak ×{sneak:0.#}", $" · sigilo ×{sneak:0.#}");
            if (stagger > 1f) text += Lang.T(" · staggered ×2", " · aturdido ×2");
            return text;
        }

        private static string ShotWord(WeaponProfile w)
        {
            // A null ammo type becomes empty, so the Contains checks below cannot throw.
            string ammo = w.Weapon.m_shared.m_ammoType ?? "";
            // Checked in order: arrow or bolt ammo, then the spear skill, then attacks that
            // consume no item; anything left counts as bombs.
            if (ammo.Contains("arrow")) return Lang.T("arrows", "flechas");
            if (ammo.Contains("bolt")) return Lang.T("bolts", "virotes");
            if (w.Weapon.m_shared.m_skillType == Skills.SkillType.Spears) return Lang.T("spears", "lanzas");
            if (!w.Attack.m_consumeItem) return Lang.T("shots", "tiros");
            return Lang.T("bombs", "bombas");
        }
    }
}
