using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Zalbevel
{
    /// <summary>
    /// The scene's sprites, each made once. Pictures that the sources don't hold (characters, props,
    /// gifts, pixel art) are blank placeholders of the size they are drawn at; the soft shapes and
    /// text are drawn with GDI+.
    /// </summary>
    internal static class Spr
    {
        /// <summary>Missing art: a transparent sprite of the given size.</summary>
        internal static Sprite Blank(int w, int h) => new Sprite(w, h, new byte[w * h * 4]);

        static readonly Dictionary<uint, Sprite> glows = new Dictionary<uint, Sprite>();
        static readonly Dictionary<string, Sprite> texts = new Dictionary<string, Sprite>();

        /// <summary>Blocky pixel artwork is on (pixel snow style).</summary>
        public static bool Pixel;

        /// <summary>The text at twice the given pixel size (callers draw it at half), cached by all its arguments.</summary>
        public static Sprite Text(string text, float size, uint argb, bool bold, string font)
        {
            string key = text + "\u0001" + size + "\u0001" + argb + "\u0001" + bold + "\u0001" + font;
            lock (texts)
            {
                if (texts.TryGetValue(key, out Sprite s)) return s;
                if (texts.Count > 256) { foreach (var old in texts.Values) old.Release(); texts.Clear(); }
                using (var f = new Font(font, size * 2, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                {
                    SizeF m;
                    using (var probe = new Bitmap(1, 1)) using (var pg = Graphics.FromImage(probe)) m = pg.MeasureString(text, f);
                    s = Sprite.Draw(Math.Max(1, (int)Math.Ceiling(m.Width)), Math.Max(1, (int)Math.Ceiling(m.Height)), g =>
                    {
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        using (var b = new SolidBrush(Color.FromArgb((int)argb))) g.DrawString(text, f, b, 0, 0);
                    });
                }
                texts[key] = s;
                return s;
            }
        }

        /// <summary>A soft round glow of the colour (0xRRGGBB), fading to nothing at its edge.</summary>
        public static Sprite Glow(uint rgb)
        {
            lock (glows)
            {
                if (!glows.TryGetValue(rgb, out Sprite s))
                    glows[rgb] = s = Radial(64, 64, Color.FromArgb((int)(0xFF000000u | rgb)), 0.05f);
                return s;
            }
        }

        // An ellipse whose alpha falls from the centre to the edge; core is the share of the radius kept opaque.
        internal static Sprite Radial(int w, int h, Color c, float core)
        {
            return Sprite.Draw(w, h, g =>
            {
                using (var path = new GraphicsPath())
                {
                    path.AddEllipse(0, 0, w, h);
                    using (var b = new PathGradientBrush(path) { CenterColor = c, SurroundColors = new[] { Color.FromArgb(0, c) } })
                    {
                        if (core > 0) b.Blend = new Blend { Factors = new[] { 0f, 1f, 1f }, Positions = new[] { 0f, 1f - core, 1f } };
                        g.FillEllipse(b, 0, 0, w, h);
                    }
                }
            });
        }

        /// <summary>A small white dot with a soft rim.</summary>
        public static readonly Sprite Dot = Radial(16, 16, Color.White, 0.6f);

        /// <summary>A puff of snow smoke: a soft, faint white cloud.</summary>
        public static readonly Sprite Smoke = Radial(48, 48, Color.FromArgb(230, 245, 248, 255), 0.1f);

        /// <summary>A clump of snow: a few overlapping white lumps, shaded a little below.</summary>
        public static readonly Sprite Clump = Sprite.Draw(32, 29, g =>
        {
            using (var b = new SolidBrush(Color.FromArgb(255, 236, 242, 252))) { g.FillEllipse(b, 2, 9, 18, 17); g.FillEllipse(b, 12, 8, 18, 18); }
            using (var b = new SolidBrush(Color.White)) { g.FillEllipse(b, 5, 4, 16, 15); g.FillEllipse(b, 13, 3, 14, 14); }
        });

        /// <summary>An ice crystal: six arms with side branches.</summary>
        public static readonly Sprite Crystal = Sprite.Draw(32, 32, g =>
        {
            using (var p = new Pen(Color.FromArgb(240, 235, 245, 255), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                for (int i = 0; i < 6; i++)
                {
                    double a = i * Math.PI / 3;
                    float cx = 16, cy = 16, ex = cx + (float)(Math.Cos(a) * 14), ey = cy + (float)(Math.Sin(a) * 14);
                    g.DrawLine(p, cx, cy, ex, ey);
                    float mx = cx + (float)(Math.Cos(a) * 8), my = cy + (float)(Math.Sin(a) * 8);
                    foreach (double s in new[] { -0.7, 0.7 })
                        g.DrawLine(p, mx, my, mx + (float)(Math.Cos(a + s) * 5), my + (float)(Math.Sin(a + s) * 5));
                }
        });

        // Missing art: blank placeholders of the size they are drawn at.
        public static readonly Sprite Heart = Blank(26, 24);
        public static readonly Sprite Mitten = Blank(96, 108);
        public static readonly Sprite BallShade = Blank(64, 64);
        public static readonly Sprite Chest = Blank(36, 31);
        public static readonly Sprite Tractor = Blank(80, 50);
        public static readonly Sprite Wheel = Blank(22, 22);
        public static readonly Sprite PenguinBody = Blank(99, 104);
        public static readonly Sprite PenguinArm = Blank(99, 104);
        public static readonly Sprite PenguinFoot = Blank(19, 8);
        public static readonly Sprite SnowmanBody = Blank(113, 132);
        public static readonly Sprite SnowmanArm = Blank(113, 132);
        public static readonly Sprite[] Splats = { Blank(64, 64), Blank(64, 64), Blank(64, 64) };
        public static readonly Sprite PxBlock = Blank(16, 16);
        public static readonly Sprite PxButtons = Blank(16, 16);
        public static readonly Sprite PxPumpkin = Blank(16, 16);
        public static readonly Sprite PxSticks = Blank(16, 8);
        public static readonly Sprite PxTree = Blank(32, 48);
        static readonly Sprite[] gifts = { Blank(34, 34), Blank(34, 34), Blank(34, 34), Blank(34, 34), Blank(34, 34) };
        static readonly Sprite[] sleigh = { Blank(258, 90) };

        public static Sprite Gift(int i) => gifts[((i % gifts.Length) + gifts.Length) % gifts.Length];
        public static Sprite PixelSleighFrame(int i) => sleigh[((i % sleigh.Length) + sleigh.Length) % sleigh.Length];

        /// <summary>Pixel flakes, one to five pixels across: a dot, a block, then plus-shaped crosses.</summary>
        public static readonly Sprite[] PxFlakes = { PxFlake(1, false), PxFlake(2, false), PxFlake(3, true), PxFlake(3, false), PxFlake(5, true), PxFlake(5, false) };

        static Sprite PxFlake(int n, bool cross)
        {
            var px = new byte[n * n * 4];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (!cross || x == n / 2 || y == n / 2)
                        for (int k = 0; k < 4; k++) px[(y * n + x) * 4 + k] = 255;
            return new Sprite(n, n, px) { Pixel = true };
        }

        /// <summary>A garland lamp in pixel style: missing art, one placeholder for every colour.</summary>
        public static Sprite PxLamp(uint rgb) => pxLamp;
        static readonly Sprite pxLamp = Blank(8, 10);
    }

    /// <summary>The tree editor's art: ornament colours and sizes; the pictures are blank placeholders.</summary>
    internal static class TreeArt
    {
        public static readonly uint[] Colors =
        {
            global::Zalbevel.Argb.Rgb(214, 63, 69), global::Zalbevel.Argb.Rgb(240, 190, 60), global::Zalbevel.Argb.Rgb(61, 160, 100),
            global::Zalbevel.Argb.Rgb(70, 140, 230), global::Zalbevel.Argb.Rgb(200, 110, 220), global::Zalbevel.Argb.Rgb(235, 240, 250)
        };

        /// <summary>Colour i of the palette, repeating past its end.</summary>
        public static uint Argb(int i) => Colors[((i % Colors.Length) + Colors.Length) % Colors.Length];

        // Width and height of each ornament kind (ball, cone, icicle, candy, bell, star) in units.
        static readonly float[,] ornUnits = { { 2f, 2.4f }, { 1.4f, 2.4f }, { 0.8f, 2.7f }, { 1.4f, 2.5f }, { 2.2f, 2.4f }, { 2.4f, 2.4f } };

        public static SizeF OrnSize(int kind, float unit)
        {
            int k = Math.Max(0, Math.Min(ornUnits.GetLength(0) - 1, kind));
            return new SizeF(ornUnits[k, 0] * unit, ornUnits[k, 1] * unit);
        }

        public static readonly Sprite Tree = Spr.Blank(104, 144);
        public static readonly Sprite Star = Spr.Blank(52, 52);
        public static readonly Sprite Cone = Spr.Blank(32, 52);
        public static readonly Sprite Icicle = Spr.Blank(20, 60);
        public static readonly Sprite Candy = Spr.Blank(32, 56);
        public static readonly Sprite Bell = Spr.Blank(48, 52);
        public static readonly Sprite LightsIcon = Spr.Blank(80, 36);
        public static readonly Sprite TinselIcon = Spr.Blank(80, 36);
        public static readonly Sprite Eraser = Spr.Blank(60, 60);
        public static readonly Sprite Rainbow = Spr.Blank(48, 48);
        public static readonly Sprite Ring = Spr.Blank(64, 64);

        static readonly Dictionary<long, Sprite> made = new Dictionary<long, Sprite>();

        // One sprite per key, made once.
        static Sprite Once(long key, Func<Sprite> make)
        {
            lock (made)
            {
                if (!made.TryGetValue(key, out Sprite s)) made[key] = s = make();
                return s;
            }
        }

        // One blank placeholder per key and size.
        static Sprite Once(long key, int w, int h) => Once(key, () => Spr.Blank(Math.Max(1, w), Math.Max(1, h)));

        public static Sprite Ornament(int c) => Orn(0, c);
        public static Sprite Orn(int kind, int c) => Once(1L << 40 | (long)kind << 8 | (uint)(c & 0xFF), 48, 56);
        public static Sprite Tinsel(int h, int c) => Once(2L << 40 | (long)h << 8 | (uint)(c & 0xFF), Math.Max(1, h * 3 / 4), h);
        public static Sprite Panel(int w, int h) => Once(3L << 40 | (long)w << 16 | (uint)h, w, h);
        public static Sprite Cell(int w, int h, bool selected) => Once(4L << 40 | (long)w << 16 | (long)h << 1 | (selected ? 1u : 0u), w, h);
        public static Sprite Done(int w, int h) => Once(5L << 40 | (long)w << 16 | (uint)h, w, h);

        /// <summary>A round swatch of colour c.</summary>
        public static Sprite ColorDot(int c) =>
            Once(6L << 40 | (uint)(c & 0xFF), () => Sprite.Draw(48, 48, g => { using (var b = new SolidBrush(Color.FromArgb((int)Argb(c)))) g.FillEllipse(b, 4, 4, 40, 40); }));
    }

    /// <summary>The snowmen's built-in parts: missing art, blank placeholders.</summary>
    internal static class SnowmanArt
    {
        public static readonly Sprite[] Scarves = { Spr.Blank(98, 60), Spr.Blank(98, 60), Spr.Blank(98, 60), Spr.Blank(98, 60) };
        public static readonly Sprite CoalTex = Spr.Blank(24, 24);
        public static readonly Sprite CarrotStuck = Spr.Blank(60, 24);
        public static readonly Sprite Smile = Spr.Blank(72, 36);
        public static readonly Sprite Beanie = Spr.Blank(74, 68);
        public static readonly Sprite Bucket = Spr.Blank(66, 51);
        public static readonly Sprite TopHat = Spr.Blank(78, 56);
    }
}

namespace Zalbevel
{
    /// <summary>
    /// The flake shapes that the settings offer, drawn after their icons (Theme.cs Ico): the scene
    /// draws shape i at W[i] times the flake's size across and Aspect[i] times that high.
    /// </summary>
    internal static class FlakeShapes
    {
        public static readonly string[] NamesRu = { "Штрихи", "Точки", "Пух", "Крестики", "Хлопья", "Искры", "Снежинки" };
        public static readonly string[] NamesEn = { "Streaks", "Dots", "Fluff", "Crosses", "Flakes", "Sparks", "Crystals" };
        public static int Count => NamesEn.Length;
        public static readonly double[] W = { 0.6, 1, 1.6, 1.8, 2, 2, 2.4 };
        public static readonly double[] Aspect = { 3, 1, 1, 1, 0.9, 1, 1 };

        static readonly Lazy<Sprite[]> shapes = new Lazy<Sprite[]>(() => new[]
        {
            // thin: a narrow lens, as Ico.FlakeThin
            Sprite.Draw(12, 36, g =>
            {
                using (var p = new GraphicsPath())
                {
                    p.AddBezier(6, 0, 11, 8, 11, 28, 6, 36);
                    p.AddBezier(6, 36, 1, 28, 1, 8, 6, 0);
                    g.FillPath(Brushes.White, p);
                }
            }),
            // dot: a full disc
            Sprite.Draw(24, 24, g => g.FillEllipse(Brushes.White, 2, 2, 20, 20)),
            // fluff: a faint wide ring round a solid core
            Sprite.Draw(32, 32, g =>
            {
                using (var b = new SolidBrush(Color.FromArgb(110, 255, 255, 255))) g.FillEllipse(b, 1, 1, 30, 30);
                g.FillEllipse(Brushes.White, 10, 10, 12, 12);
            }),
            // cross: upright and diagonal strokes
            Strokes(32, 2.4f, new[] { 16f, 3, 16, 29, 3, 16, 29, 16, 12, 12, 20, 20, 20, 12, 12, 20 }),
            // clump: three lumps
            Sprite.Draw(32, 29, g => { g.FillEllipse(Brushes.White, 3, 7, 14, 14); g.FillEllipse(Brushes.White, 14, 3, 12, 12); g.FillEllipse(Brushes.White, 11, 13, 11, 11); }),
            // spark: a long cross with a bright centre
            Sprite.Draw(32, 32, g =>
            {
                using (var p = new Pen(Color.White, 1.6f)) { g.DrawLine(p, 16, 1, 16, 31); g.DrawLine(p, 1, 16, 31, 16); }
                g.FillEllipse(Brushes.White, 12, 12, 8, 8);
            }),
            // crystal: six arms with ticks, as Ico.Snow
            Spr.Crystal,
        });

        static Sprite Strokes(int size, float width, float[] lines)
        {
            return Sprite.Draw(size, size, g =>
            {
                using (var p = new Pen(Color.White, width) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    for (int i = 0; i + 3 < lines.Length; i += 4) g.DrawLine(p, lines[i], lines[i + 1], lines[i + 2], lines[i + 3]);
            });
        }

        public static Sprite Get(int i) => shapes.Value[Math.Max(0, Math.Min(Count - 1, i))];

        /// <summary>A near flake out of focus: a soft disc.</summary>
        public static readonly Sprite Bokeh = Spr.Radial(32, 32, Color.FromArgb(200, 255, 255, 255), 0);

        /// <summary>A far flake blurred by its motion: a soft upright streak.</summary>
        public static readonly Sprite Streak = Spr.Radial(12, 48, Color.White, 0);
    }

    /// <summary>New Year wishes, taken in turn.</summary>
    internal static class Wishes
    {
        static readonly string[][] all =
        {
            new[] { "Пусть в новом году сбудется задуманное!", "May the new year make your wishes come true!" },
            new[] { "Тепла, уюта и горячего какао!", "Warmth, comfort and hot cocoa!" },
            new[] { "Побольше снега и поменьше забот!", "More snow and fewer worries!" },
            new[] { "Чудес в каждом дне нового года!", "A little magic in every day of the year!" },
            new[] { "Здоровья вам и вашим близким!", "Good health to you and yours!" },
            new[] { "Пусть всё получается легко!", "May everything come easily!" },
        };
        static int next = new Random().Next(all.Length);

        public static string Next()
        {
            string[] w = all[next];
            next = (next + 1) % all.Length;
            return Lang.T(w[0], w[1]);
        }
    }

    /// <summary>The card that a gift or a falling star leaves: the wish on a warm card, with a cup whose steam rises from (steamX, steamY).</summary>
    internal static class WishArt
    {
        const float Font = 15, Pad = 16, Cup = 34, MaxText = 220;

        /// <summary>The card's sprite, rendered at twice its size; w and h are its size on screen.</summary>
        public static Sprite Make(string wish, out double w, out double h, out double steamX, out double steamY)
        {
            using (var f = new Font("Georgia", Font * 2, FontStyle.Italic, GraphicsUnit.Pixel))
            {
                SizeF m;
                using (var probe = new Bitmap(1, 1)) using (var pg = Graphics.FromImage(probe)) m = pg.MeasureString(wish, f, (int)(MaxText * 2));
                float tw = m.Width / 2, th = m.Height / 2;
                w = Math.Ceiling(Pad + tw + 8 + Cup + Pad);
                h = Math.Ceiling(Math.Max(th, Cup) + Pad * 2);
                // The cup stands at the right; its steam starts just above its rim.
                steamX = w - Pad - Cup / 2;
                steamY = h / 2 - Cup / 2 + 6;
                int pw = (int)(w * 2), ph = (int)(h * 2);
                double cupTop = steamY;
                return Sprite.Draw(pw, ph, g =>
                {
                    using (var card = Rounded(1, 1, pw - 2, ph - 2, 22))
                    {
                        using (var b = new SolidBrush(Color.FromArgb(245, 255, 248, 236))) g.FillPath(b, card);
                        using (var p = new Pen(Color.FromArgb(200, 214, 63, 69), 3)) g.DrawPath(p, card);
                    }
                    using (var b = new SolidBrush(Color.FromArgb(255, 120, 40, 40)))
                        g.DrawString(wish, f, b, new RectangleF(Pad * 2, (ph - th * 2) / 2, tw * 2 + 2, th * 2 + 2));
                    float cx = pw - (Pad + Cup) * 2, cy = (float)(cupTop * 2) + 4;
                    using (var b = new SolidBrush(Color.FromArgb(255, 214, 63, 69)))
                    {
                        g.FillRectangle(b, cx + 6, cy, Cup * 2 - 24, Cup * 2 - 20);
                        using (var p = new Pen(b, 5)) g.DrawArc(p, cx + Cup * 2 - 24, cy + 10, 16, 22, -90, 180);
                    }
                    using (var b = new SolidBrush(Color.FromArgb(255, 120, 72, 40))) g.FillEllipse(b, cx + 6, cy - 4, Cup * 2 - 24, 10);
                });
            }
        }

        static GraphicsPath Rounded(float x, float y, float w, float h, float r)
        {
            var p = new GraphicsPath();
            p.AddArc(x, y, r * 2, r * 2, 180, 90);
            p.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
            p.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
            p.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
