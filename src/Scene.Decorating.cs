/*
 * Draws the snowman balls with shadows, springing decorations and outfit items, saves and reloads
 * them per screen as delimited text, and runs the tree-decorating mode. DrawBallList first
 * releases the body sprites of removed balls, then draws every shadow before any body, then each
 * ball in list order. For body balls, DrawBehind runs before the body and DrawDecor after it, so
 * the arms end up under the body and the face and clothes over it. The palette is hit-tested in
 * PaletteCell with the same offsets DrawPalette draws it at, and TreeMouseDown dispatches clicks
 * by TreeTool. Edits set snowmenDirty or treesDirty, and dragTree and dragBall are never both
 * held.
 */
using System;
using System.Globalization;

namespace Zalbevel
{
    // The winter scene drawn over the desktop: snowmen and decorated trees.
    internal sealed partial class Scene
    {
        /// <summary>
        /// All shadows are drawn in one pass before any ball, so no shadow lands on top of a ball
        /// drawn earlier.
        /// </summary>
        private void DrawBallList(IGfx g)
        {
            // Release the body sprites of balls that have been removed.
            for (int i = withBody.Count - 1; i >= 0; i--)
            {
                // withBody lists balls that hold a Body sprite, and walking it backwards keeps the
                // indices valid across RemoveAt.
                if (!balls.Contains(withBody[i]))
                {
                    withBody[i].Body?.Release();
                    withBody[i].Body = null;
                    withBody.RemoveAt(i);
                }
            }

            if (!pixelOn)
            {
                // Round mode: soft shadows under every ball.
                foreach (Ball b in balls)
                {
                    // A shadow this faint would not show, so it is skipped.
                    if (b.ShA < 0.004) continue;
                    double surf = GroundSupport(b, b.X, b.Y - 0.5) + b.R * 0.82;
                    // app is how far the ball's lower point (Y + 0.82 R) sits above surf, as a
                    // 0..1 fraction of R*5+60; with R = 50 and a gap of 155, app = 155/310 = 0.5.
                    double app = Math.Min(1, Math.Max(0, surf - (b.Y + b.R * 0.82)) / (b.R * 5 + 60));
                    // The shadow widens as the ball rises: with R = 50 and app = 0.5, sw = 50 *
                    // 3.2 = 160 and sh = 38.4.
                    double sw = b.R * (2.6 + app * 1.2), sh = sw * 0.24;
                    double sgap = Math.Max(0, surf - (b.Y + b.R * 0.82));
                    // The shadow moves right by 0.22 R plus a third of the gap, so a ball higher
                    // up casts its shadow further off.
                    double sx = b.X + b.R * 0.22 + sgap * 0.32, sy = surf - b.R * 0.05;
                    g.Sprite(BallArt.Shadow, (float)(sx - sw / 2), (float)(sy - sh / 2),
                        (float)sw, (float)sh, (float)b.ShA);
                    // In contact with the ground, a tighter and darker shadow right where it rests.
                    double c = 1 - Math.Min(1, sgap / (b.R * 0.3));
                    // c fades the contact shadow over a gap of 0.3 R: with R = 50, a gap of 0
                    // gives 1, a gap of 7.5 gives 0.5 and 15 or more gives 0.
                    if (c > 0.01)
                    {
                        double cw = b.R * 1.5, ch = b.R * 0.2;
                        // Its alpha is ShA/0.3*0.24*c, so at ShA = 0.3 and full contact it is
                        // 0.24.
                        g.Sprite(BallArt.Shadow, (float)(b.X + b.R * 0.08 - cw / 2),
                            (float)(surf - b.R * 0.03 - ch / 2), (float)cw, (float)ch,
                            (float)(b.ShA / 0.3 * 0.24 * c));
                    }
                }
            }

            for (int i = 0; i < balls.Count; i++)
            {
                Ball b = balls[i];
                // While Birth is under 1 the radius follows Spring and overshoots a little before
                // settling, and balls whose radius is still under half a pixel are skipped.
                double appear = b.Birth < 1 ? Spring(b.Birth) : 1;
                double r = b.R * appear;
                if (r < 0.5) continue;
                float ox = (float)b.X, oy = (float)b.Y;
                // Wob is multiplied by about 57.3 degrees per radian, then scaled to 12% for the
                // wobble tilt.
                float rot = (float)(b.Wob * 57.3 * 0.12);
                if (pixelOn)
                {
                    // The sticks are drawn before the block so they sit behind it.
                    if (b.Decor == 2) DrawSticks(g, b, r, rot, ox, oy);
                    // A block that turns in quarter steps, so its corners stay square.
                    float pr = (float)(Math.Round(b.Rot / 90) * 90);
                    g.Sprite(Spr.PxBlock, (float)(b.X - r), (float)(b.Y - r), (float)(r * 2), (float)(r * 2), 1f, pr + rot, (float)b.X, (float)b.Y);
                    if (b.Decor > 0)
                    {
                        // The pumpkin pops in from DecorT 1 and the buttons from 0.2, and both
                        // scale around the ball's centre.
                        double a = Pop(b.DecorT, b.Decor == 1 ? 1 : 0.2);
                        if (a > 0) g.Sprite(b.Decor == 1 ? Spr.PxPumpkin : Spr.PxButtons,
                            (float)(b.X - r * a), (float)(b.Y - r * a), (float)(r * 2 * a), (float)(r * 2 * a), 1f, rot, ox, oy);
                    }
                    // Pixel mode draws only the block and its decor, so the round body, squash and
                    // DrawDecor are skipped.
                    continue;
                }
                if (b.Decor == 2 && b.Out.Hands != "") DrawBehind(g, b, rot, ox, oy);   // arms go behind
                Sprite body = BodyOf(b, r);
                // The body's drawn extent scaled to the current radius and squashed by Sq.
                double ext = BallArt.Extent(b.BodyR, b.BodyLook);
                // The extent measured at BodyR is scaled to the current radius r.
                double s = ext * (r / b.BodyR);
                // Dividing the width by sqrt(Sq) and multiplying the height by it keeps w*h equal
                // to s squared: Sq = 4 gives w = s/2 and h = 2s.
                double w = s / Math.Sqrt(b.Sq);
                double h = s * Math.Sqrt(b.Sq);
                // BodyLook.Rot is in radians and is turned into degrees before being added to Rot.
                float bodyTurn = (float)(b.Rot + b.BodyLook.Rot * 180 / Math.PI);
                g.Sprite(body, (float)(b.X - w), (float)(b.Y - h), (float)(w * 2), (float)(h * 2), 1f, rot + bodyTurn, ox, oy);
                // Decor comes after the body so the face and clothes cover it.
                if (b.Decor > 0) DrawDecor(g, b, rot, ox, oy);
            }
        }

