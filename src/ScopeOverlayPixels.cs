/*
 * Builds a 1024 by 1024 RGBA8 image of a scope eyepiece in one pass. Outside the lens is an opaque
 * dark bezel; inside is a mostly transparent lens with a faint vignette and edge reflection, with
 * a dark reticle on top. Generate maps each pixel to centred coordinates of about minus one to
 * one, picks Ring or the lens path by radius, and writes through Set and Blend. The small helpers
 * shape every soft edge. Each call returns a new buffer.
 */
using System;

namespace ScheduleIEndgameArsenal
{
    internal static class ScopeOverlayPixels
    {
        internal const int Size = 1024;

        /// <summary>
        /// Normalized radius where the opaque ring gives way to the lens, about 436 pixels from the
        /// centre at Size 1024.
        /// </summary>
        private const double LensRadius = 0.851;

        internal static byte[] Generate()
        {
            // Four bytes per pixel, rows top to bottom: 4,194,304 bytes, starting as transparent
            // black.
            var rgba = new byte[Size * Size * 4];
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    // The half-pixel offset samples pixel centres: x = 0 gives about -0.999 and x
                    // = 1023 about +0.999. The image stays symmetric, and the corners, near radius
                    // 1.41, fall in the black outer ring.
                    var dx = (x + 0.5 - Size / 2.0) / (Size / 2.0);
                    var dy = (y + 0.5 - Size / 2.0) / (Size / 2.0);
                    var radius = Math.Sqrt(dx * dx + dy * dy);
                    var at = (y * Size + x) * 4;
                    if (radius >= LensRadius)
                    {
                        Ring(rgba, at, dx, dy, radius);
                        continue;
                    }

                    // Keep only a dim vignette. A bright center gradient
                    // can advertise a fixed point on the dark display.
                    var inner = Smooth((radius - 0.69) / (LensRadius - 0.69));
                    // Alpha stays 0 up to radius 0.69, because Smooth clamps negatives, then rises
                    // to 202 at the lens edge. Squaring keeps the band faint: halfway (inner 0.5)
                    // gives 50.
                    Set(rgba, at, 3, 9, 12, (int)(inner * inner * 202));

                    // A soft reflection near the lens edge, as on a
                    // weapon optic, restores curvature without baking in
                    // a permanent polar artifact.
                    var angle = Math.Atan2(dy, dx);
                    // Gaussian band centred at radius 0.814; at 0.014 away it has fallen to about
                    // 0.135.
                    var bezel = Gaussian((radius - 0.814) / 0.014);
                    // Two angular lobes, at 2.24 and -0.86 radians with peaks 0.24 and 0.10, so
                    // the reflection shows on two roughly opposite sides of the rim only.
                    var reflection = Gaussian(AngleDistance(angle, 2.24) / 0.36)
                                   * 0.24
                                   + Gaussian(AngleDistance(angle, -0.86) / 0.46)
                                   * 0.10;
                    Blend(rgba, at, 103, 145, 158, bezel * reflection);
                    Reticle(rgba, at, dx, dy);
                }
            }
            return rgba;
        }

        /// <summary>
        /// Paints the opaque bezel as concentric bands chosen by radius. Every band writes alpha
        /// 255. color adds a little to green and 1.7 times as much to blue, so brightness 13 with
        /// color 1 gives (13, 14, 14).
        /// </summary>
        private static void Ring(byte[] rgba, int at, double dx,
            double dy, double r)
        {
            // Beyond 0.985 the pixel is opaque black, which covers the image corners.
            if (r >= 0.985) { Set(rgba, at, 0, 0, 0, 255); return; }
            // (-dx + dy) / r lies between about -1.41 and 1.41. highlight is therefore clamped to
            // 1 where dx is negative and dy positive, and to 0 on the opposite side.
            var highlight = Math.Clamp((-dx + dy) / Math.Max(r, 0.001)
                                       * 0.46 + 0.36, 0, 1);
            double brightness, color;
            if (r >= 0.97)
            {
                // Thick safety edge, like a scope tube lip.
                brightness = 4 + Smooth((0.985 - r) / 0.015) * (10 + highlight * 15);
                color = 1;
            }
            else if (r >= 0.913)
            {
                // Cosine ripple with a period of about 0.0068 normalized units, roughly 3.5
                // pixels, giving fine ridges.
                var zebra = 0.5 + 0.5 * Math.Cos((r - 0.913) * 920);
                brightness = 13 + highlight * 10 - zebra * 5;
                color = 1;
            }
            else if (r >= 0.898)
            {
                // Half a sine wave across the 0.015-wide band: zero at both edges, peaking at
                // radius 0.9055.
                var sheen = Math.Sin((r - 0.898) / 0.015 * Math.PI);
                brightness = 21 + sheen * (8 + highlight * 30);
                color = 4;
            }
            else if (r >= 0.863)
            {
                // Ramps quadratically from 0 at 0.863 to 1 at 0.898.
                var inner = (r - 0.863) / 0.035;
                brightness = 4 + inner * inner * (12 + highlight * 12);
                color = 2;
            }
            else
            {
                // Thin etched line centred at radius 0.857, just outside the lens edge.
                var etch = Gaussian((r - 0.857) / 0.0025);
                brightness = 4 + etch * (10 + highlight * 18);
                color = 2;
            }
            Set(rgba, at, (int)brightness, (int)(brightness + color),
                (int)(brightness + color * 1.7), 255);
        }

        /// <summary>
        /// Takes the maximum coverage over every mark so overlaps never add up, then blends
        /// near-black at up to 96 percent opacity.
        /// </summary>
        private static void Reticle(byte[] rgba, int at,
               double x, double y)
        {
            var absX = Math.Abs(x);
            var absY = Math.Abs(y);
            // Thin lines of half-width 0.0015, faded in between 0.012 and 0.016 from the centre,
            // leaving a gap around the central dot.
            var alpha = Math.Max(Coverage(absY, 0.0015) * Smooth((absX - 0.012) / 0.004),
                                 Coverage(absX, 0.0015) * Smooth((absY - 0.012) / 0.004));
            // Thicker posts of half-width 0.0047 begin between 0.62 and 0.645 out.
            alpha = Math.Max(alpha, Coverage(absY, 0.0047)
                                    * Smooth((absX - 0.62) / 0.025));
            alpha = Math.Max(alpha, Coverage(absX, 0.0047)
                                    * Smooth((absY - 0.62) / 0.025));
            alpha = Math.Max(alpha, Coverage(Math.Sqrt(x * x + y * y), 0.0032));
            // Five dots on each half-axis at 0.10 to 0.50, with a short tick midway before each,
            // at 0.05 to 0.45. Using absolute coordinates mirrors every mark into all four
            // directions.
            for (var step = 1; step <= 5; step++)
            {
                var distance = step * 0.10;
                var horizontal = Math.Sqrt((absX - distance) * (absX - distance)
                                           + y * y);
                var vertical = Math.Sqrt(x * x + (absY - distance)
                                         * (absY - distance));
                alpha = Math.Max(alpha, Coverage(Math.Min(horizontal, vertical), 0.0047));

                var tick = distance - 0.05;
                var shortX = Coverage(Math.Abs(absX - tick), 0.0011)
                             * Coverage(absY, 0.0095);
                var shortY = Coverage(Math.Abs(absY - tick), 0.0011)
                             * Coverage(absX, 0.0095);
                alpha = Math.Max(alpha, Math.Max(shortX, shortY));
            }
            Blend(rgba, at, 8, 10, 10, alpha * 0.96);
        }

        /// <summary>
        /// Gives an antialiased edge one pixel wide, since pixelRadius, 2/1024, is one pixel in
        /// normalized units. For halfWidth 0.0015 the result is 1 up to about 0.00052, 0 from about
        /// 0.00248, and linear between.
        /// </summary>
        private static double Coverage(double distance,double halfWidth)
        {
            var pixelRadius = 2.0 / Size;
            return Math.Clamp((halfWidth + pixelRadius * 0.5 - distance)
                              / pixelRadius, 0, 1);
        }


        /// <summary>
        /// Smoothstep with input clamped to 0..1: 0.5 maps to 0.5, with flat ends.
        /// </summary>
        private static double Smooth(double value)
        {
            value = Math.Clamp(value, 0, 1);
            return value * value * (3 - 2 * value);
        }

        /// <summary>
        /// exp(-2v^2): 1 at 0 and about 0.135 at v = ±1.
        /// </summary>
        private static double Gaussian(double value)
        {
            return Math.Exp(-value * value * 2);
        }

        /// <summary>
        /// Wraps the difference into [-π, π] so angles across the seam stay close: a = 3.0, b =
        /// -3.0 gives about -0.283 rather than 6.
        /// </summary>
        private static double AngleDistance(double a, double b)
        {
            var delta = a - b;
            while (delta > Math.PI) delta -= Math.PI * 2;
            while (delta < -Math.PI) delta += Math.PI * 2;
            return delta;
        }

        /// <summary>
        /// Clamping before the byte cast makes 300 saturate to 255 instead of wrapping.
        /// </summary>
        private static void Set(byte[] rgba, int at,
            int r, int g, int b, int a)
        {
            rgba[at + 0] = (byte)Math.Clamp(r, 0, 255);
            rgba[at + 1] = (byte)Math.Clamp(g, 0, 255);
            rgba[at + 2] = (byte)Math.Clamp(b, 0, 255);
            rgba[at + 3] = (byte)Math.Clamp(a, 0, 255);
        }

        /// <summary>
        /// Source-over compositing with straight color. Over an opaque pixel outAlpha is 1 and the
        /// color is a plain lerp. Over a transparent one outAlpha equals alpha and the color is
        /// exactly (r, g, b).
        /// </summary>
        private static void Blend(byte[] rgba, int at,
            int r, int g, int b, double alpha)
        {
            alpha = Math.Clamp(alpha, 0, 1);
            // Returning here also keeps outAlpha from being 0 in the divisions when the base is
            // transparent.
            if (alpha <= 0) return;
            var baseAlpha = rgba[at + 3] / 255.0;
            var outAlpha = alpha + baseAlpha * (1 - alpha);
            rgba[at + 0] = (byte)Math.Clamp((r * alpha
                + rgba[at + 0] * baseAlpha * (1 - alpha)) / outAlpha,0,255);
            rgba[at + 1] = (byte)Math.Clamp((g * alpha
                + rgba[at + 1] * baseAlpha * (1 - alpha)) / outAlpha,0,255);
            rgba[at + 2] = (byte)Math.Clamp((b * alpha
                + rgba[at + 2] * baseAlpha * (1 - alpha)) / outAlpha,0,255);
            rgba[at + 3] = (byte)(outAlpha * 255);
        }
    }
}
