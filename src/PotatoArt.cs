using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZeroDrag
{
    /// <summary>
    /// The cutting board’s top surface, rendered ONCE at startup from procedural noise
    /// into a 256² BGRA bitmap.
    /// </summary>
    internal static class PotatoArt
    {
        private const int N = 256;
        private static byte[] _px;
        private static BitmapSource _full;

        /// <summary>The resting board — the exact 1× frame.</summary>
        public static BitmapSource Normal => _full ?? (_full = Make());

        /// <summary>
        /// The board under a shrink of <paramref name="shrink"/> (≥ 1). 1× returns the SAME
        /// object as <see cref="Normal"/>. Otherwise the texture is box-filtered down to
        /// 256/shrink px (at least 2 px); every output pixel is fully opaque.
        /// </summary>
        public static BitmapSource Shrunk(double shrink)
        {
            // Reading Normal first is required, because Make fills _px, which the loop below
            // reads.
            var full = Normal;
            if (shrink <= 1.01) return full;

            // For example, shrink 3 gives round(85.33) = 85 px. Because shrink is above 1.01 here,
            // outSize never exceeds 256.
            int outSize = Math.Max(2, (int)Math.Round(N / shrink));
            byte[] o = new byte[outSize * outSize * 4];
            for (int oy = 0; oy < outSize; oy++)
            for (int ox = 0; ox < outSize; ox++)
            {
                // Integer span edges tile the 256 source pixels without gaps. For outSize 85, ox 0
                // covers x 0..2. Max keeps each span at least one pixel wide, so cnt is never
                // zero.
                int x0 = ox * N / outSize, x1 = Math.Max(x0 + 1, (ox + 1) * N / outSize);
                int y0 = oy * N / outSize, y1 = Math.Max(y0 + 1, (oy + 1) * N / outSize);
                int sr = 0, sg = 0, sb = 0, cnt = 0;
                for (int sy = y0; sy < y1; sy++)
                for (int sx = x0; sx < x1; sx++)
                {
                    // Channels are summed in the same byte order they are stored, so output bytes
                    // 0..2 match the source layout.
                    int i = (sy * N + sx) * 4;
                    sr += _px[i]; sg += _px[i + 1]; sb += _px[i + 2];
                    cnt++;
                }
                int j = (oy * outSize + ox) * 4;
                o[j] = (byte)(sr / cnt); o[j + 1] = (byte)(sg / cnt); o[j + 2] = (byte)(sb / cnt);
                o[j + 3] = 255; // fully opaque
            }
            var bs = BitmapSource.Create(outSize, outSize, 96, 96, PixelFormats.Bgra32, null, o, outSize * 4);
            bs.Freeze();
            return bs;
        }

        private static BitmapSource Make()
        {
            _px = new byte[N * N * 4];
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Base wood tone: large-scale value + fine fiber, in three channel strengths.
                double big = Fbm(x / 64.0, y / 64.0, 4, 11);
                double fib = Fbm(x / 3.0, y / 3.0, 2, 23);
                double ring = Math.Abs(Fbm(x / 22.0, y / 22.0, 3, 37) - 0.5); // sparse growth rings
                double swirl = Fbm(x / 40.0, y / 40.0, 3, 51);
                double r = Lerp(78, 158, big), g = Lerp(72, 146, big), b = Lerp(64, 128, big);
                double grain = 0.6 + 0.8 * fib;
                r *= grain; g *= grain; b *= grain;
                // Only rings within 0.012 of the midpoint darken, scaled by 0.45 at the centre up
                // to 0.81 at the edge.
                if (ring < 0.012) { double d = 0.45 + ring * 30.0; r *= d; g *= d; b *= d; } // the rare darker ring
                if (swirl > 0.57) // a sap lens
                {
                    double wn = Math.Min(1, 0.25 + 1.1 * Fbm(x / 2.2, y / 5.0, 2, 77) * (0.6 + 0.4 * Math.Sin(x * 1.3 + y * 0.4)));
                    // The blend weight ramps from 0 at swirl 0.57 to full at about 0.68, so lens
                    // edges fade in.
                    double m = Math.Min(1, (swirl - 0.57) * 9.0);
                    r = Lerp(r, Lerp(30, 120, wn), m);
                    g = Lerp(g, Lerp(70, 190, wn), m); // greener than the board
                    b = Lerp(b, Lerp(28, 70, wn), m);
                }
                int i = (y * N + x) * 4;
                // Bgra32 byte order: b goes to byte 0, and r to byte 2.
                _px[i] = Clamp(b); _px[i + 1] = Clamp(g); _px[i + 2] = Clamp(r); _px[i + 3] = 255;
            }
            var bs = BitmapSource.Create(N, N, 96, 96, PixelFormats.Bgra32, null, _px, N * 4);
            bs.Freeze();
            return bs;
        }

        private static byte Clamp(double v) { return (byte)Math.Max(0, Math.Min(255, v)); }
        private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }
        private static double Hash(int x, int y, int seed)
        {
            // Masking to 24 bits and dividing by 2^24-1 yields a value in [0, 1].
            unchecked { int h = x * 374761393 + y * 668265263 + seed * 2147483647; h = (h ^ (int)((uint)h >> 13)) * 1274126177; return ((uint)((h ^ (int)((uint)h >> 16)) & 0x00FFFFFF)) / 16777215.0; }
        }
        private static double Noise(double x, double y, int seed)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            double xf = x - xi, yf = y - yi;
            xf = xf * xf * (3 - 2 * xf); yf = yf * yf * (3 - 2 * yf);           // smoothstep
            double a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed), c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
            return Lerp(Lerp(a, b, xf), Lerp(c, d, xf), yf);
        }
        private static double Fbm(double x, double y, int octaves, int seed)
        {
            double v = 0, amp = 0.5, norm = 0;
            // Each octave doubles the frequency, halves the weight, and offsets the seed by 101 so
            // the layers differ.
            for (int o = 0; o < octaves; o++) { v += Noise(x, y, seed + o * 101) * amp; norm += amp; x *= 2; y *= 2; amp *= 0.5; }
            // Dividing by the summed weights keeps the result in [0, 1]; for four octaves, norm is
            // 0.9375.
            return v / norm;
        }
    }
}