        private void DrawSticks(IGfx g, Ball b, double r, float rot, float ox, float oy)
        {
            // The pair of sticks sits behind the block and pops in with a light spring.
            double u = r / 50;
            // u scales the design, drawn for a 50 px radius, and nothing is drawn before DecorT
            // reaches 0.6.
            double a = Pop(b.DecorT, 0.6);
            if (a <= 0) return;
            double w = 100 * u * a, e = 10 * u;
            // side takes -1 and then 1, one stick each side, with its anchor 44u out from the
            // centre and 30u above it.
            for (int side = -1; side <= 1; side += 2)
            {
                float ex = (float)(b.X + side * 44 * u), ey = (float)(b.Y - 30 * u);
                Sprite arm = side > 0 ? Spr.PxSticks : Spr.PxSticks.Flipped;
                // The right stick grows rightward from its anchor, while the flipped left stick is
                // placed so that its right end is at the anchor.
                float w0 = side > 0 ? ex : (float)(ex - w);
                // Each stick turns ±48.7 degrees plus the wobble around its own anchor, so it
                // lifts outward.
                g.Sprite(arm, w0, (float)(ey - e / 2), (float)w, (float)e, 1f, side * 48.7f + rot, ex, ey);
            }
        }

        // A damped spring: overshoots a little, then settles at 1.
        private static double Spring(double t)
        {
            // Spring(0) = 0; at t = 0.2 it is 1 + exp(-1.4)*0.589 ≈ 1.145, the overshoot, and it
            // then settles toward 1.
            return 1 - Math.Exp(-t * 7) * Math.Cos(t * 11);
        }

        // 0 until start, then eases up with a small spring.
        private static double Pop(double t, double start)
        {
            // The ease takes 0.28 of DecorT: with start 0.55 and t = 0.69, p = 0.5 and Spring(0.5)
            // ≈ 0.979, and from p = 1 on the value is held at exactly 1.
            double p = (t - start) / 0.28;
            return p <= 0 ? 0 : p >= 1 ? 1 : Spring(p);
        }

