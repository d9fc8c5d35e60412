/*
 * Shows a borderless, transparent boombox window in one of two sizes, full or a collapsed strip,
 * each multiplied by a scale kept in settings. Apply creates or closes the single shared window
 * from the "player" setting. It also starts a 400 ms timer that re-shows a hidden window and,
 * while pinned, sends it to the bottom of the window stack; a message hook pushes every z-order
 * change to the bottom as well. The static control members forward to the window's PlayerView and
 * do nothing when no window is open. Size changes go through SetScale and SetCollapsed, which keep
 * the window inside its monitor's work area, and every move is saved to settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Zalbevel
{
    // Бумбокс в двух видах: полный и свёрнутый в тонкую полоску.
    // Размер обоих видов умножается на общий масштаб из настроек.
    sealed class PlayerWindow : Window
    {
        /// <summary>
        /// The one open window, or null while the player is off; only Apply creates and clears it.
        /// </summary>
        public static PlayerWindow Current;

        // Исходный размер обоих видов. Общий множитель умножает оба.
        public const double FullW = 560, FullH = 300;
        public const double CapW = 440, CapH = 64;
        /// <summary>
        /// Draws both views and receives every control call forwarded by the static members.
        /// </summary>
        readonly PlayerView view;

        public static double Scale
        {
            get
            {
                // Any stored value under 0.1, zero included, counts as 1.0; other values are
                // clamped to 0.6..1.6.
                var v = Settings.Shared.D("playerScale");
                return v < 0.1 ? 1.0 : Math.Max(0.6, Math.Min(1.6, v));
            }
        }

        public void SetScale(double s, bool save = true)
        {
            // Same range as Scale, so a request of 2 becomes 1.6 and the full view becomes 896 by
            // 480.
            s = Math.Max(0.6, Math.Min(1.6, s));
            if (save) Settings.Shared.SetQuiet("playerScale", s);
            var col = view.Collapsed;
            // Width and height are rounded to whole units, which is why ApplyScale compares widths
            // with a tolerance of 1.
            Width = Math.Round((col ? CapW : FullW) * s);
            Height = Math.Round((col ? CapH : FullH) * s);
            // Не выталкивает размер бумбокс за экран.
            var wa = WorkArea();
            Left = Math.Max(wa.Left, Math.Min(wa.Right - Width, Left));
            Top = Math.Max(wa.Top, Math.Min(wa.Bottom - Height, Top));
            view.InvalidateVisual();
        }

        /// <summary>
        /// Passes save false, so applying the stored scale does not write it back. For example, at
        /// scale 1.2 a full-view width of 672 matches, and nothing changes.
        /// </summary>
        public static void ApplyScale()
        {
            // Только если ширина не совпадает ни с одним видом при текущем масштабе.
            if (Current != null && Math.Abs(Current.Width - FullW * Scale) > 1 &&
                Math.Abs(Current.Width - CapW * Scale) > 1)
                Current.SetScale(Scale, false);
        }

        /// <summary>«Держать снизу»: окно держится под остальными окнами.</summary>
        static bool Pinned => Settings.Shared.B("playerPinned");

        public static void Apply()
        {
            var st = Settings.Shared;
            if (st.B("player"))
            {
                // A new window is shown before anything reads its handle, because WorkArea and
                // ToBottom need a live source.
                if (Current == null) { Current = new PlayerWindow(); Current.Show(); }
                Current.Topmost = !Pinned && st.B("playerOnTop");
                Current.view.StyleChanged();
                // Периодическая перепроверка: плеер снова показывается,
                // если был скрыт, и уходит вниз, если прибит.
                if (deskTimer == null)
                {
                    // Built only once. After the player is turned off it keeps ticking, but
                    // UpdatePresence returns at once because Current is null.
                    deskTimer = new DispatcherTimer {
                        Interval = TimeSpan.FromMilliseconds(400)
                    };
                    deskTimer.Tick += (s, _) => UpdatePresence();
                    deskTimer.Start();
                }
                UpdatePresence();
            }
            else if (Current != null)
            {
                // The view is shut down before Close, and Current is cleared so a later Apply
                // builds a fresh window.
                Current.view.Shutdown();
                Current.Close();
                Current = null;
            }
        }

        /// <summary>Выведен ли вперёд рабочий стол, панель задач или своё
        /// окно, а не окно чужого процесса.</summary>
        static bool DesktopInFront(IntPtr fg)
        {
            // A zero handle means no foreground window, which counts as the desktop being in
            // front.
            if (fg == IntPtr.Zero) return true;
            var cls = Native.ClassOf(fg);
            if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" ||
                cls == "Shell_SecondaryTrayWnd" || cls == "NotifyIconOverflowWindow")
                return true;
            uint pid; Native.GetWindowThreadProcessId(fg, out pid);
            // Any window owned by this process counts as its own.
            return (int)pid == Process.GetCurrentProcess().Id;
        }

        // Показывает бумбокс, если он скрыт, и прибитый уводит вниз.
        static void UpdatePresence()
        {
            var w = Current;
            if (w == null) return;
            // Clears the window remembered by ShowNow on every tick, so that record lasts at most
            // one timer interval.
            forcedFor = IntPtr.Zero;

            if (!w.IsVisible) w.Show();
            if (Pinned) w.ToBottom();
        }

        void ToBottom()
        {
            var h = new WindowInteropHelper(this).Handle;
            if (h != IntPtr.Zero)
                Native.SetWindowPos(h, new IntPtr(1), 0, 0, 0, 0, 0x13);
        }

        // ---- внешние вызовы для пульта ----

        public static bool Exists => Current != null;
        /// <summary>
        /// Each member here returns an empty or false value, or does nothing, when no window
        /// exists.
        /// </summary>
        public static string NowTitle => Current?.view.NowTitle ?? "";
        public static bool PlayingNow => Current != null && Current.view.PlayingNow;
        public static void TogglePlay() => Current?.view.TogglePlay();
        public static void Next() => Current?.view.SkipTrack(1);
        public static void Prev() => Current?.view.SkipTrack(-1);
        public static void ShowNow()
        {
            if (Current == null) return;
            forcedFor = Native.GetForegroundWindow();
            Current.Show();
            // Setting Topmost true and then back raises the window above the others once, then
            // restores the configured on-top state.
            Current.Topmost = true;
            Current.Topmost = !Pinned && Settings.Shared.B("playerOnTop");
        }

        public static void AddFiles()
        {
            var dlg = new OpenFileDialog { Multiselect = true, Title = Lang.T("Выберите музыку для плеера", "Choose music for the player"),
                Filter = Lang.T("Музыка", "Music") + " (*.mp3;*.m4a;*.wav;*.wma;*.aac)|*.mp3;*.m4a;*.wav;*.wma;*.aac" };
            if (dlg.ShowDialog() == true)
            {
                var list = PlayerLibrary.CustomPaths;
                // Duplicates are skipped, and so are paths containing '|', because '|' separates
                // the entries in the stored setting.
                foreach (var f in dlg.FileNames) if (!list.Contains(f) && f.IndexOf('|') < 0) list.Add(f);
                // The getter builds a new list on each read, so the edited list must be assigned
                // back to be stored.
                PlayerLibrary.CustomPaths = list;
                Current?.view.ReloadTracks();
            }
        }
        public static void ClearFiles() { PlayerLibrary.CustomPaths = new List<string>(); Current?.view.ReloadTracks(); }

        PlayerWindow()
        {
            // WPF allows AllowsTransparency only on a window with no style, so WindowStyle is set
            // first.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            Title = "Zalbevel";
            var col = Settings.Shared.B("playerCollapsed");
            Width = Math.Round((col ? CapW : FullW) * Scale);
            Height = Math.Round((col ? CapH : FullH) * Scale);
            view = new PlayerView(this) { Collapsed = col };
            Content = view;

            var wa = SystemParameters.WorkArea;
            var st = Settings.Shared;
            // With no saved position, the window starts in the bottom-right corner of the primary
            // work area, 24 units in from each edge.
            double x = wa.Right - Width - 24, y = wa.Bottom - Height - 24;
            if (st.Has("playerX")) { x = st.D("playerX"); y = st.D("playerY"); }
            Left = x; Top = y;
            // Запомненное положение могло остаться на экране, который
            // больше не подключён: возвращаем в видимую область.
            Clamp();

            LocationChanged += (s, e) => {
                // Saved quietly on each move, so the next start restores the last position.
                st.SetQuiet("playerX", Left); st.SetQuiet("playerY", Top);
            };
            // «Держать снизу»: перехватываем смену положения окна в стопке.
            SourceInitialized += (s, e) =>
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)
                          ?.AddHook(StayAtBottom);
        }

        /// <summary>
        /// Runs only after SourceInitialized, since the hook needs the window's handle.
        /// </summary>
        static IntPtr StayAtBottom(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_WINDOWPOSCHANGING = 0x46, SWP_NOZORDER = 4;
            if (msg == WM_WINDOWPOSCHANGING && Pinned && lParam != IntPtr.Zero)
            {
                // WINDOWPOS starts with two handles followed by four ints, so flags sit after 16
                // bytes past the handles; the insert-after handle is at offset IntPtr.Size.
                int flags = Marshal.ReadInt32(lParam, IntPtr.Size * 2 + 16);
                // Only moves that change the z-order are redirected; a move or resize alone keeps
                // its place in the stack.
                if ((flags & SWP_NOZORDER) == 0)
                    Marshal.WriteIntPtr(lParam, IntPtr.Size, new IntPtr(1) /*HWND_BOTTOM*/);
            }
            return IntPtr.Zero;
        }

        // Если окно вышло за пределы всех экранов, прижимаем его
        // к рабочей области.
        void Clamp()
        {
            double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
            double vr = vl + SystemParameters.VirtualScreenWidth,
                   vb = vt + SystemParameters.VirtualScreenHeight;
            var wa = SystemParameters.WorkArea;
            // Tests the bounding box of all screens, not each monitor. A window at Left 3000 on a
            // 1920-wide desktop, 560 wide, moves to Left 1360 when the work area ends at 1920.
            if (Left + Width > vr || Left < vl || Top < vt || Top + Height > vb)
            {
                Left = Math.Max(wa.Left, Math.Min(wa.Right - Width, Left));
                Top = Math.Max(wa.Top, Math.Min(wa.Bottom - Height, Top));
            }
        }

        public void SetCollapsed(bool c)
        {
            // notify false stores the flag without sending a change notice.
            Settings.Shared.Set("playerCollapsed", c ? "1" : "0", notify: false);
            // Сохраняем ПРАВЫЙ НИЗ: так кнопка свёрнуть не уезжает,
            // а сам бумбокс не вылезает за экран после смены вида.
            double r = Left + Width, b = Top + Height;
            view.Collapsed = c;
            Width = Math.Round((c ? CapW : FullW) * Scale); Height = Math.Round((c ? CapH : FullH) * Scale);
            // Keeps the bottom-right corner. At scale 1, a full view at 1000,500 ends at 1560,800;
            // collapsed to 440 by 64 it moves to 1120,736.
            Left = r - Width; Top = b - Height;
            var wa = WorkArea();
            Left = Math.Max(wa.Left, Math.Min(wa.Right - Width, Left));
            Top = Math.Max(wa.Top, Math.Min(wa.Bottom - Height, Top));
            view.InvalidateVisual();
        }

        // The work area of the monitor the shown window stands on, in the window's units.
        Rect WorkArea()
        {
            // WinForms reports device pixels for the monitor holding the window; the transform
            // turns them into WPF units. At 150% scaling, 1920 by 1040 becomes 1280 by about 693.
            var r = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            var t = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
            return new Rect(t.Transform(new Point(r.Left, r.Top)), t.Transform(new Point(r.Right, r.Bottom)));
        }

        public  void ReloadTracksPublic() { view.ReloadTracks(); }

        public  void HidePlayer()
        {
            // Only changes the setting; the window is closed when Apply runs with the setting off.
            Settings.Shared.Set("player", false);
        }

        // Окно, бывшее впереди при последнем ShowNow.
        static IntPtr forcedFor = IntPtr.Zero;

        /// <summary>
        /// Shared by every window Apply creates, since it is built only once.
        /// </summary>
        static DispatcherTimer deskTimer;
    }
}
