/*
 * Turns an abstract drawing interface, easing, monitor capture and window chrome into WPF visuals.
 * WpfGfx carries out IGfx drawing calls on a DrawingContext and caches frozen brushes. Bez
 * supplies the cubic-bezier easing that Anim.To applies to dependency properties. Backdrop grabs a
 * monitor, shrinks and blurs it, and GlassPane layers that image under a tint, a lens highlight,
 * the caller's Body and a bright border, shifting it so it lines up with the screen behind the
 * window. GlassWindow hosts one pane in a transparent, padded, shadowed window, and GK holds
 * shared brushes and widget factories.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Drawing = System.Drawing;

namespace Zalbevel
{
    // ===================== generic WPF bridge to the renderer =====================
    internal sealed class WpfGfx : IGfx
    {
        /// <summary>
        /// Must be set to the current render's DrawingContext before any drawing method runs,
        /// because every method draws straight into it.
        /// </summary>
        public DrawingContext Dc;
        /// <summary>
        /// Static, so every WpfGfx instance shares one cache keyed by packed ARGB.
        /// </summary>
        static readonly Dictionary<uint, SolidColorBrush> brushes = new Dictionary<uint, SolidColorBrush>();
        /// <summary>
        /// Unpacks 0xAARRGGBB from high byte to low: 0x80FF0000 gives alpha 128, red 255, green 0,
        /// blue 0. Freezing makes the brush immutable and cheaper to render.
        /// </summary>
        static SolidColorBrush Br(uint c) { var b = new SolidColorBrush(Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c)); b.Freeze(); return b; }
        static SolidColorBrush B(uint c)
        {
            SolidColorBrush br;
            // The cache is capped at 512 colours. After that, unseen colours get a fresh brush on
            // every call without being stored, so memory stays bounded when many colours are used,
            // for example during colour animation.
            if (!brushes.TryGetValue(c, out br)) { br = Br(c); if (brushes.Count < 512) brushes[c] = br; }
            return br;
        }
        /// <summary>
        /// Uses only the first n points, so the array may be longer. pts[0] is read
        /// unconditionally, which is why every caller rejects small n first.
        /// </summary>
        static StreamGeometry Geo(Pt[] pts, int n, bool closed)
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                // The same flag sets both filled and closed, giving a closed filled shape for
                // fills and an open, unfilled path for strokes.
                c.BeginFigure(new Point(pts[0].X, pts[0].Y), closed, closed);
                for (int i = 1; i < n; i++) c.LineTo(new Point(pts[i].X, pts[i].Y), true, true);
            }
            g.Freeze(); return g;
        }
        public void FillPoly(Pt[] pts, int n, uint argb)
        {
            // Fewer than three points enclose no area, and the check also keeps Geo away from an
            // empty array.
            if (n < 3) return;
            Dc.DrawGeometry(B(argb), null, Geo(pts, n, true));
        }
        public void FillPolyGrad(Pt[] pts, int n, VGrad gr, float y0, float y1)
        {
            if (n < 3) return;
            GradientStopCollection stops = new GradientStopCollection();
            // Colors and Stops are paired by index, so Stops must be at least as long as Colors.
            for (int i = 0; i < gr.Colors.Length; i++)
            { uint c = gr.Colors[i]; stops.Add(new GradientStop(Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c), gr.Stops[i])); }
            LinearGradientBrush br = new LinearGradientBrush(stops, new Point(0, y0), new Point(0, y1));
            // Absolute mapping puts y0 and y1 in drawing coordinates rather than the shape's
            // bounding box, so shapes drawn with the same y0 and y1 share one continuous gradient.
            br.MappingMode = BrushMappingMode.Absolute;
            br.Freeze();
            Dc.DrawGeometry(br, null, Geo(pts, n, true));
        }
        public void StrokePoly(Pt[] pts, int n, uint argb, float width)
        {
            // A line needs at least two points.
            if (n < 2) return;
            // Only the brush is cached; a new pen is built on every call. Round joins keep sharp
            // corners from spiking out.
            Pen p = new Pen(B(argb), width) { LineJoin = PenLineJoin.Round };
            p.Freeze();
            Dc.DrawGeometry(null, p, Geo(pts, n, false));
        }
        public void Ellipse(float cx, float cy, float rx, float ry, uint fill, uint stroke = 0, float strokeW = 0)
        {
            Pen pen = null;
            // An outline is drawn only when the stroke colour has non-zero alpha and the width is
            // positive. With the default stroke of 0 the ellipse is fill-only, and a zero-alpha
            // fill likewise draws no interior.
            if ((stroke >> 24) != 0 && strokeW > 0) { pen = new Pen(B(stroke), strokeW); pen.Freeze(); }
            Dc.DrawEllipse((fill >> 24) != 0 ? B(fill) : null, pen, new Point(cx, cy), rx, ry);
        }
        public void Rect(float x, float y, float w, float h, uint argb)
        {
            Dc.DrawRectangle(B(argb), null, new Rect(x, y, w, h));
        }
        /// <summary>
        /// Clips later drawing to a w×h area with each hole cut out, where a hole is [left, top,
        /// right, bottom]. Every call must be matched by PopExclude, which pops this clip.
        /// </summary>
        public void PushExclude(List<float[]> holes, float w, float h)
        {
            // The base rectangle is at least 1×1, and a hole whose right or bottom lies before its
            // left or top collapses to zero size instead of becoming negative.
            System.Windows.Media.Geometry g = new RectangleGeometry(new Rect(0, 0, Math.Max(1, w), Math.Max(1, h)));
            foreach (float[] r in holes)
                g = new CombinedGeometry(GeometryCombineMode.Exclude, g, new RectangleGeometry(new Rect(r[0], r[1], Math.Max(0, r[2] - r[0]), Math.Max(0, r[3] - r[1]))));
            g.Freeze();
            Dc.PushClip(g);
        }
        public void PopExclude() { Dc.Pop(); }

        // Atlas sprite with opacity + clockwise rotation about (ox,oy)
        public void Sprite(Sprite s, float x, float y, float w, float h, float opacity = 1f,
                           float rotDeg = 0f, float ox = 0f, float oy = 0f)
        {
            // Near-invisible sprites and a null sprite are skipped without touching the
            // DrawingContext.
            if (opacity <= 0.003f || s == null) return;
            BitmapSource bs = s.Wpf as BitmapSource;
            // The WPF bitmap is built lazily and rebuilt whenever the sprite's Version no longer
            // matches the version it was built from, so pixel edits show on the next draw. Px is
            // read as premultiplied BGRA with a stride of W*4 bytes.
            if (bs == null || s.WpfVer != s.Version)
            {
                s.WpfVer = s.Version;
                bs = BitmapSource.Create(s.W, s.H, 96, 96, PixelFormats.Pbgra32, null, s.Px, s.W * 4);
                bs.Freeze();
                s.Wpf = bs;
            }
            // Rotation is pushed before opacity and both are popped in reverse order, keeping the
            // DrawingContext stack balanced. In WPF's y-down space a positive angle turns
            // clockwise.
            if (rotDeg != 0f) Dc.PushTransform(new RotateTransform(rotDeg, ox, oy));
            if (opacity < 0.999f) Dc.PushOpacity(opacity);
            Dc.DrawImage(bs, new Rect(x, y, w, h));
            if (opacity < 0.999f) Dc.Pop();
            if (rotDeg != 0f) Dc.Pop();
        }
    }

    // easing (cubic-bezier, newton) & animations
    internal sealed class Bez : EasingFunctionBase
    {
        /// <summary>
        /// Control points of a cubic bezier whose endpoints are fixed at (0,0) and (1,1).
        /// </summary>
        readonly double x1, y1, x2, y2;
        /// <summary>
        /// EaseIn mode makes WPF pass progress to EaseInCore unchanged rather than mirroring it.
        /// </summary>
        public Bez(double a, double b, double c, double d) { x1 = a; y1 = b; x2 = c; y2 = d; EasingMode = EasingMode.EaseIn; }
        /// <summary>
        /// One axis of the bezier at parameter u, with the end weights already folded in as 0 and
        /// 1.
        /// </summary>
        static double B(double u, double p1, double p2) { return 3 * (1 - u) * (1 - u) * u * p1 + 3 * (1 - u) * u * u * p2 + u * u * u; }
        /// <summary>
        /// Derivative of B with respect to u, used as the Newton step's slope.
        /// </summary>
        static double D(double u, double p1, double p2) { return 3 * (1 - u) * (1 - u) * p1 + 6 * (1 - u) * u * (p2 - p1) + 3 * u * u * (1 - p2); }
        protected override double EaseInCore(double t)
        {
            double u = t;
            // Newton's method solves x(u) = t, starting at u = t. It runs at most 10 steps and
            // stops early when the error is below 1e-5 or the slope is nearly flat, which avoids
            // dividing by almost zero. For Sync at t = .5: B(.5,.45,.55) = .16875 + .20625 + .125
            // = .5, so the loop stops at once and the output is B(.5,0,1) = .5.
            for (int i = 0; i < 10; i++) { double e = B(u, x1, x2) - t, d = D(u, x1, x2); if (Math.Abs(e) < 1e-5 || Math.Abs(d) < 1e-6) break; u -= e / d; }
            // Clamps u because Newton steps can overshoot outside [0,1].
            u = Math.Max(0, Math.Min(1, u));
            return B(u, y1, y2);
        }
        /// <summary>
        /// The control points are plain readonly fields rather than dependency properties, so
        /// Freezable cloning must pass them in explicitly.
        /// </summary>
        protected override Freezable CreateInstanceCore() { return new Bez(x1, y1, x2, y2); }
        static Bez Make(double a, double b, double c, double d) { var e = new Bez(a, b, c, d); e.Freeze(); return e; }
        /// <summary>
        /// Ease starts fast and settles slowly; Sync is a symmetric ease-in-out.
        /// </summary>
        public static readonly Bez Ease = Make(.22, 1, .36, 1);
        public static readonly Bez Sync = Make(.45, 0, .55, 1);
    }
    internal static class Anim
    {
        public static void To(IAnimatable o, DependencyProperty p, double to, double sec, IEasingFunction e = null)
        {
            // Falls back to Bez.Ease. SnapshotAndReplace starts the new animation from the current
            // animated value and drops any running one, so retargeting mid-animation does not
            // jump.
            var a = new DoubleAnimation(to, TimeSpan.FromSeconds(sec)) { EasingFunction = e ?? Bez.Ease };
            o.BeginAnimation(p, a, HandoffBehavior.SnapshotAndReplace);
        }
    }

    // per-monitor DPI scale and native window placement
    internal static class GlassNative
    {
        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(POINT p, uint flags);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr mon, int type, out uint dx, out uint dy);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hgt, uint flags);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
        /// <summary>
        /// Returns the monitor's horizontal DPI divided by 96, so 144 DPI gives 1.5. A non-zero
        /// result, a zero DPI, or any exception, including shcore.dll being unavailable, all give
        /// 1.
        /// </summary>
        public static double ScaleAt(int x, int y)
        {
            try { uint dx, dy; if (GetDpiForMonitor(MonitorFromPoint(new POINT { X = x, Y = y }, 2), 0, out dx, out dy) == 0 && dx > 0) return dx / 96.0; }
            catch { }
            return 1;
        }
    }
    // Per-monitor blurred screenshot
    internal sealed class Backdrop
    {
        public BitmapSource Image;          // blurred monitor image
        public Int32Rect Px;                // physical bounds
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
        /// <summary>
        /// Returns null on any failure, so callers must accept a missing backdrop.
        /// </summary>
        public static Backdrop Capture(System.Windows.Forms.Screen scr)
        {
            try
            {
                Drawing.Rectangle b = scr.Bounds;
                // downscaled to 1/10 first, then box-blurred (radius 2, 3 passes)
                using (Drawing.Bitmap bmp = new Drawing.Bitmap(b.Width, b.Height))
                {
                    using (Drawing.Graphics g = Drawing.Graphics.FromImage(bmp))
                        g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size);
                    // The monitor is shrunk to a tenth of its size, never below 1×1: 1920×1080
                    // becomes 192×108. This keeps the per-pixel blur cheap.
                    using (Drawing.Bitmap small = new Drawing.Bitmap(Math.Max(1, b.Width / 10), Math.Max(1, b.Height / 10)))
                    {
                        using (Drawing.Graphics g = Drawing.Graphics.FromImage(small))
                        {
                            g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                            g.DrawImage(bmp, 0, 0, small.Width, small.Height);
                        }
                        // GetHbitmap creates a GDI object, and the finally block deletes it even
                        // if conversion or blurring throws.
                        IntPtr hb = small.GetHbitmap();
                        try
                        {
                            BitmapSource full = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hb, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                            BitmapSource ib = Blur(full, 2, 3);
                            return new Backdrop { Image = ib, Px = new Int32Rect(b.Left, b.Top, b.Width, b.Height) };
                        }
                        finally { DeleteObject(hb); }
                    }
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Separable box blur. Each pass averages horizontally from a into t, then vertically from
        /// t back into a, and repeated passes give a softer, more Gaussian-like falloff. Only the
        /// three colour channels are averaged.
        /// </summary>
        static BitmapSource Blur(BitmapSource src, int rad, int passes)
        {
            // Conversion to Bgra32 fixes the byte layout as B, G, R, A with a stride of w*4,
            // whatever format the source had.
            FormatConvertedBitmap c = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int w = c.PixelWidth, h = c.PixelHeight, st = w * 4;
            byte[] a = new byte[st * h];
            c.CopyPixels(a, st, 0);
            byte[] t = new byte[a.Length];
            for (int p = 0; p < passes; p++)
            {
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) for (int ch = 0; ch < 3; ch++)
                {
                    int sum = 0, cnt = 0;
                    // Edge samples are clamped, so the divisor is always 2*rad+1. At x = 0 with
                    // rad 2 the samples are columns 0, 0, 0, 1, 2.
                    for (int k = -rad; k <= rad; k++) { int xx = Math.Min(w - 1, Math.Max(0, x + k)); sum += a[y * st + xx * 4 + ch]; cnt++; }
                    t[y * st + x * 4 + ch] = (byte)(sum / cnt);
                }
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) for (int ch = 0; ch < 3; ch++)
                {
                    int sum = 0, cnt = 0;
                    for (int k = -rad; k <= rad; k++) { int yy = Math.Min(h - 1, Math.Max(0, y + k)); sum += t[yy * st + x * 4 + ch]; cnt++; }
                    a[y * st + x * 4 + ch] = (byte)(sum / cnt);
                }
            }
            // Alpha is forced to 255 so the blurred image is fully opaque.
            for (int i = 3; i < a.Length; i += 4) a[i] = 255;
            BitmapSource o = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, a, st);
            o.Freeze(); return o;
        }
    }

    // Layered material: blurred backdrop, translucent tint, gradient lens,
    // 1px bright specular border.
    internal sealed class GlassPane : Grid
    {
        /// <summary>
        /// The backdrop currently shown. While it is null, Place does nothing.
        /// </summary>
        Backdrop bd;
        /// <summary>
        /// The canvas clips the full-monitor image to the pane's own bounds.
        /// </summary>
        readonly Canvas back = new Canvas { ClipToBounds = true };
        readonly Image blur = new Image { Stretch = Stretch.Fill };
        public readonly Grid Tints = new Grid();
        public readonly Grid Body = new Grid();
        readonly double radius;
        /// <summary>
        /// Children stack in the order they are added: blurred image, flat tint, Tints, top lens
        /// highlight, Body, then the border ring on top. Callers fill Tints to add colour under the
        /// highlight and Body to add content above it.
        /// </summary>
        public GlassPane(double radius, Color tint, byte tintAlpha)
        {
            this.radius = radius;
            RenderOptions.SetBitmapScalingMode(blur, BitmapScalingMode.HighQuality);
            back.Children.Add(blur);
            Children.Add(back);
            Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(tintAlpha, tint.R, tint.G, tint.B)) });
            Children.Add(Tints);
            // The lens covers the top 22% of the height, fading from faint white to transparent.
            LinearGradientBrush lens = new LinearGradientBrush { StartPoint = new Point(.5, 0), EndPoint = new Point(.5, .22) };
            lens.GradientStops.Add(new GradientStop(Color.FromArgb(26, 255, 255, 255), 0));
            lens.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
            Children.Add(new Border { Background = lens, IsHitTestVisible = false });
            Children.Add(Body);
            LinearGradientBrush ring = new LinearGradientBrush { StartPoint = new Point(.5, 0), EndPoint = new Point(.5, 1) };
            ring.GradientStops.Add(new GradientStop(Color.FromArgb(120, 255, 255, 255), 0));
            ring.GradientStops.Add(new GradientStop(Color.FromArgb(28, 255, 255, 255), .5));
            ring.GradientStops.Add(new GradientStop(Color.FromArgb(46, 255, 255, 255), 1));
            Children.Add(new Border { BorderBrush = ring, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius), IsHitTestVisible = false });
            // Rebuilds a rounded clip at every size change so the blur and tints don't spill past
            // the corners.
            SizeChanged += delegate { Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), radius, radius); };
            // LayoutUpdated fires often. Place's thresholds skip property writes when nothing
            // moved, which avoids triggering another layout.
            LayoutUpdated += delegate { Place(); };   // follow the window during drags
        }
        public void SetBackdrop(Backdrop b) { bd = b; blur.Source = b == null ? null : b.Image; Place(); }
        // Show the exact monitor part behind this window (DIPs; DPI may differ)
        public void Place()
        {
            // A pane not yet connected to a presentation source can't be mapped to screen
            // coordinates, so placement waits.
            if (bd == null || PresentationSource.FromVisual(this) == null) return;
            try
            {
                // The horizontal scale is applied to both axes.
                double sx = VisualTreeHelper.GetDpi(this).DpiScaleX;
                Point wp = PointToScreen(new Point(0, 0));
                // Sizes the image to the whole monitor in DIPs, stretching the one-tenth bitmap
                // back up. The width changes only when it drifts more than half a DIP, or on first
                // use while it is still NaN.
                double w = bd.Px.Width / sx, h = bd.Px.Height / sx;
                if (Math.Abs(blur.Width - w) > .5 || double.IsNaN(blur.Width)) { blur.Width = w; blur.Height = h; }
                // Offsets the image so the monitor pixel under the pane's corner lands at (0,0).
                // With the monitor at X 1920, the pane at screen X 2020 and a scale of 1.25, left
                // = -100/1.25 = -80 DIPs.
                double l = (bd.Px.X - wp.X) / sx, t = (bd.Px.Y - wp.Y) / sx;
                // Canvas.GetLeft and GetTop are NaN until first set, hence the NaN checks
                // alongside the 0.25 DIP threshold.
                if (Math.Abs(Canvas.GetLeft(blur) - l) > .25 || double.IsNaN(Canvas.GetLeft(blur))) Canvas.SetLeft(blur, l);
                if (Math.Abs(Canvas.GetTop(blur) - t) > .25 || double.IsNaN(Canvas.GetTop(blur))) Canvas.SetTop(blur, t);
            }
            catch { }
        }
    }
    // 22px transparent padding around the glass card so the drop shadow
    // reads against the desktop instead of being clipped by the window edge.
    internal class GlassWindow : Window
    {
        public readonly GlassPane Pane;
        /// <summary>
        /// The margin applied on every side, so the window is 2*Pad larger than the card on each
        /// axis.
        /// </summary>
        public const double Pad = 22;
        public GlassWindow(double radius, Color tint, byte tintAlpha)
        {
            // A transparent, borderless window leaves the padding see-through so the shadow falls
            // on the desktop. WPF requires WindowStyle.None when AllowsTransparency is set.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize; FontFamily = Pal.Font;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            // If the icon can't be loaded, the window opens with the default icon.
            try { Icon = BitmapFrame.Create(Res.Stream("app.ico")); } catch { }
            Grid outer = new Grid { Margin = new Thickness(Pad) };
            // The shadow plate shares the pane's grid cell underneath it and is inset 2px so its
            // dark fill hides behind the pane. A direction of 270 casts the shadow downward, and
            // BitmapCache renders the effect to a bitmap instead of redrawing it every frame.
            Border shadow = new Border
            {
                CornerRadius = new CornerRadius(radius),
                Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 10)),
                Effect = new DropShadowEffect { BlurRadius = 34, ShadowDepth = 8, Direction = 270, Opacity = .5, Color = Color.FromRgb(0, 0, 20), RenderingBias = RenderingBias.Performance },
                Margin = new Thickness(2),
                CacheMode = new BitmapCache()
            };
            outer.Children.Add(shadow);
            Pane = new GlassPane(radius, tint, tintAlpha);
            outer.Children.Add(Pane);
            Content = outer;
            // Together with the pane's LayoutUpdated hook, this keeps the blurred image aligned
            // while the window moves.
            LocationChanged += delegate { Pane.Place(); };
        }
        // Capture the backdrop only when this window is not yet visible
        public void CaptureAndShow(System.Windows.Forms.Screen scr)
        {
            // Capturing while the window is hidden keeps it out of its own screenshot. A window
            // that is already showing keeps its earlier backdrop.
            if (!IsVisible) Pane.SetBackdrop(Backdrop.Capture(scr));
            Show(); Activate();
            // Called after Show, when the pane has a presentation source and Place can run.
            Pane.Place();
        }
        /// <summary>
        /// Positions the window in physical pixels rather than WPF's DIP-based Left and Top.
        /// EnsureHandle creates the native window if needed, so this works before Show.
        /// </summary>
        public void PlacePx(int x, int y) { GlassNative.SetWindowPos(new WindowInteropHelper(this).EnsureHandle(), IntPtr.Zero, x, y, 0, 0, 0x0001 | 0x0004 | 0x0010); }
    }

    // widgets
    internal static class GK
    {
        /// <summary>
        /// Freezes and returns the same brush so it can be used inside static initializers.
        /// </summary>
        static Brush Fz(Brush b) { b.Freeze(); return b; }
        public static readonly Color OnC = Color.FromRgb(0x7f, 0xb6, 0xe0);
        public static readonly Brush On = Fz(new SolidColorBrush(OnC));
        public static readonly Brush Off = Fz(new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)));
        public static readonly Brush White = Brushes.White;
        public static readonly Brush Text = Brushes.White;
        public static readonly Brush Sub = Fz(new SolidColorBrush(Color.FromArgb(166, 255, 255, 255)));
        public static readonly Brush Mist = Fz(new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)));
        public static readonly Brush Line = Fz(new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)));
        public static readonly Brush Well = Fz(new SolidColorBrush(Color.FromArgb(36, 0, 0, 0)));
        public static readonly Brush Card = Fz(new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)));
        public static readonly Brush Danger = Fz(new SolidColorBrush(Color.FromRgb(255, 0x8c, 0x8c)));
        public static readonly FontFamily Font = new FontFamily("Segoe UI Variable Display, Segoe UI");
        /// <summary>
        /// Single-line text that ends in an ellipsis when space runs out.
        /// </summary>
        public static TextBlock T(string s, double size, Brush c, FontWeight w)
        {
            return new TextBlock { Text = s, FontSize = size, Foreground = c, FontWeight = w,
                FontFamily = Font,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center };
        }
        // small translucent lens behind the caption pill/buttons
        public static Border Lens(double r)
        {
            // The border fades from bright white at the top to faint white at the bottom, over a
            // translucent white fill with a soft downward shadow.
            LinearGradientBrush b = new LinearGradientBrush { StartPoint = new Point(.5, 0), EndPoint = new Point(.5, 1) };
            b.GradientStops.Add(new GradientStop(Color.FromArgb(150, 255, 255, 255), 0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(26, 255, 255, 255), 1));
            return new Border
            {
                CornerRadius = new CornerRadius(r),
                Background = new SolidColorBrush(Color.FromArgb(41, 255, 255, 255)),
                BorderBrush = b, BorderThickness = new Thickness(1), IsHitTestVisible = false,
                Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = .22, RenderingBias = RenderingBias.Performance },
                CacheMode = new BitmapCache()
            };
        }
        // PRO tag (orange). Set Visibility manually.
        public static Border ProTag()
        {
            return new Border
            {
                Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(5, 0, 5, 1),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromRgb(255, 199, 107)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "PRO", FontFamily = Font, FontSize = 9.5, FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0))
                }
            };
        }
        // 1px divider between rows
        public static Border Divider()
        {
            return new Border { Height = 1, Background = Line };
        }
        // Circular per-slider reset button (↺): the circle fills on hover,
        // opacity drops to 0.4 while disabled.
        public static Button SliderReset(string label, Action reset)
        {
            Button b = new Button
            {
                Content = "↺", FontFamily = Font, FontSize = 16,
                Width = 26, Height = 26, Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Text, Background = Card, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, ToolTip = Lang.T("Вернуть значение по умолчанию", "Reset to default"),
                FocusVisualStyle = FocusRing
            };
            // The template's root border is named so the hover setter below can target it.
            FrameworkElementFactory bg = new FrameworkElementFactory(typeof(Border), "ResetBackground");
            bg.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
            // The border takes the button's Background (Card) until the hover trigger replaces it
            // with Off.
            bg.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bg.AppendChild(content);
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = bg };
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, Off, "ResetBackground"));
            template.Triggers.Add(hover);
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            template.Triggers.Add(disabled);
            b.Template = template;
            // Joining the tooltip text with the label gives each reset button its own accessible
            // name when a screen reader meets several of them.
            AutomationProperties.SetName(b, b.ToolTip?.ToString() + " · " + label);
            // The reset button only invokes the callback; the caller decides what the default
            // value is and applies it.
            b.Click += delegate { reset(); };
            return b;
        }
        // uses the exact default value, not a rounded label
        public static bool AtSliderDefault(double value, double defaultValue)
        {
            // Absolute tolerance of 1e-6: 0.5000004 against 0.5 counts as default, 0.501 does not.
            return Math.Abs(value - defaultValue) < 0.000001;
        }
        /// <summary>
        /// Static fields initialise in textual order, so On is already set when CreateFocusRing
        /// reads it. Moving this field above On would leave the ring's brush null.
        /// </summary>
        static readonly Style FocusRing = CreateFocusRing();
        static Style CreateFocusRing()
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, On);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            // Replaces the focus visual with a 2px accent border with rounded corners of radius 8.
            return new Style(typeof(Control)) { Setters = { new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = border }) } };
        }
        public static void KeyboardAction(FrameworkElement element, string label, Action action)
        {
            KeyboardFocus(element, label);
            // Enter or Space runs the action once per physical press. Auto-repeats are still
            // marked handled so they neither bubble nor fire again, and other keys pass through
            // untouched.
            element.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key != Key.Return && e.Key != Key.Space) return; e.Handled = true; if (!e.IsRepeat) action(); };
        }
        public static void KeyboardFocus(FrameworkElement element, string label)
        {
            // Makes a non-button element reachable by Tab, shows the shared focus ring on it, and
            // gives it an accessible name.
            element.Focusable = true; element.FocusVisualStyle = FocusRing;
            System.Windows.Automation.AutomationProperties.SetName(element, label);
        }
    }
}
