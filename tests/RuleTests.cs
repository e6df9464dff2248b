// The rules, branches and error paths that the jobs rest on, through the host where the game takes part.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Run, State and Set are called unqualified and come from the Game base.
/// </summary>
public sealed class RuleTests : Game
{
    /// <summary>
    /// Runs setup commands, presses Z and reads whether the state reports a lock. It releases Z
    /// again so the next call starts from an up key. Commands persist, so each call builds on the
    /// scene left by the previous ones.
    /// </summary>
    private static bool Locks(params string[] before)
    {
        Run(before);
        Run("press Z");
        bool locked = State().Contains("\"locked\":true");
        Run("release Z");
        return locked;
    }

    [Fact]
    public void Fog_mist_and_darkness_hide_creatures_and_light_brings_them_back()
    {
        Run("equip bow", "spawn Troll 0 40");
        Assert.True(Locks());
        // Fog of 0.08 alone hides the troll at 40.
        Assert.False(Locks("fog 0.08"));
        Assert.False(Locks("fog 0", "biome Mistlands"));
        // Under mist, bringing the troll to 25 makes it visible again.
        Assert.True(Locks("move 1 0 25"));
        Assert.False(Locks("biome Meadows", "move 1 0 40", "sky night"));
        Assert.True(Locks("sky moon"));
        // A torch placed near the troll outweighs the night.
        Assert.True(Locks("sky night", "torch 1 40 5"));
        Set("WeatherLimits", "false");
        // With WeatherLimits off, the same fog no longer hides it.
        Assert.True(Locks("fog 0.08"));
    }

    [Fact]
    public void A_volley_weapon_skips_the_spread_limit()
    {
        Run("spawn Troll 0 40");
        Assert.True(Locks("equip staff"));
        // Both tries run at 40 m. Only the spear, which the test name contrasts with a volley
        // weapon, fails there.
        Assert.False(Locks("equip spear"));
    }

    [Fact]
    public void Without_its_ammo_a_bow_locks_at_melee_distance_and_says_what_is_missing()
    {
        Run("equip bow", "ammo off", "spawn Troll 0 30", "press Z");
        // Without ammo the in-range verdict is null instead of true or false.
        Assert.Contains("\"inRange\":null", State());
        string screen = Run("wait 0.2", "screen");
        Assert.Matches(@"texture at \(\d+, \d+\) size 28x28 RGBA\(1.000, 0.45", screen);
        Assert.Contains("\"no arrows\"", screen);
        Assert.Contains("nothing fired", Run("fire"));
    }

    [Fact]
    public void Tame_and_dead_creatures_are_not_held()
    {
        Run("spawn Troll 0 30 tame");
        Assert.False(Locks());
        // The second spawn is creature 2. After it is killed, a 0.02 s wait lets the lock drop.
        Run("spawn Troll 0 20", "press Z", "kill 2", "wait 0.02");
        Assert.Contains("\"locked\":false", State());
        Assert.Equal("that creature is dead", Run("api lock 2").Trim());
    }

    [Fact]
    public void The_lost_sight_count_starts_over_when_the_target_is_seen_again()
    {
        // The troll hides for 2 s, is seen for 0.1 s, then hides another 2 s and is still held.
        // This shows the count restarted at the sighting.
        Run("spawn Troll 0 30", "press Z", "wall 0 15 6 6", "wait 2", "move 1 8 30", "wait 0.1", "move 1 0 30", "wait 2");
        Assert.Contains("\"locked\":true", State());
        // After 3.2 s unseen since the last sighting, the lock is gone.
        Run("wait 1.2");
        Assert.Contains("\"locked\":false", State());
    }

    [Fact]
    public void An_api_lock_outlasts_the_key_going_up_but_not_a_toggle_press()
    {
        // A Z press and release ends an API lock in the default mode. X going up below leaves it,
        // still marked byApi.
        Run("spawn Troll 0 30", "api lock 1", "press Z", "release Z");
        Assert.Contains("\"locked\":false", State());
        Run("api lock 1", "press X", "release X");
        Assert.Contains("\"byApi\":true", State());

        Set("LockMode", "Toggle");
        // In Toggle mode a single Z press clears the lock.
        Run("press Z");
        Assert.Contains("\"locked\":false", State());
    }

