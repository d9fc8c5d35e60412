/*
 * Defines the colour themes, line icons and a few small WPF controls built from them. Pal keeps
 * six palettes as packed 0xRRGGBB numbers. Apply turns the chosen palette into frozen brushes and
 * colours and publishes them as static properties. Ico holds 24x24 path strings, and Make turns
 * one into a stroked Path. Switch, Tile, TileRow and MixerRow read Pal and Ico when they are built
 * or when their Set methods run. Controls hold the brush objects they were given, so a later Apply
 * only reaches code that reads Pal again.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Zalbevel
{
    /// <summary>
    /// Palettes: six colour themes. Apply() swaps the brushes in place.
    /// </summary>
    internal static class Pal
    {
        /// <summary>
        /// One palette: a Russian and an English name plus eight colours, each packed as 0xRRGGBB
        /// with no alpha byte; alpha is added separately when a brush is built.
        /// </summary>
        public sealed class Style
        {
            public string Ru;
            public string En;
            public uint BgTop, BgBottom, Card, Stroke, Accent, Tint, Text, Sub;
        }

        /// <summary>
        /// The index into this array is the theme number that Apply takes and Current reports;
        /// Apply clamps any index into 0..5 for these six entries.
        /// </summary>
        public static readonly Style[] Styles = new[]
        {
            new Style { Ru = "Уютный камин", En = "Cozy fireplace",
                BgTop = 0x2A160E, BgBottom = 0x160C07, Card = 0x2C1A12, Stroke = 0x523224,
                Accent = 0xF4B54C, Tint = 0xE8913A, Text = 0xFBEFDC, Sub = 0xC9A88A },
            new Style { Ru = "Новогодний свитер", En = "Holiday sweater",
                BgTop = 0x5A1018, BgBottom = 0x2E070C, Card = 0x5E141C, Stroke = 0x86303A,
                Accent = 0xFFD27A, Tint = 0xE9B450, Text = 0xFFF4E6, Sub = 0xE7B9A8 },
            new Style { Ru = "Зимняя деревня", En = "Winter village",
                BgTop = 0x2A2558, BgBottom = 0x0C0A1E, Card = 0x1D1A3C, Stroke = 0x3D3866,
                Accent = 0xFFC46B, Tint = 0xF0A84A, Text = 0xF5F0FF, Sub = 0xB3ABC9 },
            new Style { Ru = "Лунный лес", En = "Moonlit forest",
                BgTop = 0x15394A, BgBottom = 0x06131A, Card = 0x112A33, Stroke = 0x284A58,
                Accent = 0xE8EEF5, Tint = 0x7FB4CC, Text = 0xEEF5F8, Sub = 0x9FBAC4 },
            new Style { Ru = "Сани Деда Мороза", En = "Santa's sleigh",
                BgTop = 0x101A33, BgBottom = 0x04070E, Card = 0x0D1526, Stroke = 0x1F2C47,
                Accent = 0xCFE0F5, Tint = 0x6F97C8, Text = 0xEEF3FB, Sub = 0x8E9FB8 },
            new Style { Ru = "Золотая ёлка", En = "Golden tree",
                BgTop = 0x163A2B, BgBottom = 0x0A1912, Card = 0x133026, Stroke = 0x2A5443,
                Accent = 0xF0C75E, Tint = 0xD9A63A, Text = 0xF7F1DF, Sub = 0xA9C4B4 },
        };

        /// <summary>
        /// Starts at -1, but the static constructor calls Apply(0), so it is already 0..5 by the
        /// time any code can read it.
        /// </summary>
        public static int Current { get; private set; } = -1;
        /// <summary>
        /// The active palette; Math.Max keeps the index at 0 or above even while Current is still
        /// -1.
        /// </summary>
        public static Style S => Styles[Math.Max(0, Current)];

        /// <summary>
        /// Unpacks 0xRRGGBB by shifting and casting to byte, which keeps only the low 8 bits of
        /// each shift: 0xF4B54C gives R=244, G=181, B=76.
        /// </summary>
        private static Color C(uint rgb) =>
            Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        /// <summary>
        /// Same unpacking as C, plus a separate alpha from 0 to 255; the default 255 is fully
        /// opaque.
        /// </summary>
        private static SolidColorBrush B(uint rgb, byte a = 255)
        {
            var b = new SolidColorBrush(Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            // Freezing makes the brush immutable, so one instance can be shared by many elements
            // and across threads; any attempt to change its Color afterwards throws.
            b.Freeze();
            return b;
        }

        // These brushes stay static; the rest are swapped by Apply().
        public static readonly Brush Red = B(0xFF8C78);
        /// <summary>
        /// White at alpha 115, about 45% opacity. Apply never replaces it, so it does not follow
        /// the theme.
        /// </summary>
        public static readonly Brush Label = B(0xFFFFFF, 115);

        // Computed brushes — swapped together by Apply().
        public static Brush Bg { get; private set; }
        /// <summary>
        /// Card and the properties after it are replaced as a set by Apply; each one holds a brush
        /// or colour built from the active palette.
        /// </summary>
        public static Brush Card { get; private set; }
        public static Brush CardHi { get; private set; }
        public static Brush Stroke { get; private set; }
        public static Brush Text { get; private set; }
        public static Brush Sub { get; private set; }
        public static Brush Mist { get; private set; }
        /// <summary>
        /// The raw accent Color, for code that needs a Color rather than a Brush.
        /// </summary>
        public static Color AccentC { get; private set; }
        public static Brush Accent { get; private set; }
        public static Brush AccentSoft { get; private set; }
        public static Brush AccentLine { get; private set; }
        public static Brush Tint { get; private set; }
        public static Brush AccentDark { get; private set; }
        public static Brush Ice { get; private set; }
        public static Brush Off { get; private set; }
        /// <summary>
        /// Raw gradient end colours, the same ones used to build Bg.
        /// </summary>
        public static Color BgTopC { get; private set; }
        public static Color BgBottomC { get; private set; }

        /// <summary>
        /// Blends two packed colours channel by channel: k=0 gives a and k=1 gives b. All callers
        /// pass k between 0 and 1, which keeps each channel within 0..255.
        /// </summary>
        private static uint Mix(uint a, uint b, double k)
        {
            // Masks out the 8-bit channel at bit offset sh and interpolates it. Math.Round uses
            // round-half-to-even by default, so an exact .5 goes to the even neighbour.
            uint ch(int sh) =>
                (uint)Math.Round((((a >> sh) & 255) * (1 - k)) + (((b >> sh) & 255) * k));
            // << binds tighter than |, so the three channels are shifted into place before they
            // are combined.
            return ch(16) << 16 | ch(8) << 8 | ch(0);
        }

        /// <summary>
        /// Static field initializers such as Styles, Red and Label run before this body, so
        /// Apply(0) already finds the palette table filled in.
        /// </summary>
        static Pal()
        {
            // Comma-separated names let WPF fall back to the next family when the first one is not
            // installed.
            Font  = new FontFamily("Segoe UI Variable Text, Segoe UI");
            Serif = new FontFamily("Georgia, Cambria, Times New Roman");
            Icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
            Apply(0);
        }

        /// <summary>
        /// Out-of-range input is clamped rather than rejected: Apply(9) selects 5 and Apply(-2)
        /// selects 0. Every themed property receives a new frozen object, and elements that
        /// captured an earlier brush keep showing it.
        /// </summary>
        public static void Apply(int i)
        {
            i = Math.Max(0, Math.Min(Styles.Length - 1, i));
            Current = i;
            var s = Styles[i];
            BgTopC = C(s.BgTop);
            BgBottomC = C(s.BgBottom);
            // Angle 90 gives a top-to-bottom gradient, from BgTop down to BgBottom.
            Bg = Grad(BgTopC, BgBottomC);
            Card = B(s.Card);
            // Lightens the card 7% toward white. For the first palette, 0x2C1A12 becomes 0x3B2A23
            // (red 44*0.93+255*0.07 = 58.77, which rounds to 59).
            CardHi = B(Mix(s.Card, 0xFFFFFF, 0.07));
            Stroke = B(s.Stroke);
            Text = B(s.Text);
            Sub = B(s.Sub);
            // The secondary text colour at alpha 170, about two-thirds opacity.
            Mist = B(s.Sub, 170);
            AccentC = C(s.Accent);
            Accent = B(s.Accent);
            // AccentSoft (alpha 38) and AccentLine (alpha 90) are faint versions of the accent,
            // used by Tile for the fill of a selected cell.
            AccentSoft = B(s.Accent, 38);
            AccentLine = B(s.Accent, 90);
            Tint = B(s.Tint);
            // Built from the bottom background colour pushed 15% toward black, not from the
            // accent.
            AccentDark = B(Mix(s.BgBottom, 0x000000, 0.15));
            // Same colour as Accent, but a separate brush object.
            Ice = B(s.Accent);
            // Stroke moved 10% toward the card colour; Switch uses it as its background when off.
            Off = B(Mix(s.Stroke, s.Card, 0.1));
        }

        /// <summary>
        /// Used only for Bg; the angle of 90 makes the gradient vertical.
        /// </summary>
        private static Brush Grad(Color a, Color b)
        {
            var g = new LinearGradientBrush(a, b, 90);
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Public horizontal gradient with angle 0, running left to right from a to b; it builds a
        /// new frozen brush on every call.
        /// </summary>
        public static Brush Gradient(uint a, uint b)
        {
            var g = new LinearGradientBrush(C(a), C(b), 0);
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Public access to B for callers that need a one-off tinted brush.
        /// </summary>
        public static Brush Solid(uint rgb, byte a = 255) => B(rgb, a);
        /// <summary>
        /// AccentGrad and Deep are recomputed from S on every read, so they always match the
        /// current theme and return a new brush each time.
        /// </summary>
        public static Brush AccentGrad => Gradient(S.Accent, S.Tint);
        public static Brush Deep => B(S.BgBottom);

        /// <summary>
        /// Assigned in the static constructor, which is allowed for static readonly fields.
        /// </summary>
        public static readonly FontFamily Font;
        public static readonly FontFamily Serif;
        public static readonly FontFamily Icons;
    }

    /// <summary>
    /// Line icons drawn as 24x24 path geometry.
    /// </summary>
    internal static class Ico
    {
        public const string FlakeThin = "M12,3 C13.6,7 13.6,17 12,21 C10.4,17 10.4,7 12,3 Z";
        /// <summary>
        /// An arc cannot start and end at the same point, so ending at 12.01 instead of 12 makes it
        /// draw a near-full circle through the start point; the other icons repeat this for dots
        /// and rings.
        /// </summary>
        public const string FlakeDot = "M12,7 A5,5 0 1 0 12.01,7";
        public const string FlakeFluff = "M12,4 A8,8 0 1 0 12.01,4 M12,9 A3,3 0 1 0 12.01,9";
        public const string FlakeCross = "M12,3 L12,21 M3,12 L21,12 M9.5,9.5 L14.5,14.5 M14.5,9.5 L9.5,14.5";
        public const string FlakeClump = "M9,9 A4,4 0 1 0 9.01,9 M15,7.5 A3.5,3.5 0 1 0 15.01,7.5 M13,13 A3,3 0 1 0 13.01,13";
        public const string FlakeSpark = "M12,2 L12,22 M2,12 L22,12 M12,10 A2,2 0 1 0 12.01,10";
        public const string Castle = "M4,21 L4,9 L6,6 L8,9 L8,12 L10,12 L10,8 L12,4 L14,8 L14,12 L16,12 L16,9 L18,6 L20,9 L20,21 Z M11,21 L11,17 A1,1 0 0 1 13,17 L13,21";
        public const string Snow = "M12,2 L12,22 M3.3,7 L20.7,17 M3.3,17 L20.7,7 M12,5 L9.8,3 M12,5 L14.2,3 M12,19 L9.8,21 M12,19 L14.2,21 M5.3,8.2 L2.4,9 M5.3,8.2 L4.6,5.3 M18.7,15.8 L21.6,15 M18.7,15.8 L19.4,18.7 M5.3,15.8 L2.4,15 M5.3,15.8 L4.6,18.7 M18.7,8.2 L21.6,9 M18.7,8.2 L19.4,5.3";
        public const string Bulb = "M9,18 L15,18 M10,21 L14,21 M12,3 C8.7,3 6,5.6 6,8.9 C6,11.2 7.3,12.6 8.4,13.8 C9.1,14.6 9.4,15.4 9.4,16.2 L14.6,16.2 C14.6,15.4 14.9,14.6 15.6,13.8 C16.7,12.6 18,11.2 18,8.9 C18,5.6 15.3,3 12,3 Z";
        public const string Plow = "M2,17 L14,17 L14,11 L10,11 L8.5,7 L4,7 L4,11 L2,11 Z M14,13 L18,13 L21,9 L22,9 L22,19 L18,19 Z M6,20 A2,2 0 1 0 6.01,20 M12,20 A1.6,1.6 0 1 0 12.01,20";
        public const string Gear = "M12,8.5 A3.5,3.5 0 1 0 12.01,8.5 M12,2 L13.4,4.6 L16.3,3.8 L16.9,6.7 L19.8,7.4 L19,10.3 L21.6,12 L19,13.7 L19.8,16.6 L16.9,17.3 L16.3,20.2 L13.4,19.4 L12,22 L10.6,19.4 L7.7,20.2 L7.1,17.3 L4.2,16.6 L5,13.7 L2.4,12 L5,10.3 L4.2,7.4 L7.1,6.7 L7.7,3.8 L10.6,4.6 Z";
        public const string Cloud = "M7,18 L17,18 C19.8,18 21.5,16.2 21.5,13.9 C21.5,11.7 19.8,10 17.6,10 C16.9,7.1 14.6,5 11.7,5 C8.6,5 6.1,7.4 5.9,10.4 C3.9,10.9 2.5,12.6 2.5,14.4 C2.5,16.4 4.4,18 7,18 Z";
        public const string Wind = "M3,8 L14,8 C16,8 17,6.8 17,5.5 C17,4.1 15.9,3 14.5,3 M3,12 L19,12 C20.9,12 22,13.2 22,14.7 C22,16.2 20.8,17.4 19.3,17.4 M3,16 L10,16";
        public const string Down = "M12,4 L12,20 M6,14 L12,20 L18,14";
        public const string Left = "M18,6 L6,18 M6,9 L6,18 L15,18";
        public const string Right = "M6,6 L18,18 M18,9 L18,18 L9,18";
        public const string Speed = "M4,16 A8,8 0 1 1 20,16 M12,16 L16,9";
        public const string Dense = "M6,6 A1,1 0 1 0 6.01,6 M12,6 A1,1 0 1 0 12.01,6 M18,6 A1,1 0 1 0 18.01,6 M6,12 A1,1 0 1 0 6.01,12 M12,12 A1,1 0 1 0 12.01,12 M18,12 A1,1 0 1 0 18.01,12 M6,18 A1,1 0 1 0 6.01,18 M12,18 A1,1 0 1 0 12.01,18 M18,18 A1,1 0 1 0 18.01,18";
        public const string Mountain = "M2,20 L9,8 L13,14 L16,10 L22,20 Z";
        public const string Window = "M3,5 L21,5 L21,19 L3,19 Z M3,9 L21,9";
        public const string Cursor = "M5,3 L5,19 L9,15 L12,21 L14.5,20 L11.5,14 L17,14 Z";
        public const string Key = "M8,15 A4,4 0 1 0 8.01,15 M11,12 L21,12 L21,15 M17,12 L17,14";
        public const string Power = "M12,3 L12,11 M7,6.5 A7.5,7.5 0 1 0 17,6.5";
        public const string Plus = "M12,5 L12,19 M5,12 L19,12";
        public const string Disc = "M12,3 A9,9 0 1 1 11.99,3 Z M12,9.5 A2.5,2.5 0 1 1 11.99,9.5 Z M7.5,12 A4.5,4.5 0 0 1 12,7.5";
        public const string Screen = "M3,4 L21,4 L21,16 L3,16 Z M9,20 L15,20 M12,16 L12,20";
        public const string Battery = "M3,8 L19,8 L19,16 L3,16 Z M21,10.5 L21,13.5 M5,10 L12,10 L12,14 L5,14 Z";
        public const string Clock = "M12,3 A9,9 0 1 0 12.01,3 M12,7 L12,12 L15.5,14";
        public const string Never = "M12,3 A9,9 0 1 0 12.01,3 M5.6,5.6 L18.4,18.4";
        public const string Penguin = "M12,3 C9,3 7.5,5.5 7.5,9 C7.5,11 6,13 6,16 C6,19.3 8.7,21 12,21 C15.3,21 18,19.3 18,16 C18,13 16.5,11 16.5,9 C16.5,5.5 15,3 12,3 Z M10,8 A0.8,0.8 0 1 0 10.01,8 M14,8 A0.8,0.8 0 1 0 14.01,8 M11,10.5 L13,10.5 L12,12 Z";
        public const string Snowman = "M12,3 A3.5,3.5 0 1 0 12.01,3 M12,10 A5.5,5.5 0 1 0 12.01,10 M10.8,6 A0.5,0.5 0 1 0 10.81,6 M13.2,6 A0.5,0.5 0 1 0 13.21,6";
        public const string Tractor = "M3,15 L3,10 L8,10 L9,6 L14,6 L14,15 Z M14,11 L19,11 L21,15 L14,15 M7,18 A2.6,2.6 0 1 0 7.01,18 M17,18 A1.8,1.8 0 1 0 17.01,18";
        public const string Folder = "M3,6 L9,6 L11,8 L21,8 L21,19 L3,19 Z";
        public const string Globe = "M12,3 A9,9 0 1 0 12.01,3 M3,12 L21,12 M12,3 C9,6 9,18 12,21 C15,18 15,6 12,3";
        public const string Trash = "M5,7 L19,7 M9,7 L9,4 L15,4 L15,7 M7,7 L8,20 L16,20 L17,7";
        public const string Exit = "M14,4 L20,4 L20,20 L14,20 M10,8 L6,12 L10,16 M6,12 L16,12";
        public const string Help = "M12,3 A9,9 0 1 0 12.01,3 M9.5,9.5 C9.5,7.5 14.5,7.5 14.5,9.8 C14.5,11.5 12,11.8 12,14 M12,17 L12,17.2";
        public const string Gift = "M3,9 L21,9 L21,13 L3,13 Z M5,13 L5,21 L19,21 L19,13 M12,9 L12,21 M12,9 C10,5 6,5 7.5,8 C8.2,9 10,9 12,9 C14,9 15.8,9 16.5,8 C18,5 14,5 12,9";
        public const string Cat = "M5,20 C5,14 7,11 10,11 L10,6 L12,8 L14,8 L16,6 L16,11 C18,12 19,15 19,20 Z M19,20 C21,20 22,18 21,16 M11.5,9.5 A0.4,0.4 0 1 0 11.51,9.5 M14.5,9.5 A0.4,0.4 0 1 0 14.51,9.5";
        public const string Spark = "M12,2 L13.8,9.2 L21,11 L13.8,12.8 L12,20 L10.2,12.8 L3,11 L10.2,9.2 Z M19,3 L19.6,5.4 L22,6 L19.6,6.6 L19,9 L18.4,6.6 L16,6 L18.4,5.4 Z";
        public const string Tree = "M12,2 L17,9 L14.5,9 L19,15 L15,15 L20,21 L4,21 L9,15 L5,15 L9.5,9 L7,9 Z M12,21 L12,23";
        public const string Mitten = "M8,21 L8,18 L16,18 L16,21 Z M8,18 C6,15 4,12 4.5,9.5 C5,8 6.5,8 7.5,9.5 L8,10 L8,6 C8,3.8 9.8,2 12,2 C14.2,2 16,3.8 16,6 L16,18";
        public const string Speaker = "M4,9 L8,9 L13,5 L13,19 L8,15 L4,15 Z M16.5,9 C17.5,10 17.5,14 16.5,15 M19,6.5 C21.3,9 21.3,15 19,17.5";
        public const string Fire = "M12,22 C7.5,22 5,19 5,15.5 C5,11.5 8,9.5 9,6 C10.5,8 11,9.5 11,11 C12.5,9.5 13.5,6 13,2 C17,5 19,10 19,15 C19,19 16.5,22 12,22 Z M12,22 C10,22 9,20.5 9,19 C9,17 11,16 12,14 C13,16 15,17 15,19 C15,20.5 14,22 12,22 Z";
        public const string Pixel = "M4,4 L10,4 L10,10 L4,10 Z M14,4 L20,4 L20,10 L14,10 Z M4,14 L10,14 L10,20 L4,20 Z M14,14 L20,14 L20,20 L14,20 Z";
        public const string Lock = "M7,11 L17,11 L17,20 L7,20 Z M9,11 L9,8 C9,6 10.3,4.5 12,4.5 C13.7,4.5 15,6 15,8 L15,11";

        /// <summary>
        /// Geometry.Parse throws on malformed path data. Stretch.Uniform scales the geometry's own
        /// bounds to fit the size square without distortion, with round joins and caps. The stroke
        /// thickness is not scaled.
        /// </summary>
        public static Path Make(string data, Brush stroke, double size = 16, double thick = 1.7) =>
            new Path
            {
                Data = Geometry.Parse(data),
                Stroke = stroke,
                StrokeThickness = thick,
                Stretch = Stretch.Uniform,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = size,
                Height = size,
                SnapsToDevicePixels = false,
            };
    }

    /// <summary>A pill toggle with a sliding knob, accent colour when on.</summary>
    internal sealed class Switch : Border
    {
        /// <summary>
        /// Invoked only after a user click, with the new state; Set does not raise it.
        /// </summary>
        public Action<bool> Toggled;
        /// <summary>
        /// When true, a click shows the Pro hint through App.Instance and leaves the state
        /// unchanged.
        /// </summary>
        public bool Locked;
        private bool on;
        private readonly Border knob;
        private readonly bool small;

        public Switch(bool value, bool small = false)
        {
            this.small = small;
            // The small variant is 30x18 and the normal one 38x22.
            Width = small ? 30 : 38;
            Height = small ? 18 : 22;
            // A radius of half the height turns the border into a pill, for example 11 for the
            // 22-pixel switch.
            CornerRadius = new CornerRadius(Height / 2);
            Cursor = Cursors.Hand;
            double ks = small ? 13 : 16;
            knob = new Border
            {
                Width = ks,
                Height = ks,
                CornerRadius = new CornerRadius(ks / 2),
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            Child = knob;
            // The padding fixes the knob's travel. Normal: 38 - 2*3 = 32 inner width, minus the
            // 16-pixel knob, leaves 16. Small: 30 - 5 - 13 leaves 12. These match the left margins
            // used in Set.
            Padding = new Thickness(small ? 2.5 : 3);
            // Not animated here, so a new switch appears directly in its initial position.
            Set(value, animate: false);

            MouseLeftButtonUp += (s, e) =>
            {
                // Marking the event handled stops it bubbling to clickable parents, so a click on
                // the switch does not also trigger an enclosing row.
                e.Handled = true;
                if (Locked)
                {
                    App.Instance?.ShowProHint();
                    return;
                }
                // The state flips before the callback runs, so Toggled and IsOn both report the
                // new value.
                Set(!on, true);
                Toggled?.Invoke(on);
            };
        }

        public bool IsOn => on;

        /// <summary>
        /// The background comes from Pal at call time, so calling Set after Pal.Apply repaints the
        /// switch in the new theme.
        /// </summary>
        public void Set(bool v, bool animate)
        {
            on = v;
            Background = v ? Pal.Accent : Pal.Off;
            var to = new Thickness(v ? (small ? 12 : 16) : 0, 0, 0, 0);
            if (animate)
            {
                // Animates from the knob's current margin to the target in 130 ms with quadratic
                // easing; the animation holds its end value afterwards.
                var a = new ThicknessAnimation(to, TimeSpan.FromMilliseconds(130))
                {
                    EasingFunction = new QuadraticEase(),
                };
                knob.BeginAnimation(MarginProperty, a);
            }
            else
            {
                // Clearing the animation first is required, because a held animation value would
                // otherwise override the local Margin set on the next line.
                knob.BeginAnimation(MarginProperty, null);
                knob.Margin = to;
            }
        }
    }

    /// <summary>Tile cell: icon on top, label below, accent when chosen.</summary>
    internal sealed class Tile : Border
    {
        /// <summary>
        /// Invoked on a left-button release unless Locked is true.
        /// </summary>
        public Action Click;
        public bool Locked;
        private readonly Path icon;
        private readonly TextBlock text;
        private bool selected;

        /// <summary>
        /// The chip form puts a small icon beside the text in one row. The default form stacks a
        /// larger icon over the label.
        /// </summary>
        public Tile(string iconData, string title, bool selected, bool chip = false)
        {
            CornerRadius = new CornerRadius(10);
            Cursor = Cursors.Hand;
            Margin = new Thickness(3);
            BorderThickness = new Thickness(1);

            icon = Ico.Make(iconData, Pal.Text, size: chip ? 13 : 18, thick: 1.6);
            text = new TextBlock
            {
                Text = title,
                FontFamily = Pal.Font,
                FontSize = chip ? 11.5 : 11.5,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            if (chip)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                icon.Margin = new Thickness(0, 0, 5, 0);
                icon.VerticalAlignment = VerticalAlignment.Center;
                text.TextTrimming = TextTrimming.None;
                text.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(icon);
                row.Children.Add(text);
                // A Viewbox with DownOnly only shrinks the icon-and-text row when it does not fit
                // the 16-pixel height or the available width; it never enlarges it.
                Child = new Viewbox
                {
                    Child = row,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    Height = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                // Chips get less top and bottom padding than stacked cells.
                Padding = new Thickness(5, 7, 5, 7);
            }
            else
            {
                var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
                icon.Margin = new Thickness(0, 2, 0, 4);
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                // The cells all share one width, so each label scales down into its row
                // rather than wrapping awkwardly.
                text.TextTrimming = TextTrimming.None;
                // Caps the label at 17 pixels high and shrinks it to fit the cell width instead of
                // trimming it.
                var fit = new Viewbox
                {
                    Child = text,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    Height = 17,
                };
                stack.Children.Add(icon);
                stack.Children.Add(fit);
                Child = stack;
                Padding = new Thickness(4, 8, 4, 7);
            }

            // Applies the initial look. The constructor parameter shadows the field, so the
            // handlers below use this.selected.
            Set(selected);

            // Hover highlights only unselected tiles; leaving restores the selected or unselected
            // look through Set.
            MouseEnter += (s, e) => { if (!this.selected) Background = Pal.CardHi; };
            MouseLeave += (s, e) => Set(this.selected);
            // The click is marked handled before the lock check, so parents never see it, even
            // when only the Pro hint is shown.
            MouseLeftButtonUp += (s, e) => { e.Handled = true; if (Locked) { App.Instance?.ShowProHint(); return; } Click?.Invoke(); };
        }

        /// <summary>
        /// Repaints the background, border, icon and label from the current Pal values. The faint
        /// white fill and border are new brushes on each call.
        /// </summary>
        public void Set(bool sel)
        {
            selected = sel;
            // The selected fill is the soft accent; unselected tiles get white at alpha 10 with a
            // border at alpha 16.
            Background = sel ? Pal.AccentSoft : Pal.Solid(0xFFFFFF, 10);
            BorderBrush = sel ? Pal.Accent : Pal.Solid(0xFFFFFF, 16);
            icon.Stroke = sel ? Pal.Accent : Pal.Sub;
            text.Foreground = sel ? Pal.Text : Pal.Sub;
            text.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>A row of equal tiles with a single selection.</summary>
    internal sealed class TileRow : Grid
    {
        /// <summary>
        /// Raised only by user clicks, with the clicked index; Select does not raise it.
        /// </summary>
        public Action<int> Changed;
        private readonly Tile[] tiles;

        /// <summary>
        /// icons, and locked when it is non-null, need at least titles.Length entries. A selected
        /// index outside the range leaves every tile unselected.
        /// </summary>
        public TileRow(string[] icons, string[] titles, int selected, bool chips = false, bool[] locked = null)
        {
            tiles = new Tile[titles.Length];
            // The negative side margins cancel the 3-pixel margins of the outer tiles, so the row
            // lines up with the content around it.
            Margin = new Thickness(-3, 0, -3, 0);
            for (int i = 0; i < titles.Length; i++)
            {
                // Each column gets an equal star share, so every tile has the same width.
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // A copy is needed because a for loop's variable is shared by all closures;
                // without it, every tile would report titles.Length.
                int k = i;
                var t = new Tile(icons[i], titles[i], i == selected, chips) { Locked = locked != null && locked[i] };
                // The highlight moves before listeners are notified, so Changed handlers already
                // see the new selection.
                t.Click = () => { Select(k); Changed?.Invoke(k); };
                Grid.SetColumn(t, i);
                Children.Add(t);
                tiles[i] = t;
            }
        }

        /// <summary>
        /// Keeps at most one tile selected. Any index outside the range clears all of them.
        /// </summary>
        public void Select(int i)
        {
            for (int k = 0; k < tiles.Length; k++) tiles[k].Set(k == i);
        }
    }

    /// <summary>A named slider (icon, label, slider, percent) reused for sound and texture gains.</summary>
    internal sealed class MixerRow : Grid
    {
        /// <summary>
        /// Receives the slider value from 0 to 1 on every change, including changes made by the
        /// reset button.
        /// </summary>
        public Action<double> Changed;

        /// <summary>
        /// Five columns: auto icon, fixed 150-pixel label, star-sized slider, fixed 42-pixel
        /// percent text and an auto-sized reset button.
        /// </summary>
        public MixerRow(string iconData, string title, double value, double defaultValue)
        {
            Margin = new Thickness(0, 3, 0, 3);
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Stays in column 0 because it is never given a column.
            var icon = Ico.Make(iconData, Pal.Sub, size: 13, thick: 1.7);
            icon.Margin = new Thickness(0, 0, 8, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            Children.Add(icon);

            var label = UiKit.Label(title, 12);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(label, 1);
            Children.Add(label);

            // Value is set before ValueChanged is subscribed, so the starting value does not raise
            // Changed.
            var sl = new Slider
            {
                Minimum = 0,
                Maximum = 1,
                Value = value,
                VerticalAlignment = VerticalAlignment.Center,
                Style = UiKit.SliderStyle(),
            };
            Grid.SetColumn(sl, 2);
            Children.Add(sl);

            var pct = new TextBlock
            {
                FontFamily = Pal.Font,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Pal.Accent,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
            };
            Grid.SetColumn(pct, 3);
            Children.Add(pct);

            // The reset only moves the slider. The ValueChanged handler below then refreshes the
            // text and raises Changed.
            var reset = GK.SliderReset(title, () => { sl.Value = defaultValue; });
            Grid.SetColumn(reset, 4);
            Children.Add(reset);

            void RefreshPct()
            {
                // Values under 0.005 show the off text from Lang.T. Others show a rounded percent,
                // for example 0.376 shows "38%".
                pct.Text = sl.Value < 0.005 ? Lang.T("выкл", "off")
                    : (Math.Round(sl.Value * 100)) + "%";
                // The reset button is enabled only while GK.AtSliderDefault reports that the value
                // differs from defaultValue.
                reset.IsEnabled = !GK.AtSliderDefault(sl.Value, defaultValue);
            }
            // Fills in the text and reset state once, because ValueChanged has not fired yet.
            RefreshPct();
            // The display refreshes before listeners are notified of the new value.
            sl.ValueChanged += (s, e) => { RefreshPct(); Changed?.Invoke(sl.Value); };
        }
    }
}
