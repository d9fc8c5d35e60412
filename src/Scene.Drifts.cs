using System;
using System.Collections.Generic;
using System.Windows.Media;
using SharpDX.Direct2D1;

namespace Zalbevel
{
    /// <summary>The winter, padded out to the whole desktop.</summary>
    sealed partial class Scene
    {
        // The bank slumps: neighbours more than 1.3 apart share the excess, except at the
        // column the cleaner just cleared; then nothing stands above its ceiling.
        void RelaxDrift()
        {
            int n = drift.Length;
            // A bank of one or two columns is left as it is, and the ceiling clamp is skipped too.
            if (n <= 2) return;
            for (int i = 0; i < n - 1; i++)
            {
                // While the cleaner runs, the pair starting at the cleared column isn't evened
                // out, so its neighbour doesn't refill the scraped edge.
                if (tractorOn && i == lastClearedColumn) continue;
                double diff = drift[i] - drift[i + 1];
                // Half the excess moves from the higher column to the lower, which leaves the pair
                // exactly 1.3 apart with their sum kept. For example, 5 and 1 give m = 1.35, and
                // become 3.65 and 2.35.
                if (diff > 1.3) { double m = (diff - 1.3) * 0.5; drift[i] -= m; drift[i + 1] += m; }
                else if (diff < -1.3) { double m = (-diff - 1.3) * 0.5; drift[i] += m; drift[i + 1] -= m; }
            }
            // Only this clamp removes snow. The pair moves above keep the total.
            for (int i = 0; i < n; i++) drift[i] = Math.Min(drift[i], driftCap[i]);
        }

        // The shown bank eases toward the real one: slowly as it grows, faster as it's cleared.
        void StepDrift()
        {
            RelaxDrift();
            // A bank of a new length has no shown state to ease from, so the shown copy is
            // replaced outright.
            if (driftShown.Length != drift.Length) driftShown = (double[])drift.Clone();
            bool moving = false;
            for (int i = 0; i < drift.Length; i++)
            {
                double d = drift[i] - driftShown[i];
                // A growing column closes 16% of its gap per step and a shrinking one 45%, so a
                // gap of 10 closes by 1.6 or by 4.5. Within 0.02 it snaps, which lets the easing
                // end.
                if (Math.Abs(d) > 0.02) { driftShown[i] += d * (d > 0 ? 0.16 : 0.45); moving = true; }
                else driftShown[i] = drift[i];
            }
            BuildDriftGeo();
            driftDirty = moving;
        }

        // The bank's outline: smoothed and gently knobbled, or stepped in Pixel.
        void BuildDriftGeo()
        {
            int n = driftShown.Length;
            if (n == 0) return;
            var rim = new Pt[n];
            double top = 0;
            for (int i = 0; i < n; i++)
            {
                double y = driftShown[i];
                // Bare columns stay at zero, so smoothing never raises snow onto cleared ground.
                // Pixel steps the raw depths.
                if (!pixelOn && y > 0)
                {
                    double sum = 0, wsum = 0;
                    for (int k = -3; k <= 3; k++)
                    {
                        int j = i + k;
                        if (j < 0 || j >= n) continue;
                        // Gaussian weights over seven samples (28px). At the edges wsum covers
                        // only the samples that exist, so the average isn't pulled toward zero.
                        double w = Math.Exp(-k * k / 4.5);
                        sum += driftShown[j] * w;
                        wsum += w;
                    }
                    y = sum / wsum;
                    double x = i * ColW;
                    // The knobbles' amplitudes add up to at most 2.2 and are scaled by depth up to
                    // 14, so a 7-deep bank gets half. Max(0) keeps them from digging below ground.
                    y += Math.Min(1, y / 14) * (1.1 * Math.Sin(x * 0.043 + 0.7) + 0.7 * Math.Sin(x * 0.117 + 2.1) + 0.4 * Math.Sin(x * 0.29 + 4.3));
                    y = Math.Max(0, y);
                }
                // driftTop comes from the smoothed depths, before Pixel's stepping rounds them.
                top = Math.Max(top, y);
                rim[i] = new Pt(i * ColW, GroundY - y);
            }
            driftTop = top;
            if (pixelOn) rim = Steps(rim, GroundY, 6f);
            n = rim.Length;
            // The fill is closed by vertical sides 2px outside the screen and a base along
            // GroundY, so none of its edges show.
            var geo = new Pt[n + 4];
            geo[0] = new Pt(-2, GroundY);
            geo[1] = new Pt(-2, rim[0].Y);
            Array.Copy(rim, 0, geo, 2, n);
            geo[n + 2] = new Pt(W + 2, rim[n - 1].Y);
            geo[n + 3] = new Pt(W + 2, GroundY);
            driftGeo = geo;
            driftRim = rim;
            driftSurfaceDirty = true;
        }

