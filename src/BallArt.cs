/*
 * Procedurally paints a lumpy, lit ball into a square BGRA byte frame with premultiplied alpha. It
 * also builds two small sprites once when the class loads. RenderBody drives the work: it sizes
 * the frame from Extent, samples the wobbling outline from EdgeR and precomputes noise lattices,
 * dents, sparks and shadow ellipses. It then shades each pixel in a fixed order: lighting, color
 * grading, cast shadows, occlusion, tint and an optional feather overlay. The feather alpha
 * texture is loaded lazily by LoadFeather into static fields shared by every render. All
 * randomness comes from the hashes H, H2 and HashI, so output depends only on the radius, seed,
 * look and feather texture.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Zalbevel
{
    internal static class BallArt
    {
        // ===== Шар: процедурная отрисовка в квадратный BGRA-кадр =====
        //  x вправо, y вверх; свет сверху-слева-спереди, тени от соседей и декора — мягкие эллипсы.
        public const double Pad = 5, ShadowK = 1.5, TexScale = 2;

        /// <summary>
        /// Feather alpha stored as 0..1 floats, row-major, featherN texels per side; null until
        /// LoadFeather first runs.
        /// </summary>
        private static float[] featherA;
        private static int featherN;

        /// <summary>
        /// One outline sample per degree; RenderBody keeps one extra slot so interpolation after
        /// the last sample wraps to the first.
        /// </summary>
        private const int NE = 360;
        /// <summary>
        /// Light direction for diffuse shading and cast-shadow rays; its length is about 1.001, so
        /// dot products with unit normals stay close to cosines.
        /// </summary>
        private const double Lx = -0.47, Ly = 0.62, Lz = 0.63;
        public const double GroundA = 1 - 0.7;
        public const double GroundW = 2.6;
        public const double GroundH = 0.24;

        /// <summary>
        /// Scales the sine of an affine function of i and keeps the fractional part, giving a
        /// repeatable value in [0,1).
        /// </summary>
        private static double H(double i) { double v = Math.Sin(i * 127.1 + 311.7) * 43758.5453; return v - Math.Floor(v); }
        /// <summary>
        /// Periodic value noise over angle a: the circle is cut into f cells, and neighbouring
        /// hashed values are blended with a smoothstep weight. Example: f=7, a=π gives h=3.5, cells
        /// 3 and 4, s=0.5, an even mix.
        /// </summary>
        private static double Pn(double a, int seed, int f)
        {
            double h = a / (Math.PI * 2) * f;
            double f0 = Math.Floor(h), f1 = h - f0; double s = f1 * f1 * (3 - 2 * f1);
            // The floored modulo maps i0=-1 with f=7 to 6, so negative angles and a+2π reuse the
            // same cells and the noise closes seamlessly.
            int i0 = (int)f0; int n = ((i0 % f) + f) % f, n1 = (((i0 + 1) % f) + f) % f;   // floorMod
            return H(n + seed) * (1 - s) + H(n1 + seed) * s;     // Wraparound value noise
        }
        // Радиус контура по углу: шум 7 + 15, редкие выпуклости (k=11) и гармоники k=2,3,5.
        public static double EdgeR(double a, double R, int seed)
        {
            // s raises the noise weight from 0.6 at tiny radii to 1.2 once R reaches 40. n spans
            // about -0.9..1.78, so for R=40 the noise moves the edge by about -1.1..+2.1 units.
            double s = Math.Min(1, R / 40.0);
            double n = (Pn(a, seed, 7) - 0.5) * 1.2 + (Pn(a, seed + 40, 15) - 0.5) * 0.6;
            // Spikes appear only where the frequency-11 noise exceeds 0.78; they add at most 0.88
            // to n and only push outward.
            double sp = Pn(a, seed + 200, 11); if (sp > 0.78) n += (sp - 0.78) * 4;
            // Phases depend only on the seed, so each seed has its own fixed low-frequency shape;
            // the three harmonics together change the radius by at most 4%.
            double ph = H(seed * 1.3 + 5) * Math.PI, ph2 = H(seed * 2.1 + 9) * 2 * Math.PI, ph5 = H(seed * 0.7 + 3) * 2 * Math.PI;
            double r = 0.020 * Math.Cos(2 * (a - ph)) + 0.013 * Math.Cos(3 * a - ph2) + 0.007 * Math.Cos(5 * a - ph5);
            return R * (1 + r) + n * (0.6 + 0.6 * s);
        }
        /// <summary>
        /// Two-dimensional variant of H with a seed term, also returning [0,1).
        /// </summary>
        private static double H2(double x, double y, int seed)
        { double v = Math.Sin(x * 127.1 + y * 311.7 + seed * 74.7) * 43758.5453; return v - Math.Floor(v); }
        private static double Sat(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
        /// <summary>
        /// Clamped smoothstep: 0 at or below e0, 1 at or above e1; e0 and e1 must differ.
        /// </summary>
        private static double Smooth(double e0, double e1, double x) { double t = Sat((x - e0) / (e1 - e0)); return t * t * (3 - 2 * t); }   // clamped

        private static void LoadFeather()
        {
            if (featherA != null) return;
            // On any failure the texture becomes one zero texel; FeatherAt treats n<2 as empty, so
            // the feather simply vanishes instead of throwing on every render.
            try
            {
                Sprite s = Sprite.Res("seam_feather.png", 256);
                featherN = s.W;
                featherA = new float[s.W * s.H];
                // Only byte 3 of each 4-byte pixel, the alpha, is kept.
                for (int i = 0; i < featherA.Length; i++) featherA[i] = s.Px[i * 4 + 3] / 255f;
            }
            catch { featherN = 1; featherA = new float[1]; }
        }
        // Билинейная выборка альфы пера, снаружи текстуры — 0.
        private static double FeatherAt(double u, double v)
        {
            // Texel centers sit at (i+0.5)/n, so u=0.5 on a 256-texel side reads halfway between
            // texels 127 and 128. Neighbours outside the square count as 0, fading the border.
            // featherN is used for both axes, so the texture is read as square.
            int n = featherN;
            double P(int xx, int yy) => xx < 0 || yy < 0 || xx >= n || yy >= n ? 0f : featherA[yy * n + xx];
            if (n < 2) return 0;
            double fx = u * n - 0.5, fy = v * n - 0.5;
            int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
            double a = fx - x, b = fy - y;
            return (P(x, y) * (1 - a) + P(x + 1, y) * a) * (1 - b) + (P(x, y + 1) * (1 - a) + P(x + 1, y + 1) * a) * b;
        }
        /// <summary>
        /// Half-width of the frame in world units: R plus Pad, or 1.2R+1 when the feather is on,
        /// because the feather spans 2.4R. Example R=40: 45 without feather, 49 with it.
        /// </summary>
        public static double Extent(double R, in BallLook l)
        {
            return Math.Max(R + Pad, l.Feather > 0.003 ? R * 1.2 + 1 : 0);
        }
        /// <summary>
        /// Floor by truncation plus a correction for negative non-integers: -0.5 truncates to 0,
        /// which is above it, so it returns -1. Only meaningful within int range.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static int FloorI(double x) { int i = (int)x; return x < i ? i - 1 : i; }

        // Решётка value noise, заранее посчитанная на весь радиус шара.
        private sealed class Lattice
        {
            /// <summary>
            /// val holds hashed corner values for a grid w wide starting at cell (i0, j0). inv is
            /// cells per world unit, and ox, oy shift the grid so different seeds read different
            /// regions of the same seed-0 hash.
            /// </summary>
            private readonly double[] val; private readonly int i0, j0, w;
            private readonly double inv, ox, oy;
            /// <summary>
            /// Covers [-lim, lim] on both axes, plus one extra column and row so Val and Grad can
            /// read their +1 neighbours at the far edge. Example: scale 24, offset 0, lim 46 gives
            /// i from -2 to 2, w=5.
            /// </summary>
            public Lattice(double scale, double offX, double offY, double lim)
            {
                inv = 1 / scale; ox = offX; oy = offY;
                i0 = (int)Math.Floor(-lim * inv + ox); j0 = (int)Math.Floor(-lim * inv + oy);
                int i1 = (int)Math.Floor(lim * inv + ox) + 1, j1 = (int)Math.Floor(lim * inv + oy) + 1;
                w = i1 - i0 + 1; int rows = j1 - j0 + 1; val = new double[w * rows];
                for (int j = 0; j < rows; j++) for (int i = 0; i < w; i++) val[j * w + i] = H2(i0 + i, j0 + j, 0);
            }
            /// <summary>
            /// Smoothstep-weighted bilinear blend of the four surrounding corners; u and v must
            /// stay within ±lim or the index leaves the array.
            /// </summary>
            public double Val(double u, double v)
            {
                double fx = u * inv + ox, fy = v * inv + oy;
                int i = FloorI(fx), j = FloorI(fy);
                double a = fx - i, b = fy - j; int bi = (j - j0) * w + (i - i0);
                double s = a * a * (3 - 2 * a), t = b * b * (3 - 2 * b);
                double A = val[bi], B = val[bi + 1], C = val[bi + w], D = val[bi + w + 1];
                return (A + (B - A) * s) * (1 - t) + (C + (D - C) * s) * t;
            }
            // Производная для нормали
            public void Grad(double u, double v, double amp, ref double gu, ref double gv)
            {
                // Adds amp times the analytic gradient of Val to gu and gv. The smoothstep
                // derivative 6a(1-a) times inv converts lattice units to world units. Each axis
                // differences the corners, weighted by the other axis's smoothstep. Accumulating
                // through ref lets RenderBody sum several octaves in place.
                double fx = u * inv + ox, fy = v * inv + oy;
                int i = FloorI(fx), j = FloorI(fy);
                double a = fx - i, b = fy - j; int bi = (j - j0) * w + (i - i0);
                double s = a * a * (3 - 2 * a), t = b * b * (3 - 2 * b);
                double A = val[bi], B = val[bi + 1], C = val[bi + w], D = val[bi + w + 1];
                double da = 6 * a * (1 - a) * inv, db = 6 * b * (1 - b) * inv;   // smooth'
                gu += amp * da * ((B - A) * (1 - t) + (D - C) * t);
                gv += amp * db * ((C - A) * (1 - s) + (D - B) * s);
            }
        }
        /// <summary>
        /// Integer hash of a cell and seed: multiply-add with wraparound, two xorshift rounds, then
        /// the low 16 bits scaled to [0,1].
        /// </summary>
        private static double HashI(int x, int y, int seed) { uint h = unchecked((uint)(x * 374761393 + y * 668265263 + seed * unchecked((int)2246822519))); h = (h ^ (h >> 13)) * 1274126177u; h = h ^ (h >> 16); return (h & 0xFFFF) / 65535.0; }

        // ===== Проекция шара в квадратный кадр =====
        // Возвращает квадрат size×size (size = ceil(Extent*2*TexScale)) в BGRA, прозрачный снаружи.
        public static byte[] RenderBody(double R, int seed, in BallLook l, out int size, byte[] reuse = null)
        {
            // Must run before any FeatherAt call; after the first frame it returns at once.
            LoadFeather();
            Shadows sh;
            double sc = TexScale;
            double ext = Extent(R, in l);
            // Example: R=40 without feather gives ext 45 and size 180 pixels; the minimum of 2
            // keeps tiny radii from yielding an empty frame.
            size = Math.Max(2, (int)Math.Ceiling(ext * 2 * sc));
            int n = size; double half = n / 2.0;
            byte[] px;
            // Only the n·n·4 bytes this frame uses are cleared, because transparent pixels are
            // skipped below and must already read as zero.
            if (reuse != null && reuse.Length >= n * n * 4) { px = reuse; Array.Clear(px, 0, n * n * 4); }
            else px = new byte[n * n * 4 + n * n];

            // rot turns both the outline lookup and the surface texture, so noise, dents and
            // sparks rotate together with the contour.
            double rot = l.Rot, rc = Math.Cos(rot), rs = Math.Sin(rot);
            // lim bounds every sampled point: the lattices, the spark grid and the row clipping
            // all assume |x| and |y| are at most lim.
            double lim = R + 6, lim2 = lim * lim;
            var edge = new double[NE + 1];
            // Sample e covers angle -π + e degrees; slot NE copies slot 0 so the last interval
            // wraps around.
            for (int e = 0; e < NE; e++) edge[e] = EdgeR(-Math.PI + e * (Math.PI / 180), R, seed);
            edge[NE] = edge[0];

            // Three octaves (24, 9 and 3.6 units per cell) bend the normal; tone, at 13 units,
            // only shifts color. Seed-based offsets choose which part of the shared hash each ball
            // sees.
            var big = new Lattice(24, seed * 0.37, -seed * 0.11, lim);
            var mid = new Lattice(9, seed, 0, lim);
            var fine = new Lattice(3.6, 0, seed, lim);
            var tone = new Lattice(13, 3.1 + seed, 1.7, lim);

            // вмятины
            int dents = (int)Math.Round(R / 7);
            // One dent per 7 units of radius, rounded, so R=40 gives 6. Each dent sits 0.45R–0.95R
            // from the center with a radius of 1.6–3.8.
            var dentX = new double[dents]; var dentY = new double[dents]; var dentInv = new double[dents]; var dentAmp = new double[dents];
            for (int i = 0; i < dents; i++)
            {
                double ang = H(seed * 5 + i * 3.3) * 2 * Math.PI, dist = (0.45 + 0.5 * H(seed + i * 9.1)) * R, rad = 1.6 + H(i * 4.7 + seed) * 2.2;
                dentX[i] = Math.Cos(ang) * dist; dentY[i] = Math.Sin(ang) * dist;
                dentInv[i] = 1 / (rad * rad);
                // Height profile is amp·(1-q)². A hash above 0.35 makes a raised bump of 0.33·rad;
                // otherwise the dent is a hollow of 0.2·rad.
                dentAmp[i] = H(i * 7.1 + seed) > 0.35 ? rad * 0.33 : -rad * 0.2;
            }

            // искры: по одной на ячейку 2.7×2.7, только в редких ячейках
            int cell0 = (int)Math.Floor(-lim / 2.7);
            // cell0 and cells span every 2.7-unit cell touched by [-lim, lim]; the pixel loop uses
            // the same floor, so any point within lim maps to a valid cell.
            int cells = (int)Math.Floor(lim / 2.7) - cell0 + 1;
            var sparkA = new double[cells * cells]; var sparkX = new double[cells * cells]; var sparkY = new double[cells * cells]; var sparkInv = new double[cells * cells];
            for (int cy = 0; cy < cells; cy++) for (int cx = 0; cx < cells; cx++)
            {
                double fx = cell0 + cx, fy = cell0 + cy;
                double hv = H2(fx, fy, seed + 11);
                // Only hash values above 0.86 make a spark. Its strength remaps 0.86..1 to 0..1,
                // and its center falls in the inner 0.2–0.8 of the cell. Its radius of 0.42–0.92
                // is stored as an inverse.
                if (hv <= 0.86) continue;
                int ci = cy * cells + cx;
                sparkA[ci] = (hv - 0.86) / 0.14;
                sparkX[ci] = (fx + 0.2 + 0.6 * H2(fx, fy, seed + 23)) * 2.7;
                sparkY[ci] = (fy + 0.2 + 0.6 * H2(fx, fy, seed + 37)) * 2.7;
                sparkInv[ci] = 1 / (0.42 + 0.5 * H2(fx, fy, seed + 51));
            }

            // направление блика
            double gx = Lx, gy = Ly, gz = 1.63, gl = Math.Sqrt(gx * gx + gy * gy + gz * gz);
            // Specular direction: the light tilted toward the viewer (z 1.63 instead of 0.63),
            // normalized so a dot with a unit normal peaks at 1.
            gx /= gl; gy /= gl; gz /= gl;

            double tR = l.TintR, tG = l.TintG, tB = l.TintB, tBl = l.TintBl;
            // Brightened tint used as a multiplier in Tint, clamped to 0..1; for example a tint of
            // 0.5 becomes 0.635.
            double tcR = Sat(tR * 1.15 + 0.06), tcG = Sat(tG * 1.15 + 0.06), tcB = Sat(tB * 1.15 + 0.06);

            // шар сверху и снизу
            double aR = l.AboveR, aDX = l.AboveDX, aDY = 0;
            // CreaseTop reaches full strength at 0.63 and CreaseBottom at 0.27; smaller values
            // scale the shadows linearly.
            double crease = Sat(l.CreaseTop / 0.63);
            if (crease > 0.005)
            {
                // The ball above is centered 0.84·(aR+R) from this one, so the two overlap. aDY
                // follows from aDX by Pythagoras and is 0 if aDX exceeds that reach. Example:
                // aR=R=40, aDX=0 gives aDY=67.2.
                double reach = (aR + R) * 0.84;
                aDY = Math.Sqrt(Math.Max(0, reach * reach - aDX * aDX));
            }
            double below = Sat(l.CreaseBottom / 0.27);

            sh.nsh = 0;
            // Arrays hold eight slots; nsh starts at 0 and counts the filled ones.
            sh.shX = new double[8]; sh.shY = new double[8]; sh.shRx = new double[8]; sh.shRy = new double[8];
            sh.shA = new double[8]; sh.shC = new double[8]; sh.shS = new double[8];
            // Decor layouts are written for R=50 and scaled by k; flip mirrors their x offsets.
            double k = R / 50;
            double flip = l.Flip < 0 ? -1 : 1;
            double dA = Sat(l.DecorA);
            if (l.Decor == 1)
            {
                // AddShadow drops any shadow past the eighth; at most five are added here.
                AddShadow(((flip * 0.12 - 0.27) * 50 + 1.6) * k, 10.4 * k, 7.6 * k, 7.6 * k, 0.6 * dA, 0, ref sh);
                AddShadow(((flip * 0.12 + 0.27) * 50 + 1.6) * k, 10.4 * k, 7.6 * k, 7.6 * k, 0.6 * dA, 0, ref sh);
                if (l.Style == 1) AddShadow((-flip * 2 + 4) * k, 28 * k, 36 * k, 12 * k, 0.72 * dA, flip * 8, ref sh);
                else if (l.Style == 2) AddShadow((-flip * 3 + 4) * k, 30 * k, 33 * k, 12 * k, 0.72 * dA, flip * 14, ref sh);
                else if (l.Style == 3) AddShadow((-flip * 1 + 4) * k, 31.5 * k, 40 * k, 13 * k, 0.75 * dA, flip * 6, ref sh);
            }
            else if (l.Decor == 2)
            {
                // Three equal shadows in a column; for R=50 and yy=0.4 the center y is
                // 20-3.6=16.4.
                foreach (double yy in new[] { 0.4, 0.06, -0.28 })
                    AddShadow((flip * 5 + 2.4) * k, (yy * 50 - 3.6) * k, 10 * k, 10 * k, 0.62 * dA, 0, ref sh);
            }
            if (l.AboveScarf > 0.004 && crease > 0.005)
            {
                // Scarf shadows are placed relative to the ball above, scaled by its own radius,
                // and fade with crease.
                double ak = aR / 50;
                double sa = Sat(l.AboveScarf) * crease;
                AddShadow(aDX + 3 * ak, aDY - 58 * ak, 49 * ak, 14 * ak, 0.78 * sa, 0, ref sh);
                AddShadow(aDX + 28 * ak, aDY - 65 * ak, 12 * ak, 24 * ak, 0.62 * sa, -6, ref sh);
            }
            bool feather = l.Feather > 0.003;
            double ground = l.Ground > 0.005 ? l.Ground : 0;

            for (int iy = 0; iy < n; iy++)
            {
                // Pixel centers in world units with y flipped upward: row 0 of a 180-pixel frame
                // is y=44.75.
                double y = -(iy + 0.5 - half) / sc;
                int x0 = 0, x1 = n - 1;
                // Without feather, only the span inside the lim circle is visited, with a pixel of
                // slack, and rows wholly outside are skipped. With feather, whole rows run because
                // the feather reaches past lim.
                if (!feather)
                {
                    double q0 = lim2 - y * y;
                    if (q0 <= 0) continue;
                    double reach = Math.Sqrt(q0) * sc;
                    x0 = Math.Max(0, (int)Math.Floor(half - reach) - 1);
                    x1 = Math.Min(n - 1, (int)Math.Ceiling(half + reach));
                }
                for (int ix = x0; ix <= x1; ix++)
                {
                    double x = (ix + 0.5 - half) / sc;
                    double oR = 0, oG = 0, oB = 0, oA = 0;
                    double d2 = x * x + y * y;
                    if (d2 <= lim2)
                    {
                        double d = Math.Sqrt(d2);
                        // Angle relative to rot, turned into a fraction of a turn and wrapped with
                        // FloorI for any rot, then into degrees; the clamp catches fe rounding to
                        // 360.
                        double t = (Math.Atan2(y, x) - rot + Math.PI) * (0.5 / Math.PI);
                        double fe = (t - FloorI(t)) * 360;
                        int ei = (int)fe;
                        if (ei >= NE) ei = NE - 1;
                        double er = edge[ei] + (edge[ei + 1] - edge[ei]) * (fe - ei);
                        // Antialiased coverage: 1 when the point is at least 0.55 inside the
                        // outline, 0 once it is 0.9 outside, smoothstep between.
                        double cover = Smooth(-0.9, 0.55, er - d);
                        if (cover > 0)
                        {
                            // The base normal treats the ball as a sphere of the local outline
                            // radius. Clamping rr to 0.985 keeps nz above about 0.12, so rim
                            // pixels still face the viewer slightly.
                            double nx = x / er, ny = y / er;
                            double rr = nx * nx + ny * ny;
                            if (rr > 0.985) rr = 0.985;
                            double nz = Math.Sqrt(1 - rr);
                            // Texture coordinates are rotated by rot so the surface detail stays
                            // fixed on the turning ball.
                            double u = x * rc + y * rs, v = -x * rs + y * rc;
                            double gu = 0, gv = 0;
                            big.Grad(u, v, 2.6, ref gu, ref gv);
                            mid.Grad(u, v, 0.95, ref gu, ref gv);
                            fine.Grad(u, v, 0.3, ref gu, ref gv);
                            for (int i = 0; i < dents; i++)
                            {
                                double ddx = u - dentX[i], ddy = v - dentY[i];
                                double q = (ddx * ddx + ddy * ddy) * dentInv[i];
                                if (q < 1)
                                {
                                    // Gradient of amp·(1-q)² with q=r²/rad²: -4·amp·(1-q)/rad²
                                    // times the offset, added like the lattice gradients.
                                    double f = -4 * dentAmp[i] * (1 - q) * dentInv[i];
                                    gu += f * ddx; gv += f * ddy;
                                }
                            }
                            // The height gradient is rotated back to frame axes, tilts the normal
                            // against the slope at strength 0.6, and the result is renormalized.
                            double wx = gu * rc - gv * rs, wy = gu * rs + gv * rc;
                            double hx = nx - wx * 0.6, hy = ny - wy * 0.6;
                            double inv = 1 / Math.Sqrt(hx * hx + hy * hy + nz * nz);
                            hx *= inv; hy *= inv; double hz = nz * inv;
                            // Smoothed diffuse term: points facing slightly past 90° from the
                            // light still read 0, and a dot of 1 gives lit about 0.98.
                            double lit = Smooth(-0.12, 1.1, hx * Lx + hy * Ly + hz * Lz);

                            // палитра по освещённости: тень → полутон → свет
                            double cR, cG, cB;
                            // Three linear ramps joined at lit 0.4 and 0.75; each segment ends on
                            // the next one's start color, so there are no jumps.
                            if (lit < 0.4)
                            {
                                double t1 = lit * 2.5;
                                cR = 0.49 + 0.28 * t1; cG = 0.585 + 0.25 * t1; cB = 0.845 + (0.95 - 0.845) * t1;
                            }
                            else if (lit < 0.75)
                            {
                                double t2 = (lit - 0.4) * 2.857142857142857;
                                cR = 0.77 + (0.938 - 0.77) * t2; cG = 0.835 + (0.957 - 0.835) * t2; cB = 0.95 + (0.995 - 0.95) * t2;
                            }
                            else
                            {
                                double t3 = (lit - 0.75) * 4;
                                cR = 0.938 + (1 - 0.938) * t3; cG = 0.957 + (1 - 0.957) * t3; cB = 0.995 + (1 - 0.995) * t3;
                            }
                            // Gaussian centered at lit 0.36 with width 0.17 (5.882 = 1/0.17),
                            // adding a slight green-blue along the terminator. It is skipped
                            // beyond three widths, where it falls below exp(-9).
                            double bump = (lit - 0.36) * 5.88235294117647;
                            if (bump > -3 && bump < 3)
                            {
                                bump = Math.Exp(-bump * bump);
                                cR += 0.012 * bump; cG += 0.03 * bump; cB += 0.038 * bump;
                            }
                            double tn = tone.Val(u, v) - 0.5;
                            cR += tn * 0.05; cG += tn * 0.045; cB += tn * 0.03;
                            // Downward-facing normals pick up a pale bounce color, strongest on
                            // the underside and weaker where already lit.
                            if (hy < 0)
                            {
                                double up = hy < -1 ? 1 : -hy;
                                up = up * up * (1 - 0.6 * lit) * 0.42;
                                cR += (0.87 - cR) * up; cG += (0.92 - cG) * up; cB += (0.995 - cB) * up;
                            }
                            // rim is 0 facing the viewer and about 0.88 at the clamped edge. It
                            // darkens by at most about 3% and adds a cool rim light, mainly on the
                            // unlit side.
                            double rim = 1 - nz;
                            double dk = 1 - 0.04 * rim * rim;
                            cR *= dk; cG *= dk; cB *= dk;
                            rim = rim * rim * Math.Sqrt(rim) * (1 - lit) * 0.13;
                            cR += (0.83 - cR) * rim; cG += (0.9 - cG) * rim; cB += (1 - cB) * rim;
                            // The power works out to spec^22·0.3; the 0.6 cutoff skips values
                            // where 0.6^22 is only about 1e-5.
                            double spec = hx * gx + hy * gy + hz * gz;
                            if (spec > 0.6)
                            {
                                double s2 = spec * spec, s4 = s2 * s2;
                                spec = s4 * s4 * (s4 * s4) * s4 * s2 * 0.3;
                                cR += (1 - cR) * spec; cG += (1 - cG) * spec; cB += (1 - cB) * spec;
                            }
                            // Monochrome grain of ±0.008 per texture cell 1/2.2 units wide.
                            double grain = (HashI(FloorI(u * 2.2), FloorI(v * 2.2), seed) - 0.5) * 0.016;
                            cR += grain; cG += grain; cB += grain;
                            // Same cell mapping as the spark table; |u| and |v| at most lim keep
                            // the index in range.
                            int cell = (FloorI(v * (1 / 2.7)) - cell0) * cells + (FloorI(u * (1 / 2.7)) - cell0);
                            double spk = sparkA[cell];
                            if (spk > 0)
                            {
                                double sx0 = u - sparkX[cell], sy0 = v - sparkY[cell];
                                double sd = Math.Sqrt(sx0 * sx0 + sy0 * sy0) * sparkInv[cell];
                                if (sd < 1)
                                {
                                    // Quadratic falloff from the spark center, brighter on lit
                                    // areas.
                                    double sa = (1 - sd) * (1 - sd) * (0.22 + 0.45 * lit) * spk;
                                    cR += (1 - cR) * sa; cG += (1 - cG) * sa; cB += (1 - cB) * sa;
                                }
                            }
                            // Clamped before the multiplicative shadows below.
                            cR = Sat(cR); cG = Sat(cG); cB = Sat(cB);

                            if (crease > 0.005 || below > 0.005)
                            {
                                // z is this point's depth on a true sphere of radius R, or 0
                                // outside it, placing shadow sources in 3-D.
                                double zz = R * R - d2;
                                double z = zz > 0 ? Math.Sqrt(zz) : 0;
                                if (crease > 0.005)
                                {
                                    double ax = aDX - x, ay = aDY - y, az = -z;
                                    // The ball above is a sphere at depth 0, and along is how far
                                    // its center lies toward the light. Only a positive along can
                                    // cast: off is the ray-to-center distance. The shadow is full
                                    // within 0.55·aR and fades out by 1.08·aR plus 0.34 per unit
                                    // along, so the penumbra widens with distance.
                                    double along = ax * Lx + ay * Ly + az * Lz;
                                    double dist = Math.Sqrt(ax * ax + ay * ay + az * az);
                                    double cast = 0;
                                    if (along > 0)
                                    {
                                        double qx = ax - along * Lx, qy = ay - along * Ly, qz = az - along * Lz;
                                        double off = Math.Sqrt(qx * qx + qy * qy + qz * qz);
                                        cast = 1 - Smooth(aR * 0.55, aR * 1.08 + 0.34 * along, off);
                                    }
                                    // Contact darkening is 0.75 within aR and decays by a factor e
                                    // every 0.3·aR beyond. It is joined with cast as a union and
                                    // scaled by crease; red darkens most, so shadows turn bluish.
                                    double near = (dist > aR ? Math.Exp(-(dist - aR) / (0.3 * aR)) : 1) * 0.75;
                                    double shd = Sat(cast * 0.82 + near * (1 - cast * 0.82)) * crease;
                                    cR *= 1 - 0.48 * shd; cG *= 1 - 0.38 * shd; cB *= 1 - 0.13 * shd;
                                }
                                if (below > 0.005)
                                {
                                    // Same contact falloff toward the ball below, with decay
                                    // length 0.28R and peak 0.7·below.
                                    double bx = l.BelowDX - x, by = l.BelowDY - y;
                                    double bd = Math.Sqrt(bx * bx + by * by + z * z);
                                    double bs = (bd > l.BelowR ? Math.Exp(-(bd - l.BelowR) / (0.28 * R)) : 1) * 0.7 * below;
                                    cR *= 1 - 0.38 * bs; cG *= 1 - (1 - 0.7) * bs; cB *= 1 - (1 - 0.9) * bs;
                                }
                            }

                            double occ = 0;
                            // Ground occlusion is 0.34·ground at the bottom (y=-R) and falls by a
                            // factor e every 0.15R upward.
                            if (ground > 0) occ = Math.Exp(-(y + R) / (0.15 * R)) * 0.34 * ground;
                            for (int i = 0; i < sh.nsh; i++)
                            {
                                double ox = x - sh.shX[i], oy = y - sh.shY[i];
                                // The offset is rotated into the ellipse frame and scaled by the
                                // stored inverse radii; inside, the weight is (1-q2)² times the
                                // shadow alpha.
                                double ex = (ox * sh.shC[i] + oy * sh.shS[i]) * sh.shRx[i];
                                double ey = (-ox * sh.shS[i] + oy * sh.shC[i]) * sh.shRy[i];
                                double q2 = ex * ex + ey * ey;
                                if (q2 < 1)
                                {
                                    double w = (1 - q2) * (1 - q2) * sh.shA[i];
                                    // Union of occlusions: occ + w - occ·w stays in 0..1 when both
                                    // are, and the order of shadows does not matter.
                                    occ = occ + w - occ * w;
                                }
                            }
                            if (occ > 0.002)
                            {
                                cR *= 1 - 0.5 * occ; cG *= 1 - 0.4 * occ; cB *= 1 - 0.14 * occ;
                            }
                            // Tint height is the look's Height plus the local y.
                            if (tBl > 0.001) Tint(ref cR, ref cG, ref cB, l.Height + y, tBl, tR, tG, tB, tcR, tcG, tcB);
                            // Premultiplied output: color scaled by coverage, alpha equal to
                            // coverage.
                            oR = cR * cover; oG = cG * cover; oB = cB * cover; oA = cover;
                        }
                    }
                    if (feather)
                    {
                        double fx = x - l.BelowDX, fy = y - l.BelowDY;
                        // The feather is masked to the circle of the ball below, antialiased over
                        // about one pixel by the ·sc+0.5 ramp.
                        double inside = Sat((l.BelowR - Math.Sqrt(fx * fx + fy * fy)) * sc + 0.5);
                        if (inside > 0)
                        {
                            double fspan = R * 2.4;
                            // The feather texture spans 2.4R centered on the ball, with v flipped
                            // because texture rows run downward; Extent's 1.2R+1 leaves room for
                            // it.
                            double fa = FeatherAt(x / fspan + 0.5, 0.5 - y / fspan) * l.Feather * inside;
                            if (fa > 0.001)
                            {
                                double fr = 168 / 255.0, fg = 174 / 255.0, fb = 205 / 255.0;
                                if (tBl > 0.001) Tint(ref fr, ref fg, ref fb, l.Height + y, tBl, tR, tG, tB, tcR, tcG, tcB);
                                // Premultiplied over-blend that puts the feather on top of the
                                // body.
                                oR = fr * fa + oR * (1 - fa);
                                oG = fg * fa + oG * (1 - fa);
                                oB = fb * fa + oB * (1 - fa);
                                oA = fa + oA * (1 - fa);
                            }
                        }
                    }
                    // Transparent pixels keep the zeros left by the clear or the new array.
                    if (!(oA > 0)) continue;
                    int o = (iy * n + ix) * 4;
                    // Bytes go in B, G, R, A order, rounded to nearest.
                    px[o] = (byte)(Sat(oB) * 255 + 0.5);
                    px[o + 1] = (byte)(Sat(oG) * 255 + 0.5);
                    px[o + 2] = (byte)(Sat(oR) * 255 + 0.5);
                    px[o + 3] = (byte)(Sat(oA) * 255 + 0.5);
                }
            }
            return px;
        }
        // Подкрашивание: сильнее внизу, слабеет к высоте 160.
        private static void Tint(ref double r, ref double g, ref double b, double y, double bl, double er, double eg, double eb, double tcr, double tcg, double tcb)
        {
            // Strength is 0.5·bl at height 0 or below, easing to 0.25·bl at 160 and above.
            // Example: bl=1, y=0, r=0.8, tcr=0.635 gives 0.8+(0.508-0.8)·0.5=0.654, then a 5% pull
            // toward the raw tint.
            double k = bl * (0.5 - 0.25 * Smooth(0, 160, y));
            r += (r * tcr - r) * k;
            g += (g * tcg - g) * k;
            b += (b * tcb - b) * k;
            double m = k * 0.1;
            r += (er - r) * m;
            g += (eg - g) * m;
            b += (eb - b) * m;
        }

        /// <summary>
        /// Both sprites are built once when the class loads.
        /// </summary>
        public static readonly Sprite Shadow = MakeShadow();
        /// <summary>
        /// 48×40 soft ellipse: the path gradient runs from a translucent blue center at alpha 0.42
        /// to a fully transparent edge.
        /// </summary>
        public static readonly Sprite Dent = Sprite.Draw(48, 40, g =>
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var gp = new GraphicsPath())
            { gp.AddEllipse(0, 0, 48, 40);
              using (var pb = new PathGradientBrush(gp) { CenterColor = C(70, 95, 160, 0.42), SurroundColors = new[] { C(70, 95, 160, 0) } })
                  g.FillPath(pb, gp); }
        });
        /// <summary>
        /// (1-t²)² for t below 1, else 0: 1 at the center, 0.5625 at t=0.5, 0 at the edge.
        /// </summary>
        public static double Soft(double t) { if (t >= 1) return 0; double q = 1 - t * t; return q * q; }
        private static Sprite MakeShadow()
        {
            // 96×96 radial falloff; the three color bytes are scaled by the same factor as byte 3,
            // the alpha, so pixels are premultiplied.
            var px = new byte[96 * 96 * 4];
            for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
            { double dx = (x + 0.5 - 48) / 48.0, dy = (y + 0.5 - 48) / 48.0;
              double a = Soft(Math.Sqrt(dx * dx + dy * dy)); int i = (y * 96 + x) * 4;
              px[i + 0] = (byte)Math.Round(82 * a); px[i + 1] = (byte)Math.Round(33 * a); px[i + 2] = (byte)Math.Round(26 * a); px[i + 3] = (byte)Math.Round(255 * a);
            }
            return new Sprite(96, 96, px);
        }
        /// <summary>
        /// Takes 0..255 channels and a 0..1 alpha; alpha is clamped at both ends, channels only
        /// from above.
        /// </summary>
        private static Color C(double r, double g, double b, double a = 1) => Color.FromArgb((int)Math.Round(Math.Max(0.0, Math.Min(1.0, a)) * 255), (int)Math.Round(Math.Min(255.0, r)), (int)Math.Round(Math.Min(255.0, g)), (int)Math.Round(Math.Min(255.0, b)));

        // Добавляет повёрнутую эллиптическую тень (не больше восьми на кадр).
        private static void AddShadow(double x, double y, double rx, double ry, double al, double deg, ref Shadows a)
        {
            // Faint shadows (alpha up to 0.004) are also skipped. Radii are stored inverted and
            // the angle as cosine and sine, so the pixel loop needs no division or trig.
            if (al <= 0.004 || a.nsh >= 8) return;
            a.shX[a.nsh] = x; a.shY[a.nsh] = y; a.shRx[a.nsh] = 1 / rx; a.shRy[a.nsh] = 1 / ry;
            a.shA[a.nsh] = al; a.shC[a.nsh] = Math.Cos(deg * Math.PI / 180); a.shS[a.nsh] = Math.Sin(deg * Math.PI / 180); a.nsh++;
        }
        /// <summary>
        /// Passed by ref so that AddShadow's nsh increments persist.
        /// </summary>
        private struct Shadows
        {
            /// <summary>
            /// nsh counts the filled slots; every array shares the same slot index.
            /// </summary>
            public int nsh;
            public double[] shX, shY, shRx, shRy, shA, shC, shS;
        }
    }
}