        private void DrawDecor(IGfx g, Ball b, float rot, float ox, float oy)
        {
            // dir mirrors every x offset for a flipped ball, so the face turns the other way.
            double dir = b.Flip ? -1 : 1, r = b.R, t = b.DecorT;
            double ra = rot * Math.PI / 180;
            double ca = Math.Cos(ra), sa = Math.Sin(ra);
            double k = r / 50;                        // the parts were drawn at a 50 px radius
            Outfit o = b.Out;

            // Places a part given in body coordinates, turned with the ball around its center.
            void Put(Sprite spr, double mx, double my, double w, double h, double ax, double ay, double sc, float extraDeg)
            {
                // A part whose pop scale is still 0 or below is not drawn.
                if (sc <= 0) return;
                // In part coordinates my points up, so it is subtracted from screen Y.
                double px = b.X + mx * k, py = b.Y - my * k;
                double dx = px - ox, dy = py - oy;
                // The point is turned by rot around the ball's origin, so parts follow the wobble.
                double x = ox + dx * ca - dy * sa, y = oy + dx * sa + dy * ca;
                double pw = w * k * sc, ph = h * k * sc;
                // ax is the anchor's fraction from the left and ay its fraction from the bottom,
                // so ay = 0 rests the part on the point, as hats do, and the sprite turns around
                // that point.
                g.Sprite(spr, (float)(x - ax * pw), (float)(y - (1 - ay) * ph), (float)pw, (float)ph, 1f, rot + extraDeg, (float)x, (float)y);
            }

            // The head runs a timeline of scarf at 0.2, eyes at 0.55, nose at 0.8, mouth at 1.1
            // and hat at 1.3, with outfit items drawn in depth bands between them: [0.3, 0.6),
            // [0.6, 0.795) and [0.795, 1).
            if (b.Decor == 1)
            {
                // Style is clamped to 0..3 because it indexes Scarves, and style 0 gets no default
                // hat.
                int style = Math.Max(0, Math.Min(3, b.Style));
                double scarf = Pop(t, 0.2);
                // The default scarf is drawn only when the outfit has no neck item.
                if (o.Neck == "") Put(SnowmanArt.Scarves[style], 0, -41, 98, 60, 0.5, 0.6875, scarf, 0f);
                PutItems(b, o, 0.3, 0.6, scarf, k, dir, Put);
                double eyes = Pop(t, 0.55);
                Put(SnowmanArt.CoalTex, (dir * 0.12 - 0.27) * 50, 13, 9, 9, 0.5, 0.5, eyes, 0f);
                Put(SnowmanArt.CoalTex, (dir * 0.12 + 0.27) * 50, 13, 9, 9, 0.5, 0.5, eyes, 0f);
                double nose = Pop(t, 0.8);
                // A dent is drawn under the carrot so it looks pushed into the snow.
                Put(BallArt.Dent, dir * 0.15 * 50 + dir, -0.2, 20, 16, 0.5, 0.5, nose, 0f);
                // The carrot is anchored 8.5% in from its stuck end, and that end swaps to 91.5%
                // when the art is flipped, tilted ±21.8 degrees.
                Put(dir > 0 ? SnowmanArt.CarrotStuck : SnowmanArt.CarrotStuck.Flipped, dir * 0.15 * 50, 1, 30, 12,
                    dir > 0 ? 0.085 : 0.915, 0.5, nose, dir > 0 ? 21.8f : -21.8f);
                // The smile shows only when the outfit has no mouth item.
                if (o.Mouth == "") Put(SnowmanArt.Smile, dir * 0.12 * 50, -15, 36, 18, 0.5, 0.5, Pop(t, 1.1), 0f);
                PutItems(b, o, 0.6, 0.795, Pop(t, 1.1), k, dir, Put);
                double hat = Pop(t, 1.3);
                if (o.Hat == "")
                {
                    // The default hats lean slightly away from the facing side.
                    if (style == 1) Put(SnowmanArt.Beanie, -dir * 2, 34, 74, 68, 0.5, 0, hat, (float)(-dir * 8));
                    else if (style == 2) Put(SnowmanArt.Bucket, -dir * 3, 36, 66, 51, 0.5, 0, hat, (float)(-dir * 14));
                    else if (style == 3) Put(SnowmanArt.TopHat, -dir * 1, 38, 78, 56, 0.5, 0, hat, (float)(-dir * 6));
                }
                PutItems(b, o, 0.795, 1, hat, k, dir, Put);
                return;
            }
            // All body parts pop together from 1.35, with items of depth [0, 0.45) drawn under the
            // default buttons and [0.45, 1) over them.
            if (b.Decor == 2)
            {
                double a = Pop(t, 1.35);
                PutItems(b, o, 0, 0.45, a, k, dir, Put);
                if (o.Buttons == "")
                {
                    // The button heights are fractions of the 50 px design radius: 20, 3 and -14
                    // px from the centre.
                    foreach (double by in new[] { 0.4, 0.06, -0.28 })
                        Put(SnowmanArt.CoalTex, dir * 0.1 * 50, by * 50, 12, 12, 0.5, 0.5, a, 0f);
                }
                PutItems(b, o, 0.45, 1, a, k, dir, Put);
            }
        }

        // Puts the outfit's items whose depth lies in [z0, z1) on the head or the body.
        private static void PutItems(Ball b, Outfit o, double z0, double z1, double sc, double k, double f, PutFn put)
        {
            foreach (string id in o.Items())
            {
                DecorItem item = Decor.Get(id);
                // Items are skipped when unknown, when meant for the other part (Head must match a
                // head ball) or when outside the band, so each item draws in exactly one band.
                if (item == null || item.Head != (b.Decor == 1) || item.Z < z0 || item.Z >= z1) continue;
                // Only items marked Mirror flip, and only for a ball not flipped, where both the
                // sprite and Cx are mirrored.
                bool mirror = item.Mirror && f > 0;
                // Items are centre-anchored and get no extra turn.
                put(mirror ? item.Sprite.Flipped : item.Sprite, mirror ? -item.Cx : item.Cx, item.Cy, item.W, item.H, 0.5, 0.5, sc, 0f);
            }
        }

