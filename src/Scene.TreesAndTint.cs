/*
 * Draws desk trees with lights, ornaments, a topper star and gifts, stores them in settings as one
 * delimited string per screen, and eases a wall-derived tint that recolors the drift and ball
 * gradients. DrawTrees builds a local put closure that places every sprite relative to the tree
 * base, sharing one grow-in scale, fade and shake rotation. UpdateTrees loads trees once the scene
 * width is above 10 and throttles saves while drifts are on. StepTint polls WallTint every 15
 * frames, recomputes targets when its version changes, eases current values toward them, and
 * rebuilds tinted gradients only after they move more than 0.006 from the last build.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Zalbevel
{
    internal sealed partial class Scene
    {
        /// <summary>
        /// Threshold on the eased blend (and auto weight, for drifts) below which a tinted gradient
        /// is set to null and the plain one is used.
        /// </summary>
        private const double BallTintT = 0.002;

        private void DrawTrees(IGfx g)
        {
            for (int i = 0; i < trees.Count; i++)
            {
                DeskTree t = trees[i];
                double bx = TreeBase(t);
                double ex = t.W, eh = t.H;
                // Grow-in takes 0.45 s with a cubic ease-out, so sc runs from 0.6 to 1. For
                // example, at 0.225 s a=0.5, e=0.875 and sc=0.95. Opacity reaches full after 0.35
                // s.
                double a = Math.Min(1.0, (T - t.Born) / 0.45);
                double e = 1.0 - Math.Pow(1.0 - a, 3);
                double sc = 0.6 + 0.4 * e;
                double alpha = Math.Min(1.0, (T - t.Born) / 0.35);
                double ang = ShakeAngle(t);
                double ca = Math.Cos(ang), sa = Math.Sin(ang);
                // Radians to degrees, using 57.3 as the factor.
                float deg = (float)(ang * 57.3);
                bool px = pixelOn;
                // (lx, ly) is an offset from the tree's base centre with y pointing up. It is
                // scaled by sc, flipped to screen y, rotated by the shake angle about (t.X, bx),
                // then drawn with anchor fractions ax, ay of the scaled size, rotated about that
                // point.
                Action<Sprite, double, double, double, double, double, double, double, float> put = (bs, lx, ly, sw, sh, ax, ay, op, extraRot) =>
                {
                    double sx = lx * sc, sy = -ly * sc;
                    float cx = (float)(t.X + sx * ca - sy * sa);
                    float cy = (float)(bx + sx * sa + sy * ca);
                    float w = (float)(sw * sc), h = (float)(sh * sc);
                    g.Sprite(bs, cx - (float)(ax * w), cy - (float)(ay * h), w, h, (float)(op * alpha), deg + extraRot, cx, cy);
                };
                // The body is centred at half height, so its bottom edge sits on the base; pixel
                // mode swaps in the pixel sprite.
                put(px ? Spr.PxTree : TreeArt.Tree, 0.0, eh / 2, ex, eh, 0.5, 0.5, 1.0, 0f);
                // A negative Tinsel value means none, and tinsel is never drawn in pixel mode.
                if (t.Tinsel >= 0 && !px) put(TreeArt.Tinsel((int)eh, t.Tinsel), 0.0, eh / 2, ex, eh, 0.5, 0.5, 1.0, 0f);
                if (t.Lights)
                {
                    // Seven rows of bulbs, given as fractions of the tree height.
                    double[] levels = { 0.2, 0.31, 0.42, 0.53, 0.64, 0.75, 0.85 };
                    int idx = 0;
                    for (int L = 0; L < levels.Length; L++)
                    {
                        double half = t.HalfWidth(levels[L]) * 0.92;
                        // One bulb per about 15 px of row width, with at least 2 so that per - 1
                        // is never zero. For example, half=60 gives 120/15 = 8 bulbs.
                        int per = Math.Max(2, (int)(half * 2 / 15));
                        for (int k = 0; k < per; k++)
                        {
                            // Spreads bulbs evenly from -half to +half; odd rows shift 1.5 px
                            // right so the rows do not line up.
                            double lx = -half + 2 * half * k / (per - 1) + (L % 2 == 0 ? 0 : 1.5);
                            double ly = levels[L] * eh + Math.Sin(k * 1.3) * 2;
                            uint c = TreeArt.Argb(idx + L);
                            // The twinkle phase follows the running bulb index across rows. The
                            // glow opacity bl*1.6 stays between 0.32 and 0.96.
                            double ph = 0.5 + 0.5 * Math.Sin(T * 1.7 + (idx) * 1.3);
                            double bl = 0.2 + 0.4 * ph;
                            // Masking with 0xFFFFFF drops the alpha byte, so the glow is keyed by
                            // RGB only.
                            put(Spr.Glow(c & 0xFFFFFFu), lx, ly, 16, 16, 0.5, 0.5, Math.Min(1.0, bl * 1.6), 0f);
                            put(Spr.Dot, lx, ly, 4, 4, 0.5, 0.5, 1.0, 0f);
                            idx++;
                        }
                    }
                }
                // Ornaments grow out.
                double ornUnit = eh * 0.062;
                // Ornament offsets are fractions of tree width and height. Each ornament grows in
                // over 0.25 s with a quadratic ease-out.
                for (int k = 0; k < t.Orns.Count; k++)
                {
                    TreeOrn o = t.Orns[k];
                    double a2 = Math.Min(1.0, (T - o.Born) / 0.25);
                    double e2 = 1 - (1 - a2) * (1 - a2);
                    double sc2 = 0.6 + 0.4 * e2;
                    double lx = o.Dx * ex, ly = o.Dy * eh;
                    // Tree shake: a little extra wobble while it is shaking.
                    double extraRot = 0; double sAge = T - t.ShakeT;
                    // The wobble lasts 0.77 s: one and a half sine cycles fading linearly from
                    // 0.28 rad. Even and odd ornaments swing opposite ways.
                    if (sAge >= 0 && sAge < 0.77)
                    {
                        double s = Math.Sin(sAge / 0.77 * Math.PI * 3) * (1 - sAge / 0.77) * 0.28;
                        extraRot = ((k % 2 == 0) ? 1 : -1) * s * 57.3;
                    }
                    // Kind 0 ornaments also get a twinkling halo three ornament units wide, faded
                    // in with e2.
                    if (o.Kind == 0)
                    {
                        double ph = 0.5 + 0.5 * Math.Sin(T * 1.7 + k * 1.3), bl2 = 0.2 + 0.4 * ph;
                        put(Spr.Glow(TreeArt.Argb(o.Color) & 0xFFFFFFu), lx, ly, ornUnit * 3, ornUnit * 3, 0.5, 0.5, bl2 * 0.9 * e2, 0f);
                    }
                    SizeF s2 = TreeArt.OrnSize(o.Kind, (float)ornUnit);
                    // Kind 2 is anchored near its top edge, so it hangs below its point; other
                    // kinds are centred.
                    put(TreeArt.Orn(o.Kind, o.Color), lx, ly, s2.Width * sc2, s2.Height * sc2, 0.5, o.Kind == 2 ? 0.1 : 0.5, e2, (float)extraRot);
                }
                // The topper star glows even when empty.
                if (!px)
                {
                    // Star glow at 97.5% of the height, pulsing between 0.25 and 0.65 opacity; the
                    // star itself is 14% of the height.
                    put(Spr.Glow(0xFFD94Du), 0.0, eh * 0.975, eh * 0.42, eh * 0.42, 0.5, 0.5, 0.45 + 0.2 * Math.Sin(T * 2), 0f);
                    put(TreeArt.Star, 0.0, eh * 0.975, eh * 0.14, eh * 0.14, 0.5, 0.5, 1.0, 0f);
                }
                // Gifts stand on their bottom edge 1 px above the base, at a horizontal fraction
                // of the tree width, and grow from 60% to 100% size.
                foreach (TreeOrn o in t.Gifts)
                {
                    double a3 = Math.Min(1.0, (T - o.Born) / 0.25);
                    double e3 = 1 - (1 - a3) * (1 - a3);
                    // Kind 0 is 26x22, kind 1 is 32x26 and any other kind is 22x32.
                    double gw = o.Kind == 0 ? 26 : o.Kind == 1 ? 32 : 22;
                    double gh = o.Kind == 0 ? 22 : o.Kind == 1 ? 26 : 32;
                    put(Spr.Gift(o.Color), o.Dx * ex, 1.0, gw * (0.6 + 0.4 * e3), gh * (0.6 + 0.4 * e3), 0.5, 1.0, e3, 0f);
                }
            }
        }

        private void UpdateTrees(double dt)
        {
            // Waits for W above 10 because LoadTrees multiplies the stored X fractions by W.
            if (!treesLoaded && W > 10) LoadTrees();
            if (!driftsOn) return;
            treeSaveAcc += dt;
            // The accumulator keeps growing while nothing changes, so an edit after a quiet spell
            // saves on the next update. A tree being dragged holds the save back until it is
            // released.
            if (treesDirty && treeSaveAcc > 1.5 && dragTree == null)
            { treeSaveAcc = 0; treesDirty = false; SaveTrees(); }
        }
        /// <summary>
        /// Format: trees are joined by ';', each as "x,h,lights,tinsel|ornaments|gifts". x is a
        /// fraction of W with up to four decimals, h is rounded, ornaments are "dx:dy:color:kind"
        /// and gifts are "dx:color:kind", each list joined by '/'. The invariant culture keeps '.'
        /// as the decimal mark, so commas in the header stay unambiguous.
        /// </summary>
        private void SaveTrees()
        {
            StringBuilder sb = new StringBuilder();
            var ci = CultureInfo.InvariantCulture;
            foreach (DeskTree t in trees)
            {
                if (sb.Length > 0) sb.Append(';');
                // Math.Max(1, W) avoids dividing by zero before the width is known.
                sb.Append(string.Format(ci, "{0:0.####},{1:0},{2},{3}|", t.X / Math.Max(1, W), t.H, t.Lights ? 1 : 0, t.Tinsel));
                for (int i = 0; i < t.Orns.Count; i++)
                    sb.Append(i > 0 ? "/" : "").Append(string.Format(ci, "{0:0.####}:{1:0.####}:{2}:{3}",
                        t.Orns[i].Dx, t.Orns[i].Dy, t.Orns[i].Color, t.Orns[i].Kind));
                sb.Append('|');
                for (int i = 0; i < t.Gifts.Count; i++)
                    sb.Append(i > 0 ? "/" : "").Append(string.Format(ci, "{0:0.####}:{1}:{2}",
                        t.Gifts[i].Dx, t.Gifts[i].Color, t.Gifts[i].Kind));
            }
            st.SetQuiet("trees" + ScreenIndex, sb.ToString());
        }
        private void LoadTrees()
        {
            // Set first so that a missing or empty value is not looked up again on every frame.
            treesLoaded = true;
            string v = st.S("trees" + ScreenIndex);
            if (string.IsNullOrEmpty(v)) return;
            var ci = CultureInfo.InvariantCulture;
            // Unparsable numbers become 0 rather than throwing.
            Func<string, double> D = s => double.TryParse(s, NumberStyles.Float, ci, out double r) ? r : 0;
            Func<string, int> I = s => int.TryParse(s, NumberStyles.Integer, ci, out int r) ? r : 0;
            foreach (string part in v.Split(';'))
            {
                string[] ps = part.Split('|');
                string[] h = ps[0].Split(',');
                // A header with fewer than four fields drops the whole tree.
                if (h.Length < 4) continue;
                // For example, "0.5,120,1,-1" with W=1000 gives X=500, H=120, lights on and no
                // tinsel. X stays 20 px inside each edge and H is at least 80.
                DeskTree t = new DeskTree { X = Clamp(D(h[0]) * W, 20, W - 20), H = Math.Max(80, D(h[1])), Lights = h[2] == "1", Tinsel = I(h[3]) };
                if (ps.Length > 1 && ps[1] != "")
                    foreach (string w in ps[1].Split('/'))
                    {
                        string[] p = w.Split(':');
                        // Ornament entries with fewer than four fields and gift entries with fewer
                        // than three are skipped.
                        if (p.Length >= 4) t.Orns.Add(new TreeOrn { Dx = D(p[0]), Dy = D(p[1]), Color = I(p[2]), Kind = I(p[3]) });
                    }
                if (ps.Length > 2 && ps[2] != "")
                    foreach (string w in ps[2].Split('/'))
                    {
                        string[] p = w.Split(':');
                        if (p.Length >= 3) t.Gifts.Add(new TreeOrn { Dx = D(p[0]), Color = I(p[1]), Kind = I(p[2]) });
                    }
                trees.Add(t);
            }
        }

        /// <summary>
        /// Any setting below 0.05, zero included, counts as 1 before clamping. flakeShape is
        /// clamped to a valid FlakeShapes index.
        /// </summary>
        private void ReadFlakeLook()
        {
            flakeShape = (int)Clamp(st.I("flakeShape"), 0, FlakeShapes.Count - 1);
            double fw = st.D("flakeW"), fl = st.D("flakeL");
            flakeWK = Clamp(fw < 0.05 ? 1 : fw, 0.3, 3.0);
            flakeLK = Clamp(fl < 0.05 ? 1 : fl, 0.3, 3.0);
            double fa = st.D("flakeAlpha");
            flakeAK = Clamp(fa < 0.05 ? 1 : fa, 0.2, 2.0);
            double ps = st.D("pxSize");
            pxSizeK = Clamp(ps < 0.05 ? 1 : ps, 0.4, 3.0);
        }

        /// <summary>
        /// Returns a tilt in degrees from a velocity. An upward vector is flipped so the tilt
        /// follows the line of motion, vyDown is floored at 1, and the result is limited to ±77.
        /// For example, (10, 10) gives -45.
        /// </summary>
        private static double TiltOf(double vx, double vyDown)
        {
            if (vyDown < 0) { vx = -vx; vyDown = -vyDown; }
            return Clamp(-Math.Atan2(vx, Math.Max(1, vyDown)) * 57.2958, -77, 77);
        }

        private void UpdateTintTarget()
        {
            // With no wall tint, blend, auto and cast targets go to zero, and the colour targets
            // keep their previous values.
            if (!WallTint.Has) { gBl = 0; gAuto = 0; gCast = Vector3.Zero; return; }
            gR = WallTint.R; gG = WallTint.G; gB = WallTint.B;
            bool au = st.B("driftBlendAuto");
            gAuto = au ? 1 : 0;
            gCast = au ? WallTint.Ambient : Vector3.Zero;
            if (au)
            {
                // The auto blend runs from 0.30 at Lum 1 up to 0.75 at Lum 0.
                gBl = 0.30 + 0.45 * (1 - WallTint.Lum);
            }
            else
            {
                gBl = Clamp(st.D("driftBlend"), 0, 1);
            }
            // When the eased blend is near zero, colours snap to the target so the fade-in does
            // not sweep through an old hue.
            if (tBl < 0.001) { tR = gR; tG = gG; tB = gB; }
        }

        private void StepTint(double dt)
        {
            // Checks the wall on frames 7, 22, 37 and so on, every 15th frame.
            if (frameNo % 15 == 7)
            {
                WallTint.Check();
            }
            if (WallTint.Version != tintSeen)
            {
                tintSeen = WallTint.Version;
                UpdateTintTarget();
            }
            double diff = Math.Abs(tR - gR) + Math.Abs(tG - gG) + Math.Abs(tB - gB) + Math.Abs(tBl - gBl) + Math.Abs(tAuto - gAuto) + Vector3.Distance(tCast, gCast);
            if (diff > 0.0005)
            {
                // Frame-rate-independent easing with a 0.45 s time constant. At dt = 1/60, k is
                // about 0.036.
                double k = 1 - Math.Exp(-dt / 0.45);
                tR += (gR - tR) * k; tG += (gG - tG) * k; tB += (gB - tB) * k; tBl += (gBl - tBl) * k;
                tCast = Vector3.Lerp(tCast, gCast, (float)k);
                tAuto += (gAuto - tAuto) * k;
                // Snaps the last small gap so the easing ends instead of creeping forever.
                if (diff < 0.003) { tR = gR; tG = gG; tB = gB; tBl = gBl; tCast = gCast; tAuto = gAuto; }
            }
            if (Math.Abs(tBl - gradBl) + Math.Abs(tR - gradR) + Math.Abs(tG - gradG) + Math.Abs(tB - gradB) + Math.Abs(tAuto - gradAuto) + Vector3.Distance(tCast, gradCast) > 0.006)
            {
                gradBl = tBl; gradR = tR; gradG = tG; gradB = tB; gradCast = tCast; gradAuto = tAuto;
                // Both gradients are rebuilt together. A null drift gradient makes DriftGradNow
                // fall back to DriftGrad, and a null ball gradient makes TintBall draw nothing.
                driftGradT = tBl < BallTintT && tAuto < BallTintT ? null : TintGrad(DriftGrad);
                driftSurfaceDirty = true;
                ballGradT = tBl < BallTintT ? null : BallTintGrad();
            }
        }

        /// <summary>
        /// Clamps to [0, 1] and rounds. For example, 0.5 becomes 127.5, which Math.Round takes to
        /// the even 128.
        /// </summary>
        private static int To255(double v) { return (int)Math.Round(Clamp(v, 0.0, 1.0) * 255.0); }

        private VGrad TintGrad(VGrad src)
        {
            uint[] cs = new uint[src.Colors.Length];
            // Target colour, brightened by 1.15 plus 0.06 and capped at 1.
            double wr = Clamp(tR * 1.15 + 0.06, 0, 1), wg = Clamp(tG * 1.15 + 0.06, 0, 1), wb = Clamp(tB * 1.15 + 0.06, 0, 1);
            for (int i = 0; i < cs.Length; i++)
            {
                uint c = src.Colors[i]; double st = src.Stops[i];
                double r = ((c >> 16) & 255) / 255.0, g = ((c >> 8) & 255) / 255.0, b = (c & 255) / 255.0;
                double lum = WallTint.Luminance(r, g, b);
                // Auto mode: a mostly grey stop shifted by the wall's ambient cast.
                double castK = 0.88 + 0.12 * st;
                double ar = lum + (r - lum) * 0.18 + tCast.X * castK;
                double ag = lum + (g - lum) * 0.18 + tCast.Y * castK;
                double ab = lum + (b - lum) * 0.18 + tCast.Z * castK;
                // Multiplies each channel toward its tinted value, weighted from 0.35 at the first
                // stop to 1 at the last and scaled by the blend.
                double mul = tBl * (0.35 + 0.65 * st);
                r += (r * wr - r) * mul; g += (g * wg - g) * mul; b += (b * wb - b) * mul;
                // Then pulls up to 10% straight toward the raw tint, and finally lerps toward the
                // auto colour by the auto weight.
                double pull = tBl * 0.1;
                r += (tR - r) * pull; g += (tG - g) * pull; b += (tB - b) * pull;
                r += (ar - r) * tAuto; g += (ag - g) * tAuto; b += (ab - b) * tAuto;
                // Alpha drops by up to 18% at the last stop when the blend is full and auto is
                // off.
                double a = ((c >> 24) & 255) / 255.0 * (1.0 - (1.0 - tAuto) * tBl * 0.18 * st);
                cs[i] = Argb.Of(To255(a), To255(r), To255(g), To255(b));
            }
            return new VGrad(cs, src.Stops);
        }

        /// <summary>
        /// Two stops of the brightened tint at 97%, with alpha tBl*0.2125 at the top and tBl*0.425
        /// at the bottom. For example, tBl=1 gives alphas 54 and 108.
        /// </summary>
        private VGrad BallTintGrad()
        {
            int br = To255(Clamp(tR * 1.15 + 0.06, 0, 1) * 0.97), bg = To255(Clamp(tG * 1.15 + 0.06, 0, 1) * 0.97), bb = To255(Clamp(tB * 1.15 + 0.06, 0, 1) * 0.97);
            return new VGrad(new[] { Argb.Of(To255(tBl * 0.25 * 0.85), br, bg, bb), Argb.Of(To255(tBl * 0.5 * 0.85), br, bg, bb) }, new[] { 0f, 1f });
        }

        private VGrad DriftGradNow { get { return driftGradT ?? DriftGrad; } }

        /// <summary>
        /// n points on the unit circle at equal angles, starting at (1, 0).
        /// </summary>
        private static Pt[] MakeCircle(int n)
        {
            Pt[] a = new Pt[n];
            for (int i = 0; i < n; i++) a[i] = new Pt(Math.Cos(i * Math.PI * 2 / n), Math.Sin(i * Math.PI * 2 / n));
            return a;
        }

        /// <summary>
        /// Draws nothing without a ball gradient, in pixel mode, or with drifts off. It overlays a
        /// polygon at 97% of r, reusing circleBuf, with the gradient spanning GroundY - 160 to
        /// GroundY.
        /// </summary>
        private void TintBall(IGfx g, double x, double y, double r)
        {
            if (ballGradT == null || pixelOn || !driftsOn) return;
            double dr = r * 0.97;
            for (int i = 0; i < circle.Length; i++)
                circleBuf[i] = new Pt(x + circle[i].X * dr, y + circle[i].Y * dr);
            g.FillPolyGrad(circleBuf, circleBuf.Length, ballGradT, (float)(GroundY - 160), (float)GroundY);
        }

        /// <summary>
        /// Loaded on first use only.
        /// </summary>
        private static readonly Lazy<Sprite[]> SantaWave = new Lazy<Sprite[]>(LoadSantaWave);

        private static readonly uint[] GiftColors =
        {
            Argb.Rgb(214, 63, 69), Argb.Rgb(61, 140, 90), Argb.Rgb(60, 110, 210),
            Argb.Rgb(230, 170, 40), Argb.Rgb(170, 80, 190)
        };
        private static readonly uint[] FireworkColors =
        {
            Argb.Rgb(255, 77, 77), Argb.Rgb(255, 217, 77), Argb.Rgb(102, 255, 128),
            Argb.Rgb(102, 178, 255), Argb.Rgb(255, 128, 230), Argb.Rgb(255, 255, 255)
        };

        private static readonly int[] PxSmall = { 0, 0, 0, 1, 2, 3 };
        private static readonly int[] PxBig = { 1, 2, 3, 3, 4, 5, 3 };

        /// <summary>
        /// Three snow presets; only the last sets ByW.
        /// </summary>
        private static readonly SnowMode[] RealMode =
        {
            new SnowMode { N = 780,  Ang = 80, Va = 6,  Base = 0.05, Depth = 0.42, Wob = 0.18, Tau = 0.55, Chaos = 0.55, Gust = 0.5, G0 = 12.0, G1 = 22.0, Adv = 0.05, DepK = 0.20 },
            new SnowMode { N = 1250, Ang = 64, Va = 9,  Base = 0.09, Depth = 0.75, Wob = 0.07, Tau = 0.40, Chaos = 0.60, Gust = 0.8, G0 = 7.0,  G1 = 14.0, Adv = 0.08, DepK = 0.21 },
            new SnowMode { N = 1400, Ang = 30, Va = 10, Base = 0.32, Depth = 0.80, Wob = 0.02, Tau = 0.22, Chaos = 0.62, Gust = 0.9, G0 = 2.5,  G1 = 6.0,  Adv = 0.22, DepK = 0.43, ByW = true }
        };

        private static readonly uint[][] palettes =
        {
            new[] { Argb.Rgb(255, 70, 60), Argb.Rgb(255, 190, 60), Argb.Rgb(80, 220, 110), Argb.Rgb(70, 150, 255), Argb.Rgb(255, 110, 200) },
            new[] { Argb.Rgb(255, 196, 110), Argb.Rgb(255, 214, 140), Argb.Rgb(255, 176, 90) },
            new[] { Argb.Rgb(120, 200, 255), Argb.Rgb(225, 240, 255), Argb.Rgb(90, 160, 255), Argb.Rgb(160, 230, 255) },
            new[] { Argb.Rgb(77, 255, 191), Argb.Rgb(153, 128, 255), Argb.Rgb(89, 217, 255), Argb.Rgb(217, 128, 255) }
        };
        /// <summary>
        /// Untinted drift gradient, and the input to TintGrad.
        /// </summary>
        private static readonly VGrad DriftGrad = new VGrad(new[] { Argb.Rgb(255, 255, 255), Argb.Rgb(244, 248, 255), Argb.Rgb(222, 232, 248), Argb.Rgb(190, 207, 238) }, new[] { 0f, 0.30f, 0.70f, 1f });
        private static readonly VGrad PileGrad = new VGrad(new[] { Argb.Rgb(255, 255, 255), Argb.Rgb(236, 242, 252), Argb.Rgb(205, 218, 242) }, new[] { 0f, 0.55f, 1f });

        private static readonly uint RimC = Argb.Of(110, 175, 198, 238);
        private static readonly uint PileRimC = Argb.Of(90, 175, 198, 238);
        private static readonly uint CrestC = Argb.Of(235, 255, 255, 255);
        private static readonly uint ShadeC = Argb.Of(46, 120, 150, 215);
        private static readonly uint SparkC = Argb.Rgb(255, 255, 255);
        private static readonly uint ShadowC = Argb.Of(90, 26, 33, 82);
        private static readonly uint Coal = Argb.Rgb(31, 36, 48);
        private static readonly uint Carrot = Argb.Rgb(240, 138, 44);

        private static readonly uint Scarf = Argb.Rgb(214, 63, 69);
        private static readonly uint ScarfDark = Argb.Rgb(170, 40, 48);

        // === Tree editor tools ===
        public static int TreeTool = 1;
        public static int TreeColor = -1;
        /// <summary>
        /// Eleven width and height pairs, one per row.
        /// </summary>
        private static readonly double[,] ToolIconSize =
            { { 26, 36 }, { 22, 26 }, { 16, 26 }, { 10, 30 }, { 16, 28 }, { 24, 26 }, { 26, 26 }, { 28, 28 }, { 40, 18 }, { 40, 18 }, { 30, 30 } };

        /// <summary>
        /// Shared 28-point outline used by TintBall.
        /// </summary>
        private static readonly Pt[] circle = MakeCircle(28);

        private sealed class Bulb
        {
            public double X, Y, Angle, Phase, Speed, Swing, SwingVel, Near;
            public int Color;
        }

        private sealed class FieldGust
        {
            public double Dx, Dy, Pos, Sp, Wid, Str, Flat;
            public double Age, Life;
        }

        private struct Eddy
        {
            public double X, Y, Vx, Vy, R, S, Up, Age, Life;
            public bool Devil;
        }

        private struct Floater
        {
            public Sprite Spr;
            public double X, Y, Vx, Vy, Age, Life, Delay, W, H, Rot, Spin;
            public bool Grow;
        }

        private struct FwBit { public double X, Y, Ax, Ay, Sp, Age; public uint Color; public bool Flash; }

        private struct SnowPuff
        {
            public double X, Y, Vx, Vy, Age, Life, R;
        }

        /// <summary>
        /// extraDeg defaults to 0, so callers can leave out the extra rotation.
        /// </summary>
        private delegate void PutFn(Sprite spr, double mx, double my, double w, double h, double ax, double ay, double sc, float extraDeg = 0f);

        private struct Rocket { public double X0, Y0, X1, Y1, Age, Delay; public uint Color; }

        private struct Shot { public double X0, Y0, X1, Y1, T, Dur; }

        private struct SnowMode
        {
            public double N, Ang, Va, Base, Depth, Wob, Tau, Chaos, Gust, G0, G1, Adv, DepK;
            public bool ByW;
        }

        private struct Splat
        {
            public double X, Y, Age, Hold, Size, Rot;
            public int Kind;
        }
    }
}
