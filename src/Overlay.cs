/*
 * Creates one transparent, topmost window per display monitor and draws a Scene into it.
 * MonitorInfo.All enumerates monitors with physical-pixel bounds and each screen's DPI scale,
 * primary first. Each Overlay takes one monitor and sizes itself in DIPs. Once its native handle
 * exists, it calls Native.MakeClickThrough and is placed with SetWindowPos in physical pixels.
 * Layout then gives the scene its scale, monitor origin and DIP size. Interactive toggles the
 * transparent extended style so mouse events, forwarded to Scene in window coordinates, can
 * arrive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using IOvl = Zalbevel.IOverlay;

namespace Zalbevel {
  internal sealed class MonitorInfo {
    public IntPtr Handle;
    public Native.RECT Bounds; // physical pixels
    public Native.RECT Work;
    public bool Primary;
    public double Scale = 1.0; // this screen's DPI scale

    public static List<MonitorInfo> All() {
      var list = new List<MonitorInfo>();
      // Monitors whose GetMonitorInfo call fails are skipped. Returning true continues the
      // enumeration. cbSize must be set before the call for Win32 to accept the structure.
      Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr hdc, ref Native.RECT rc, IntPtr d) => {
        var mi = new Native.MONITORINFOEX(); mi.cbSize = Marshal.SizeOf(typeof(Native.MONITORINFOEX));
        if (Native.GetMonitorInfo(h, ref mi))
          list.Add(new MonitorInfo { Handle = h, Bounds = mi.rcMonitor, Work = mi.rcWork, Scale = Native.MonitorScale(h), Primary = (mi.dwFlags & 1) != 0 });
        return true;
      }, IntPtr.Zero);
      // Sorts descending on Primary so the primary monitor comes first. List.Sort is not stable,
      // so the relative order of the other monitors may change.
      list.Sort((a, b) => b.Primary.CompareTo(a.Primary));
      return list;
    }
  }

  /// <summary>
  /// Not hit-testable, so hit testing passes over it to the window. One WpfGfx is reused and
  /// pointed at each render's DrawingContext before Scene.Draw.
  /// </summary>
  internal sealed class SceneView : FrameworkElement {
    public readonly Scene Scene;
    private readonly WpfGfx gfx = new WpfGfx();
    public SceneView(Scene s) { Scene = s; IsHitTestVisible = false; }
    protected override void OnRender(DrawingContext dc) {
      gfx.Dc = dc;
      Scene.Draw(gfx, false);
    }
  }

  internal sealed class Overlay : Window, IOvl {
    private const uint SWP_SHOWWINDOW = 0x0040;

    public MonitorInfo Monitor { get; private set; }
    public readonly SceneView View;
    public Scene Scene { get; }
    public IntPtr Hwnd;
    private bool hidden;
    private bool interactive;

    public Overlay(MonitorInfo m, int index) {
      Monitor = m;
      Scene = new Scene(index);
      View = new SceneView(Scene);
      // The scene's drift surface is released when the window closes.
      Closed += (s, e) => Scene.ReleaseDriftSurface();

      WindowStyle = WindowStyle.None;
      AllowsTransparency = true;
      Background = Brushes.Transparent;
      ShowInTaskbar = false;
      ShowActivated = false;
      Topmost = true;
      ResizeMode = ResizeMode.NoResize;
      Focusable = false;
      IsHitTestVisible = false;
      Title = "Zalbevel snow";
      Content = View;

      // The monitor is in physical pixels; WPF coordinates — in DIPs.
      Left = m.Bounds.Left / m.Scale;
      Top = m.Bounds.Top / m.Scale;
      Width = m.Bounds.Width / m.Scale;
      Height = m.Bounds.Height / m.Scale;

      // The native handle exists only from SourceInitialized on, so click-through setup and Place
      // wait for it. Until then Place returns early.
      SourceInitialized += (s, e) => {
        Hwnd = new WindowInteropHelper(this).Handle;
        Native.MakeClickThrough(Hwnd);
        Place();
      };
      // A DPI change recomputes the scale and scene size without moving the window.
      DpiChanged += (s, e) => Layout();

      // The capture keeps moves and the release arriving outside the window. Scene.MouseUp runs on
      // LostMouseCapture, which follows ReleaseMouseCapture and also any other loss of capture.
      MouseLeftButtonDown += (s, e) => { var p = e.GetPosition(this); Scene.MouseDown(p.X, p.Y); CaptureMouse(); };
      MouseMove += (s, e) => { var p = e.GetPosition(this); Scene.MouseMove(p.X, p.Y); };
      MouseLeftButtonUp += (s, e) => ReleaseMouseCapture();
      LostMouseCapture += (s, e) => Scene.MouseUp();
      MouseRightButtonDown += (s, e) => {
        // the mitten's own button is the way to put it down; elsewhere it is the
        // magnifier
        if (Scene.MittenOn) { App.Instance.SetMitten(false); return; }
        var p = e.GetPosition(this); Scene.RightDown(p.X, p.Y);
      };
    }

    public void Place() {
      if (Hwnd == IntPtr.Zero) return;
      var r = Monitor.Bounds;
      // Physical bounds go to SetWindowPos unscaled. SWP_NOACTIVATE keeps focus with whatever
      // window had it.
      Native.SetWindowPos(Hwnd, Native.HWND_TOPMOST, r.Left, r.Top, r.Width, r.Height, Native.SWP_NOACTIVATE | SWP_SHOWWINDOW);
      Layout();
    }
    private void Layout() {
      // Uses the DPI WPF reports for this window, or the stored scale if that is not positive. The
      // result is written back into Monitor for later calls.
      double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
      if (scale <= 0) scale = Monitor.Scale;
      Monitor.Scale = scale;
      var b = Monitor.Bounds; var w = Monitor.Work;
      Scene.Scale = scale;
      // the window's top-left is in GLOBAL coordinates; scene things live in
      // this screen's own pixels; the taskbar too, height included
      Scene.MonLeft = b.Left;
      Scene.MonTop = b.Top;
      // This is the distance from the screen's top to the work area's bottom, in DIPs. For
      // example, bounds top 0, work bottom 1040 and scale 1.0 give 1040.
      double taskbarH = (w.Bottom - b.Top) / scale;
      Scene.Resize(b.Width / scale, b.Height / scale, taskbarH);
    }

    // While hidden the new data waits for SetHidden(false), which places the window again.
    public void Update(MonitorInfo m) { Monitor = m; if (!hidden) Place(); }

    public void SetHidden(bool h) {
      // Repeating the current state does nothing. Unhiding also places the window again from any
      // Update that arrived while it was hidden.
      if (h == hidden) return;
      hidden = h;
      Scene.Paused = h;
      Visibility = h ? Visibility.Hidden : Visibility.Visible;
      if (!h) Place();
    }
    public bool IsHiddenNow { get { return hidden; } }

    public void Render() { View.InvalidateVisual(); }

    public bool Interactive {
      set {
        // Before the handle exists the value is ignored and not remembered.
        if (Hwnd == IntPtr.Zero || value == interactive) return;
        interactive = value;
        IsHitTestVisible = value;
        long ex = Native.GetLong(Hwnd, Native.GWL_EXSTYLE);
        // Clearing WS_EX_TRANSPARENT lets the window receive mouse input; setting it lets clicks
        // pass to the windows beneath.
        Native.SetLong(Hwnd, Native.GWL_EXSTYLE, value ? (ex & ~Native.WS_EX_TRANSPARENT) : (ex | Native.WS_EX_TRANSPARENT));
      }
    }

    public void KeepOnTop() {
      // Reasserts topmost z-order without moving, sizing or activating the window. This is skipped
      // while hidden or before the handle exists.
      if (Hwnd != IntPtr.Zero && !hidden)
        Native.SetWindowPos(Hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
    }

    /// <summary>
    /// The explicit interface members route IOverlay's Show and Close to the Window methods.
    /// </summary>
    void IOvl.Show() { Show(); }
    void IOvl.Close() { Close(); }
  }
}
