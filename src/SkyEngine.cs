/*
 * Two pieces of an animated globe. GlobeFrames loads one packed resource holding a table of
 * encoded images and decodes a frame on request, keeping only the most recent one. GlobeFx is a
 * fixed 280×280 element that draws a glow below the globe, twinkling sparks and three layers of
 * drifting flakes, all computed from its public fields and time value T. Those are plain fields,
 * so assigning them does not by itself cause a redraw.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zalbevel {
    /// <summary>
    /// Frame store over one byte array; a missing or malformed resource leaves Count at 0 and Get
    /// then returns null.
    /// </summary>
    internal sealed class GlobeFrames {
        private readonly byte[] data;
        /// <summary>
        /// Absolute start offset and byte length of each frame inside data.
        /// </summary>
        private readonly int[] off, len;
        public readonly int Count;
        /// <summary>
        /// Single-entry cache: asking again for the same index returns the same frozen bitmap.
        /// </summary>
        private BitmapSource last;
        private int lastI = -1;

        public GlobeFrames(string res) {
            try {
                using (Stream s = Res.Stream(res)) {
                    if (s == null) return;
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    data = ms.ToArray();
                }
                // Expected layout: the four bytes W, F, V, 1, an int32 frame count, then one pair
                // of int32 per frame (offset from the end of the table, length), in the byte order
                // BitConverter uses.
                if (data.Length < 8 || data[0] != 'W' || data[1] != 'F' || data[2] != 'V' || data[3] != '1') { data = null; return; }
                int n = BitConverter.ToInt32(data, 4);
                off = new int[n]; len = new int[n];
                // End of the table: with 10 frames it is 8 + 80 = 88, so a stored offset of 0
                // becomes 88.
                int b = 8 + n * 8;
                for (int i = 0; i < n; i++) { off[i] = b + BitConverter.ToInt32(data, 8 + i * 8); len[i] = BitConverter.ToInt32(data, 12 + i * 8); }
                Count = n;
            } catch { data = null; Count = 0; }
        }

        public BitmapSource Get(int i) {
            if (Count == 0) return null;
            // Out-of-range indexes are clamped to the first or last frame.
            i = Math.Max(0, Math.Min(Count - 1, i));
            if (i == lastI) return last;
            try {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                // The stream wraps a slice of the shared array without copying; OnLoad decodes
                // during EndInit, and Freeze makes the bitmap usable from other threads.
                bmp.StreamSource = new MemoryStream(data, off[i], len[i], false);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                lastI = i; last = bmp; return bmp;
            } catch { return last; }
        }
    }

    internal sealed class GlobeFx : FrameworkElement {
        public double T;
        /// <summary>
        /// Opacity of each of the three flake layers, further scaled by the breathing factor and
        /// Dim.
        /// </summary>
        public readonly double[] LayerOp = new double[3];
        public double Fire;
        public double Spark;
        public double Dim = 1;
        public bool Live;

        /// <summary>
        /// x is the start position in percent of the width, s the diameter, d the fall period, dl
        /// the time offset, dx the sideways drift over one fall, sd the wobble period factor, a the
        /// wobble amplitude, b the brush index.
        /// </summary>
        private struct Flake { public double x, s, d, dl, dx, sd, a; public int b; }

        private struct Rng { public double seed; }

        /// <summary>
        /// Linear congruential generator returning values in [0, 1); the fixed seed gives the same
        /// flakes on every run.
        /// </summary>
        private static double NextRandom(ref Rng rng) { rng.seed = (rng.seed * 9301 + 49297) % 233280; return rng.seed / 233280; }

        private static Flake[] MakeLayer(int n, double smin, double smax, double dmin, double dmax, double w0, double w1, double amp, ref Rng rng) {
            Flake[] o = new Flake[n];
            for (int i = 0; i < n; i++) {
                // One draw sets opacity, size and period together, so larger flakes are also
                // brighter and fall faster.
                double r = NextRandom(ref rng);
                double op = 0.45 + r * 0.50;
                double sz = smin + r * (smax - smin);
                o[i] = new Flake
                {
                    x = NextRandom(ref rng) * 120 - (w0 > 40 ? 40 : 10),
                    s = sz,
                    b = Math.Max(0, Math.Min(5, (int)((op - 0.45) / 0.10))),
                    d = dmax - r * (dmax - dmin),
                    dl = -NextRandom(ref rng) * dmax,
                    dx = w0 + NextRandom(ref rng) * (w1 - w0),
                    sd = 1.8 + NextRandom(ref rng) * 2.4,
                    a = amp * (0.4 + NextRandom(ref rng) * 0.6)
                };
            }
            return o;
        }

        private static readonly Flake[][] layers;
        private static readonly Brush[] flakeBr = new Brush[6];
        private static readonly Brush fireBr, sparkBr;
        private static readonly (double x, double y, double p)[] sparks;

        static GlobeFx() {
            for (int i = 0; i < 6; i++) {
                // Centre alpha steps from 0.45 to 0.95 of 255, matching the six buckets chosen in
                // MakeLayer.
                byte op = (byte)(255 * (0.45 + i * 0.10));
                RadialGradientBrush rg = new RadialGradientBrush();
                rg.GradientStops.Add(new GradientStop(Color.FromArgb(op, 255, 255, 255), 0.0));
                rg.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(op * 0.8), 255, 255, 255), 0.55));
                rg.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0));
                rg.Freeze(); flakeBr[i] = rg;
            }
            RadialGradientBrush fr = new RadialGradientBrush
            {
                GradientStops = { new GradientStop(Color.FromArgb(153, 255, 150, 60), 0), new GradientStop(Color.FromArgb(0, 255, 120, 40), 1) }
            };
            fr.Freeze(); fireBr = fr;
            RadialGradientBrush sr = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(255, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(200, 204, 230, 255), 0.3),
                    new GradientStop(Color.FromArgb(0, 204, 230, 255), 1)
                }
            };
            sr.Freeze(); sparkBr = sr;

            Rng c = new Rng { seed = 11 };
            // Layers of 14, 28 and 48 flakes; the last is small, fast and drifts 110..170 sideways
            // per fall.
            layers = new[] { MakeLayer(14, 3, 7, 12, 18, -10, 10, 16, ref c), MakeLayer(28, 2.5, 6.5, 6.5, 10, -16, 16, 10, ref c), MakeLayer(48, 2, 5.5, 1.6, 2.8, 110, 170, 4, ref c) };
            sparks = new (double, double, double)[6];
            for (int i = 0; i < 6; i++) {
                double f = i * 2.399;
                // Sparks sit between 0.15 and 0.85 across and 0.12 and 0.62 down, with periods
                // cycling 1.6, 2.5, 3.4.
                sparks[i] = (0.15 + 0.7 * (0.5 + 0.5 * Math.Sin(f * 3.1)), 0.12 + 0.5 * (0.5 + 0.5 * Math.Cos(f * 1.7)), 1.6 + (i % 3) * 0.9);
            }
        }

        public GlobeFx() {
            Width = 280; Height = 280; IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc) {
            double W = 280, H = 280;	// sky-local coordinates

            if (Fire > 0.01) {	// the fire breath under the globe
                // The product of sines lies in [-1, 1], so the glow pulses between 0.5 and 1.0 of
                // Fire; its centre at H × 1.08 lies below the box, showing only the top of the
                // ellipse.
                double surge = 0.75 + 0.25 * Math.Sin(T * 3.4) * Math.Sin(T * 1.3 + 1);
                dc.PushOpacity(Fire * surge);
                dc.DrawEllipse(fireBr, null, new Point(W / 2, H * 0.83 + H * 0.25), W * 0.38, H * 0.25);
                dc.Pop();
            }
            if (Spark > 0.01) {	// sparks around the globe
                foreach (var s in sparks) {
                    // Each spark's opacity swings between 0.1 and 1.0 of Spark over its own
                    // period.
                    dc.PushOpacity(Spark * (0.55 + 0.45 * Math.Sin(2 * Math.PI * T / s.p)));
                    dc.DrawEllipse(sparkBr, null, new Point(s.x * W, s.y * H), 4, 4);
                    dc.Pop();
                }
            }

            // When Live, flake opacity breathes between 0.45 and 1.0 with period 9 in T, starting
            // at the low point.
            double prim = Live ? (0.45 + 0.55 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * T / 9.0))) : 1.0;
            for (int k = 0; k < 3; k++) {
                double op = LayerOp[k] * prim * Dim;
                if (op < 0.01) continue;
                dc.PushOpacity(op);
                foreach (Flake f in layers[k]) {
                    // Phase within the fall cycle; C# % keeps the sign, hence the correction. T =
                    // 0, dl = -5, d = 10 gives u = 0.5.
                    double u = ((T - f.dl) / f.d) % 1; if (u < 0) u += 1;
                    double wob = f.a * Math.Sin(2 * Math.PI * T / (2 * f.sd));
                    double xx = f.x / 100 * W + f.dx * u + wob;
                    // Flakes travel from y = -16 to 300, entering above the box and leaving below
                    // it.
                    double yy = -16 + u * (H + 36);
                    dc.DrawEllipse(flakeBr[f.b], null, new Point(xx, yy), f.s / 2, f.s / 2);
                }
                dc.Pop();
            }
        }
    }
}
