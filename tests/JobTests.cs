// One test a job of ../shared/JOBS.md, each through the host as the mod loader and the game run the plug-in.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

public sealed class JobTests : Game
{
    [Fact]
    public void Load_binds_every_setting_and_applies_the_patches()
    {
        // The key must open a line and be followed by " = ", so a key that appears only inside a
        // description line does not pass.
        string config = File.ReadAllText(ConfigPath);
        foreach (string key in new[]
        {
            "ToggleKey", "LockMode", "NextTargetKey", "PrevTargetKey", "Targets", "MaxRange", "MeleeRange", "MaxSpreadMeters",
            "WeatherLimits", "DarkRangeFactor", "MistRange", "LockAngle", "SwitchAngle", "SwitchRadius", "LostSightSeconds",
            "CameraFollow", "CameraSpeed", "ResumeDelay", "ShowMarker", "MarkerColor", "MarkerSize", "ShowShotInfo",
            "ShowEdgeArrow", "ShowTrajectory", "LeadMovingTargets", "AimWeakSpots", "DebugLog",
        })
        {
            Assert.Contains($"\n{key} = ", config);
        }

        // Methods are named by declaring type and method only, so a patch on any one overload
        // satisfies each check; GetAllPatchedMethods covers patches from every Harmony instance in
        // the process.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Attack.GetProjectileSpawnPoint", patched);
        Assert.Contains("Projectile.OnHit", patched);
        Assert.Contains("Player.SetMouseLook", patched);
        Assert.Contains("PlayerController.LateUpdate", patched);
        Assert.Contains("GrapplingPoint.Activate", patched);
    }

    [Fact]
    public void Settings_reload_at_the_next_press_with_values_clamped()
    {
        // Each later press comes after a release, because a press only counts when the key was not
        // held in the frame before.
        Run("equip club", "spawn Troll 0 10", "press Z");
        Assert.Contains("\"locked\":true", State());
        Run("release Z");

        // With MaxRange written as 1, the lock at 10 must fail after the reload, yet a lock at 3.5
        // must still hold, which is the clamp this test looks for.
        Set("MaxRange", "1");
        Assert.Contains("Config reloaded", Run("press Z"));
        Assert.Contains("\"locked\":false", State());
        Run("release Z", "move 1 0 3.5", "press Z");
        Assert.Contains("\"locked\":true", State());
    }

    [Fact]
    public void Lock_takes_the_creature_nearest_the_centre_and_lets_go_in_both_modes()
    {
        // The deer at x 0 lies on the line of sight while the troll sits 8 to the side; under the
        // default mode letting go of Z ends the lock.
        Run("spawn Troll 8 30", "spawn Deer 0 25", "press Z");
        Assert.Contains("\"prefab\":\"Deer\"", State());
        Run("release Z");
        Assert.Contains("\"locked\":false", State());

        // The press after the edit reloads the settings, so in Toggle mode that same press locks,
        // the lock outlives the release, and the next press ends it.
        Set("LockMode", "Toggle");
        Run("press Z", "release Z");
        Assert.Contains("\"prefab\":\"Deer\"", State());
        Run("press Z");
        Assert.Contains("\"locked\":false", State());
    }

    [Fact]
    public void An_unlisted_creature_shows_its_prefab_name_and_is_not_locked()
    {
        Set("Targets", "Deer, Neck");
        Run("spawn Troll 0 30");
        Assert.Contains("[message] Troll is not in Targets", Run("press Z"));
        Assert.Contains("\"locked\":false", State());
    }

    [Fact]
    public void Lock_distance_follows_the_weapon_in_hand()
    {
        // The asserts bound the reach: with the bow a lock at 50 holds and one at 65 fails; with
        // the club 35 holds and 45 fails.
        Run("equip bow", "spawn Troll 0 50", "press Z");
        Assert.Contains("\"locked\":true", State());
        Run("release Z", "move 1 0 65", "press Z");
        Assert.Contains("\"locked\":false", State());
        Run("release Z", "move 1 0 35", "equip club", "press Z");
        Assert.Contains("\"locked\":true", State());
        Run("release Z", "move 1 0 45", "press Z");
        Assert.Contains("\"locked\":false", State());
    }

