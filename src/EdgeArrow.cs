/*
 * Places an indicator for a point already projected to the screen. A visible point is returned as
 * it is. Otherwise the result is where the ray from the screen centre toward the point meets a
 * rectangle inset by margin on every side. Plain System math, with no Unity types.
 */
using System;

namespace BallisticLock
{
    // Where a marker sits and how it turns, given a point already mapped to the screen
    // (z>0 in front; z<=0 behind). Off-screen points are pinned to the screen's edge.
    public readonly struct EdgePlacement
    {
        public readonly bool OnScreen;

        // both in screen space
        public readonly float X;
        public readonly float Y;

        // degrees from the +X axis toward +Y, as atan2(dy, dx) from the screen's centre
        public readonly float AngleDegrees;

        public EdgePlacement(bool onScreen, float x, float y, float angleDegrees)
        {
            OnScreen = onScreen;
            X = x;
            Y = y;
            AngleDegrees = angleDegrees;
        }
    }

    public static class EdgeArrow
    {
        public static EdgePlacement Place(
            float sx, float sy, float sz, float width, float height, float margin)
        {
            float cx = width * 0.5f;
            float cy = height * 0.5f;

            float dx = sx - cx;
            float dy = sy - cy;

            if (sz > 0f && sx >= 0f && sx <= width && sy >= 0f && sy <= height)
            {
                return new EdgePlacement(true, sx, sy, Angle(dx, dy));
            }

            // Projection mirrors a point behind the viewer, so the direction is flipped to point
            // the marker toward it.
            if (sz <= 0f)
            {
                dx = -dx;
                dy = -dy;
            }

            // A point exactly at the centre has no direction, so it is pointed right.
            if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f)
            {
                dx = 1f;
            }

            // t scales the direction to the nearer inset edge. Example: 1920×1080 with margin 40
            // and a point at (2920, 540) in front gives dx 1960, hx 920, t ≈ 0.469, placed at
            // (1880, 540) with angle 0.
            float hx = Math.Max(cx - margin, 0f);
            float hy = Math.Max(cy - margin, 0f);
            float t = float.MaxValue;
            if (dx != 0f)
            {
                t = Math.Min(t, hx / Math.Abs(dx));
            }

            if (dy != 0f)
            {
                t = Math.Min(t, hy / Math.Abs(dy));
            }

            return new EdgePlacement(false, cx + dx * t, cy + dy * t, Angle(dx, dy));
        }

        private static float Angle(float dx, float dy)
        {
            return (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
        }
    }
}
