/*
 * Shows a borderless, topmost, click-through window covering one monitor and renders that
 * monitor's Scene into it each frame with Direct2D. Creating the handle sets the layered alpha and
 * the DWM frame extension, then builds the render target and places the window. Place pushes the
 * monitor bounds and DPI scale into the Scene, which works in logical units, and resizes the
 * target. Render clears to transparent and lets the Scene draw through a D2DGfx tied to this
 * target; a lost device rebuilds the target. Mouse input reaches the Scene only while Interactive
 * has cleared the transparent style.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RawColor4 = SharpDX.Mathematics.Interop.RawColor4;
using RawRectangleF = SharpDX.Mathematics.Interop.RawRectangleF;
using RawVector2 = SharpDX.Mathematics.Interop.RawVector2;
using Opts = SharpDX.Direct2D1.PresentOptions;

namespace Zalbevel
{
    // Direct2D overlay window. Premultiplied BGRA, AlphaMode.Premultiplied; layered-window attrs set
    // first then DwmExtendFrameIntoClientArea(-1) so the re-extend keeps transparency.
    internal sealed class D2DOverlay : Form, IOverlay
    {
        [StructLayout(LayoutKind.Sequential)] private struct MARGINS { public int L, R, T, B; }
        [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref MARGINS m);
        [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
        private const int HTCLIENT = 1, HTTRANSPARENT = -1, MA_NOACTIVATE = 3;
        private const uint LWA_ALPHA = 0x2;
        private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40, SWP_NOOWNERZORDER = 0x200;

        /// <summary>
        /// One factory shared by every overlay, created by Available or on the first CreateTarget.
        /// </summary>
        private static SharpDX.Direct2D1.Factory factory;
        // Distinct tag per overlay instance so cached bitmap handles don't collide when two overlays exist.
        private static int nextId = 1;
        private readonly int id = nextId++;
        private SharpDX.Direct2D1.WindowRenderTarget rt;
        private D2DGfx gfx;
        public MonitorInfo Monitor { get; private set; }
        public Scene Scene { get; }
        private bool hidden;
        private bool interactive;

        public bool Interactive
        {
            // Has no effect before the window handle exists, so calls made earlier are lost.
            set
            {
                if (!IsHandleCreated) return;

                // Cursor follows the mode independent of whether the hit-test state changes.
                var want = !value ? Cursors.Default : (Scene.MittenOn ? Blank : Cursors.Hand);
                if (Cursor != want) Cursor = want;

                if (value == interactive) return;
                interactive = value;
                long ex = Native.GetLong(Handle, GWL_EXSTYLE);
                // Clearing WS_EX_TRANSPARENT lets the window receive mouse input; setting it lets
                // clicks fall through to the windows beneath.
                if (value) ex &= ~WS_EX_TRANSPARENT; else ex |= WS_EX_TRANSPARENT;
                Native.SetLong(Handle, GWL_EXSTYLE, ex);
            }
        }

        private static Cursor blank;
        /// <summary>
        /// Built once on first use; if the icon cannot be created, the cross cursor is cached
        /// instead.
        /// </summary>
        private static Cursor Blank
        {
            get
            {
                if (blank == null)
                {
                    try
                    {
                        // All-transparent 32x32 cursor.
                        using (var bmp = new Bitmap(32, 32)) blank = new Cursor(bmp.GetHicon());
                    }
                    catch { blank = Cursors.Cross; }
                }
                return blank;
            }
        }

        /// <summary>
        /// Converts device pixels to the Scene's logical units; at scale 1.5, pixel x=300 becomes
        /// 200. A non-positive scale is treated as 1.
        /// </summary>
        private double Sc => Monitor.Scale > 0 ? Monitor.Scale : 1.0;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // When the mitten is on, a right click only turns it off and is not passed to the
            // Scene.
            if (e.Button == MouseButtons.Left) Scene.MouseDown(e.X / Sc, e.Y / Sc);
            else if (e.Button == MouseButtons.Right && Scene.MittenOn) App.Instance.SetMitten(false);
            else if (e.Button == MouseButtons.Right) Scene.RightDown(e.X / Sc, e.Y / Sc);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Scene.MouseMove(e.X / Sc, e.Y / Sc);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left) Scene.MouseUp();
        }

        public D2DOverlay(MonitorInfo m, int index)
        {
            Monitor = m;
            Scene = new Scene(index);
            // Handlers on FormClosed run from base.OnFormClosed, which comes after DisposeTarget
            // in the override below.
            FormClosed += (s, e) => Scene.ReleaseDriftSurface();
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            Text = "Zalbevel snow";
            TopMost = true;
            Bounds = new Rectangle(m.Bounds.Left, m.Bounds.Top, m.Bounds.Width, m.Bounds.Height);
            // Opaque and UserPaint with empty paint handlers leave every pixel to Direct2D, so
            // WinForms never paints over the frame.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_TOPMOST;
                return cp;
            }
        }

        protected override bool ShowWithoutActivation => true;
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { }

        protected override void WndProc(ref Message msg)
        {
            if (msg.Msg == 0x84)
            {
                // WM_NCHITTEST: client area while interactive, otherwise clicks pass through.
                msg.Result = interactive ? (IntPtr)HTCLIENT : (IntPtr)HTTRANSPARENT;
                return;
            }
            // WM_MOUSEACTIVATE: answering MA_NOACTIVATE lets clicks through without taking focus
            // from the foreground window.
            if (msg.Msg == 0x21) { msg.Result = (IntPtr)MA_NOACTIVATE; return; }
            base.WndProc(ref msg);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
            var m = new MARGINS { L = -1, R = -1, T = -1, B = -1 };
            DwmExtendFrameIntoClientArea(Handle, ref m);
            CreateTarget();
            Place();
        }

        // Returns false if Direct2D is unavailable.
        public static bool Available()
        {
            try { if (factory == null) factory = new SharpDX.Direct2D1.Factory(SharpDX.Direct2D1.FactoryType.SingleThreaded); return true; }
            catch (Exception ex) { App.Log(ex); return false; }
        }

        private void CreateTarget()
        {
            // Drops any previous target first, so this can be called again to rebuild after a lost
            // device or a failed resize.
            DisposeTarget();
            if (factory == null) factory = new SharpDX.Direct2D1.Factory(SharpDX.Direct2D1.FactoryType.SingleThreaded);
            var props = new SharpDX.Direct2D1.RenderTargetProperties(SharpDX.Direct2D1.RenderTargetType.Default,
                new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied),
                0, 0, SharpDX.Direct2D1.RenderTargetUsage.None, SharpDX.Direct2D1.FeatureLevel.Level_DEFAULT);
            var hwnd = new SharpDX.Direct2D1.HwndRenderTargetProperties
            {
                Hwnd = Handle,
                PixelSize = new SharpDX.Size2(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height)),
                PresentOptions = Opts.Immediately,
            };
            // PerPrimitive, not Aliased: Aliased snaps geometry to device pixels so the alpha transition
            // at the window edges is a 0/1 step; PerPrimitive antialiases each coverage edge correctly.
            rt = new SharpDX.Direct2D1.WindowRenderTarget(factory, props, hwnd) { AntialiasMode = SharpDX.Direct2D1.AntialiasMode.PerPrimitive };
            // Per-target world->pixel scale = monitor DPI / 96.
            float d = (float)(96.0 * Monitor.Scale);
            // At scale 1.25 this is 120 DPI, so a 100-unit Scene rectangle covers 125 pixels.
            rt.DotsPerInch = new SharpDX.Size2F(d, d);
            // The gfx is bound to this specific target, so it is replaced together with the
            // target.
            gfx = new D2DGfx(factory, rt, id);
        }

        private void DisposeTarget()
        {
            // The gfx goes first because its brushes, layer and bitmaps were created on rt.
            gfx?.Dispose();
            gfx = null;
            rt?.Dispose();
            rt = null;
        }

        /// <summary>
        /// Moves the window onto the monitor's bounds and keeps it topmost. It then refreshes the
        /// DPI scale and gives the Scene its logical size: a 2560×1440 monitor at scale 2 gives
        /// 1280×720. The work-area bottom is passed relative to the monitor top.
        /// </summary>
        public void Place()
        {
            if (!IsHandleCreated) return;
            var b = Monitor.Bounds;
            Native.SetWindowPos(Handle, Native.HWND_TOPMOST, b.Left, b.Top, b.Width, b.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            // Re-read scale after moving the window.
            double ds = Native.MonitorScale(Monitor.Handle);
            if (ds > 0) Monitor.Scale = ds;
            Scene.Scale = Monitor.Scale;
            Scene.MonLeft = b.Left; Scene.MonTop = b.Top;
            Scene.Resize(b.Width / Monitor.Scale, b.Height / Monitor.Scale, (Monitor.Work.Bottom - b.Top) / Monitor.Scale);
            if (rt != null)
            {
                try
                {
                    rt.Resize(new SharpDX.Size2(Math.Max(1, b.Width), Math.Max(1, b.Height)));
                    float d = (float)(96.0 * Monitor.Scale);
                    rt.DotsPerInch = new SharpDX.Size2F(d, d);
                }
                catch { CreateTarget(); }
            }
        }

        // While hidden the new data waits for SetHidden(false), which places the window again.
        public void Update(MonitorInfo m) { Monitor = m; if (!hidden) Place(); }

        public void SetHidden(bool h)
        {
            if (h == hidden) return;
            hidden = h;
            // Pausing the Scene along with hiding keeps it from advancing while nothing is drawn.
            Scene.Paused = h;
            if (h) Hide(); else { Show(); Place(); }
        }

        public bool IsHiddenNow => hidden;
        /// <summary>
        /// Reasserts topmost z-order without moving, resizing or activating; does nothing while
        /// hidden.
        /// </summary>
        public void KeepOnTop()
        {
            if (IsHandleCreated && !hidden)
                Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        }

        public void Render()
        {
            if (hidden || rt == null) return;
            try
            {
                // Dead sprite bitmaps are freed outside BeginDraw/EndDraw, before the next frame
                // uses the target.
                gfx?.FreeDead();
                rt.BeginDraw();
                // The transform is reset each frame, so one left changed by an interrupted frame
                // does not carry over.
                rt.Transform = SharpDX.Matrix3x2.Identity;
                rt.Clear(new RawColor4(0, 0, 0, 0));
                Scene.Draw(gfx, false);
                rt.EndDraw();
            }
            catch (SharpDX.SharpDXException ex)
            {
                // RecreateTarget is reported at EndDraw when the device is lost. The frame is
                // dropped and the next Render draws on the new target. Other Direct2D errors are
                // only logged.
                if (ex.ResultCode == SharpDX.Direct2D1.ResultCode.RecreateTarget) CreateTarget();
                else App.Log(ex);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            DisposeTarget();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Calls Show only when not already visible, so repeated calls do not re-show the window.
        /// </summary>
        void IOverlay.Show() { if (!Visible) Show(); }
        void IOverlay.Close() { Close(); }
    }
}