        // The items that go behind the body, such as the arms.
        private void DrawBehind(IGfx g, Ball b, float rot, float ox, float oy)
        {
            if (b.Decor != 2 || b.Out.Hands == "") return;
            double ra = rot * Math.PI / 180;
            double ca = Math.Cos(ra), sa = Math.Sin(ra);
            double k = b.R / 50;
            // The band [-1, 0) holds the body items with negative depth, and the lambda repeats
            // Put's placement math.
            PutItems(b, b.Out, -1, 0, Pop(b.DecorT, 1.35), k, b.Flip ? -1 : 1,
                (spr, mx, my, w, h, ax, ay, sc, extraDeg) =>
                {
                    if (sc <= 0) return;
                    double px = b.X + mx * k, py = b.Y - my * k;
                    double dx = px - ox, dy = py - oy;
                    double x = ox + dx * ca - dy * sa, y = oy + dx * sa + dy * ca;
                    double pw = w * k * sc, ph = h * k * sc;
                    g.Sprite(spr, (float)(x - ax * pw), (float)(y - (1 - ay) * ph), (float)pw, (float)ph, 1f, rot + extraDeg, (float)x, (float)y);
                });
        }

        private void SaveSnowmen()
        {
            var sb = new System.Text.StringBuilder();
            foreach (Ball b in balls)
            {
                if (sb.Length > 0) sb.Append(';');
                // Each entry is x as a fraction of the width, height above GroundY, R, Decor, Flip
                // as 0/1, Style and the outfit text, and Math.Max(1, W) keeps a zero width from
                // dividing: W = 1920, X = 960, 30 px up and R = 48 give "0.5,30,48,...".
                sb.Append(string.Format(CultureInfo.InvariantCulture, "{0:0.####},{1:0.#},{2:0.#},{3},{4},{5},{6}",
                    b.X / Math.Max(1, W), GroundY - b.Y, b.R, b.Decor, b.Flip ? 1 : 0, b.Style, b.Out.ToString()).Replace(" ", ""));
            }
            // The key carries ScreenIndex, so each screen keeps its own snowmen.
            st.SetQuiet("snowmen" + ScreenIndex, sb.ToString());
        }