        // A line resampled into flat blocks, each block's depth snapped to 4px.
        public static Pt[] Steps(Pt[] line, double floorY, float block = 6f)
        {
            // With fewer than two points, the same array comes back rather than a copy.
            if (line.Length < 2) return line;
            var steps = new List<Pt>();
            float x0 = line[0].X, x1 = line[line.Length - 1].X;
            int j = 0;
            // Blocks are aligned to multiples of block in x rather than to the first point. The
            // first and last blocks are clipped to the line's extent.
            for (float x = (float)(Math.Floor(x0 / block) * block); x < x1; x += block)
            {
                float a = Math.Max(x0, x), b = Math.Min(x1, x + block);
                float mid = x + block * 0.5f;
                while (j > 0 && line[j].X > mid) j--;
                while (j < line.Length - 2 && line[j + 1].X < mid) j++;
                Pt p = line[j], q = line[Math.Min(line.Length - 1, j + 1)];
                // t is clamped, so a midpoint past the last point takes the last point's height.
                float t = q.X > p.X ? (mid - p.X) / (q.X - p.X) : 0f;
                double depth = floorY - (p.Y + (q.Y - p.Y) * Math.Max(0f, Math.Min(1f, t)));
                // Depth rounds to the nearest multiple of 4: 9.9 becomes 8, and 10 becomes 12.
                float y = (float)(floorY - Math.Floor(depth / 4 + 0.5) * 4);
                // Two points per block give a flat top, and blocks of different heights join with
                // a vertical riser.
                steps.Add(new Pt(a, y));
                steps.Add(new Pt(b, y));
            }
            return steps.ToArray();
        }

        // The windows' rectangles, in scene coordinates, that things step behind.
        public void SetHoles(List<WinTop> wins)
        {
            holes.Clear();
            foreach (var w in wins)
            {
                // Screen pixels become scene units: offset by the monitor's origin, then divided
                // by Scale.
                var l = (float)((w.Left - MonLeft) / Scale);
                var t = (float)((w.Top - MonTop) / Scale);
                var r = (float)((w.Right - MonLeft) / Scale);
                var b = (float)((w.Bottom - MonTop) / Scale);
                if (r > 0 && l < W && b > 0 && t < H)
                    holes.Add(new[] { l, t, r, b });
            }
        }
        bool UnderWindow(double x, double y)
        {
            if (!behindOn) return false;
            foreach (var r in holes)
                if (x >= r[0] && x <= r[2] && y >= r[1] && y <= r[3]) return true;
            return false;
        }

        // A remembered pile follows its window while it's dragged; a resize, or a top out of
        // range, waits for the next SetWindows.
        public bool FollowWindow(long id, double l, double t, double r)
        {
            Pile p;
            // False only when the window has no pile. True means the call was handled, even if
            // nothing moved.
            if (!piles.TryGetValue(id, out p)) return false;
            double left = (l - MonLeft) / Scale, right = (r - MonLeft) / Scale, top = (t - MonTop) / Scale, width = right - left;
            // This uses the same top range as SetWindows' eligibility. A width change over half a
            // pixel is a resize and is left to SetWindows.
            if (Math.Abs(p.Width - width) > 0.5 || top < 6 || top > GroundY - 30) return true;
            if (Math.Abs(p.Left - left) > 0.25 || Math.Abs(p.Top - top) > 0.25) Relocate(p, left, width, top);
            return true;
        }

