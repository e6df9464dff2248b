/*
 * Builds the sight as raw RGBA bytes, size×size×4, row by row from y = 0. Each pixel centre is
 * mapped into a 100-unit square centred on the texture. The code then measures signed distances to
 * a ring, four rounded bars and a centre dot. Each shape is composited over the previous ones with
 * a dark outline, using premultiplied alpha. The colour is grey only, so all three colour bytes
 * are equal.
 */
using System;
using UnityEngine;

namespace BallisticLock
{
    // the circle-and-bars sight drawn in code, so the mod ships no sprite
    public static class Reticle
    {
        /// <summary>
        /// In units of 1% of the texture width, so the ring covers radii 26 to 38.
        /// </summary>
        private const float RingRadius = 32f;
        private const float RingHalfWidth = 6f;
        /// <summary>
        /// Each bar is centred 32 units out along an axis, on the ring, and spans 20 to 44 units
        /// radially.
        /// </summary>
        private const float BarCentre = 32f;
        private const float BarHalfLength = 12f;
        private const float BarHalfWidth = 6f;
        private const float DotRadius = 7f;
        /// <summary>
        /// The outline extends 4 units beyond each shape's edge.
        /// </summary>
        private const float Outline = 4f;
        private const float Dark = 0.1f;

        // white shape with an almost black outline, so it reads over sky, rock, wood and snow
        public static byte[] Draw(int size)
        {
            var px = new byte[size * size * 4];
            // Example: a 64-pixel texture gives s = 0.64 pixels per unit.
            float s = size / 100f; // one unit is 1% of the texture, whatever its size

            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // The half-pixel offset samples the pixel centre, so u and v run roughly from −50
                // to 50.
                float u = (x + 0.5f - size * 0.5f) / s;
                float v = (y + 0.5f - size * 0.5f) / s;
                float r = (float)Math.Sqrt(u * u + v * v);

                // distance to the inlay and to the border of the shape under it, negative inside
                float ring = Math.Abs(r - RingRadius) - RingHalfWidth;
                float bars = Bars(u, v);
                float dot = r - DotRadius;

                float shade = 0f, alpha = 0f;
                // Each call puts the new shape in front, so the bars' outlines cover the ring
                // where they overlap, and the dot covers both.
                Over(ref shade, ref alpha, ring, s);
                Over(ref shade, ref alpha, bars, s);
                Over(ref shade, ref alpha, dot, s);

                int i = (y * size + x) * 4;
                // shade is premultiplied by alpha, so dividing gives the straight grey; fully
                // transparent pixels get 0.
                byte g = (byte)(255f * (alpha > 0f ? shade / alpha : 0f));
                px[i] = px[i + 1] = px[i + 2] = g;
                px[i + 3] = (byte)(255f * alpha);
            }
            return px;
        }

        // draws dist over the result in front, fading both in over one pixel
        private static void Over(ref float shade, ref float alpha, float dist, float s)
        {
            // inv is one pixel measured in units, so cover and edge each fade from 0 to 1 across
            // one pixel around their border.
            float inv = 1f / s;
            float cover = Clamp01(0.5f - dist / inv);
            float edge = Clamp01(0.5f - (dist - Outline) / inv);
            // Inside the shape, cover and edge are both 1, giving white. In the outline band,
            // cover is 0 and edge is 1, giving Dark.
            float outShade = cover + Dark * (edge - cover);
            // Premultiplied "over": the existing result shows through only where the new shape and
            // its outline are not opaque.
            shade = outShade + shade * (1f - edge);
            alpha = edge + alpha * (1f - edge);
        }

        private static float Bars(float u, float v)
        {
            return Math.Min(Math.Min(Box(u, v - BarCentre, BarHalfWidth, BarHalfLength),
                                     Box(u, v + BarCentre, BarHalfWidth, BarHalfLength)),
                            Math.Min(Box(u - BarCentre, v, BarHalfLength, BarHalfWidth),
                                     Box(u + BarCentre, v, BarHalfLength, BarHalfWidth)));
        }

        // signed distance to an axis aligned rectangle, rounded so no corner is sharp
        private static float Box(float u, float v, float halfW, float halfH)
        {
            // The radius is the smaller half-size, so a 6×12 bar becomes a stadium with fully
            // round ends of radius 6.
            float round = Math.Min(halfW, halfH);
            float dw = Math.Abs(u) - (halfW - round);
            float dh = Math.Abs(v) - (halfH - round);
            float dx = Math.Max(dw, 0f), dy = Math.Max(dh, 0f);
            // Outside the rectangle this is the distance to the nearest corner or side. Inside it
            // is the negative distance to the nearest side.
            return (float)Math.Sqrt(dx * dx + dy * dy) + Math.Min(Math.Max(dw, dh), 0f) - round;
        }

        private static float Clamp01(float f) { return f < 0f ? 0f : (f > 1f ? 1f : f); }
    }
}
