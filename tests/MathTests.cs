// The plug-in's pure rules: the ballistic solver and reach, the neighbour pick, the edge placement, the
// kill estimate, the weak spot ranking, the damage calibration and the sight's pixels.
using System.Collections.Generic;
using BallisticLock;
using Xunit;

public sealed class MathTests
{
    /// <summary>
    /// Shared step size passed to every solver and reach call, so each integrates its flight with
    /// the same stride.
    /// </summary>
    private const float Dt = 0.02f;

    [Fact]
    public void Solver_takes_the_flatter_arc_and_reports_an_unreachable_point()
    {
        // Solve returns true and an elevation of at most 45, the flatter arc. Fed back into
        // HeightError with the same numbers, that elevation misses by under 0.01. With the
        // drag-free vacuum formula, 40 and 10 reaching 60 across and 2 up give a low root near
        // 13°, and a flight of 60/(40·cos13°) ≈ 1.54 s.
        Assert.True(Solver.Solve(40f, 10f, 0.002f, Dt, 500, 60f, 2f, out float elevation, out float time));
        Assert.InRange(elevation, 0f, 45f);
        Assert.InRange(Solver.HeightError(40f, elevation, 60f, 2f, 10f, 0.002f, Dt, 500, out _), -0.01f, 0.01f);
        Assert.InRange(time, 1.4f, 2.5f);

        // A height of 100 is out of reach at speed 20, since 20²/(2·10) = 20. Solve fails but
        // still reports the closest angle, a steep one.
        Assert.False(Solver.Solve(20f, 10f, 0.002f, Dt, 500, 20f, 100f, out float closest, out _));
        Assert.InRange(closest, 45f, 85f);

        // With zero gravity and drag, the aim is the straight line atan(1/62) ≈ 0.92°. The 100
        // steps of 0.02 s cover only 30·2 = 60, short of 62, so Solve fails and returns that line.
        Assert.False(Solver.Solve(30f, 0f, 0f, Dt, 100, 62f, 1f, out float straight, out _));
        Assert.InRange(straight, 0.9f, 0.95f);
        // A 200 m target beats even the vacuum maximum of 25²/10 = 62.5. The farthest-reaching
        // elevation reported stays at or below 45.
        Assert.False(Solver.Solve(25f, 10f, 0.003f, Dt, 300, 200f, 0f, out float farthest, out _));
        Assert.InRange(farthest, 0f, 45f);
    }

    [Fact]
    public void Reach_finds_the_least_draw_and_limits_by_spread()
    {
        // Linear draw-to-speed mapping: draw 0 gives 10, full draw gives 60.
        float Speed(float draw) => 10f + 50f * draw;
        // Without drag, a level 60 m shot needs v² ≥ 10·60, so v ≥ 24.5 and draw ≥ 0.29. Drag
        // pushes the answer higher, still within 1.
        float min = Reach.MinDraw(Speed, 10f, 0.002f, Dt, 500, 60f, 0f);
        Assert.InRange(min, 0.05f, 1f);
        Assert.True(Reach.Reaches(Speed(min), 10f, 0.002f, Dt, 500, 60f, 0f));
        // One hundredth less draw no longer reaches, so MinDraw is tight to within 0.01.
        Assert.False(Reach.Reaches(Speed(min - 0.01f), 10f, 0.002f, Dt, 500, 60f, 0f));
        // Even full draw (60) cannot carry 1000 m, so MinDraw answers NaN rather than a draw.
        Assert.True(float.IsNaN(Reach.MinDraw(Speed, 10f, 0.002f, Dt, 500, 1000f, 0f)));

        // The result is about 57.3. A zero first argument gives infinity, meaning no limit at all.
        Assert.InRange(Reach.SpreadLimit(1f, 1f), 57.2f, 57.4f);
        Assert.True(float.IsPositiveInfinity(Reach.SpreadLimit(0f, 1f)));
        // Adding the 0.002 term shortens the maximum level range compared with zero.
        Assert.True(Reach.MaxLevelRange(60f, 10f, 0.002f, Dt, 500) < Reach.MaxLevelRange(60f, 10f, 0f, Dt, 500));

        var path = new List<(float x, float y)>();
        Reach.Path(40f, 10f, 10f, 0.002f, Dt, 500, 25f, 1f, path);
        // The path's last point lands exactly on x = 25 even though the steps do not fall there.
        Assert.Equal(25f, path[path.Count - 1].x);
    }

