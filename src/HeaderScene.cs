/*
 * Draws an animated holiday header: one of six vector scenes fills a rounded, clipped panel, and
 * outside preview mode a New Year countdown card and a thin border are drawn on top. A
 * DispatcherTimer advances the shared clock t and invalidates the element, so OnRender repaints
 * the whole frame on each tick. Scenes are authored in a fixed W×H design space, and a scale
 * transform stretches them to the actual size. Every scene is stateless per frame: movement comes
 * only from t and from index-based pseudo-random values, and a per-frame Ctx carries the
 * DrawingContext and a brush cache through the drawing helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Zalbevel
{
    /// <summary>
    /// Анимированная «витрина» наверху верхнего блока: фоном — праздничная сцена,
    /// поверх — обратный отсчёт до Нового года.
    /// </summary>
    internal sealed class HeaderScene : FrameworkElement
    {
        /// <summary>
        /// Design-space size. Every hard-coded coordinate in the scenes assumes this 396×164
        /// canvas, and OnRender scales it to ActualWidth/ActualHeight, so a different aspect ratio
        /// stretches the picture unevenly.
        /// </summary>
        public const double W = 396, H = 164;

        private readonly DispatcherTimer timer;
        /// <summary>
        /// Animation clock in timer units. It is shared by every scene and only ever increases; the
        /// scenes take sines and moduli of it rather than storing per-object state.
        /// </summary>
        private double t;

        /// <summary>True внутри редактора: без анимации и без отсчёта.</summary>
        public bool Preview;

        /// <summary>Какую сцену рисовать: индекс сцены либо -1, когда решает настройка.</summary>
        public int Style = -1;

        public HeaderScene()
        {
            // Render priority lets ticks run alongside layout and rendering instead of queuing
            // behind lower-priority work.
            timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            // The step of 0.033 matches the 33 ms interval, so t advances by roughly one unit per
            // second when ticks arrive on time. InvalidateVisual schedules the OnRender call that
            // draws the new frame.
            timer.Tick += (s, e) => { t += 0.033; InvalidateVisual(); };
            ClipToBounds = true;
            // Стартуем «не с начала пути»: и в превью, и в главном окне вид получается
            // тем же, что и спустя секунды работы.
            t = 1000;
        }

        /// <summary>Останавливает часы, пока закладка не на виду.</summary>
        public bool Running
        {
            // Starting is refused while Preview is true, so Preview has to be set before this
            // setter is called with true. Any false value stops the clock, and the last frame
            // stays on screen.
            set { if (value && !Preview) timer.Start(); else timer.Stop(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // A collapsed or not-yet-measured element would give a degenerate clip and a near-zero
            // scale, so nothing is drawn.
            if (w < 2 || h < 2) return;

            double r = Preview ? 8 : 16;
            // The clip is applied in real pixels before the scale transform is pushed, so corner
            // radii stay 8 or 16 pixels whatever the size. Freezing makes the geometry immutable
            // for the render pass.
            var clip = new RectangleGeometry(new Rect(0, 0, w, h), r, r);
            clip.Freeze();
            dc.PushClip(clip);
            // Everything drawn after this uses design units. For example, at 792×328 both factors
            // are 2, so the scene point (198, 82) lands at (396, 164).
            dc.PushTransform(new ScaleTransform(w / W, h / H));

            // An explicit non-negative Style wins; -1 defers to Pal.Current. Any index other than
            // 1–5, including 0, falls through to Fireplace.
            int style = Style >= 0 ? Style : Pal.Current;
            // A fresh Ctx per frame means the brush cache lives only for this render pass and does
            // not grow across frames.
            var cx = new Ctx(dc);
            switch (style)
            {
                case 1: Sweater(cx, t); break;
                case 2: Village(cx, t); break;
                case 3: Forest(cx, t); break;
                case 4: Sleigh(cx, t); break;
                case 5: GoldTree(cx, t); break;
                default: Fireplace(cx, t); break;
            }

            // This pops the scale transform only. The countdown is then drawn in real pixel
            // coordinates but still inside the rounded clip, which the second Pop removes.
            dc.Pop();
            if (!Preview) DrawCountdown(dc, w, h);
            dc.Pop();

            if (!Preview)
            {
                var stroke = new Pen(Pal.Solid(Pal.S.Accent, 115), 1);
                stroke.Freeze();
                // The border is drawn after both pops, unclipped, and inset by half a pixel so a
                // 1-pixel pen lands on whole pixels. It uses the same radius as the clip so it
                // follows the clipped corners.
                dc.DrawRoundedRectangle(null, stroke, new Rect(0.5, 0.5, w - 1, h - 1), r, r);
            }
        }

        /// <summary>
        /// Тихая карточка-отсчёт: два столбика крупных цифр со склонением. С 1 по 7 января
        /// показываем поздравление.
        /// </summary>
        private void DrawCountdown(DrawingContext dc, double w, double h)
        {
            var s = Pal.S;
            // Local time is used, so the countdown targets local midnight of 1 January.
            DateTime now = DateTime.Now;
            uint shade = 0x000000;

            // During 1–7 January the countdown is replaced by a centred greeting placed 62 pixels
            // above the bottom. It is drawn first as a shadow offset by (1, 2) with alpha 110,
            // then in the text colour.
            if (now.Month == 1 && now.Day <= 7)
            {
                var msg = Text(Lang.T("С Новым годом!", "Happy New Year!"), 28, s.Text, Pal.Serif,
                               FontWeights.Heavy);
                dc.DrawText(Text(Lang.T("С Новым годом!", "Happy New Year!"), 28, shade, Pal.Serif,
                                 FontWeights.Heavy, false, 110), new Point((w - msg.Width) / 2 + 1, h - 62 + 2));
                dc.DrawText(msg, new Point((w - msg.Width) / 2, h - 62));
                return;
            }

            // Outside the greeting window the target is always 1 January of the next year. On 31
            // December at 20:30 the result is 3 h 30 min left, so Days is 0.
            DateTime target = new DateTime(now.Year + 1, 1, 1);
            TimeSpan left = target - now;
            int days = left.Days, hours = left.Hours, mins = left.Minutes;

            // With at least one day left, the columns show days and hours; otherwise hours and
            // minutes. For example, 30 December 22:15 gives left = 1 d 1 h 45 min, so the columns
            // show "1 день" and "1 час". With 3 h 30 min left they show "3 часа" and "30 мин".
            Column(dc, Lang.T("ДО НОВОГО ГОДА", "UNTIL NEW YEAR"), days > 0 ? days : hours,
                   days > 0 ? Plural(days, "день", "дня", "дней", "day", "days")
                            : Plural(hours, "час", "часа", "часов", "hour", "hours"), 16, true, w);
            // The second column is anchored 16 pixels from the right edge and right-aligned,
            // mirroring the first column, which is left-aligned at x = 16.
            Column(dc, Lang.T("И ЕЩЁ", "AND"), days > 0 ? hours : mins,
                   days > 0 ? Plural(hours, "час", "часа", "часов", "hour", "hours")
                            : Lang.T("мин", "min"), w - 16, false, w);
        }

        /// <summary>
        /// Stacks a small label, a large number and an italic unit at one horizontal anchor. When
        /// left is false, X subtracts each text's width so the column's right edge sits on x.
        /// </summary>
        private void Column(DrawingContext dc, string label, int value, string unit, double x,
                            bool left, double w)
        {
            var s = Pal.S;
            var lab = Text(label, 9.5, s.Sub, Pal.Font, FontWeights.SemiBold);
            var num = Text(value.ToString(), 40, s.Text, Pal.Serif, FontWeights.Heavy);
            var shadow = Text(value.ToString(), 40, 0x000000, Pal.Serif, FontWeights.Heavy, false, 100);
            var uni = Text(unit, 15, s.Accent, Pal.Serif, FontWeights.Bold, true);
            double X(FormattedText t) => left ? x : x - t.Width;

            double top = 14;
            dc.DrawText(lab, new Point(X(lab), top));
            // The shadow copy is drawn before the number, 1 pixel right and 2 pixels down, so the
            // number covers all of it except that offset edge.
            dc.DrawText(shadow, new Point(X(num) + 1, top + 12 + 2));
            dc.DrawText(num, new Point(X(num), top + 12));
            // The unit starts 8 pixels above the bottom of the number's line box, which tucks it
            // under the digits because the line box includes descender space below them.
            dc.DrawText(uni, new Point(X(uni), top + 12 + num.Height - 8));
        }

        /// <summary>
        /// Builds a FormattedText in the current UI culture. The colour is passed as 0xRRGGBB plus
        /// a separate alpha byte, and PixelsPerDip comes from this element's DPI so the glyphs are
        /// measured and drawn for the monitor in use.
        /// </summary>
        private FormattedText Text(string s, double size, uint rgb, FontFamily f, FontWeight wgt,
                                   bool italic = false, byte a = 255)
        {
            return new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(f, italic ? FontStyles.Italic : FontStyles.Normal, wgt, FontStretches.Normal),
                size, Pal.Solid(rgb, a), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        /// <summary>
        /// Picks a word form from n. In English, only n == 1 is singular. In Russian the last digit
        /// and the last two digits decide: 21 → one (m = 1, mod = 21), 11 → many (mod = 11), 23 →
        /// few, 13 → many, and 5 or 0 → many.
        /// </summary>
        private static string Plural(int n, string one, string few, string many,
                                     string en1, string enN)
        {
            if (!Lang.Ru) return n == 1 ? en1 : enN;
            int m = n % 10, mod = n % 100;
            if (m == 1 && mod != 11) return one;
            if (m >= 2 && m <= 4 && !(mod >= 12 && mod <= 14)) return few;
            return many;
        }

        /// <summary>
        /// Converts 0xRRGGBB plus a fractional alpha into a Color. Alpha is clamped to [0, 1] and
        /// rounded, so 0.5 becomes 128 (127.5 rounds to even), and each byte cast keeps only the
        /// low 8 bits of the shifted value.
        /// </summary>
        private static Color Col(uint rgb, double a = 1)
        {
            return Color.FromArgb((byte)Math.Round(Math.Max(0, Math.Min(1, a)) * 255),
                                  (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        /// <summary>
        /// Per-frame drawing state passed by value to every helper. Copies of the struct share the
        /// same dictionary instance, so a brush cached by one helper is reused by the others within
        /// the frame.
        /// </summary>
        private readonly struct Ctx
        {
            public readonly DrawingContext D;
            private readonly Dictionary<ulong, Brush> brushes;
            public Ctx(DrawingContext d) : this() { D = d; brushes = new Dictionary<ulong, Brush>(); }
            public Brush B(uint rgb, double a = 1)
            {
                byte ab = (byte)Math.Round(Math.Max(0, Math.Min(1, a)) * 255);
                // The cache key is the 24-bit colour shifted left one byte, OR'd with the rounded
                // alpha byte. Alphas that round to the same byte, such as 0.5 and 0.501, therefore
                // share one frozen brush.
                ulong k = ((ulong)rgb << 8) | ab;
                Brush b;
                if (!brushes.TryGetValue(k, out b))
                {
                    var sb = new SolidColorBrush(Color.FromArgb(ab, (byte)(rgb >> 16),
                                                                   (byte)(rgb >> 8), (byte)rgb));
                    // Freezing makes the cached brush immutable, so the same instance can be
                    // handed to many draw calls in the frame.
                    sb.Freeze();
                    brushes[k] = b = sb;
                }
                return b;
            }
        }

        private static void Rect(Ctx c, double x, double y, double w, double h, uint rgb,
                                 double a = 1)
        {
            c.D.DrawRectangle(c.B(rgb, a), null, new Rect(x, y, w, h));
        }

        private static void Circle(Ctx c, double x, double y, double r, uint rgb, double a = 1)
        {
            c.D.DrawEllipse(c.B(rgb, a), null, new Point(x, y), r, r);
        }

        /// <summary>
        /// Draws a soft halo: a radial gradient from the colour at alpha a in the centre to fully
        /// transparent at radius r. Nearly invisible or zero-size halos return early without
        /// allocating a brush.
        /// </summary>
        private static void Glow(Ctx c, double x, double y, double r, uint rgb, double a)
        {
            if (a <= 0.01 || r <= 0) return;
            var b = new RadialGradientBrush(Col(rgb, a), Col(rgb, 0));
            b.Freeze();
            c.D.DrawEllipse(b, null, new Point(x, y), r, r);
        }

        /// <summary>
        /// Builds one closed, filled figure from the points in order. At least one point is
        /// required, because pts[0] starts the figure; the closing edge back to the first point is
        /// implicit.
        /// </summary>
        private static Geometry Poly(params Point[] pts)
        {
            var g = new StreamGeometry();
            using (var s = g.Open())
            {
                s.BeginFigure(pts[0], true, true);
                for (int i = 1; i < pts.Length; i++) s.LineTo(pts[i], true, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// The Poly and PolyA overloads differ only in alpha; both fill with a cached brush and
        /// draw no outline.
        /// </summary>
        private static void Poly(Ctx c, uint rgb, params Point[] pts)
        {
            c.D.DrawGeometry(c.B(rgb), null, Poly(pts));
        }

        private static void PolyA(Ctx c, uint rgb, double a, params Point[] pts)
        {
            c.D.DrawGeometry(c.B(rgb, a), null, Poly(pts));
        }

        private static Point P(double x, double y) { return new Point(x, y); }

        /// <summary>
        /// Strokes any geometry with a new frozen pen. Round caps are used for the snowflake arms
        /// and tree highlights so their line ends are not square.
        /// </summary>
        private static void Stroke(Ctx c, Geometry g, uint rgb, double width, double a = 1,
                                   bool round = false)
        {
            var pen = new Pen(c.B(rgb, a), width);
            if (round) { pen.StartLineCap = PenLineCap.Round; pen.EndLineCap = PenLineCap.Round; }
            pen.Freeze();
            c.D.DrawGeometry(null, pen, g);
        }

        /// <summary>
        /// Line and Quad each begin their own open, unfilled figure, so several of them can go into
        /// one StreamGeometry and be stroked with a single pen.
        /// </summary>
        private static void Line(StreamGeometryContext s, double x0, double y0, double x1, double y1)
        {
            s.BeginFigure(P(x0, y0), false, false);
            s.LineTo(P(x1, y1), true, false);
        }

        private static void Quad(StreamGeometryContext s, double x0, double y0, double cx, double cy,
                                 double x1, double y1)
        {
            s.BeginFigure(P(x0, y0), false, false);
            s.QuadraticBezierTo(P(cx, cy), P(x1, y1), true, false);
        }

        /// <summary>
        /// Fills the whole design canvas with a vertical gradient whose stops are spaced evenly.
        /// Three colours get offsets 0, 0.5 and 1, and a single colour gets offset 0.
        /// </summary>
        private static void Sky(Ctx c, params uint[] cols)
        {
            var stops = new GradientStopCollection();
            for (int i = 0; i < cols.Length; i++)
                stops.Add(new GradientStop(Col(cols[i]), cols.Length == 1 ? 0 : (double)i / (cols.Length - 1)));
            var b = new LinearGradientBrush(stops, 90);
            b.Freeze();
            c.D.DrawRectangle(b, null, new Rect(0, 0, W, H));
        }

        /// <summary>Детерминированное «случайное» число по индексу: снежинки не пляшут между кадрами.</summary>
        private static double Seed(int i, double k)
        {
            // Returns the fractional part of a scaled sine, a value in [0, 1). The same i and k
            // always give the same value, so star and snowflake positions stay fixed from frame to
            // frame.
            double v = Math.Abs(Math.Sin(i * k) * 43758.5453);
            return v - Math.Floor(v);
        }

        /// <summary>
        /// Draws n flakes whose size, speed, column and opacity all come from Seed(i, …), so each
        /// flake keeps its identity while moving with t.
        /// </summary>
        private static void Snowfall(Ctx c, double t, int n, double alpha)
        {
            for (int i = 0; i < n; i++)
            {
                double x0 = Seed(i, 12.9898);
                double sp = Seed(i, 78.233);
                double r = 0.8 + sp * 1.6;
                // Larger flakes fall faster. r runs from 0.8 to 2.4, so the fall speed runs from
                // 12.8 to 22.4 design units per unit of t.
                double period = 8 + r * 6;
                // The modulus wraps y into [-5, H + 5), so a flake re-enters just above the top
                // after leaving just below the bottom. The x0 * 400 term spreads the flakes'
                // starting heights.
                double y = ((t * period) + x0 * 400) % (H + 10) - 5;
                // Horizontal drift is a sine of at most ±7 units whose frequency depends on the
                // flake's seed, so neighbouring flakes sway out of step.
                double x = x0 * W + Math.Sin(t * (0.5 + sp) + i) * 7;
                Circle(c, x, y, r, 0xFFFFFF, alpha * (0.45 + sp * 0.55));
            }
        }

        /// <summary>
        /// Fills the area under a wavy ridge: the figure starts at the bottom-left corner, samples
        /// 41 points across the width and closes at the bottom-right. The two summed sines keep y
        /// within baseY ± 1.5·amp, and phase shifts the pattern.
        /// </summary>
        private static void Hill(Ctx c, double baseY, double amp, double phase, uint rgb, double a = 1)
        {
            var g = new StreamGeometry();
            using (var s = g.Open())
            {
                s.BeginFigure(P(0, H), true, true);
                for (int i = 0; i <= 40; i++)
                {
                    double x = W * i / 40.0;
                    double y = baseY - amp * Math.Sin(x / 60.0 + phase) - amp * 0.5 * Math.Sin(x / 23.0 + phase * 2);
                    s.LineTo(P(x, y), true, false);
                }
                s.LineTo(P(W, H), true, false);
            }
            g.Freeze();
            c.D.DrawGeometry(c.B(rgb, a), null, g);
        }

        private static readonly uint[] BulbColors = { 0xFFD36B, 0xFF6B5B, 0xFFE39A, 0xFF9D4D };

        /// <summary>
        /// Draws a sagging wire and n bulbs. The wire is the parabola y0 + 10(1 − dx²) with dx
        /// running from −1 at the left edge to +1 at the right, so it hangs 10 units lower in the
        /// middle than at the ends.
        /// </summary>
        private static void Garland(Ctx c, double t, double y0, int n)
        {
            var p = new StreamGeometry();
            using (var s = p.Open())
            {
                for (int i = 0; i <= 40; i++)
                {
                    double x = W * i / 40.0;
                    double dx = (x / W - 0.5) * 2;
                    var pt = P(x, y0 + 10 * (1 - dx * dx));
                    if (i == 0) s.BeginFigure(pt, false, false); else s.LineTo(pt, true, false);
                }
            }
            p.Freeze();
            Stroke(c, p, 0x000000, 1.2, 0.55);

            for (int i = 0; i < n; i++)
            {
                // Each bulb sits in the middle of one of n equal slots, 5 units below the wire.
                // With n = 12 the first bulb is at x = 396·0.5/12 = 16.5.
                double x = W * (i + 0.5) / n;
                double dx = (x / W - 0.5) * 2;
                double y = y0 + 10 * (1 - dx * dx) + 5;
                uint rgb = BulbColors[i % BulbColors.Length];
                // Twinkle tw stays in [0.2, 1.0], and the per-bulb phase i·1.3 keeps neighbouring
                // bulbs from pulsing together. It drives both the halo alpha and the bulb's own
                // opacity.
                double tw = 0.6 + 0.4 * Math.Sin(t * 2.1 + i * 1.3);
                Glow(c, x, y, 10, rgb, 0.55 * tw);
                c.D.DrawEllipse(c.B(rgb, 0.55 + 0.45 * tw), null, P(x, y), 3, 4);
            }
        }

        /// <summary>
        /// Draws a two-tier tree silhouette with its base centred at (x, b) and height h. The notch
        /// at 0.55·h separates the tiers, and when snow is true a curved cap is stroked along that
        /// notch.
        /// </summary>
        private static void Pine(Ctx c, double x, double b, double h, uint col, bool snow)
        {
            Poly(c, col,
                P(x, b - h),
                P(x + h * 0.28, b - h * 0.55),
                P(x + h * 0.14, b - h * 0.55),
                P(x + h * 0.36, b),
                P(x - h * 0.36, b),
                P(x - h * 0.14, b - h * 0.55),
                P(x - h * 0.28, b - h * 0.55));
            if (snow)
            {
                var cap = new StreamGeometry();
                using (var s = cap.Open())
                    Quad(s, x - h * 0.2, b - h * 0.55, x, b - h * 0.64, x + h * 0.2, b - h * 0.55);
                cap.Freeze();
                Stroke(c, cap, 0xEEF5F8, 2, 0.8);
            }
        }

        private static void Fireplace(Ctx c, double t)
        {
            Sky(c, 0x3E2116, 0x22120C);
            // Vertical stripes 14 units wide repeat every 28 units at near-zero alpha for a faint
            // background texture.
            for (double x = 0; x < W; x += 28) Rect(c, x, 0, 14, H, 0xFFFFFF, 0.025);
            Rect(c, 0, 150, W, 14, 0x2A160E);

            // The product of the two sines lies in [−1, 1], so flicker ranges from 0.5 to 1.0. The
            // unrelated frequencies keep it from looking periodic.
            double flicker = 0.75 + 0.25 * Math.Sin(t * 7.3) * Math.Sin(t * 3.1 + 1);
            Glow(c, 198, 140, 110, 0xFF9A3C, 0.45 * flicker);

            Rect(c, 112, 62, 172, 12, 0x8A5432);
            Rect(c, 124, 74, 148, 76, 0x5A3320);
            for (int row = 0; row < 7; row++)
            {
                // Odd rows start 10 units further right to stagger the bricks. The condition x +
                // 18 < 272 stops before a brick would cross the right edge of the 124–272 block.
                for (double x = 124 + (row % 2) * 10; x + 18 < 272; x += 20)
                    Rect(c, x, 74 + row * 10, 18, 8, 0x6A3D26, 0.6);
            }
            c.D.DrawRoundedRectangle(c.B(0x130805), null, new Rect(152, 96, 92, 54), 8, 8);
            Rect(c, 164, 140, 68, 6, 0x4A2A18);

            // Five flames spaced 11 units apart, each a larger outer triangle with a shorter inner
            // one. Their heights vary between 8 and 28 units at different speeds.
            for (int i = 0; i < 5; i++)
            {
                double x = 176 + i * 11;
                double h = 18 + 10 * Math.Sin(t * (6 + i) + i * 2);
                Poly(c, 0xFF8A2A, P(x - 7, 142), P(x, 142 - h), P(x + 7, 142));
                Poly(c, 0xFFD36B, P(x - 4, 142), P(x, 142 - h * 0.55), P(x + 4, 142));
            }
            Glow(c, 198, 132, 30, 0xFFB04A, 0.5 * flicker);

            // The same seven-point shape is drawn at two x positions in two colours, each with a
            // light band along its top edge.
            foreach (var (x, col) in new[] { (134.0, 0xC8423Au), (246.0, 0x2F7A4Au) })
            {
                Poly(c, col, P(x, 74), P(x + 16, 74), P(x + 16, 92), P(x + 22, 98),
                     P(x + 16, 104), P(x + 2, 104), P(x - 2, 96));
                Rect(c, x, 74, 16, 5, 0xF4EFE6);
            }

            foreach (double x in new[] { 185.0, 211.0 })
            {
                Rect(c, x - 5, 48, 10, 14, 0xF4EFE6);
                // Adding x to the phase makes the two lights flicker out of step.
                double tw = 0.7 + 0.3 * Math.Sin(t * 9 + x);
                Glow(c, x, 44, 8, 0xFFD36B, 0.6 * tw);
                Circle(c, x, 44, 2.5, 0xFFE9A8);
            }

            // The garland hangs from y = 6 with 12 bulbs across the top of the scene.
            Garland(c, t, 6, 12);
        }

        /// <summary>
        /// Draws a 26-unit-high band with two rows of chevrons repeating every 12 units: the upper
        /// row points down and the lower row points up. All chevrons are collected into one
        /// geometry and stroked once.
        /// </summary>
        private static void Knit(Ctx c, double y)
        {
            Rect(c, 0, y, W, 26, 0x8F1F2B);
            var g = new StreamGeometry();
            using (var s = g.Open())
            {
                for (double x = 0; x < W; x += 12)
                {
                    s.BeginFigure(P(x, y + 4), false, false);
                    s.LineTo(P(x + 6, y + 10), true, false);
                    s.LineTo(P(x + 12, y + 4), true, false);
                    s.BeginFigure(P(x, y + 22), false, false);
                    s.LineTo(P(x + 6, y + 16), true, false);
                    s.LineTo(P(x + 12, y + 22), true, false);
                }
            }
            g.Freeze();
            Stroke(c, g, 0xFFF1DC, 2.2);
        }

        /// <summary>
        /// Six arms 60° apart, each with two side barbs at 55% of the arm's length, angled ±0.6 rad
        /// and 30% of r long. rot turns the whole flake.
        /// </summary>
        private static void Flake(Ctx c, double cx, double cy, double r, double rot, uint col)
        {
            var g = new StreamGeometry();
            using (var s = g.Open())
            {
                for (int i = 0; i < 6; i++)
                {
                    double ang = Math.PI * i / 3 + rot;
                    Line(s, cx, cy, cx + r * Math.Cos(ang), cy + r * Math.Sin(ang));
                    double mx = cx + r * 0.55 * Math.Cos(ang), my = cy + r * 0.55 * Math.Sin(ang);
                    foreach (double a in new[] { -0.6, 0.6 })
                        Line(s, mx, my, mx + r * 0.30 * Math.Cos(ang + a), my + r * 0.30 * Math.Sin(ang + a));
                }
            }
            g.Freeze();
            Stroke(c, g, col, 3.2, 1, true);
        }

        private static void Sweater(Ctx c, double t)
        {
            Rect(c, 0, 0, W, H, 0x7C1722);
            // A sparse grid of small diamonds at 8% alpha fills the area between the two knit
            // bands, which cover y 0–26 and 138–164.
            for (double y = 30; y < 138; y += 18)
                for (double x = 6; x < W; x += 18)
                    PolyA(c, 0xFFFFFF, 0.08, P(x, y), P(x + 3, y + 3), P(x, y + 6), P(x - 3, y + 3));
            Knit(c, 0);
            Knit(c, 138);

            double tw = 0.75 + 0.25 * Math.Sin(t * 1.6);
            Glow(c, 198, 82, 52, 0xFFD27A, 0.35 * tw);
            // The centre flake turns 0.15 rad per unit of t while its halo pulses.
            Flake(c, 198, 82, 34, t * 0.15, 0xFFF1DC);
            Circle(c, 198, 82, 5, 0xFFD27A);

            // Two mirrored shapes: side flips which way the small offset rectangles sit relative
            // to bx. Their upper parts bob by up to ±1.2 units, while the two rectangles at y =
            // 110 do not move.
            foreach (var (bx, side) in new[] { (126.0, 1.0), (270.0, -1.0) })
            {
                double sway = Math.Sin(t * 2 + bx) * 1.2;
                uint lace = 0xFFF1DC;
                double a = side > 0 ? bx + 8 : bx - 13;
                double b = side > 0 ? bx + 10 : bx - 12;
                double d = side > 0 ? bx + 13 : bx - 15;
                Rect(c, bx - 10, 102 + sway, 20, 8, lace);
                Rect(c, a, 94 + sway, 5, 10, lace);
                Rect(c, b, 88 + sway, 2, 6, lace);
                Rect(c, d, 86 + sway, 2, 5, lace);
                Rect(c, bx - 9, 110, 3, 8, lace);
                Rect(c, bx + 6, 110, 3, 8, lace);
            }
            Snowfall(c, t, 18, 0.5);
        }

        /// <summary>
        /// Places a house whose walls stand on the ground line y = 150. The roof overhangs by 5
        /// units on each side and rises 0.45·w above the eave, and a second polygon lays a thin
        /// strip along both roof edges.
        /// </summary>
        private static void House(Ctx c, double t, double x, double w, double h, uint roof, uint wall,
                                  int idx)
        {
            double eave = 150 - h;
            Rect(c, x, eave, w, h, wall);
            Poly(c, roof, P(x - 5, eave), P(x + w / 2, eave - w * 0.45), P(x + w + 5, eave));
            Poly(c, 0xEEF3FB, P(x - 5, eave), P(x + w / 2, eave - w * 0.45), P(x + w + 5, eave),
                 P(x + w + 1, eave + 3), P(x + w / 2, eave - w * 0.45 + 5), P(x - 1, eave + 3));
            // One window per 14 units of width, rounded down: widths 40, 52, 36 and 30 give 2, 3,
            // 2 and 2 windows. idx shifts each house's flicker phase so the windows are not in
            // sync.
            int n = (int)(w / 14);
            for (int i = 0; i < n; i++)
            {
                double wx = x + 5 + i * 14;
                double tw = 0.8 + 0.2 * Math.Sin(t * 1.3 + idx * 3 + i);
                Glow(c, wx + 4, eave + 16, 11, 0xFFC46B, 0.5 * tw);
                Rect(c, wx, eave + 12, 8, 8, 0xFFD27A, 0.75 + 0.25 * tw);
                Rect(c, wx + 3.5, eave + 12, 1, 8, wall);
            }
        }

        private static void Village(Ctx c, double t)
        {
            Sky(c, 0x141236, 0x3A3270);
            // Thirty twinkling dots in the upper 100 units, placed by Seed so they keep their
            // positions between frames.
            for (int i = 0; i < 30; i++)
                Circle(c, Seed(i, 3.1) * W, Seed(i, 7.7) * 100, 1.1 + Seed(i, 1.3), 0xFFFFFF,
                       0.4 + 0.4 * Math.Sin(t * 1.5 + i));
            Glow(c, 198, 34, 30, 0xFFF6DC, 0.35);
            Circle(c, 198, 34, 14, 0xFFF6DC);

            Hill(c, 112, 6, 0.3, 0x2C2A5A);
            House(c, t, 112, 40, 30, 0x6A2A3A, 0x4A3A5A, 0);
            House(c, t, 160, 52, 40, 0x7A3030, 0x5A4560, 1);
            House(c, t, 222, 36, 26, 0x3A4A6A, 0x4A3A5A, 2);
            House(c, t, 266, 30, 22, 0x6A2A3A, 0x4A3A5A, 3);
            Rect(c, 194, 60, 7, 16, 0x3A2E48);

            // Three puffs share one loop: s runs from 0 to 1 and restarts every 4 units of t, and
            // the thirds offset keeps them evenly staggered. Each puff drifts up and to the right,
            // grows from radius 4 to 9 and fades to zero.
            for (int i = 0; i < 3; i++)
            {
                double s = (t * 0.25 + i / 3.0) % 1.0;
                Circle(c, 198 + s * 14, 56 - s * 30, 4 + s * 5, 0xFFFFFF, 0.22 * (1 - s));
            }

            Hill(c, 148, 3, 1.2, 0xEEF3FB);
            int j = 0;
            // Seven lights at x = 130, 156, … 286 along the foreground snow, with j giving each
            // one its own twinkle phase.
            for (double x = 130; x < 290; x += 26)
            {
                double tw = 0.6 + 0.4 * Math.Sin(t * 2.4 + j);
                Glow(c, x, 153, 7, 0xFFD27A, 0.6 * tw);
                Circle(c, x, 153, 2, 0xFFD27A);
                j++;
            }
            Snowfall(c, t, 28, 0.8);
        }

        private static void Forest(Ctx c, double t)
        {
            Sky(c, 0x061A26, 0x1B4A5E);
            for (int i = 0; i < 34; i++)
                Circle(c, Seed(i, 5.3) * W, Seed(i, 9.1) * 120, 1 + Seed(i, 2.2), 0xFFFFFF,
                       0.35 + 0.4 * Math.Sin(t * 1.2 + i * 1.7));
            Glow(c, 198, 66, 72, 0xE8F4FF, 0.4);
            Circle(c, 198, 66, 34, 0xF2F6FA);
            Circle(c, 186, 58, 6, 0xDFE7EE);
            Circle(c, 208, 76, 4, 0xDFE7EE);
            Circle(c, 212, 54, 3, 0xDFE7EE);

            // Six darker trees are drawn first, and two lighter ones are drawn after them, so the
            // lighter trees overlap the darker row.
            foreach (var (x, h) in new[] { (96.0, 56.0), (120.0, 70.0), (150.0, 92.0), (250.0, 96.0),
                                           (282.0, 72.0), (310.0, 58.0) })
                Pine(c, x, 150, h, 0x0F3340, true);
            Pine(c, 136, 150, 58, 0x164656, true);
            Pine(c, 268, 150, 62, 0x164656, true);

            Hill(c, 142, 3, 0.7, 0xEEF5F8);
            // A small figure made of two white circles and a band is drawn over the snow hill; it
            // does not move.
            Circle(c, 204, 136, 11, 0xFFFFFF);
            Circle(c, 204, 118, 8, 0xFFFFFF);
            Rect(c, 196, 122, 16, 3, 0xC8423A);
            Circle(c, 201, 116, 1.2, 0x222222);
            Circle(c, 207, 116, 1.2, 0x222222);
            Snowfall(c, t, 30, 0.85);
        }

        private static void Sleigh(Ctx c, double t)
        {
            // A three-colour sky, so Sky puts the middle colour at offset 0.5.
            Sky(c, 0x03060F, 0x0B1733, 0x2A4470);
            for (int i = 0; i < 28; i++)
                Circle(c, Seed(i, 4.7) * W, Seed(i, 8.3) * 80, 1 + Seed(i, 6.1), 0xFFFFFF,
                       0.4 + 0.45 * Math.Sin(t * 1.4 + i * 2.1));
            Glow(c, 198, 64, 52, 0xE8EEF8, 0.28);
            Circle(c, 198, 64, 36, 0xE8EEF8);
            Circle(c, 186, 56, 5, 0xD5DEEA);
            Circle(c, 210, 74, 3.5, 0xD5DEEA);

            double cycle = 22.0;
            double s = (t / cycle) % 1.0;
            // Over 22 units of t the group moves from x = −340 to 250. Its local span of about
            // 151..330 means it enters fully off the left edge and leaves fully off the right. The
            // dip adds a bob and a 14-unit rise across the pass.
            double x = -340 + s * 590;
            double dip = 10 * Math.Sin(s * Math.PI * 2) - s * 14;
            // The group is drawn in its own local coordinates and moved by the translation. It is
            // drawn before the hills and trees so that they are layered over it.
            c.D.PushTransform(new TranslateTransform(x, dip));
            SleighGroup(c, t);
            c.D.Pop();

            Hill(c, 140, 5, 0.4, 0x0C1A36);
            foreach (var (x2, h) in new[] { (110.0, 34.0), (130.0, 24.0), (280.0, 30.0), (300.0, 40.0), (322.0, 26.0) })
                Poly(c, 0x050A18, P(x2, 150 - h), P(x2 + h * 0.3, 150), P(x2 - h * 0.3, 150));
            Hill(c, 150, 2.5, 1.6, 0xDFE8F4);
            Snowfall(c, t, 22, 0.75);
        }

        /// <summary>
        /// Draws the moving group at fixed local positions. Its only inner motion comes from t: the
        /// trailing dots wobble, the legs swing, and a light blinks at the right end.
        /// </summary>
        private static void SleighGroup(Ctx c, double t)
        {
            // Eight trailing dots step 9 units left and 1.5 units down each, fading from alpha 0.7
            // to 0.14.
            for (int i = 0; i < 8; i++)
            {
                double a = 0.7 - i * 0.08, x = 214 - i * 9, y = 72 - i * 1.5 + Math.Sin(t * 6 + i) * 1.5;
                Circle(c, x, y, 1.1, 0xFFD36B, a);
            }

            var tail = new StreamGeometry();
            using (var g = tail.Open())
            {
                g.BeginFigure(P(220, 78), false, false);
                g.LineTo(P(250, 78), true, false);
                g.QuadraticBezierTo(P(258, 78), P(256, 70), true, false);
            }
            tail.Freeze();
            Stroke(c, tail, 0x050A18, 2);

            c.D.DrawRoundedRectangle(c.B(0x050A18), null, new Rect(222, 62, 28, 13), 3, 3);
            Circle(c, 234, 55, 5, 0x050A18);
            Poly(c, 0x050A18, P(229, 53), P(234, 44), P(239, 53));
            c.D.DrawRoundedRectangle(c.B(0x050A18), null, new Rect(240, 56, 10, 8), 1, 1);

            var sled = new StreamGeometry();
            using (var g = sled.Open()) Line(g, 252, 66, 318, 60);
            sled.Freeze();
            Stroke(c, sled, 0x050A18, 0.8);

            // The hoof phase runs nine times faster than t. Each figure adds its index to the
            // phase, so the three bob and swing out of step.
            double hoof = t * 9;
            double[] lx = { 270, 294, 318 };
            for (int i = 0; i < 3; i++)
            {
                double x = lx[i], y = 64 + Math.Sin(hoof + i) * 1.2;
                c.D.DrawEllipse(c.B(0x050A18), null, P(x, y), 9, 4);
                Rect(c, x + 5, y - 9, 3, 7, 0x050A18);
                Circle(c, x + 8, y - 10, 2.6, 0x050A18);

                var ear = new StreamGeometry();
                using (var g = ear.Open())
                {
                    Line(g, x + 7, y - 12, x + 5, y - 17);
                    Line(g, x + 9, y - 12, x + 12, y - 17);
                }
                ear.Freeze();

                // sweep moves alternate legs in opposite directions by up to ±2.5 units, which
                // reads as a stride.
                double sweep = Math.Sin(hoof * 1.3 + i) * 2.5;
                var leg = new StreamGeometry();
                using (var g = leg.Open())
                {
                    Line(g, x - 6, y + 2, x - 9 - sweep, y + 8);
                    Line(g, x - 2, y + 2, x - 3 + sweep, y + 8);
                    Line(g, x + 3, y + 2, x + 5 - sweep, y + 8);
                    Line(g, x + 6, y + 2, x + 9 + sweep, y + 8);
                }
                leg.Freeze();
                Stroke(c, ear, 0x050A18, 1.2);
                Stroke(c, leg, 0x050A18, 1.3);
            }

            // The light at the right end of the group blinks with tw between 0.2 and 1.0.
            double tw = 0.6 + 0.4 * Math.Sin(t * 5);
            Glow(c, 328, 54, 7, 0xFF4A4A, 0.7 * tw);
            Circle(c, 328, 54, 2, 0xFF4A4A);
        }

        private static void GoldTree(Ctx c, double t)
        {
            Sky(c, 0x0B2219, 0x14382A);
            Glow(c, 198, 70, 150, 0xF0C75E, 0.3);
            for (int i = 0; i < 30; i++)
                Circle(c, Seed(i, 6.7) * W, 8 + Seed(i, 2.9) * 124, 1.2 + Seed(i, 4.4) * 0.8, 0xFFFFFF,
                       0.35 + 0.35 * Math.Sin(t * 1.3 + i * 1.9));

            // The tree's bottom edge is at y = 176, below H = 164, so the clip cuts it off at the
            // panel edge. The second polygon repeats the right half from the trunk line in a
            // darker shade.
            Poly(c, 0x1F6A3E,
                P(198, 36), P(232, 92), P(218, 92), P(246, 136), P(230, 136), P(262, 176), P(134, 176),
                P(166, 136), P(150, 136), P(178, 92), P(164, 92));

            Poly(c, 0x185A34, P(198, 36), P(232, 92), P(218, 92), P(246, 136), P(230, 136), P(262, 176),
                 P(198, 176));

            // Two light arcs lie along the tier edges, and two ribbon arcs below them are stroked
            // in gold; each pair shares a single geometry.
            var sheen = new StreamGeometry();
            using (var g = sheen.Open())
            {
                Quad(g, 178, 92, 198, 86, 218, 92);
                Quad(g, 166, 136, 198, 128, 230, 136);
            }
            sheen.Freeze();
            Stroke(c, sheen, 0xE9F1F7, 3, 0.85, true);
            var ribbon = new StreamGeometry();
            using (var g = ribbon.Open())
            {
                Quad(g, 172, 102, 200, 114, 226, 100);
                Quad(g, 160, 146, 200, 160, 238, 144);
            }
            ribbon.Freeze();
            Stroke(c, ribbon, 0xF0C75E, 1.6);

            var bulbs = new[]
            {
                (198.0, 62.0, 0xFFD36Bu), (184.0, 84.0, 0xFF6B5Bu), (214.0, 92.0, 0xFFE39Au),
                (176.0, 112.0, 0xFFD36Bu), (206.0, 118.0, 0xFF9D4Du), (226.0, 130.0, 0xFFD36Bu),
                (168.0, 140.0, 0xFFE39Au), (196.0, 146.0, 0xFF6B5Bu)
            };
            // The phase offset i·1.7 desynchronises the eight ornaments, and tw between 0.1 and
            // 1.0 scales both the halo and the bulb opacity.
            for (int i = 0; i < bulbs.Length; i++)
            {
                double tw = 0.55 + 0.45 * Math.Sin(t * 2.3 + i * 1.7);
                Glow(c, bulbs[i].Item1, bulbs[i].Item2, 9, bulbs[i].Item3, 0.5 * tw);
                Circle(c, bulbs[i].Item1, bulbs[i].Item2, 3, bulbs[i].Item3, 0.6 + 0.4 * tw);
            }

            double star = 0.75 + 0.25 * Math.Sin(t * 1.8);
            Glow(c, 198, 32, 20, 0xF0C75E, 0.6 * star);
            var pts = new Point[10];
            // The star's ten points alternate between radius 11 and 4.6, 36° apart, starting
            // straight up at −π/2, which gives a five-pointed star centred at (198, 32).
            for (int i = 0; i < 10; i++)
            {
                double a = -Math.PI / 2 + i * Math.PI / 5, rad = i % 2 == 0 ? 11 : 4.6;
                pts[i] = P(198 + rad * Math.Cos(a), 32 + rad * Math.Sin(a));
            }
            Poly(c, 0xFFD36B, pts);
            // Two snow hills are drawn over the tree base, the second at 60% alpha. Snowfall comes
            // last, so it appears in front of everything else.
            Hill(c, 136, 6, 0.2, 0xE9F1F7);
            Hill(c, 145, 4, 1.4, 0xFFFFFF, 0.6);
            Snowfall(c, t, 26, 0.8);
        }
    }
}