        // A pile per eligible window; keep the memories of those still here, move them with
        // their windows, and drop the rest.
        public void SetWindows(List<WinTop> wins)
        {
            // The garland hides behind a window whose top sits in the screen's top strip and
            // which covers most of its width.
            bool covered = false;
            foreach (var w in wins)
            {
                var l = (w.Left - MonLeft) / Scale; var r = (w.Right - MonLeft) / Scale; var t = (w.Top - MonTop) / Scale;
                // Tops between -40 and 44, with at least 55% of the screen's width visible. This
                // runs before the window-snow check, so the garland follows windows even when
                // window snow is off.
                if (t <= 44 && t > -40
                    && Math.Min(r, W) - Math.Max(l, 0) >= W * 0.55) { covered = true; break; }
            }
            garlandCovered = covered;
            if (!windowSnowOn || !snowOn) return;
            var alive = new HashSet<long>();
            foreach (var w in wins)
            {
                double l = (w.Left - MonLeft) / Scale, r = (w.Right - MonLeft) / Scale, t = (w.Top - MonTop) / Scale;
                double width = r - l;
                // Ineligible windows stay out of alive, so a window moved too high or too low
                // loses its pile below, and its snow drops.
                if (t < 6 || t > GroundY - 30 || r < 0 || l > W || width < 60) continue;   // a window's top in the sky isn't one — and neither is its slice of the taskbar strip
                alive.Add(w.Id);
                Pile p;
                if (piles.TryGetValue(w.Id, out p))
                {
                    if (Math.Abs(p.Left - l) > 0.5 || Math.Abs(p.Top - t) > 0.5 || Math.Abs(p.Width - width) > 0.5)
                        Relocate(p, l, width, t);
                    UpdateMask(p, w.Segs);
                }
                else
                {
                    // a new memory starts clean
                    p = new Pile(w.Id, l, width, t);
                    UpdateMask(p, w.Segs);
                    piles[w.Id] = p;
                }
            }
            // Ids are gathered first because removing from the dictionary while enumerating it
            // would throw.
            var gone = new List<long>();
            foreach (var kv in piles) if (!alive.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (long id in gone) { DropPile(piles[id]); piles.Remove(id); }
        }

        // Which columns of a pile are visible: a column that goes out of sight sheds its snow
        // as a clump and starts over empty.
        void UpdateMask(Pile p, List<(double, double)> segs)
        {
            bool changed = false;
            for (int i = 0; i < p.Mask.Length; i++)
            {
                // Columns are 3 scene px apart. Each is converted back to screen pixels to compare
                // with the visible segments, whose ends count as shown.
                double x = MonLeft + (p.Left + i * Pile.ColW) * Scale;
                bool shown = false;
                foreach (var sg in segs) if (x >= sg.Item1 && x <= sg.Item2) { shown = true; break; }
                if (p.Mask[i] == shown) continue;
                // Only even columns spawn a clump, one for every two columns. A column coming back
                // into view stays empty, because it was zeroed when hidden.
                if (!shown && p.H[i] > 0.8 && i % 2 == 0)
                    SpawnClump(p.Left + i * Pile.ColW, p.Top - p.H[i] * 0.5,
                        R(-15, 15), R(20, 70), Clamp(p.H[i] * 0.9, 2.5, 9));
                if (!shown) p.H[i] = 0;
                p.Mask[i] = shown;
                changed = true;
            }
            if (changed) p.Dirty = true;
        }

        // A moved or resized window under its memory: the surviving snow follows it, top edge
        // kept; the width it gains is fresh, the width it loses melts out where it stood.
        void Relocate(Pile p, double left, double width, double top)
        {
            if (Math.Abs(p.Width - width) <= 0.5)
            {
                // MOVED — the snow goes where the window landed: a window rests on
                // its snow, it doesn't sink through it or hover over it.
                ReleaseSettling(p.Left, p.Width, p.Top);
                var dx = (float)(left - p.Left); var dy = (float)(top - p.Top);
                // The built outline is shifted in place rather than rebuilt. Without one, the pile
                // is marked for building.
                if (p.Geo != null)
                    foreach (var g in p.Geo)
                        for (int i = 0; i < g.Length; i++)
                            g[i] = new Pt(g[i].X + dx, g[i].Y + dy);
                p.Left = left; p.Top = top;
                if (p.Geo == null) p.Dirty = true;
                return;
            }
            // RESIZED — columns under the new window keep theirs; the gained width is fresh, and
            // what the loss uncovered melts out where it stood. Everything that was going to land
            // there is released first: a flake resting above the new top — settled on the old
            // one — would otherwise hang in the air.
            double oldTop = p.Top;
            ReleaseSettling(p.Left, p.Width, p.Top);
            // Lost columns fall from oldTop, which was read before Resize is handed the new top.
            foreach (var (lostX, lostH) in p.Resize(left, width, top))
                SpawnClump(lostX + R(-1, 1), oldTop - lostH * 0.45,
                    R(-22, 22), R(20, 80), Clamp(lostH * 0.95, 2.5, 10));
        }

        // Snow settling on a moved or resized window's old top lets go and falls on.
        void ReleaseSettling(double left, double width, double top)
        {
            for (int i = 0; i < flakes.Length; i++)
            {
                if (flakes[i].Settle <= 0) continue;
                var f = flakes[i];
                // The band runs from 20px above the top to 4px below it, both ends excluded,
                // within the window's span.
                if (f.X < left || f.X > left + width || f.Y >= top + 4 || f.Y <= top - 20) continue;
                flakes[i].Settle = 0;
                // A downward speed of at least 60 means a released flake is already falling.
                flakes[i].Vy = Math.Max(f.Vy, 60);
            }
        }

        // A gone window's snow falls off in clumps.
        void DropPile(Pile p)
        {
            // Hidden or shallow columns shed nothing, and only every other column spawns a clump.
            for (int i = 0; i < p.H.Length; i += 2)
                if (p.Mask[i] && p.H[i] > 0.8)
                    SpawnClump(p.Left + i * Pile.ColW + R(-1, 1), p.Top - p.H[i] * 0.45,
                        R(-22, 22), R(20, 80), Clamp(p.H[i] * 0.95, 2.5, 10));
            ReleaseSettling(p.Left, p.Width, p.Top);
        }

        // Window snow off: the memories go with it.
        public void ClearPiles(bool drop)
        {
            // With drop false, the memories vanish without any clumps.
            if (drop) foreach (var p in piles.Values) DropPile(p);
            piles.Clear();
        }

        // Immersive toggle: entering, the show's drift is kept and crumbles away;
        // leaving, the kept copy is forgotten.
        public void SetImmersive(bool on, bool full = false)
        {
            // The full flag is set before the early return, so it can change while already in
            // Immersive.
            immFull = on && full;
            if (on == immersive) return;
            immersive = on;
            if (on)
            {
                // The saved copy is the ceiling StepImmersive lowers. On leaving it is discarded
                // and no longer holds the bank down.
                if (driftSaved == null || driftSaved.Length != drift.Length) driftSaved = (double[])drift.Clone();
                CrumbleDrift();
            }
            else driftSaved = null;
        }

        // Entering Immersive, the bank crumbles: clumps burst up off it along its length.
        void CrumbleDrift()
        {
            if (!driftsOn || driftShown.Length == 0) return;
            for (double x = rnd.NextDouble() * 18; x < W; x += R(14, 26))
            {
                int i = (int)(x / ColW);                        // the bank is 4px per maintained sample
                if (i < 0 || i >= driftShown.Length) continue;
                double d = driftShown[i];
                if (d < 3) continue;
                // A 16-deep bank bursts at full speed and size, and an 8-deep one at 0.8 of both.
                // Negative vy is upward.
                double depth = Math.Min(1, d / 16);   // deeper banks burst higher and last longer
                SpawnClump(x, GroundY - d + R(0, 3),
                    R(-55, 55), -R(70, 210) * (0.6 + 0.4 * depth), R(2, 4.6) * (0.6 + 0.4 * depth));
            }
        }

        // The glide into and out of Immersive; going in, a ceiling over the bank is lowered
        // toward bare ground, so the bank slumps rather than jumps.
        void StepImmersive(double dt)
        {
            double want = immersive ? 1 : 0;
            if (immK == want) return;
            // immK runs from 0 to 1, going in over 1.6 seconds and out over 1.4. The clamp
            // lands it exactly on its target, so the equality check above stops the stepping.
            immK = Clamp(immK + Math.Sign(want - immK) * dt / (immersive ? 1.6 : 1.4), 0, 1); // cleaning up slow
            if (immersive && driftSaved != null && driftSaved.Length == drift.Length)
            {
                double e = immK * immK * (3 - 2 * immK);   // smoothstep: the melt starts slowly, as snow does
                for (int i = 0; i < drift.Length; i++)
                    drift[i] = Math.Min(drift[i], 0.6 + Math.Max(0, driftSaved[i] - 0.6) * (1 - e));
                driftDirty = true;
            }
        }

        // A clump: a shovelful or a lump of snow in the air. At the cap, new ones aren't made.
        // snowArea: nonzero for snow already accounted for, so its landing adds nothing.
        void SpawnClump(double x, double y, double vx, double vy, double size, double snowArea = 0)
        {
            // A clump refused at the cap carries nothing, so the snow it stood for is lost.
            if (clumps.Count >= 500) return;
            clumps.Add(new Clump { X = x, Y = y, Vx = vx, Vy = vy, Size = size, SnowArea = snowArea });
        }

        void UpdateClumps(double dt)
        {
            // At 60 fps this is about 0.99. The 0.5 floor keeps a long step from zeroing or
            // reversing Vx.
            double fric = 1 - Math.Min(0.5, 0.6 * dt);
            // Walking backwards means RemoveAt doesn't skip the next clump.
            for (int i = clumps.Count - 1; i >= 0; i--)
            {
                var c = clumps[i];
                double prevBot = c.Y + c.Size * 0.4;            // the shape's extent, not its point
                c.Vy += 1350 * dt;
                c.Vx *= fric;
                c.X += c.Vx * dt;
                c.Y += c.Vy * dt;
                double bot = c.Y + c.Size * 0.4;
                bool done = false;
                if (c.Vy > 0)
                {
                    // windows' snow catches clumps too, not just flakes
                    if (windowSnowOn)
                        foreach (var p in piles.Values)
                        {
                            if (c.X < p.Left || c.X > p.Left + p.Width) continue;
                            double s = p.Surface(c.X);
                            // A landing needs the clump's bottom to cross the surface during this
                            // step, which catches fast clumps that would jump past it. NaN means
                            // there is no surface there.
                            if (double.IsNaN(s) || prevBot > s || bot < s) continue;
                            // A pile gains 0.55 of the size and the ground bank 0.6. A clump with
                            // SnowArea set adds nothing.
                            if (c.SnowArea == 0) p.Add(c.X, c.Size * 0.55);
                            done = true;
                            break;
                        }
                    if (!done) { if (bot >= GroundTop(c.X))
                    {
                        // In Immersive, or with drifts off, the clump still ends on the ground but
                        // its snow is discarded.
                        if (driftsOn && !immersive && c.SnowArea == 0) Deposit(c.X, c.Size * 0.6);
                        done = true;
                    } }
                }
                // Off the scene's edges: gone.
                if (c.Y > H + 40 || c.X < -60 || c.X > W + 60) { done = true; }
                // c is a local copy, so the updated value is stored back.
                if (done) { clumps.RemoveAt(i); } else { clumps[i] = c; }
            }
        }

        public void CallTractor()
        {
            if (tractorOn || !driftsOn) return;
            tractorOn = true;
            // -1 matches no column, so RelaxDrift skips nothing until a column is cleared.
            lastClearedColumn = -1;
            // Non-Pro always gets the tractor. The setting is clamped to 0–2.
            cleanerKind = License.IsPro ? (int)Clamp(st.I("cleaner"), 0, 2) : 0;  // tractor · penguin · snowman — the two that walk on two legs are Pro
            tractorX = cleanerKind == 0 ? -110 : cleanerKind == 1 ? -70 : -80;
            // With animated art available, the penguin (default skin) and the snowman (not in
            // Pixel) use it.
            if (cleanerKind == 1 && st.I("penguinSkin") == 0 && CleanerMotion.Penguin.Value != null)
            { cleanerKind = 3; tractorX = -88; }
            else if (cleanerKind == 2 && !pixelOn && CleanerMotion.Snowman.Value != null)
            { cleanerKind = 4; tractorX = -88; }
            plowLoad = 0; exhaustAcc = 0; cleanerPhase = 0; cleanerStep = 0; cleanerShove = 0; crunchAcc = 0;
            heapSeed = R(0, 6); heapH = 0; heapL = 0; bodyRot = 0;
        }

        // "Call the tractor when drifts pile up": every few seconds, count the columns near the
        // bank's ceiling. A bank that's mostly full has had its storm.
        void CheckAutoTractor(double dt)
        {
            // The cooldown runs down even while the auto option is off.
            if (autoCooldown > 0) autoCooldown -= dt;
            if (!autoTractor) return;
            autoAcc += dt;
            if (autoAcc < 3) return;
            autoAcc = 0;
            if (!driftsOn || autoCooldown > 0 || tractorOn || drift.Length == 0) return;
            int packed = 0;
            for (int i = 0; i < drift.Length; i++) if (drift[i] >= driftCap[i] * 0.9) packed++;
            // The tractor is called when more than 60% of columns sit at 90% of their ceiling;
            // with 1000 columns, that is 601. A 90-second cooldown follows.
            if ((double)packed / drift.Length > 0.6) { autoCooldown = 90; CallTractor(); }
        }

        // Take snow off the bank across [x0,x1], accumulating the scraped area.
        double Scrape(double x0, double x1, double limit = double.PositiveInfinity)   // limit caps the area taken
        {
            if (!driftsOn || immersive || drift.Length == 0 || x1 < 0 || x0 >= W || limit <= 0) return 0;
            // Columns are 4px wide, and x maps to a column by truncation.
            int lo = Math.Max(0, (int)(x0 / ColW));
            int hi = Math.Min(drift.Length - 1, (int)(x1 / ColW));
            double area = 0;
            for (int i = lo; i <= hi; i++)
            {
                // Area is depth times 4, so the remaining limit is divided by 4. With 20 left and
                // a 10-deep column, 5 is taken and later columns give nothing.
                double take = Math.Min(drift[i], (limit - area) / ColW);
                if (take <= 0) continue;
                drift[i] -= take;
                area += take * ColW;
            }
            if (area > 0) driftDirty = true;
            return area;
        }

        void UpdateHeap(double bladeX, double maxH, double maxL)
        {
            // Load becomes a heap with h·l = 2.45·load and l = h/0.58. A load of 100 gives h ≈
            // 11.9 and l ≈ 20.6.
            double h = Math.Sqrt(Math.Max(0, plowLoad) * 0.58 * 2.45);
            double l = h > 0.01 ? h / 0.58 : 0;
            // At the height cap the length grows to keep h·l, but maxL then cuts it regardless.
            if (h > maxH) { h = maxH; l = plowLoad * 2.45 / h; }
            l = Math.Min(l, maxL);
            // The scraped stretch runs from 10px behind the blade to at least 6px ahead, and
            // further as the heap lengthens.
            var added = Scrape(bladeX - 10, bladeX + Math.Max(6, l * 0.9),
                cleanerKind == 2 ? Math.Max(0, 900 - plowLoad) : double.PositiveInfinity);   // the snowman's push holds at most 900
            ClearCleanerTrail(bladeX);
            plowLoad += added;
            // The tractor's blade holds only so much: past it, the excess spills off the front.
            if (cleanerKind == 0 && plowLoad > 1120)
            {
                // A spill takes the load back to 960, so each spill throws at least 160.
                var dump = plowLoad - 960;
                ThrowCleanerSnow(dump, bladeX + 5, GroundY - h * 0.72, 5, -1, 0.65);
                plowLoad -= dump;
            }
            if (added > 0) heapSeed += added * 0.002;
            // With a load under 3, no heap is drawn.
            heapH = plowLoad > 3 ? h : 0;
            heapL = l;
            heapX = bladeX;
        }

        void UpdateCleaner(double dt)
        {
            // Exhaust rides with the engine, tractor or cartoon.
            for (int i = puffs.Count - 1; i >= 0; i--)
            {
                var p = puffs[i];
                p.Age += dt;
                p.X -= 12 * dt;
                p.Y -= 22 * dt;
                if (p.Age >= p.Life) puffs.RemoveAt(i); else puffs[i] = p;
            }
            if (!tractorOn) return;
            if (!driftsOn || immersive) plowLoad = 0;   // no scraping off a hidden bank
            switch (cleanerKind)
            {
                case 3:
                case 4: UpdateAnimatedCleaner(dt); break;   // penguin / snowman, their own art
                case 1: UpdatePenguin(dt); break;           // procedural penguin
                case 2: UpdateSnowmanCleaner(dt); break;    // procedural snowman
                default: UpdateTractorOnly(dt); break;
            }
            // Once 60px past the right edge, the run ends and its load and heap are cleared.
            if (tractorX > W + 60) { tractorOn = false; plowLoad = 0; heapH = 0; }
        }

        // The tractor: it has its own little pace (slower as the load grows) and leans
        // forward a touch as the load grows.
        void UpdateTractorOnly(double dt)
        {
            // The load factor is full at 1000, where pace falls from 105 to 73 px/s.
            double lf = Math.Min(1, plowLoad / 1000);
            double pace = 105 - 32 * lf;
            double bodyTarget = lf * 0.022;
            // The lean eases at a rate of 9 per second, and the Min keeps a long step from
            // overshooting.
            bodyRot += (bodyTarget - bodyRot) * Math.Min(1, dt * 9);
            tractorX += pace * dt;
            // wheelAngle is distance travelled in px. Drawing divides it by each wheel's radius to
            // get radians.
            wheelAngle += pace * dt;
            UpdateHeap(tractorX + 79, 50, 110);   // the bucket opening ahead of the cab

            exhaustAcc += dt;
            if (exhaustAcc > 0.22)
            {
                exhaustAcc = 0;
                puffs.Add(new Puff { X = tractorX + 42 + 15.5, Y = GroundY - 42, Age = 0, Life = 1.2 });
            }
        }

        // Animation cycle (1.17s): walk → arm raised and snow tossed → duck back. The arm
        // has overshoot so the return reads as a tuck, not a slide.
        void UpdatePenguin(double dt)
        {
            cleanerPhase += dt;
            // Subtracting keeps the leftover time, so the cycle doesn't drift.
            if (cleanerPhase >= 1.17) cleanerPhase -= 1.17;
            double p = cleanerPhase;
            walking = false;
            if (p < 0.75)
            {
                walking = true;
                armRot = -0.06 + 0.05 * Math.Sin(p * 26);                      // a little raise-a-wing wobble
            }
            else if (p < 0.97)
            {
                double e = (p - 0.75) / 0.22;
                double s = e * e * (3 - 2 * e);
                armRot = -0.06 + s * 2.0;                   // -0.06 → 1.94
                // TossSnow empties the load, so this fires once per raise.
                if (e > 0.55 && plowLoad > 0) TossSnow();
            }
            else
            {
                double e = (p - 0.97) / 0.2;
                double s = e * e * (3 - 2 * e);
                armRot = 1.94 - s * 2.0;                    // 1.94 → -0.06
            }
            double pace = walking ? 88 : 0;
            tractorX += pace * dt;
            cleanerStep += walking ? dt * 14 : 0;
            double w = Math.Sin(cleanerStep);
            bodyRot = walking ? 0.07 * w : bodyRot * 0.8;
            double bladeX = tractorX + 44.37;      // the plough hangs ahead of his feet
            if (walking)
            {
                // the plough scrapes while he walks, holding up to 450
                plowLoad += Scrape(bladeX - 10, bladeX + 4, Math.Max(0, 450 - plowLoad));
                crunchAcc += pace * dt;
                if (crunchAcc > 30 && plowLoad > 2)
                { crunchAcc = 0; Sound.Play("crunch" + rnd.Next(0, 3), 0.25); }
            }
            ClearCleanerTrail(bladeX);
        }

        void TossSnow()
        {
            // Where the held arm's end is, in world: the arm's pivot on the body art, plus the
            // arm's reach rotated by its angle.
            double fx = 0.5277777777777778, fy = 0.39473684210526316, ox = PenW * 0.389, oy = -12.0432;
            double ex = tractorX + fx * PenW + ox * Math.Cos(armRot) - oy * Math.Sin(armRot);
            // Scene y grows downward, so the rotated reach is subtracted.
            double ey = GroundY - 1 - fy * PenH - (ox * Math.Sin(armRot) + oy * Math.Cos(armRot));
            ThrowCleanerSnow(plowLoad, ex, ey, 4, -1, 0.9);
            plowLoad = 0;
            Sound.Play("swish", 0.3);
        }

        // The snowman pushes the heap ahead of him; once it's heavy he shoves, slowing over
        // 450ms, and the heap gives way at the push's peak.
        void UpdateSnowmanCleaner(double dt)
        {
            cleanerPhase += dt;
            double shove = 0;
            if (cleanerShove > 0)
            {
                cleanerShove = Math.Max(0, cleanerShove - dt);
                double ph = 1 - cleanerShove / 0.45;
                shove = Math.Sin(ph * Math.PI);            // 0→1→0 over 450ms
                // shoved limits ShoveHeap to once per push.
                if (!shoved && ph > 0.45) { shoved = true; ShoveHeap(); }   // gives way once the push peaks
            }
            else if (plowLoad > 600) { cleanerShove = 0.45; shoved = false; }
            // At the push's peak, pace drops to 40%.
            double pace = 58 * SnowmanPace * (1 - 0.6 * shove);
            tractorX += pace * dt;
            bodyRot = 0.035 * Math.Sin(cleanerPhase * 3.5) - 0.12 * shove;
            armRot = 0.02 * Math.Sin(cleanerPhase * 24) - 0.18 * shove;
            UpdateHeap(tractorX + 52.072, 30, 70);   // the plough, ahead of his feet
            crunchAcc += pace * dt;
            if (crunchAcc > 34 && plowLoad > 4)
            { crunchAcc = 0; Sound.Play("crunch" + rnd.Next(0, 3), 0.22); }
        }

        void ShoveHeap()
        {
            double chunk = plowLoad * 0.92;
            double throwX = tractorX + SmW * 0.95;
            ThrowCleanerSnow(chunk, throwX, GroundY - 9, 12, 1, 1.12);
            plowLoad -= chunk;
            Sound.Play("swish", 0.35);
        }

        // The cleaner's heap: a pile poured ahead of the blade, thickest at the blade and
        // thinner toward its edge, with a knobbled top. Drawn over the drift — the fresh snow
        // sits on the bank instead of vanishing into it.
        void DrawHeap(IGfx g)
        {
            if (heapH < 0.5 || heapL < 2) return;
            int n = Math.Max(4, (int)(heapL / 3) + 1);
            double gully = GroundY - 1.5;   // the trough's base, just shy of the rim
            var pts = new Pt[n + 3];
            pts[0] = new Pt(heapX - 1, GroundY + 1);
            for (int i = 0; i <= n; i++)
            {
                double d = heapL * i / n;
                double t = d / heapL;
                // Height falls from heapH at the blade to 0 at the far end. The next factor lifts
                // the first seventh from 0.86 to full.
                double y = heapH * Math.Pow(Math.Max(0, 1 - t), 1.45);
                y *= 0.86 + 0.14 * Math.Min(1, t * 7);   // never a flush vertical past the toe — snow's own lip
                y += (1.1 * Math.Sin(i * 1.9 + heapSeed) + 0.7 * Math.Sin(i * 0.7 + heapSeed * 2))
                     * Math.Min(1, y / 6);    // irregular knob, no flat tops
                pts[i + 1] = new Pt(heapX + d, gully - Math.Max(0, y));
            }
            pts[n + 2] = new Pt(heapX + heapL + 1, GroundY + 1);
            g.FillPolyGrad(pts, pts.Length, DriftGradNow, (float)(GroundY - heapH - 2), (float)GroundY);
            g.StrokePoly(pts, pts.Length - 1, RimC, 1f);
        }

        // The cleaner, its exhaust and its heap.
        void DrawCleaner(IGfx g)
        {
            foreach (var c in puffs)
            {
                double f = c.Age / c.Life;
                double gr = 4.5 * (1 + 1.6 * f);
                g.Sprite(Spr.Smoke, (float)(c.X - gr), (float)(c.Y - gr), (float)(gr * 2), (float)(gr * 2), (float)(0.55 * (1 - f)), 0, 0, 0);   // the art drifts up and widens
            }
            if (!tractorOn) return;
            double bx = tractorX;
            switch (cleanerKind)
            {
                case 3:
                case 4:
                    DrawAnimatedCleaner(g);
                    break;
                case 1:
                    double bd = GroundY + 2;
                    double bw = Math.Sin(cleanerStep);
                    double l = walking ? Math.Max(0, bw) * 2.4 : 0;
                    double r = walking ? Math.Max(0, -bw) * 2.4 : 0;
                    g.Sprite(Spr.PenguinFoot, (float)(bx + 20.706 - 4.8), (float)(bd - 3.5 - l - 2), 9.6f, 4.1f, 1, 0, 0, 0);
                    g.Sprite(Spr.PenguinFoot, (float)(bx + 29.58 - 4.8), (float)(bd - 3.5 - r - 2), 9.6f, 4.1f, 1, 0, 0, 0);
                    float by = (float)(bd - 3 - PenH);
                    g.Sprite(Spr.PenguinBody, (float)bx, by, (float)PenW, (float)PenH, 1f, (float)(-bodyRot * 57.3), (float)(bx + 24.65), (float)(bd - 3));
                    double pox = 0.5277777777777778, poy = 0.39473684210526316;
                    double px = bx + pox * PenW, py = bd - 3 - poy * PenH;
                    if (plowLoad > 2)
                    {
                        const double oxP = PenW * 0.389, oyP = -12.0432;
                        double ca = Math.Cos(armRot), sa = Math.Sin(armRot);
                        double ex = px + oxP * ca - oyP * sa, ey = py - (oxP * sa + oyP * ca);
                        // The held clump reaches full size at a load of 120.
                        double f = Math.Min(1, plowLoad / 120);
                        double w = 4 + 9 * f, h = 3.5 + 6 * f;
                        g.Sprite(Spr.Clump, (float)(ex - w / 2), (float)(ey - h / 2), (float)w, (float)h, 1, 0, 0, 0);
                    }
                    g.Sprite(Spr.PenguinArm, (float)bx, by, (float)PenW, (float)PenH, 1f, (float)(-armRot * 57.3), (float)px, (float)py);
                    break;
                case 2:
                    DrawHeap(g);
                    double sd = GroundY + 2;
                    float sy = (float)(sd - SmH);
                    g.Sprite(Spr.SnowmanBody, (float)bx, sy, (float)SmW, (float)SmH, 1f, (float)(-bodyRot * 57.3), (float)(bx + 28.3), (float)sd);
                    const double fxS = 0.6555555555555556, fyS = 0.5142857142857142;   // the arm's pivot on the art
                    g.Sprite(Spr.SnowmanArm, (float)bx, sy, (float)SmW, (float)SmH, 1f, (float)(-armRot * 57.3), (float)(bx + fxS * SmW), (float)(sd - fyS * SmH));
                    break;
                default:
                    DrawHeap(g);
                    double d = GroundY;
                    // In Pixel the wheels turn in quarter-turn steps and the body doesn't lean.
                    if (pixelOn)
                    {
                        // Distance over radius (11 and 8) gives radians, rounded to whole quarter
                        // turns and given in degrees: 0, 90, 180 and so on.
                        float bodyRadS = (float)(System.Math.Round(wheelAngle / 11d / (Math.PI / 2)) * 90);
                        float frontRadS = (float)(System.Math.Round(wheelAngle / 8d / (Math.PI / 2)) * 90);
                        g.Sprite(Spr.Tractor, (float)bx, (float)(d - 47), 80, 47, 1, 0, 0, 0);
                        g.Sprite(Spr.Wheel, (float)(bx + 18d - 11), (float)(d - 21), 22, 22, 1, bodyRadS, (float)(bx + 18d), (float)(d - 10));
                        g.Sprite(Spr.Wheel, (float)(bx + 51d - 8), (float)(d - 16), 16, 16, 1, frontRadS, (float)(bx + 51d), (float)(d - 8));
                    }
                    else
                    {
                        g.Sprite(Spr.Tractor, (float)bx, (float)(d - 50), 80, 50, 1, (float)(bodyRot * 57.3), (float)bx, (float)d);
                        // Distance over radius (8.7, half the 17.4 sprite) gives radians, and
                        // ×57.3 turns them into degrees, so the wheel rolls without slipping.
                        g.Sprite(Spr.Wheel, (float)(bx + 15.8 - 8.7), (float)(d - 17.4), 17.4f, 17.4f, 1, (float)(wheelAngle / 8.7 * 57.3), (float)(bx + 15.8), (float)(d - 8.7));
                        g.Sprite(Spr.Wheel, (float)(bx + 44 - 7.8), (float)(d - 15.6), 15.6f, 15.6f, 1, (float)(wheelAngle / 7.8 * 57.3), (float)(bx + 44), (float)(d - 7.8));
                    }

                    // Brightness runs from 0.35 to 1 and holds at 0.35 for half of each cycle.
                    double blink = 0.35 + 0.65 * Math.Max(0, Math.Sin(T * 9));
                    double lampX = bx + (pixelOn ? 25 : 19.7);
                    g.Sprite(Spr.Glow(0xFF8C1Au), (float)(lampX - 14), (float)(d - 62), 28, 28, (float)blink, 0, 0, 0);
                    if (pixelOn) g.Rect((float)(lampX - 2.5), (float)(d - 50), 5, 4, Argb.Rgb(255, 153, 38));
                    break;
            }
        }

        // The garland: sagging spans across the top of the screen, bulbs along each.
        void BuildGarland()
        {
            bulbs.Clear();
            garlandBuiltW = W;
            // Spans are about 300px wide: W = 1920 gives 6 spans of 320.
            int spans = Math.Max(1, (int)Math.Round(W / 300));
            double width = W / spans;
            double sag = 20;
            double y0 = 16;
            var chains = new List<Pt[]>();
            int color = 0;
            for (int s = 0; s < spans; s++)
            {
                double x0 = s * width, mid = x0 + width / 2, half = width / 2;
                Func<double, double> ly = x =>
                {
                    double t = (x - mid) / half;
                    // The ends sit at y0 = 16 and the middle at 36; y grows downward.
                    return y0 + sag * (1 - t * t);        // parabola in y: the lowest bit is the middle
                };
                var chain = new List<Pt> { new Pt(x0, ly(x0)) };
                for (double x = x0 + 6; x <= x0 + width; x += 6) chain.Add(new Pt(x, ly(x)));
                chains.Add(chain.ToArray());
                // Bulbs sit on the wire, each tilted to its slope.
                int n = Math.Max(3, (int)(width / 38));
                for (int i = 1; i < n; i++)
                {
                    double x = x0 + width * i / n;
                    double dy = -2 * (x - mid) / (half * half) * sag;   // dy/dx of the parabola
                    // Color keeps counting across spans.
                    bulbs.Add(new Bulb { X = x, Y = ly(x), Angle = Math.Atan(dy) * 180 / Math.PI,
                        Phase = R(0, 6.28), Speed = R(1.2, 2.6), Color = color++ });
                }
            }
            wire = chains;
        }
    }
}