    [Fact]
    public void Neighbor_takes_the_nearest_on_the_side_then_wraps_and_ignores_the_far()
    {
        var current = new Candidate(10f, 0f, 0f, 0f);
        var crowd = new List<Candidate>
        {
            new Candidate(15f, 3f, 0f, 0f), new Candidate(30f, 0f, 0f, 2f), new Candidate(-20f, -4f, 0f, 0f), new Candidate(40f, 9f, 0f, 0f),
        };
        // Pick returns an index into the list it was handed, not into the original crowd.
        Assert.Equal(1, Neighbor.Pick(current, crowd, 1, 5f));
        Assert.Equal(2, Neighbor.Pick(current, crowd, -1, 5f));
        Assert.Equal(0, Neighbor.Pick(current, crowd.GetRange(2, 2), 1, 5f));
        Assert.Equal(-1, Neighbor.Pick(current, crowd.GetRange(3, 1), 1, 5f));
    }

    [Fact]
    public void EdgeArrow_keeps_a_visible_point_and_pins_others_to_the_edge()
    {
        EdgePlacement seen = EdgeArrow.Place(500f, 300f, 10f, 1920f, 1080f, 40f);
        Assert.True(seen.OnScreen);
        Assert.Equal((500f, 300f), (seen.X, seen.Y));

        // A point far off the right edge is pinned to 1920 − 40 = 1880 at the same height,
        // pointing at 0°.
        EdgePlacement right = EdgeArrow.Place(2920f, 540f, 10f, 1920f, 1080f, 40f);
        Assert.False(right.OnScreen);
        Assert.Equal((1880f, 540f, 0f), (right.X, right.Y, right.AngleDegrees));

        // A negative third argument mirrors the point, so one right of centre ends on the left
        // margin pointing at ±180°.
        EdgePlacement behind = EdgeArrow.Place(1500f, 540f, -5f, 1920f, 1080f, 40f);
        Assert.Equal(40f, behind.X, 2);
        Assert.Equal(180f, System.Math.Abs(behind.AngleDegrees));

        // A point behind and dead centre has no direction and falls back to 0°.
        Assert.Equal(0f, EdgeArrow.Place(960f, 540f, -1f, 1920f, 1080f, 40f).AngleDegrees);
    }

    [Fact]
    public void KillEstimate_counts_the_first_shot_bonus_once()
    {
        // Zero damage yields −1, and zero health needs no shots.
        Assert.Equal(-1, KillEstimate.Shots(100f, 0f, 1f));
        Assert.Equal(0, KillEstimate.Shots(0f, 10f, 1f));
        Assert.Equal(4, KillEstimate.Shots(100f, 25f, 1f));
        // A factor of 0.5 still gives 4, the same as 1, so the first shot is not weakened below
        // normal.
        Assert.Equal(4, KillEstimate.Shots(100f, 25f, 0.5f));
        // Factor 3: 75 then 25 makes 100 in two shots. Factor 4: the first shot's 100 suffices
        // alone.
        Assert.Equal(2, KillEstimate.Shots(100f, 25f, 3f));
        Assert.Equal(1, KillEstimate.Shots(100f, 25f, 4f));
    }

    [Fact]
    public void SpotRanking_keeps_spots_worth_the_flight_strongest_first()
    {
        // The list is seeded with a stale 7 to prove Rank clears it before filling.
        var order = new List<int> { 7 };
        SpotRanking.Rank(40f, new List<float> { 41f, 100f, 60f, 42f }, order);
        // Expected order is 100, 60, then 42 by index; 41 is too little over 40 to be kept.
        Assert.Equal(new[] { 1, 2, 3 }, order);

        SpotRanking.Rank(0f, new List<float> { 100f }, order);
        Assert.Empty(order);
    }

    [Fact]
    public void DamageCalibration_blends_samples_and_ignores_empty_ones()
    {
        var cal = new DamageCalibration();
        // Samples with a zero in either value are dropped, leaving factor 1 and no count.
        cal.Add(0f, 30f);
        cal.Add(40f, 0f);
        Assert.Equal((1f, 0), (cal.Factor, cal.Samples));
        cal.Add(40f, 30f);
        cal.Add(40f, 36f);
        // Ratios 30/40 = 0.75 and 36/40 = 0.9 blend to 0.825.
        Assert.Equal(0.825f, cal.Factor, 4);
        Assert.Equal(2, cal.Samples);
        cal.Reset();
        Assert.Equal((1f, 0), (cal.Factor, cal.Samples));
    }

    [Fact]
    public void Reticle_is_opaque_white_inside_its_shapes_and_clear_in_the_corners()
    {
        byte[] px = Reticle.Draw(64);
        Assert.Equal(64 * 64 * 4, px.Length);
        // Byte offset of pixel (32, 32) in the row-major RGBA buffer of 64×64.
        int centre = (32 * 64 + 32) * 4;
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, px[centre..(centre + 4)]);
        // Byte 3 is the alpha of the top-left corner pixel.
        Assert.Equal(0, px[3]);
    }
}