    [Fact]
    public void Next_and_prev_move_the_lock_right_and_left()
    {
        // NextTargetKey keeps its default and is pressed as B; the comma after each x keeps 0 from
        // matching 0.5, and the quote before it keeps 6 from matching -6, while two presses of V
        // step from 6 through 0 to -6.
        Set("PrevTargetKey", "V");
        Run("spawn Deer -6 30", "spawn Troll 0 30", "spawn Deer 6 30", "press Z");
        Assert.Contains("\"x\":0,", State());
        Run("press B", "release B");
        Assert.Contains("\"x\":6,", State());
        Run("press V", "release V", "press V", "release V");
        Assert.Contains("\"x\":-6,", State());
    }

    [Fact]
    public void A_target_behind_cover_for_LostSightSeconds_is_released()
    {
        // The wall at 15 stands between the player and the troll at 30; still locked after 2.5 s
        // but free after 3.1 s puts the release inside that window.
        Run("spawn Troll 0 30", "press Z", "wall 0 15 6 6", "wait 2.5");
        Assert.Contains("\"locked\":true", State());
        Run("wait 0.6");
        Assert.Contains("\"locked\":false", State());
    }

    [Fact]
    public void With_no_creature_in_view_the_key_pins_an_anchor_that_shots_aim_at_until_a_grapple_holds()
    {
        // With no creature spawned the press pins a point on the wall, so the state shows a lock
        // with a null target, and the shot lands at the height 1.70 the flight path starts from in
        // the trajectory test.
        Run("equip bow", "wall 0 20 6 6", "press Z");
        Assert.Contains("{\"locked\":true,\"byApi\":false,\"target\":null", State());
        Run("draw 1");
        Assert.Contains("hit Wall at (0.00, 1.70, 19.75)", Run("fire"));

        string grapple = Run("equip hook", "fire");
        Assert.Contains("the grapple took hold", grapple);
        Assert.Contains("\"locked\":false", State());
    }

    [Fact]
    public void The_view_eases_to_the_target_and_a_mouse_move_pauses_it()
    {
        // With a 60 degree view on a 1080-pixel screen the focal length is 540 / tan 30° ≈ 935 px,
        // so from a camera at the origin facing +z the troll at x 10, depth 30 first shows near
        // 960 + 10 × 935 / 30 ≈ 1272; a second later the sight must be within 20 px of the centre.
        Run("spawn Troll 10 30", "press Z");
        Assert.True(SightX(Run("screen")) > 1200f);
        Run("wait 1");
        Assert.InRange(SightX(Run("screen")), 940f, 980f);

        // A second after the mouse move the sight is still past 1100, so the easing has paused,
        // and one more second brings it back near the centre.
        Run("mouse -15 0", "wait 1");
        Assert.True(SightX(Run("screen")) > 1100f);
        Run("wait 1");
        Assert.InRange(SightX(Run("screen")), 940f, 980f);
    }

    [Fact]
    public void A_locked_shot_is_reaimed_for_the_draw_and_hits()
    {
        Set("DebugLog", "true");
        // Both draws must hit the head, and the half draw must show an elevation more than 1 above
        // the full draw's.
        Run("equip bow", "spawn Troll 0 30", "press Z", "draw 1");
        string full = Run("fire");
        Run("draw 0.5");
        string half = Run("fire");

        Assert.Contains("Shot at $enemy_troll: speed 60.0", full);
        Assert.Matches(@"hit creature 1 \(Head\)", full);
        Assert.Matches(@"hit creature 1 \(Head\)", half);
        Assert.True(Elevation(half) > Elevation(full) + 1f);
    }