        private void LoadSnowmen()
        {
            // The flag is set before the early return, so an empty save still counts as loaded.
            snowmenLoaded = true;
            string saved = st.S("snowmen" + ScreenIndex);
            if (string.IsNullOrEmpty(saved)) return;
            foreach (string entry in saved.Split(';'))
            {
                string[] f = entry.Split(',');
                // Entries with fewer than five fields are dropped, and a failed parse leaves its
                // value at 0.
                if (f.Length < 5) continue;
                double x, up, r;
                double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x);
                double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out up);
                double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out r);
                int decor;
                int.TryParse(f[3], out decor);
                // A radius under 4, which includes a radius that did not parse, drops the entry.
                if (r < 4) continue;
                int style = 0;
                // Style and outfit are optional trailing fields, so shorter entries load with
                // style 0 and the default Out.
                if (f.Length > 5) int.TryParse(f[5], out style);
                // x is multiplied by the current width so the relative position survives a width
                // change, and R is capped at MaxR.
                var b = new Ball { X = x * W, Y = GroundY - up, R = Math.Min(MaxR, r), Decor = decor, Flip = f[4] == "1", Style = style };
                if (f.Length > 6) b.Out = Outfit.Parse(f[6]);
                balls.Add(b);
            }
        }

        public void ClearSnowmen()
        {
            // Shatter is called over a snapshot of the list, and then the list is cleared and
            // saved, which stores an empty string for this screen.
            foreach (Ball b in balls.ToArray()) Shatter(b);
            balls.Clear();
            SaveSnowmen();
        }

        /// <summary>Dresses every snowman here in an outfit set: the head and the body under it share it, and it pops in again.</summary>
        public void DressSnowmen(string set)
        {
            foreach (Ball head in balls)
            {
                // Only heads are dressed, each getting a fresh OfSet result, and DecorT = 0
                // replays the pop-in timeline.
                if (head.Decor != 1) continue;
                head.Out = Outfit.OfSet(set);
                head.DecorT = 0;
                // Support is asked from half a pixel above the head, and the ball it reports is
                // dressed alike only when it is a body.
                Support(head, head.X, head.Y - 0.5, out Ball body);
                if (body != null && body.Decor == 2) { body.Out = head.Out; body.DecorT = 0; }
                snowmenDirty = true;
            }
        }

        /// <summary>Without Pro the snowmen take off their Pro items and keep the free look.</summary>
        public void DropProOutfits()
        {
            // Each Pro outfit drops its Pro items, with the classic set passed in.
            foreach (Ball b in balls)
                if (b.Out.HasPro) { b.Out.DropPro(Outfit.OfSet("classic")); snowmenDirty = true; }
        }

        public int SnowmenCount
        {
            get
            {
                int n = 0;
                // Only heads are counted, one per snowman.
                foreach (Ball b in balls) if (b.Decor == 1) n++;
                return n;
            }
        }

        public bool TreeMode { get; private set; }

        /// <summary>
        /// Indices 0..9 are the named tools, and any other value, 10 in practice, is the eraser.
        /// </summary>
        private static string ToolTitle(int t)
        {
            switch (t)
            {
                case 0: return Lang.T("Ёлка", "Tree");
                case 1: return Lang.T("Шарик", "Bauble");
                case 2: return Lang.T("Шишка", "Pine cone");
                case 3: return Lang.T("Сосулька", "Icicle");
                case 4: return Lang.T("Леденец", "Candy cane");
                case 5: return Lang.T("Колокольчик", "Bell");
                case 6: return Lang.T("Звёздочка", "Star");
                case 7: return Lang.T("Подарок", "Gift");
                case 8: return Lang.T("Огоньки", "Lights");
                case 9: return Lang.T("Мишура", "Tinsel");
                default: return Lang.T("Ластик", "Eraser");
            }
        }

        /// <summary>
        /// Tools 1..6 share the default hint, built from their title.
        /// </summary>
        private static string ToolHint(int t)
        {
            switch (t)
            {
                case 0: return Lang.T("Кликни — поставить ёлку. Потяни ёлку, чтобы передвинуть.", "Click to place a tree. Drag a tree to move it.");
                case 7: return Lang.T("Кликни под ёлкой — положить подарок.", "Click under a tree to put a gift.");
                case 8: return Lang.T("Кликни по ёлке — включить или убрать огоньки.", "Click a tree to turn the lights on or off.");
                case 9: return Lang.T("Кликни по ёлке — повесить мишуру выбранного цвета (ещё раз — убрать).", "Click a tree to hang tinsel in the chosen color (again — remove).");
                case 10: return Lang.T("Кликни по игрушке или подарку — убрать. По пустому месту на ёлке — убрать ёлку.", "Click a toy or gift to remove it. Click an empty spot on the tree to remove the tree.");
                default: return ToolTitle(t) + Lang.T(": кликни по ёлке, чтобы повесить.", ": click the tree to hang it.");
            }
        }

        /// <summary>
        /// The icons follow the same index mapping as ToolTitle.
        /// </summary>
        private static Sprite ToolIcon(int t)
        {
            switch (t)
            {
                case 0: return TreeArt.Tree;
                case 1: return TreeArt.Ornament(0);
                case 2: return TreeArt.Cone;
                case 3: return TreeArt.Icicle;
                case 4: return TreeArt.Candy;
                case 5: return TreeArt.Bell;
                case 6: return TreeArt.Star;
                case 7: return Spr.Gift(0);
                case 8: return TreeArt.LightsIcon;
                case 9: return TreeArt.TinselIcon;
                default: return TreeArt.Eraser;
            }
        }

        private int PickColor()
        {
            // A TreeColor of -1 means random, with a new pick on every call.
            if (TreeColor >= 0) return TreeColor;
            return rnd.Next(TreeArt.Colors.Length);
        }

        public void SetTreeMode(bool on)
        {
            TreeMode = on;
            // Leaving the mode drops a held tree and marks the trees dirty.
            if (!on && dragTree != null)
            {
                dragTree = null;
                treesDirty = true;
            }
            // Entering the mode lets go of a dragged snowball, so only one drag is live.
            if (on && dragBall != null)
            {
                dragBall.Dragging = false;
                dragBall = null;
            }
        }

        private double TreeBase(DeskTree t)
        {
            // The base is 3 px below the ground top, since y grows downward.
            return GroundTop(t.X) + 3;
        }

        private bool TreeContains(DeskTree t, double px, double py)
        {
            // hy is the height above the base as a fraction of H: with H = 200, a base at 500 and
            // py = 400, hy = 0.5 and the test is dx ≤ HalfWidth(0.5) + 4.
            double hy = (TreeBase(t) - py) / t.H;
            double dx = Math.Abs(px - t.X);
            if (hy < 0 || hy > 1.03) return false;
            if (hy < 0.1) return dx < t.W * 0.09;       // the trunk
            if (hy > 0.93) return dx < t.H * 0.07;      // the top
            return dx <= t.HalfWidth(hy) + 4;
        }

        private bool TreeNearBase(DeskTree t, double px, double py)
        {
            double b = TreeBase(t);
            // The box runs 0.85 W to either side, from 20 px below the base to 0.16 H above it,
            // which is where gifts lie.
            return Math.Abs(px - t.X) < t.W * 0.85 && py < b + 20 && py > b - t.H * 0.16;
        }

        private DeskTree TreeAt(double x, double y)
        {
            // The search runs from the end of the list, so the last-added tree wins an overlap.
            for (int i = trees.Count - 1; i >= 0; i--)
                if (TreeContains(trees[i], x, y)) return trees[i];
            return null;
        }

        private DeskTree TreeNear(double x, double y)
        {
            for (int i = trees.Count - 1; i >= 0; i--)
                if (TreeNearBase(trees[i], x, y)) return trees[i];
            return null;
        }

        private double PalW { get { return 736; } }
        /// <summary>
        /// The 736 px palette is centred on the screen width.
        /// </summary>
        private double PalLeft { get { return W / 2 - PalW / 2; } }

        // -999 is outside the palette, -998 an empty spot on it, -1 the Done button,
        // 0..10 a tool, 100 the random color and 101+ a color.
        private int PaletteCell(double x, double y)
        {
            if (!TreeMode) return -999;
            double x0 = PalLeft + PalPad;
            double top = PalTop;
            // Any point on the panel that is not a control returns -998, so the click is still
            // taken by the palette.
            if (x < PalLeft || x > PalLeft + PalW || y < top || y > top + PalH) return -999;
            double toolY = top + 54;
            if (Math.Abs(y - toolY) < 31)
            {
                // Tool cells are 64 px wide from x0 on a row centred 54 px below the top, ±31.
                int i = (int)((x - x0) / 64);
                if (x >= x0 && i >= 0 && i < ToolCount) return i;
            }
            double colorY = top + 114;
            if (Math.Abs(y - colorY) < 17)
            {
                double cx = x0 + 62;
                // The colour row is centred at top+114: the random dot is at x0+62 and each colour
                // 34 px further, so x0+62+68 gives c = 1, that is 102.
                for (int c = -1; c < TreeArt.Colors.Length; c++, cx += 34)
                {
                    if (Math.Abs(x - cx) < 17) return c >= 0 ? 101 + c : 100;
                }
                // The Done button is 104 px wide and ends at the right padding.
                double doneX = PalLeft + PalW - PalPad - 52;
                if (Math.Abs(x - doneX) < 52 && Math.Abs(y - colorY) < 19) return -1;
            }
            return -998;
        }

        private void DrawPalette(IGfx g)
        {
            if (!TreeMode) return;
            float left = (float)PalLeft, top = (float)PalTop, pw = (float)PalW;
            // The palette is drawn at the same offsets PaletteCell tests.
            g.Sprite(TreeArt.Panel((int)pw, PalH), left, top, pw, PalH, 1f);
            float x0 = left + PalPad;
            Sprite title = Spr.Text(Lang.T("НАРЯЖАЕМ ЁЛКУ", "DECORATE THE TREE"), 11f, Argb.Of(150, 255, 255, 255), true, "Segoe UI");
            // Text sprites are drawn at half their pixel size.
            g.Sprite(title, x0 + 4, top + 9, title.W / 2f, title.H / 2f, 1f);
            int hover = PaletteCell(mouse.X, mouse.Y);

            float toolY = top + 54;
            for (int i = 0; i < ToolCount; i++)
            {
                float cx = x0 + 64 * (i + 0.5f);
                bool sel = i == TreeTool;
                // A cell background shows only for the selected or hovered tool.
                if (sel || hover == i) g.Sprite(TreeArt.Cell(58, 58, sel), cx - 29, toolY - 29, 58, 58, 1f);
                float iw = (float)ToolIconSize[i, 0], ih = (float)ToolIconSize[i, 1];
                g.Sprite(ToolIcon(i), cx - iw / 2, toolY - 8 - ih / 2, iw, ih, 1f);
                Sprite label = Spr.Text(ToolTitle(i), 10.5f, Argb.Of(230, 255, 255, 255), false, "Segoe UI");
                float lw = label.W / 2f, lh = label.H / 2f;
                // Labels wider than 62 px are scaled down with their aspect kept.
                if (lw > 62)
                {
                    lh *= 62 / lw;
                    lw = 62;
                }
                g.Sprite(label, cx - lw / 2, toolY + 21 - lh / 2, lw, lh, 1f);
            }

            float colorY = top + 114;
            Sprite colorTitle = Spr.Text(Lang.T("ЦВЕТ", "COLOR"), 11f, Argb.Of(150, 255, 255, 255), true, "Segoe UI");
            g.Sprite(colorTitle, x0 + 4, colorY - colorTitle.H / 4f, colorTitle.W / 2f, colorTitle.H / 2f, 1f);
            float dotX = x0 + 62;
            for (int c = -1; c < TreeArt.Colors.Length; c++, dotX += 34)
            {
                // The first dot (c = -1) is the random choice, marked with "?", and the ring
                // circles the current TreeColor, including the random dot at -1.
                g.Sprite(c < 0 ? TreeArt.Rainbow : TreeArt.ColorDot(c), dotX - 12, colorY - 12, 24, 24, 1f);
                if (c < 0)
                {
                    Sprite q = Spr.Text("?", 13f, Argb.Rgb(255, 255, 255), true, "Segoe UI");
                    g.Sprite(q, dotX - q.W / 4f, colorY - q.H / 4f, q.W / 2f, q.H / 2f, 1f);
                }
                if (c == TreeColor) g.Sprite(TreeArt.Ring, dotX - 16, colorY - 16, 32, 32, 1f);
            }

            float doneX = left + pw - PalPad - 52;
            g.Sprite(TreeArt.Done(104, 38), doneX - 52, colorY - 19, 104, 38, hover == -1 ? 1f : 0.92f);
            Sprite done = Spr.Text(Lang.T("Готово", "Done"), 14f, Argb.Rgb(255, 255, 255), true, "Segoe UI");
            g.Sprite(done, doneX - done.W / 4f, colorY - done.H / 4f, done.W / 2f, done.H / 2f, 1f);

            string hint = ToolHint(TreeTool);
            // The hovered cell's hint wins over the selected tool's, and the right-click and Esc
            // note is always added.
            if (hover >= 0 && hover < 100) hint = ToolHint(hover);
            else if (hover == 100) hint = Lang.T("Случайный цвет — каждый раз новый.", "Random color — a new one every time.");
            else if (hover > 100) hint = Lang.T("Цвет для шариков, подарков и мишуры.", "Color for baubles, gifts and tinsel.");
            else if (hover == -1) hint = Lang.T("Закончить.", "Finish.");
            hint += Lang.T("  Правый клик — убрать ёлку, Esc — выйти.", "  Right-click — remove a tree, Esc — exit.");
            Sprite hs = Spr.Text(hint, 12.5f, Argb.Of(217, 255, 255, 255), false, "Segoe UI");
            float hw = hs.W / 2f, hh = hs.H / 2f;
            // A hint wider than the panel less 30 px is shrunk to fit.
            if (hw > pw - 30)
            {
                hh *= (pw - 30) / hw;
                hw = pw - 30;
            }
            g.Sprite(hs, left + pw / 2 - hw / 2, top + PalH - 22 - hh / 2, hw, hh, 1f);
        }

        private bool TreeMouseDown(double x, double y)
        {
            if (!TreeMode) return false;
            int cell = PaletteCell(x, y);
            // Palette clicks pick a tool or colour or close the mode, and are never passed to the
            // tree tools.
            if (cell != -999)
            {
                if (cell == -1) App.Instance?.SetTreeMode(false);
                else if (cell >= 100) TreeColor = cell == 100 ? -1 : cell - 101;
                else if (cell >= 0) TreeTool = cell;
                return true;
            }
            switch (TreeTool)
            {
                case 0:
                {
                    DeskTree t = TreeAt(x, y);
                    if (t != null)
                    {
                        dragTree = t;
                        // The grab offset is kept so the tree does not jump to the cursor.
                        dragTreeDX = t.X - x;
                    }
                    else if (trees.Count < 12 && driftsOn)
                    {
                        // At most 12 trees, placed only while driftsOn, and kept 20 px inside the
                        // edges.
                        trees.Add(new DeskTree { X = Clamp(x, 20, W - 20), Born = T });
                        Sound.Play("jingle", 0.3);
                        treesDirty = true;
                    }
                    break;
                }
                case 10:
                {
                    // The eraser also reaches gifts below the tree through TreeNear, and when no
                    // item is hit it removes the tree itself.
                    DeskTree t = TreeAt(x, y) ?? TreeNear(x, y);
                    if (t != null)
                    {
                        if (!RemoveTreeItem(t, x, y)) RemoveTree(t);
                        treesDirty = true;
                    }
                    break;
                }
                case 8:
                {
                    DeskTree t = TreeAt(x, y);
                    if (t != null)
                    {
                        t.Lights = !t.Lights;
                        Sound.Play("jingle", 0.2);
                        treesDirty = true;
                    }
                    break;
                }
                case 9:
                {
                    DeskTree t = TreeAt(x, y);
                    if (t != null)
                    {
                        // Tinsel toggles: none takes PickColor, any colour goes back to -1.
                        t.Tinsel = t.Tinsel < 0 ? PickColor() : -1;
                        treesDirty = true;
                    }
                    break;
                }
                case 7:
                {
                    DeskTree t = TreeNear(x, y) ?? TreeAt(x, y);
                    if (t != null)
                    {
                        // Dx is stored relative to the width and clamped to ±0.85, and Kind is one
                        // of three gift looks.
                        t.Gifts.Add(new TreeOrn { Dx = Clamp((x - t.X) / t.W, -0.85, 0.85), Color = PickColor(), Kind = rnd.Next(3), Born = T });
                        Sound.Play("crunch1", 0.25);
                        treesDirty = true;
                    }
                    break;
                }
                default:
                {
                    DeskTree t = TreeAt(x, y);
                    if (t != null)
                    {
                        double hy = (TreeBase(t) - y) / t.H;
                        // Ornaments go only between 8.5% and 90% of the height, and the width at
                        // 0.101 is used below that so the trunk zone takes the lowest branch
                        // width.
                        if (hy > 0.085 && hy < 0.9 && Math.Abs(x - t.X) <= t.HalfWidth(Math.Max(hy, 0.101)))
                        {
                            // Tools 1..6 map to ornament kinds 0..5.
                            t.Orns.Add(new TreeOrn { Dx = (x - t.X) / t.W, Dy = hy, Color = PickColor(), Kind = TreeTool - 1, Born = T });
                            Sound.Play("crunch0", 0.2);
                            treesDirty = true;
                        }
                    }
                    break;
                }
            }
            // Every click in tree mode is reported as handled.
            return true;
        }

        private bool TreeMouseMove(double x, double y)
        {
            if (dragTree == null) return false;
            // The grab offset is applied and the tree is clamped 20 px inside the edges.
            dragTree.X = Clamp(x + dragTreeDX, 20, W - 20);
            return true;
        }

        private bool TreeMouseUp()
        {
            if (dragTree == null) return false;
            dragTree = null;
            // Trees are marked dirty on release, so the new position is kept.
            treesDirty = true;
            return true;
        }

        public void RightDown(double x, double y)
        {
            if (TreeMode)
            {
                DeskTree t = TreeAt(x, y);
                if (t != null)
                {
                    RemoveTree(t);
                    treesDirty = true;
                }
                return;
            }
            // Right-clicks are ignored while a ball is being dragged.
            if (dragBall != null) return;
            Ball b = TopBall(x, y);
            if (b != null) RemoveBall(b);
        }

        private bool RemoveTreeItem(DeskTree t, double px, double py)
        {
            // Ornaments are tested first, newest first, within 0.055 H: for H = 200 that is 11 px.
            double reach = t.H * 0.055;
            double b = TreeBase(t);
            for (int i = t.Orns.Count - 1; i >= 0; i--)
            {
                TreeOrn o = t.Orns[i];
                double ox = t.X + o.Dx * t.W, oy = b - o.Dy * t.H;
                if ((ox - px) * (ox - px) + (oy - py) * (oy - py) < reach * reach)
                {
                    t.Orns.RemoveAt(i);
                    return true;
                }
            }
            for (int i = t.Gifts.Count - 1; i >= 0; i--)
            {
                TreeOrn o = t.Gifts[i];
                // Gifts are hit in a ±18 by ±22 box centred 12 px above the base, and one item at
                // most goes per click.
                double ox = t.X + o.Dx * t.W, oy = b - 12;
                if (Math.Abs(ox - px) < 18 && Math.Abs(oy - py) < 22)
                {
                    t.Gifts.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        private void RemoveTree(DeskTree t)
        {
            trees.Remove(t);
            double b = TreeBase(t);
            // Sixteen puffs are spread with R offsets around 0.3 H above the base.
            for (int i = 0; i < 16; i++)
                PuffAt(t.X + R(-40, 40), b - t.H * 0.3 + R(-40, 40), R(-60, 60), R(-80, 20), R(2, 4));
            Sound.Play("swish", 0.4);
        }

        public void ClearTrees()
        {
            trees.Clear();
            SaveTrees();
        }

        public int TreesCount { get { return trees.Count; } }

        // Shakes the tree under a click and lets snow clumps fall from its branches.
        private bool TreeHit(double x, double y)
        {
            DeskTree t = TreeAt(x, y);
            if (t == null) return false;
            t.ShakeT = T;
            Sound.Play("tree_shake", 0.5);
            double b = TreeBase(t);
            for (int i = 0; i < 26; i++)
            {
                double hy = R(0.25, 0.9);
                // half narrows with height like a cone: W = 120 and hy = 0.5 give 28.5 px.
                double half = t.W * 0.5 * (1 - hy) * 0.95;
                // The clumps are queued in later with T-based times rather than spawned at once.
                later.Add((T + R(0, 0.5), () => SpawnClump(t.X + R(-half, half), b - t.H * hy,
                    R(-20, 20), R(-10, 20), R(1.4, 2.4))));
            }
            return true;
        }

        // A fading sway for 0.45 s after a shake.
        private double ShakeAngle(DeskTree t)
        {
            // Outside the 0.45 s window the angle is 0.
            double a = T - t.ShakeT;
            if (a < 0 || a > 0.45) return 0;
            // The sine runs 2.25 cycles while the amplitude fades linearly: at a = 0.05 the phase
            // is π/2 and the angle is 0.045*0.889 ≈ 0.04.
            return 0.045 * Math.Sin(a / 0.45 * Math.PI * 4.5) * (1 - a / 0.45);
        }
    }
}
