/*
 * Wraps the Win32 and DWM calls the program needs as P/Invoke declarations, plus helpers that
 * smooth over platform differences. GetLong and SetLong pick the 32-bit or 64-bit window-long
 * entry point by pointer size, so callers use the GWL_ and WS_ constants as long values on either.
 * FrameBounds, IsCloaked and MonitorScale try a DWM or shcore call first and fall back to a user32
 * result or a fixed value when that library or entry point is absent.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalbevel
{
    /// <summary>Win32 calls, structures and constants shared by the overlays, the tracker and the windows.</summary>
    internal static class Native
    {
        /// <summary>
        /// Laid out sequentially to match the Win32 RECT; Width and Height are derived, so a
        /// rectangle from Left 100 to Right 1380 is 1280 wide.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            public int Width => Right - Left;
            public int Height => Bottom - Top;
        }

        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }

        /// <summary>
        /// Unicode marshalling makes szDevice a fixed 32-character UTF-16 buffer, matching the wide
        /// GetMonitorInfo declared below; cbSize must hold Marshal.SizeOf of this struct before the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor, rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
        }

        /// <summary>
        /// Enumeration callbacks: returning false stops the enumeration, and the delegate must stay
        /// referenced for the whole call so it is not collected.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr h, IntPtr l);
        public delegate bool MonitorEnumProc(IntPtr h, IntPtr hdc, ref RECT rc, IntPtr data);

        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_NOOWNERZORDER = 0x200;
        public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
        public const uint GW_OWNER = 4;
        public const uint MONITOR_DEFAULTTONEAREST = 2;
        public const long WS_CHILD = 0x40000000L, WS_CAPTION = 0xC00000L;
        public const long WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000, WS_EX_APPWINDOW = 0x40000;

        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);
        [DllImport("user32.dll")] public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc cb, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(IntPtr h, ref MONITORINFOEX mi);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr h);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(IntPtr h);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hgt, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
        /// <summary>
        /// Both entry points are declared because 64-bit user32 exports the Ptr variants while
        /// 32-bit user32 exports only the plain ones; GetLong and SetLong choose between them.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")] static extern int GetWindowLong32(IntPtr h, int i);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")] static extern IntPtr GetWindowLongPtr64(IntPtr h, int i);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")] static extern int SetWindowLong32(IntPtr h, int i, int v);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")] static extern IntPtr SetWindowLongPtr64(IntPtr h, int i, IntPtr v);
        /// <summary>
        /// Two overloads of one export, differing only in the out type; the size argument must
        /// match that type.
        /// </summary>
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int v, int size);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr h, int type, out uint dx, out uint dy);

        const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAKED = 14;

        public static long GetLong(IntPtr h, int index)
        {
            return IntPtr.Size == 8 ? GetWindowLongPtr64(h, index).ToInt64() : GetWindowLong32(h, index);
        }

        public static void SetLong(IntPtr h, int index, long value)
        {
            // In a 32-bit process the unchecked cast keeps only the low 32 bits of the value.
            if (IntPtr.Size == 8) SetWindowLongPtr64(h, index, new IntPtr(value));
            else SetWindowLong32(h, index, unchecked((int)value));
        }

        /// <summary>Lets mouse input pass through the window and keeps it out of Alt+Tab and focus.</summary>
        public static void MakeClickThrough(IntPtr h)
        {
            // Reads the current extended style first, so the added flags are OR-ed onto it instead
            // of replacing it.
            SetLong(h, GWL_EXSTYLE, GetLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        }

        public static string ClassOf(IntPtr h)
        {
            var sb = new StringBuilder(256);
            return GetClassName(h, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        /// <summary>The visible frame (DWM extended frame bounds), else the window rectangle.</summary>
        public static bool FrameBounds(IntPtr h, out RECT r)
        {
            // A zero HRESULT means DWM filled r; any other result, or a missing dwmapi, falls back
            // to GetWindowRect, whose success becomes the return value.
            try { if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) == 0) return true; }
            catch (DllNotFoundException) { }
            return GetWindowRect(h, out r);
        }

        public static bool IsCloaked(IntPtr h)
        {
            // True only when the call succeeds and reports a non-zero cloak value; a failed call
            // reads as not cloaked.
            try { int v; return DwmGetWindowAttribute(h, DWMWA_CLOAKED, out v, sizeof(int)) == 0 && v != 0; }
            catch (DllNotFoundException) { return false; }
        }

        /// <summary>The monitor's effective DPI over 96; 1 when it can't be read.</summary>
        public static double MonitorScale(IntPtr hMonitor)
        {
            try
            {
                uint dx, dy;
                // Type 0 asks for the effective DPI; at 144 DPI the scale is 144 / 96 = 1.5, and a
                // zero dx counts as unreadable.
                if (GetDpiForMonitor(hMonitor, 0, out dx, out dy) == 0 && dx > 0) return dx / 96.0;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return 1.0;
        }
    }
}