    [Fact]
    public void Aiming_leads_a_runner_and_takes_the_centre_when_weak_spots_are_off()
    {
        Run("equip bow", "spawn Troll 0 30", "speed 1 4 0", "press Z", "draw 1");
        string led = Run("fire");
        // With a sideways speed of 4, the shot's bearing swings more than 1° to lead the runner.
        Assert.True(Bearing(led) > 1f);
        Assert.Contains("hit creature 1", led);

        Set("LeadMovingTargets", "false");
        Set("AimWeakSpots", "false");
        Run("release Z", "move 1 0 30", "speed 1 0 0", "press Z", "draw 1");
        Assert.Contains("\"weakSpot\":null", State());
        string centre = Run("fire");
        // With lead and weak spots off and the troll at rest, the hit sits at x 0 on its line.
        Assert.Matches(@"hit creature 1 at \(0.00, [\d.]+, 29.20\)", centre);
    }

    [Fact]
    public void A_mouse_move_hands_the_shot_back_to_the_player()
    {
        Run("equip bow", "spawn Troll 0 30", "press Z", "draw 1", "mouse -20 0");
        // A −20 mouse move carries the shot more than 10° off, so the player's aim wins over the
        // lock.
        Assert.True(Bearing(Run("fire")) < -10f);
    }

    [Fact]
    public void The_sight_turns_red_out_of_range_or_behind_cover()
    {
        Run("equip bow", "spawn Troll 0 30", "press Z", "draw 1", "move 1 0 400");
        string far = Run("wait 0.2", "screen");
        // Both red cases share the 28×28 fully red sight; only the text tells them apart.
        Assert.Contains("RGBA(1.000, 0.000, 0.000, 1.000) 28x28", far);
        Assert.Matches("out of range \\(max \\d+ m\\)", far);

        string blocked = Run("move 1 0 30", "wall 0 15 6 6", "wait 0.2", "screen");
        Assert.Contains("RGBA(1.000, 0.000, 0.000, 1.000) 28x28", blocked);
        Assert.Contains("obstacle in the way", blocked);
    }

    [Fact]
    public void Off_screen_an_edge_arrow_points_to_the_target_unless_switched_off()
    {
        // CameraFollow is off so that look can turn the view away from the target.
        Set("CameraFollow", "false");
        Run("spawn Troll 0 30", "press Z", "release Z");
        Set("LockMode", "Toggle");
        Run("press Z", "release Z", "look 30 1.7 -5");
        string arrow = Run("screen");
        // The arrow sits near the left edge, turned about −170°, with the distance label beside
        // it.
        Assert.Matches(@"label at \(24, \d+\) size 32x32 .* turned -17\d ""➤""", arrow);
        Assert.Contains("\"30 m\"", arrow);

        Set("ShowEdgeArrow", "false");
        Set("ShowMarker", "false");
        Run("press Z", "release Z", "look 0 1.7 30", "press Z", "release Z");
        Assert.Contains("\"locked\":true", State());
        // Still locked, but with arrow and marker off the screen is empty both facing and facing
        // away.
        Assert.Equal("", Run("screen", "look 30 1.7 -5", "screen"));
    }

    [Fact]
    public void A_bomb_shows_its_blast_ring_and_ShowTrajectory_off_hides_the_path()
    {
        string screen = Run("equip bomb", "spawn Troll 0 15", "press Z", "screen");
        Match ring = Regex.Match(screen, @"blast ring: 32 points from \(([-\d.]+), [-\d.]+, ([-\d.]+)\).* loop");
        Assert.True(ring.Success, screen);
        // The ring starts about 4 m out on x from the troll at z 15.
        Assert.InRange(float.Parse(ring.Groups[1].Value, CultureInfo.InvariantCulture), 3.9f, 4.1f);
        Assert.InRange(float.Parse(ring.Groups[2].Value, CultureInfo.InvariantCulture), 14f, 16f);

        Set("ShowTrajectory", "false");
        Run("release Z", "press Z");
        Assert.DoesNotContain("line ", Run("screen"));
    }

    /// <summary>
    /// Reads the signed number after "bearing". A missing match leaves an empty string, which
    /// float.Parse rejects with an exception.
    /// </summary>
    private static float Bearing(string fire) =>
        float.Parse(Regex.Match(fire, @"bearing (-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
}
