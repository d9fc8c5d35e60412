/*
 * Takes a one-shot picture of the desktop's top-level windows. Take walks them front to back with
 * EnumWindows, dropping invisible, minimised, cloaked, own-process, listed shell, child and
 * transparent windows. It classes the rest as app windows or not and records maximized rectangles
 * and a count of large app windows. For each large app window it also records the stretches of its
 * top edge not covered by windows seen earlier. It then checks whether the foreground window fills
 * its monitor. Subtract does the interval arithmetic for those uncovered stretches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zalbevel {
  internal static class WindowTracker {
    public sealed class Snapshot {
      public IntPtr Foreground;
      public Native.RECT ForegroundRect;
      public bool ForegroundFullscreen;
      public int AppCount; // candidate apps worth caring about
      public List<WinTop> Tops = new List<WinTop>();
      public List<Native.RECT> Maximized = new List<Native.RECT>();
    }

    private static readonly uint myPid = (uint)Process.GetCurrentProcess().Id;
    /// <summary>
    /// Shell and system window classes skipped both while enumerating and for the foreground check.
    /// </summary>
    private static readonly HashSet<string> skipClasses = new HashSet<string> {
      "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow",
      "Windows.UI.Core.CoreWindow", "TopLevelWindowForOverflowXamlIsland", "XamlExplorerHostIslandWindow",
      "Xaml_WindowedPopupClass", "tooltips_class32", "#32768", "ForegroundStaging", "MultitaskingViewFrame",
      "TaskListThumbnailWnd", "SysShadow", "Shell_InputSwitchTopLevelWindow", "ApplicationManager_ImmersiveShellWindow"
    };

    public static Snapshot Take() {
      var snap = new Snapshot();
      var above = new List<Native.RECT>(); // windows already seen, front-to-back

      Native.EnumWindows((h, l) => {
        // Returning true skips this window and continues the enumeration.
        if (!Native.IsWindowVisible(h) || Native.IsIconic(h) || Native.IsCloaked(h)) return true;
        uint pid; Native.GetWindowThreadProcessId(h, out pid);
        if (pid == myPid) return true;
        string cls = Native.ClassOf(h);
        if (skipClasses.Contains(cls)) return true;
        long style = Native.GetLong(h, Native.GWL_STYLE);
        long exstyle = Native.GetLong(h, Native.GWL_EXSTYLE);
        if ((style & Native.WS_CHILD) != 0 || (exstyle & Native.WS_EX_TRANSPARENT) != 0) return true;
        Native.RECT r;
        // Windows whose bounds can't be read, or that are under 2 pixels on a side, are skipped.
        if (!Native.FrameBounds(h, out r) || r.Width < 2 || r.Height < 2) return true;
        bool tool = (exstyle & Native.WS_EX_TOOLWINDOW) != 0 && (exstyle & Native.WS_EX_APPWINDOW) == 0;
        bool owned = Native.GetWindow(h, Native.GW_OWNER) != IntPtr.Zero;
        // An app window is not a tool window and has a title. It is also unowned, or owned but
        // with WS_EX_APPWINDOW or a caption.
        bool app = !tool && Native.GetWindowTextLength(h) > 0
                   && (!owned || (exstyle & Native.WS_EX_APPWINDOW) != 0 || (style & Native.WS_CAPTION) != 0);

        if (app && Native.IsZoomed(h)) snap.Maximized.Add(r);
        // Only app windows of at least 120 by 60 pixels are counted or get a top.
        if (app && r.Width >= 120 && r.Height >= 60) snap.AppCount++;

        // Window tops snow can lie on, minus the stretches covered by windows above.
        if (app && r.Width >= 120 && r.Height >= 60) {
          var wt = new WinTop { Id = h.ToInt64(), Left = r.Left, Right = r.Right, Top = r.Top, Bottom = r.Bottom };
          var segs = new List<ValueTuple<double, double>> { (r.Left, r.Right) };
          foreach (var a in above) {
            // An earlier window blocks this top if its top is at most 2 px lower and its bottom
            // reaches within 24 px above. For r.Top 300, a window spanning y 280–500 blocks and
            // one spanning 100–270 does not.
            if (a.Top <= r.Top + 2 && a.Bottom >= r.Top - 24) {
              segs = Subtract(segs, a.Left, a.Right);
              // Once the whole top is covered, later windows need not be checked.
              if (segs.Count == 0) break;
            }
          }
          wt.Segs = segs;
          snap.Tops.Add(wt);
        }

        // Tool windows do not cover the tops beneath them.
        if (!tool) above.Add(r);
        return true;
      }, IntPtr.Zero);

      // Fullscreen detection for the foreground.
      IntPtr fg = Native.GetForegroundWindow();
      snap.Foreground = fg;
      if (fg != IntPtr.Zero && !skipClasses.Contains(Native.ClassOf(fg))) {
        uint pid; Native.GetWindowThreadProcessId(fg, out pid);
        if (pid != myPid) {
          Native.RECT fr;
          if (Native.GetWindowRect(fg, out fr)) {
            IntPtr mon = Native.MonitorFromWindow(fg, Native.MONITOR_DEFAULTTONEAREST);
            var mi = new Native.MONITORINFOEX(); mi.cbSize = Marshal.SizeOf(typeof(Native.MONITORINFOEX));
            if (Native.GetMonitorInfo(mon, ref mi)) {
              var mr = mi.rcMonitor;
              long style = Native.GetLong(fg, Native.GWL_STYLE);
              // A window stretched over a whole screen is a fullscreen player/game;
              // a maximized window with a caption is not.
              bool covers = fr.Left <= mr.Left && fr.Top <= mr.Top && fr.Right >= mr.Right && fr.Bottom >= mr.Bottom;
              // The caption test is true when either of the two WS_CAPTION bits is missing. So a
              // maximized window with a full caption that covers its monitor is not fullscreen.
              snap.ForegroundFullscreen = covers && ((style & Native.WS_CAPTION) != Native.WS_CAPTION || !Native.IsZoomed(fg));
              // This holds the monitor's rectangle, not the window's, and is set only when the
              // monitor info could be read.
              snap.ForegroundRect = mr;
            }
          }
        }
      }
      return snap;
    }

    /// <summary>Where snow lies: on the parts of a rectangle nothing else occupies.</summary>
    private static List<ValueTuple<double, double>> Subtract(List<ValueTuple<double, double>> segs, double a, double b) {
      // For example, [(0,100)] minus (30,60) gives [(0,30),(60,100)], minus (-10,50) gives
      // [(50,100)], and minus (0,100) gives an empty list. Edges that only touch count as no
      // overlap.
      var o = new List<ValueTuple<double, double>>();
      foreach (var s in segs) {
        if (b <= s.Item1 || a >= s.Item2) { o.Add(s); continue; } // no overlap with this stretch
        if (a > s.Item1) o.Add((s.Item1, a));
        if (b < s.Item2) o.Add((b, s.Item2));
      }
      return o;
    }
  }
}
