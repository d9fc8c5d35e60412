/*
 * Runs the per-screen snow scene's interactive extras and snow physics. It covers mitten brushing,
 * fireworks with a greeting, and a countdown. It also creates flakes, drives a drifting wind field
 * for "real" snow, and keeps a ground drift of per-column heights. Update methods (UpdateLife,
 * StepRealWind) advance state by dt, and the Draw methods render it. Sweep, Deposit and the drift
 * builders mutate the shared drift, driftCap and piles arrays and flag them dirty for redraw.
 * Resize and ApplySettings must run before flakes exist, because RebuildFlakes reads W, H,
 * intensity and the style flags they set.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Zalbevel
{
    /// <summary>
    /// A full surface snow scene.
    /// </summary>
    sealed partial class Scene
    {
        public double Scale = 1;
        List<Gift> gifts = new List<Gift>();
        List<WishCardOnScreen> cards = new List<WishCardOnScreen>();
        List<Spark> sparks = new List<Spark>();
        double starTimer = 40;
        List<Floater> floaters = new List<Floater>();
        double mittenScale = 1;
        List<Rocket> rockets = new List<Rocket>();
        List<FwBit> fwBits = new List<FwBit>();
        /// <summary>
        /// Negative means the greeting is hidden. UpdateFireworks advances it while it is zero or
        /// more and sets it back to -1 once it passes greetLife.
        /// </summary>
        double greetAge = -1;
        /// <summary>
        /// Pairs of (scene time, action). UpdateFireworks runs each action once T reaches its time.
        /// </summary>
        List<(double, Action)> later = new List<(double, Action)>();
        /// <summary>
        /// countBigAge starts at 9, past the 0.85 s animation, so no big digit shows until
        /// ShowCountdown resets it to 0.
        /// </summary>
        int countBig = -1; double countBigAge = 9;
        Pt[] pixelRimRun = Array.Empty<Pt>();
        readonly uint[] driftColors = new uint[128 + 1];
        bool driftSurfaceDirty = true;

        readonly Settings st = Settings.Shared;
        Random rnd = new Random();
        Flake[] flakes = new Flake[0];
        /// <summary>
        /// Starts far off-screen so the "inside" checks in UpdateMitten and DrawMitten fail until a
        /// real cursor position is stored.
        /// </summary>
        Point mouse = new Point(-9999, -9999);
        /// <summary>
        /// drift holds snow heights above GroundY, one per ColW-wide column. driftCap is the
        /// per-column maximum that RecomputeCaps and Deposit enforce.
        /// </summary>
        double[] drift = new double[0], driftShown = new double[0], driftCap = new double[0];
        bool driftDirty = true;
        Dictionary<long, Pile> piles = new Dictionary<long, Pile>();
        List<Clump> clumps = new List<Clump>();
        List<DeskTree> trees = new List<DeskTree>();
        double autoCooldown = 20;
        List<Puff> puffs = new List<Puff>();
        double garlandAlpha = 1;
        List<Bulb> bulbs = new List<Bulb>();
        double garlandBuiltW = -1;

        /// <summary>
        /// speedK and densityK are multipliers from settings. ApplySettings falls back to 1 when
        /// the stored value is below its threshold.
        /// </summary>
        bool liveSnow = true; double speedK = 1, densityK = 1;

        // ── Настоящий снег ──
        List<FieldGust> fieldGusts = new List<FieldGust>();
        double fieldGustNext = 1;
        List<float[]> holes = new List<float[]>();
        double gradBl = -1;
        readonly Pt[] circleBuf = new Pt[28];
        int lastClearedColumn = -1;

        double gustT0 = -100, gustNext = 9, gustDir = 1;
        List<Eddy> eddies = new List<Eddy>();
        double eddyNext = 2, devilNext = 60;
        List<Ball> balls = new List<Ball>();
        List<Point> dragRel = new List<Point>();
        bool playOn = true;
        List<Shot> shots = new List<Shot>();
        List<Splat> splats = new List<Splat>();
        List<SnowPuff> snowPuffs = new List<SnowPuff>();
        int lastStyle = -1;
        List<Ball> withBody = new List<Ball>();

        double flakeWK = 1, flakeLK = 1, flakeAK = 1, pxSizeK = 1;
        double tR = 1, tG = 1, tB = 1, gR = 1, gG = 1, gB = 1;
        int tintSeen = -1;

        public Scene(int index) { ScreenIndex = index; }

        // ───────── варежка ─────────

        void Sweep(double x, double y)
        {
            // Totals the snow removed from drifts and piles and hands it to Swish at the end, even
            // when it is zero.
            double swept = 0;
            // Clumps inherit 35% of the cursor's horizontal speed, capped at ±260; for example a
            // mouseVel.X of 1000 gives 350, clamped to 260.
            double push = Clamp(mouseVel.X * 0.35, -260, 260);
            // The drift is only touched when the cursor is within 16 px above the local drift
            // surface or below it.
            if (driftsOn && y > GroundTop(x) - 16 && drift.Length != 0)
            {
                // Columns within ±20 px of the cursor, clamped to the array bounds.
                int from = Math.Max(0, (int)((x - 20) / ColW)), to = Math.Min(drift.Length - 1, (int)((x + 20) / ColW));
                for (int i = from; i <= to; i++)
                {
                    // A base of 1.2 is never swept, and columns with no more than 0.4 above it are
                    // left alone. Otherwise 85% of the excess goes; drift 10 gives extra 8.8,
                    // leaving 2.52, while swept counts the full 8.8.
                    double extra = drift[i] - 1.2;
                    if (extra <= 0.4) continue;
                    drift[i] -= extra * 0.85;
                    swept += extra;
                    // Only even columns throw a clump, halving the count. The negative vertical
                    // speed sends it upward, and the clump size follows the removed amount,
                    // clamped to 2.5–8.
                    if (i % 2 == 0) SpawnClump(i * ColW, GroundY - drift[i] - 3, push + R(-40, 40), -R(120, 280), Clamp(extra * 0.9, 2.5, 8), 0);
                }
                driftDirty = true;
            }
            if (windowSnowOn)
            {
                foreach (var p in piles.Values)
                {
                    // Skips piles unless the cursor is within 20 px of their sides, up to 32 px
                    // above their top or up to 20 px below it.
                    if (x < p.Left - 20 || x > p.Left + p.Width + 20 || y < p.Top - 32 || y > p.Top + 20) continue;
                    int from = Math.Max(0, (int)((x - 20 - p.Left) / Pile.ColW)), to = Math.Min(p.H.Length - 1, (int)((x + 20 - p.Left) / Pile.ColW));
                    for (int i = from; i <= to; i++)
                    {
                        // Columns outside the pile's Mask or holding 0.5 or less stay. Any other
                        // column is cleared completely, unlike the partial drift sweep.
                        if (!p.Mask[i] || p.H[i] <= 0.5) continue;
                        if (i % 2 == 0) SpawnClump(p.Left + i * Pile.ColW, p.Top - p.H[i] * 0.6, push + R(-30, 30), -R(20, 110), Clamp(p.H[i] * 0.9, 2.5, 9), 0);
                        swept += p.H[i];
                        p.H[i] = 0;
                    }
                    // Marked dirty whenever the cursor is in range, even if no column changed.
                    p.Dirty = true;
                }
            }
            Swish(swept, 0.5);
        }

        void UpdateMitten(double dt)
        {
            if (!MittenOn) return;
            // The target tilt follows horizontal cursor speed, clamped to ±0.45 before scaling by
            // 57.3.
            double target = Clamp(mouseVel.X * 0.0012, -0.45, 0.45) * 57.3;
            // Eases a fraction min(1, dt·10) of the gap each update; at dt 0.016 that is 16%.
            mittenRot += (target - mittenRot) * Math.Min(1, dt * 10);
            // Grows toward 1.08 while the button is held and back to 1 on release.
            mittenScale += ((mittenDown ? 1.08 : 1) - mittenScale) * Math.Min(1, dt * 12);
            bool inside = mouse.X >= 0 && mouse.X < W && mouse.Y >= 0 && mouse.Y < H;
            // Sweeps on every update while the button is held, so brushing works without further
            // mouse-down events.
            if (mittenDown && inside) Sweep(mouse.X, mouse.Y);
        }

        void DrawMitten(IGfx g)
        {
            if (!MittenOn) return;
            bool inside = mouse.X >= 0 && mouse.X < W && mouse.Y >= 0 && mouse.Y < H;
            // The hint is drawn at half the sprite's pixel size, centred horizontally at y 54 over
            // a dark glow padded 40 px on each side.
            Sprite hint = Spr.Text(Lang.T("Варежка: води с зажатой кнопкой мыши — смахивай снег.  Правый клик или Ctrl+Alt+M — выйти", "Mitten: hold the mouse button and move — brush the snow away.  Right-click or Ctrl+Alt+M — exit"), 13f, Argb.Rgb(255, 255, 255), false, "Segoe UI");
            float hw = hint.W / 2f, hh = hint.H / 2f;
            float hx = (float)(W / 2 - hw / 2f), hy = 54f;
            g.Sprite(Spr.Glow(0x101830u), hx - 40f, hy - 26f, hw + 80f, hh + 52f, 0.9f, 0f, 0f, 0f);
            g.Sprite(hint, hx, hy, hw, hh, 1f, 0f, 0f, 0f);
            // The hint stays visible with the cursor outside the screen; only the mitten itself is
            // skipped.
            if (!inside) return;
            float mw = (float)(48 * mittenScale), mh = (float)(54 * mittenScale);
            float mx = (float)mouse.X, my = (float)mouse.Y;
            // Placed so the cursor sits 65% down the sprite and rotated about the cursor point.
            g.Sprite(Spr.Mitten, mx - mw / 2f, my - mh * 0.65f, mw, mh, 1f, (float)mittenRot, mx, my);
        }

        // ───────── салют ─────────

        public void Fireworks(double duration, bool text)
        {
            // About one rocket per 0.55 s, never fewer than 4; a duration of 6 gives 10 rockets,
            // and 1 gives 4.
            int count = Math.Max(4, (int)(duration / 0.55));
            for (int i = 0; i < count; i++)
            {
                double x = R(W * 0.12, W * 0.88);
                // Launches from 10 px below the bottom edge and peaks 15–50% down the screen.
                // Launches are spread evenly over the duration with up to 0.3 s of jitter.
                rockets.Add(new Rocket { X0 = x, Y0 = H + 10, X1 = x + R(-60, 60), Y1 = R(H * 0.15, H * 0.5), Delay = i * duration / count + R(0, 0.3), Color = FireworkColors[rnd.Next(FireworkColors.Length)] });
            }
            // The greeting lasts as long as the show.
            if (text) { greetAge = 0; greetLife = duration; }
        }

        void Explode(double x, double y, uint color)
        {
            // Adds one flash plus 56 sparks evenly spaced around the circle with slight angle
            // jitter. Every third spark takes a second random colour, which may match the first.
            Sound.Play("boom", 0.5);
            fwBits.Add(new FwBit { X = x, Y = y, Color = color, Flash = true });
            uint second = FireworkColors[rnd.Next(FireworkColors.Length)];
            for (int i = 0; i < 56; i++)
            {
                double a = i / 56.0 * Math.PI * 2 + R(-0.05, 0.05);
                fwBits.Add(new FwBit { X = x, Y = y, Ax = Math.Cos(a), Ay = Math.Sin(a), Sp = R(120, 300), Color = i % 3 == 0 ? second : color });
            }
        }

        void UpdateFireworks(double dt)
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited; each updated
            // element is stored back with rockets[i] = r.
            for (int i = rockets.Count - 1; i >= 0; i--)
            {
                var r = rockets[i];
                // While delayed, only the delay counts down; flight age starts afterwards.
                if (r.Delay > 0) { r.Delay -= dt; rockets[i] = r; continue; }
                r.Age += dt;
                // After one second of flight the rocket is removed and bursts at its target point.
                if (r.Age >= 1) { rockets.RemoveAt(i); Explode(r.X1, r.Y1, r.Color); }
                else rockets[i] = r;
            }
            for (int i = fwBits.Count - 1; i >= 0; i--)
            {
                var b = fwBits[i];
                b.Age += dt;
                // Flashes live 0.5 s and sparks 1.6 s, matching the fade timings in DrawFireworks.
                if (b.Age >= (b.Flash ? 0.5 : 1.6)) fwBits.RemoveAt(i);
                else fwBits[i] = b;
            }
            if (greetAge >= 0)
            {
                greetAge += dt;
                if (greetAge > greetLife) greetAge = -1;
            }
            for (int i = floaters.Count - 1; i >= 0; i--)
            {
                var f = floaters[i];
                if (f.Delay > 0) { f.Delay -= dt; floaters[i] = f; continue; }
                f.Age += dt;
                f.X += f.Vx * dt;
                f.Y += f.Vy * dt;
                f.Rot += f.Spin * dt;
                if (f.Age >= f.Life) floaters.RemoveAt(i);
                else floaters[i] = f;
            }
            // Each action is removed before it runs. Entries an action appends land at higher
            // indices, already passed by this backward loop, so they wait for the next update.
            for (int i = later.Count - 1; i >= 0; i--)
            {
                if (T < later[i].Item1) continue;
                Action act = later[i].Item2;
                later.RemoveAt(i);
                act();
            }
        }

        void DrawFireworks(IGfx g)
        {
            foreach (var r in rockets)
            {
                if (r.Delay > 0) continue;
                // Ease-out on the flight path: at age 0.5, k is 0.75, so the rocket has covered
                // 75% of its path and slows near the top.
                double k = 1 - (1 - r.Age) * (1 - r.Age);
                float x = (float)(r.X0 + (r.X1 - r.X0) * k), y = (float)(r.Y0 + (r.Y1 - r.Y0) * k);
                // Masking keeps the low 24 colour bits and drops the alpha byte.
                g.Sprite(Spr.Glow(r.Color & 0xFFFFFFu), x - 15f, y - 15f, 30f, 30f, 0.6f, 0f, 0f, 0f);
                g.Sprite(Spr.Dot, x - 3f, y - 8f, 6f, 16f, 1f, 0f, 0f, 0f);
            }
            foreach (var b in fwBits)
            {
                if (b.Flash)
                {
                    // The flash fades linearly from 0.55 to 0 over its 0.5 s life as a 280 px
                    // glow.
                    float fa = (float)(0.55 * (1 - b.Age / 0.5));
                    g.Sprite(Spr.Glow(b.Color & 0xFFFFFFu), (float)b.X - 140f, (float)b.Y - 140f, 280f, 280f, fa, 0f, 0f, 0f);
                    continue;
                }
                // Spreads outward on a cubic ease reaching Sp at 1.2 s and sinks by up to 70 px,
                // quadratically over 1.6 s. At age 0.6, ease is 0.875 and drop is about 9.8 px.
                // Full alpha lasts until 0.7 s, then falls to 0 at 1.6 s; size shrinks from 7 to
                // 2.8.
                double u = Math.Min(1, b.Age / 1.2);
                double ease = 1 - Math.Pow(1 - u, 3);
                double life = Math.Min(1, b.Age / 1.6);
                double drop = life * life * 70;
                double x = b.X + b.Ax * b.Sp * ease, y = b.Y + b.Ay * b.Sp * ease + drop;
                double alpha = b.Age < 0.7 ? 1 : Math.Max(0, 1 - (b.Age - 0.7) / 0.9);
                double size = 7 * (1 - 0.6 * life);
                g.Sprite(Spr.Glow(b.Color & 0xFFFFFFu), (float)(x - size * 1.4), (float)(y - size * 1.4), (float)(size * 2.8), (float)(size * 2.8), (float)alpha, 0f, 0f, 0f);
                g.Sprite(Spr.Dot, (float)(x - size / 2), (float)(y - size / 2), (float)size, (float)size, (float)(alpha * 0.9), 0f, 0f, 0f);
            }
            if (greetAge >= 0)
            {
                // Fades in over the first 1.2 s and out over the last 1.5 s. pulse swings the
                // scale between 1 and 1.03 with a 1.8 s period.
                double a = Math.Min(1, greetAge / 1.2) * (greetAge > greetLife - 1.5 ? Math.Max(0, (greetLife - greetAge) / 1.5) : 1);
                double pulse = 1 + 0.015 * (1 - Math.Cos(greetAge * Math.PI / 0.9));
                Sprite main = Spr.Text(Lang.T("С Новым годом!", "Happy New Year!"), 76f, Argb.Rgb(255, 255, 255), true, "Segoe UI");
                Sprite shadow = Spr.Text(Lang.T("С Новым годом!", "Happy New Year!"), 76f, Argb.Of(140, 255, 191, 51), true, "Segoe UI");
                Sprite wish = Spr.Text(Lang.T("Радости, тепла и чудес", "Wishing you joy, warmth and wonder"), 28f, Argb.Of(230, 255, 255, 255), false, "Segoe UI");
                double cy = H * 0.38;
                // Draws a sprite at half its pixel size times pulse, centred on W/2 and on cy,
                // then shifted by the offset.
                void put(Sprite sp, double dx, double dy)
                {
                    double w = sp.W / 2.0 * pulse, h = sp.H / 2.0 * pulse;
                    g.Sprite(sp, (float)(W / 2 - w / 2 + dx), (float)(cy - h / 2 + dy), (float)w, (float)h, (float)a, 0f, 0f, 0f);
                }
                // The shadow goes first, offset 3,4, so the main text covers it; the wish line
                // sits 74 px lower.
                put(shadow, 3, 4);
                put(main, 0, 0);
                put(wish, 0, 74);
            }
        }

        void DrawFloaters(IGfx g)
        {
            foreach (var f in floaters)
            {
                if (f.Delay > 0) continue;
                double u = f.Age / f.Life;
                // Fades in over 0.2 s, holds until 60% of Life, then fades linearly over the last
                // 40%. Grow-flagged floaters scale from 0.6 to 1 in their first 0.15 s.
                double alpha = f.Age < 0.2 ? f.Age / 0.2 : u > 0.6 ? Math.Max(0, (1 - u) / 0.4) : 1;
                double grow = f.Grow ? 0.6 + 0.4 * Math.Min(1, f.Age / 0.15) : 1;
                double w = f.W * grow, h = f.H * grow;
                g.Sprite(f.Spr, (float)(f.X - w / 2), (float)(f.Y - h / 2), (float)w, (float)h, (float)alpha, (float)f.Rot, (float)f.X, (float)f.Y);
            }
        }

        // ───────── обратный отсчёт ─────────

        public void ShowCountdown(string text, int big)
        {
            // The big digit restarts its animation only when big is positive and differs from the
            // previous value. Repeating the same number keeps the animation running, and zero or
            // less hides the digit.
            countdownText = text;
            if (big > 0 && big != countBig) countBigAge = 0;
            countBig = big;
        }

        void DrawCountdown(IGfx g, double dt)
        {
            // A null text hides both the line and the big digit.
            if (countdownText == null) return;
            Sprite glow = Spr.Text(countdownText, 34f, Argb.Of(150, 128, 191, 255), true, "Segoe UI");
            Sprite text = Spr.Text(countdownText, 34f, Argb.Rgb(255, 255, 255), true, "Segoe UI");
            float tw = text.W / 2f, th = text.H / 2f;
            float tx = (float)(W / 2 - tw / 2f), ty = 110f;
            g.Sprite(glow, tx + 1.5f, ty + 2f, tw, th, 1f, 0f, 0f, 0f);
            g.Sprite(text, tx, ty, tw, th, 1f, 0f, 0f, 0f);
            // Aged in the draw pass with DrawLifeFront's clamped dt, so the animation follows
            // rendered frames.
            countBigAge += dt;
            if (countBig <= 0 || countBigAge >= 0.85) return;
            Sprite big = Spr.Text(countBig.ToString(), 170f, Argb.Rgb(255, 255, 255), true, "Segoe UI");
            double age = countBigAge, alpha, scale;
            // Scales from 1.4 down to 1 with ease-out over 0.35 s while fading in over 0.15 s,
            // then holds until 0.55 s. It then shrinks to 0.8 and fades out by 0.85 s. At age
            // 0.175, k is 0.75 and scale is 1.1.
            if (age < 0.35)
            {
                double k = 1 - Math.Pow(1 - age / 0.35, 2);
                scale = 1.4 - 0.4 * k;
                alpha = Math.Min(1, age / 0.15);
            }
            else if (age < 0.55) { scale = 1; alpha = 1; }
            else
            {
                double k = (age - 0.55) / 0.3;
                scale = 1 - 0.2 * k;
                alpha = 1 - k;
            }
            double bw = big.W / 2.0 * scale, bh = big.H / 2.0 * scale;
            g.Sprite(big, (float)(W / 2 - bw / 2), (float)(H / 2 - bh / 2), (float)bw, (float)bh, (float)Math.Max(0, alpha), 0f, 0f, 0f);
        }

        void UpdateLife(double dt)
        {
            // Update order: the cat, then hover brushing, then the mitten (which may sweep), then
            // fireworks and scheduled actions.
            UpdateCat(dt);
            HoverBrush();
            UpdateMitten(dt);
            UpdateFireworks(dt);
        }

        void DrawLifeFront(IGfx g)
        {
            // Frame time since the last draw, clamped to 0–0.1 s so a stall cannot skip the
            // countdown animation ahead.
            double dt = Math.Max(0, Math.Min(0.1, T - lastDrawT));
            lastDrawT = T;
            // Later calls draw on top, so the palette overlays everything else here.
            DrawFloaters(g);
            DrawFireworks(g);
            DrawCountdown(g, dt);
            DrawMitten(g);
            DrawPalette(g);
        }

        bool LifeMouseDown(double x, double y)
        {
            // Claims the press only in mitten mode, sweeping at once and returning true; otherwise
            // it returns false.
            if (!MittenOn) return false;
            mittenDown = true;
            Sweep(x, y);
            return true;
        }

        /// <summary>
        /// Uniform value from a up to b; with a greater than b it still spans the same interval.
        /// </summary>
        double R(double a, double b) => a + rnd.NextDouble() * (b - a);

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        static double Clamp(double v, double a, double b) => v < a ? a : v > b ? b : v;

        public void Resize(double w, double h, double groundY)
        {
            // Changes of 0.5 or less keep the existing drift and flakes. A real change, or the
            // first call with an empty drift, regenerates the drift, flakes and garland width.
            bool changed = Math.Abs(w - W) > 0.5 || Math.Abs(h - H) > 0.5 || Math.Abs(groundY - GroundY) > 0.5;
            W = w; H = h; GroundY = groundY;
            if (changed || drift.Length == 0) { InitDrift(); RebuildFlakes(); garlandBuiltW = -1; }
        }

        public void ApplySettings()
        {
            // Reads every setting into fields, then rebuilds only what changed: RecomputeCaps on
            // an intensity change, piles cleared when either snow switch is off, and flakes on
            // intensity, snow, density, style changes or when no flakes exist.
            bool pro = License.IsPro;    // платные слои и функции не активируются без лицензии
            snowOn = st.B("snow");
            driftsOn = st.B("drifts");
            windowSnowOn = st.B("windowSnow");
            cursorWindOn = false;
            liveSnow = st.B("liveSnow");
            double sp = st.D("snowSpeed"), dn = st.D("snowDensity");
            speedK = sp < 0.2 ? 1 : sp;
            // Compared before densityK is overwritten so a density change can trigger
            // RebuildFlakes.
            bool denChanged = Math.Abs((dn < 0.1 ? 1 : dn) - densityK) > 0.001;
            densityK = dn < 0.1 ? 1 : dn;
            // The kitten is created lazily and dropped when the setting is off or the licence
            // check fails.
            if (!pro || !st.B("cat")) kitten = null;
            else { if (kitten == null) kitten = new HolidayKitten(); kitten.SelectCoat(st.I("kittenSkin") == 1); }
            garlandOn = st.B("garland");
            behindOn = pro && st.B("snowmenBehind");
            autoTractor = st.B("autoTractor") || !pro;  // в Free — авто-трактор
            // Intensity indexes three-element tables throughout, so it is clamped to 0–2; windDir
            // is clamped to 0–3.
            int iv = (int)Clamp(st.I("intensity"), 0, 2);
            windDir = (int)Clamp(st.I("windDir"), 0, 3);
            garlandMode = pro ? (int)Clamp(st.I("garlandMode"), 0, 3) : 1;
            garlandPalette = pro ? (int)Clamp(st.I("garlandPalette"), 0, 3) : 0;
            bool ivChanged = iv != intensity, snowChanged = snowOn != lastSnowOn;
            intensity = iv; lastSnowOn = snowOn;
            if (ivChanged) RecomputeCaps();
            if (!windowSnowOn || !snowOn) ClearPiles(true);
            bool newPx = pro && st.I("snowStyle") == 1;
            bool styleChanged = newPx != pixelOn;
            pixelOn = newPx; Spr.Pixel = newPx; Pile.PixelMode = newPx;
            // A style switch throws away the cached drift geometry and forces every pile to
            // redraw.
            if (styleChanged)
            {
                driftDirty = true; driftGeo = null;
                foreach (var p in piles.Values) p.Dirty = true;
            }
            ReadFlakeLook();
            UpdateTintTarget();

            if (ivChanged || snowChanged || denChanged || styleChanged || flakes.Length == 0) RebuildFlakes();
            // The garland is always flagged for rebuild, even when nothing relevant changed.
            garlandBuiltW = -1;
        }

        public void RebuildFlakes()
        {
            if (!snowOn || W < 10) { flakes = new Flake[0]; return; }
            // Clearing tK makes the first InitRealFlake rebuild the wind terms for the current
            // size.
            tK = null;
            // Screen area relative to a fixed constant, floored at 0.5. Pixel style at intensity 1
            // with area and density 1 gives 420·1.8 = 756 flakes; battery saver then cuts that to
            // 453. The count is capped at 2600 before the reductions.
            double area = W * H / 1484784.0;
            double count = pixelOn
                ? new double[] { 180, 420, 900 }[intensity] * Math.Max(0.5, area) * densityK * 1.8
                : RealMode[intensity].N * Math.Max(0.5, area) * densityK;
            count = Math.Min(count, 2600);
            if (App.OnBatterySaver) count *= 0.6;
            if (App.PerfMode == 0) count *= 0.55;
            flakes = new Flake[(int)count];
            double level = LiveLevel();
            for (int i = 0; i < flakes.Length; i++)
            {
                Flake f = NewFlake(true, null);
                // Th spreads flakes evenly over 0–1. Flakes above LiveLevel start dormant; with
                // 100 flakes and level 0.3, indexes 0–30 are active.
                f.Th = (double)i / Math.Max(1, flakes.Length);
                f.Dormant = f.Th > level;
                flakes[i] = f;
            }
        }

        Flake NewFlake(bool initial, bool? keepKind)
        {
            Flake f = default(Flake);
            bool heavy = intensity == 2;
            // Crystal is set false, so every ternary below takes its second branch: size 0.8–2.4
            // and no spin.
            f.Crystal = false;
            f.Size = f.Crystal ? R(3, 4.4) : R(0.8, 2.4);
            // Depth runs from 0.75 at size 0.8 to 1.2 at size 2.4.
            f.Depth = 0.45 + Math.Min(1, f.Size / 2.4) * 0.75;
            double fall = f.Crystal ? 26 : 14 + f.Size * 9;
            // Fall speed is 14 + 9·size, scaled by intensity and 1.4; size 2 at intensity 1 gives
            // 44.8.
            f.Vy = fall * new double[] { 0.85, 1, 1.9 }[intensity] * 1.4;
            f.Alpha = f.Crystal ? R(0.35, 0.5) : Clamp(0.22 + f.Size / 2.4 * 0.33, 0.22, 0.55) * 0.8;
            f.Phase = R(0, 6.28);
            f.SwayA = R(6, 22) * (heavy ? 0.6 : 1);
            f.SwayS = R(0.5, 1.7);
            f.Spin = f.Crystal ? R(-1.2, 1.2) : 0;
            f.Rot = TiltOf(Wind() * f.Depth * speedK, f.Vy * speedK);
            f.Tum = R(0, 6.28);
            f.TumS = f.Crystal ? R(1.4, 2.8) : R(0.7, 1.9);
            f.Tau = f.Crystal ? 0.2 : 0.55 - Math.Min(1, f.Size / 2.4) * 0.3;
            f.Vyc = f.Vy;
            // X spans 15% past each edge. Initial flakes fill the screen height; replacements
            // start 8–80 px above the top.
            f.X = R(-W * 0.15, W * 1.15);
            f.Y = initial ? R(0, H) : -R(8, 80);
            // Real mode overwrites position, speed, size and alpha in InitRealFlake.
            if (!pixelOn) InitRealFlake(ref f, initial);
            return f;
        }

        // ───────── настоящий снег: создание и поле ветра ─────────

        static double ZPick(Random r) => Math.Pow(1 + r.NextDouble() * 511, 1.0 / 3);

        void InitRealFlake(ref Flake f, bool initial)
        {
            f.Z = ZPick(rnd);
            f.Sv = R(0.85, 1.15);
            f.Near = f.Z < 1.8;
            // Near flakes are wide, soft and faint; far ones are at least 1.4 px wide and fade as
            // Z grows.
            f.Wpx = f.Near ? R(7, 12) * (1.8 / f.Z) : Math.Max(1.4, 5 / f.Z);
            f.Alpha = f.Near ? R(0.06, 0.11) : Clamp(0.45 - f.Z * 0.045, 0.1, 0.32);
            // far is 0 at Z 8 and 1 at Z 1.8 or less, giving Size 0.8–2.4.
            double far = Clamp((8 - f.Z) / 6.2, 0, 1);
            f.Size = 0.8 + 1.6 * Math.Pow(far, 1.5);
            f.Wob = R(0, 6.28);
            f.Wf = R(0.6, 1.6);
            if (tK == null) MakeTerms();
            if (!initial)
            {
                // Picks the top edge or the upwind side in proportion to how much each faces the
                // wind. The side choice depends on fBx's sign: 0 or more enters from the left.
                double top = Math.Max(0.05, fBy) * W, side = Math.Abs(fBx) * H;
                if (rnd.NextDouble() * (top + side) < top) { f.X = R(-40, W + 40); f.Y = -R(10, 60); }
                else { f.X = fBx >= 0 ? -R(10, 80) : W + R(10, 80); f.Y = R(-40, H * 0.9); }
            }
            // Velocity starts at the local field value so new flakes match their surroundings.
            Field(f.X, f.Y, f.Z, out double u, out double v);
            double k = RealScale(ref f);
            f.Vx = u * k;
            f.Vyc = v * k;
            f.Px = 0; f.Py = 0;
        }

        double RealScale(ref Flake f)
        {
            SnowMode m = RealMode[intensity];
            // Speed rises as 1/Z, so nearer flakes move faster, and scales with screen width or
            // height depending on the mode.
            return (m.Base + m.Depth / f.Z) * (m.ByW ? W : H) * f.Sv * speedK;
        }

        void MakeTerms()
        {
            // Uses 2, 4 or 5 wave terms by performance mode; five is the table length.
            int n = App.PerfMode == 0 ? 2 : App.PerfMode == 2 ? 5 : 4;
            double[] waves = { 0.9, 0.55, 0.32, 0.18, 0.11 };
            double[] amps = { 0.5, 0.38, 0.27, 0.18, 0.12 };
            tCx = new double[n]; tCy = new double[n]; tK = new double[n];
            tW = new double[n]; tPh = new double[n]; tA = new double[n];
            double span = Math.Max(Math.Max(W, H), 100);
            for (int i = 0; i < n; i++)
            {
                double dir = R(0, 6.28);
                tCx[i] = Math.Cos(dir);
                tCy[i] = Math.Sin(dir);
                // Wavenumber for a wavelength of waves[i]·span; with span 1920 the first term
                // repeats every 1728 px.
                tK[i] = 6.2832 / (waves[i] * span);
                // Later terms drift faster, each with a random direction of travel.
                tW[i] = R(0.2, 0.7) * (i + 1) * 0.5 * (rnd.NextDouble() < 0.5 ? -1 : 1);
                tPh[i] = R(0, 6.28);
                tA[i] = amps[i];
            }
        }

        void StepRealWind(double dt)
        {
            SnowMode m = RealMode[intensity];
            // Rebuilt when the performance mode changes the required term count.
            if (tK == null || tK.Length != (App.PerfMode == 0 ? 2 : App.PerfMode == 2 ? 5 : 4)) MakeTerms();
            // The base angle wanders around m.Ang by up to 1.4·Va through two slow sines.
            double ang = (m.Ang + m.Va * Math.Sin(T * 0.21) + m.Va * 0.4 * Math.Sin(T * 0.67 + 1.2)) * Math.PI / 180;
            double bx = Math.Cos(ang), by = Math.Sin(ang);
            // 0 keeps 12% of the horizontal part, 1 mirrors it, and 2 uses it as is. The last case
            // slowly swings it via tanh, which saturates near ±1.
            switch (windDir)
            {
                case 0: bx *= 0.12; break;
                case 1: bx = -bx; break;
                case 2: break;
                default: bx *= Math.Tanh(3 * Math.Sin(T * 0.011 + 0.6)); break;
            }
            double len = Math.Sqrt(bx * bx + by * by);
            // Normalised so fBx and fBy give only the base direction; strength comes from
            // RealScale.
            fBx = bx / len; fBy = by / len;
            double span = Math.Max(W, H);
            // The advection offset moves the wave pattern with the wind and is reset past 1e6 in
            // magnitude (fAdvY only on the positive side).
            fAdvX += fBx * m.Adv * span * dt; fAdvY += fBy * m.Adv * span * dt;
            if (fAdvX > 1e6 || fAdvX < -1e6) fAdvX = 0; if (fAdvY > 1e6) fAdvY=0;
            for (int i = fieldGusts.Count - 1; i >= 0; i--)
            {
                var g = fieldGusts[i];
                g.Age += dt; g.Pos += g.Sp * dt;
                if (g.Age >= g.Life) fieldGusts.RemoveAt(i);
            }
            // A new gust starts every G0–G1 seconds, angled 10° off m.Ang toward fBx's side. It
            // starts 0.3·W before its origin edge and crosses at 0.6–1.1 W per second.
            if (T > fieldGustNext)
            {
                fieldGustNext = T + R(m.G0, m.G1);
                double n = (m.Ang - 10) * Math.PI / 180, px = Math.Cos(n) * Math.Sign(fBx == 0 ? 1 : fBx), py = Math.Sin(n);
                fieldGusts.Add(new FieldGust { Dx = px, Dy = py, Pos = -0.3 * W, Sp = W * R(0.6, 1.1), Wid = R(0.12, 0.25) * W, Str = m.Gust * R(0.6, 1.3), Flat = R(0.3, 0.9), Age = 0, Life = R(2.5, 4.5) });
            }
        }

        void Field(double x, double y, double z, out double u, out double v)
        {
            SnowMode m = RealMode[intensity];
            double bx = fBx, by = fBy;
            // Offsetting by z shows each depth layer a different part of the same pattern.
            double sx = x - fAdvX + z * 41, sy = y - fAdvY - z * 67;
            double cx = 0, cy = 0;
            if (tK != null)
            {
                for (int i = 0; i < tK.Length; i++)
                {
                    // Each term's velocity is perpendicular to its wave direction, so the combined
                    // swirl has no divergence.
                    double c = Math.Cos(tK[i] * (tCx[i] * sx + tCy[i] * sy) + tW[i] * T + tPh[i]);
                    cx += tA[i] * tCy[i] * c;
                    cy -= tA[i] * tCx[i] * c;
                }
            }
            double boost = 1;
            for (int i = 0; i < fieldGusts.Count; i++)
            {
                var g = fieldGusts[i];
                // Signed distance from the gust front along its direction; gusts with negative Dx
                // measure from the right edge. The Gaussian weight ignores points farther out than
                // about 2.4 widths.
                double d = (g.Dx >= 0 ? x : W - x) * Math.Abs(g.Dx) + y * g.Dy - g.Pos;
                double w = Math.Exp(-(d * d) / (g.Wid * g.Wid));
                if (w < 0.003) continue;
                // Ramps up over the first 0.6 s and down over the last second of the gust's life.
                double k = Math.Min(1, Math.Min(g.Age / 0.6, (g.Life - g.Age) / 1)) * w;
                boost += g.Str * k;
                bx += g.Flat * k * 0.5 * Math.Sign(g.Dx);
            }
            u = bx * boost + cx * m.Chaos;
            v = by * boost + cy * m.Chaos;
        }

        double Wind()
        {
            // a ranges 0.4–1.1. Direction 0 gives a gentle ±3 sway; 1 and 2 give a steady wind by
            // intensity; the default wanders, biased one way at heavy intensity.
            double a = 0.75 + 0.25 * Math.Sin(T * 0.21) + 0.1 * Math.Sin(T * 0.9 + 0.7);
            switch (windDir)
            {
                case 0:
                    return 3 * Math.Sin(T * 0.07);
                case 1:
                case 2:
                    return (windDir == 1 ? -1 : 1) * new double[] { 28, 45, 150 }[intensity] * a;
                default:
                    double amp = new double[] { 7, 15, 85 }[intensity];
                    double w = amp * (0.6 * Math.Sin(T * 0.05) + 0.4 * Math.Sin(T * 0.13 + 1.3));
                    return intensity == 2 ? w + amp * 0.8 : w;
            }
        }

        // ───────── рельеф ─────────

        void InitDrift()
        {
            // Two extra columns keep the right edge covered for GroundTop interpolation. Starting
            // heights are 9 ± 6.5, floored at 3.
            int n = (int)(W / ColW) + 2;
            double ph1 = R(0, 6), ph2 = R(0, 6);
            drift = new double[n];
            for (int i = 0; i < n; i++)
                drift[i] = Math.Max(3, 9 + 4 * Math.Sin(i * 0.035 + ph1) + 2.5 * Math.Sin(i * 0.11 + ph2));
            // Cloned only to size the cap array; RecomputeCaps then fills it and trims drift, and
            // driftShown copies the trimmed heights.
            driftCap = (double[])drift.Clone();
            RecomputeCaps();
            driftShown = (double[])drift.Clone();
            driftGeo = null;
            driftDirty = true;
        }

        void RecomputeCaps()
        {
            double top = new double[] { 18, 26, 34 }[intensity];
            double ph = ScreenIndex * 1.7;
            for (int i = 0; i < driftCap.Length; i++)
            {
                // Caps vary between 44% and 100% of the intensity's top height, phase-shifted by
                // screen index so monitors differ; intensity 0 gives about 7.9–18.
                driftCap[i] = top * (0.72 + 0.18 * Math.Sin(i * 0.03 + ph) + 0.1 * Math.Sin(i * 0.09 + 2 + ph));
                drift[i] = Math.Min(drift[i], driftCap[i]);
            }
            driftDirty = true;
        }

        double GroundTop(double q)
        {
            if (!driftsOn || drift.Length == 0) return GroundY;
            // Interpolates linearly between neighbouring columns, clamped to the ends; position
            // 3.25 yields 0.75·drift[3] + 0.25·drift[4] above GroundY.
            double pos = Clamp(q / ColW, 0, drift.Length - 1);
            int i = (int)pos, j2 = Math.Min(drift.Length - 1, i + 1);
            double f = pos - i;
            return GroundY - (drift[i] * (1 - f) + drift[j2] * f);
        }

        void Deposit(double q, double amount)
        {
            // Adds to a single column, ignores positions outside the drift, and never exceeds that
            // column's cap.
            int i = (int)(q / ColW);
            if (i < 0 || i >= drift.Length) return;
            drift[i] = System.Math.Min(driftCap[i], drift[i] + amount);
            driftDirty = true;
        }
    }
}