    [Fact]
    public void The_sight_shows_the_shot_status_and_info_above_the_target()
    {
        Run("equip club", "spawn Troll 0 30", "press Z");
        // 946 is the centre 960 less half the 28-pixel sight, and the digit wildcards let the
        // orange colour's last digits vary.
        Assert.Matches(@"texture at \(946, \d+\) size 28x28 RGBA\(1.000, 0.45\d, 0.10\d, 0.9\d\d\)", Run("screen"));

        // Green at full draw and yellow at a tenth of a draw; the info line's 0.5 s matches 30 m
        // over the speed 60 logged for a full-draw bow shot.
        string full = Run("equip bow", "draw 1", "wait 0.2", "screen");
        Assert.Contains("RGBA(0.000, 1.000, 0.000, 1.000) 28x28", full);
        Assert.Contains("\"30 m · 0.5 s · ±0.5 m | draw 100% (min 17%) | weak spot: head ×2.0 | ~6 arrows (estimated) · sneak ×3 | Bow · Wood arrow\"", full);
        Assert.Contains("RGBA(1.000, 0.920, 0.016, 1.000) 28x28", Run("draw 0.1", "wait 0.2", "screen"));

        // Switching the language must translate both the weak-spot text and the weapon and ammo
        // names.
        Assert.Contains("punto débil: cabeza ×2.0", Run("lang Spanish", "wait 0.2", "screen"));
        Assert.Contains("Arco · Flecha de madera", Run("screen"));
    }

    [Fact]
    public void The_flight_path_shows_while_aiming_and_with_a_lock_only_when_blocked()
    {
        Assert.Matches(@"line BallisticLock trajectory: \d+ points from \(0.00, 1.70, 0.00\) to \([-\d.]+, 0.00, [\d.]+\) RGBA\(1.000, 1.000, 1.000",
            Run("equip bow", "draw 1", "screen"));

        // With a clear shot at the locked troll no line is drawn; once the wall at 15 blocks it, a
        // red path ending at depth 14.75 appears.
        Run("spawn Troll 0 30", "press Z");
        Assert.DoesNotContain("line ", Run("screen"));
        Assert.Matches(@"trajectory: \d+ points from .* to \(0.00, [\d.]+, 14.75\) RGBA\(1.000, 0.000, 0.000", Run("wall 0 15 6 6", "wait 0.1", "screen"));
    }

    [Fact]
    public void Hits_on_the_target_calibrate_the_kill_estimate()
    {
        Set("DebugLog", "true");
        // A flight of 30 m at speed 60 takes 0.5 s, so the 0.6 s wait lets the hit land before its
        // log line is read; a predicted loss equal to the actual one gives the correction x1.00.
        Run("equip bow", "spawn Troll 0 30", "press Z", "draw 1");
        Assert.Contains("~6 arrows (estimated) · sneak ×3", Run("wait 0.2", "screen"));
        Run("fire", "draw 1");
        string settled = Run("wait 0.6");
        Assert.Contains("Hit on $enemy_troll: predicted 252.0, lost 252.0, correction x1.00 after 1 hit(s)", settled);
        Assert.Contains("~3 arrows · staggered ×2", Run("screen"));
    }

    [Fact]
    public void Another_mod_locks_releases_and_reads_the_state()
    {
        // The id comes from the spawn output; api lock takes the creature's number, and a press of
        // the next-target key hands the lock back to the troll with byApi false.
        string id = Regex.Match(Run("equip bow", "spawn Troll 0 30"), @"id (\d+:\d+)").Groups[1].Value;
        Assert.Equal("locked", Run("api lock 1").Trim());
        Assert.StartsWith($"{{\"locked\":true,\"byApi\":true,\"target\":{{\"id\":\"{id}\",\"prefab\":\"Troll\"", State());
        Run("spawn Deer 5 30", "api lock 2");
        Assert.Matches("\"prefab\":\"Deer\".*\"weakSpot\":null", State());
        Run("press B", "release B");
        Assert.StartsWith($"{{\"locked\":true,\"byApi\":false,\"target\":{{\"id\":\"{id}\"", State());
        Run("api release");
        Assert.Contains("\"locked\":false", State());
    }

    /// <summary>
    /// Takes the left edge of the first texture drawn and adds 14, half the 28-pixel sight, to get
    /// its centre.
    /// </summary>
    private static float SightX(string screen) =>
        float.Parse(Regex.Match(screen, @"texture at \((-?\d+),").Groups[1].Value) + 14f;

    /// <summary>
    /// Parses with the invariant culture, so the decimal point reads the same under any locale.
    /// </summary>
    private static float Elevation(string fire) =>
        float.Parse(Regex.Match(fire, @"elevation (-?[\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
}
