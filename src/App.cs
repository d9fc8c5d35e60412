/*
 * Runs a single-instance desktop application that draws snow and other seasonal scenes over every
 * monitor, with a tray icon, global hotkeys, wallpaper themes and Pro-only features. Main claims a
 * named mutex, and then Start wires the settings, licence, timers and system events. After that,
 * work flows through two loops. A per-frame callback advances and renders each overlay's scene. A
 * background window snapshot is applied on the UI thread so that snow can settle on window tops.
 * Settings changes funnel into ApplySettings, and the three mutually exclusive tools (mitten, tree
 * mode, sculpting) share one Esc hotkey that is registered only while a tool is active.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace Zalbevel
{
    /// <summary>
    /// Holds one overlay per monitor in monitor order, so overlays[i] always pairs with the i-th
    /// entry returned by MonitorInfo.All at the last rebuild.
    /// </summary>
    sealed class App : System.Windows.Application
    {
        /// <summary>
        /// Shared settings store; writes through Set raise Changed, while SetQuiet writes without
        /// re-entering ApplySettings.
        /// </summary>
        readonly Settings st = Settings.Shared;
        /// <summary>
        /// Index-aligned with the monitor list; BuildOverlays trims, updates or appends entries to
        /// keep the two lengths equal.
        /// </summary>
        readonly System.Collections.Generic.List<IOverlay> overlays = new System.Collections.Generic.List<IOverlay>();
        /// <summary>
        /// True while Direct2D overlays are being created; it becomes false for the rest of the
        /// session after the first D2D creation failure, and later monitors then fall back to WPF
        /// windows.
        /// </summary>
        bool fast = true;
        /// <summary>
        /// Monotonic time base for frame pacing and for the fast-track deadline, so wall-clock
        /// changes do not disturb frame timing.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        double lastFrame;
        /// <summary>
        /// Exponentially smoothed frame step in seconds; zero means no frame has been measured yet.
        /// </summary>
        double dtSmooth;
        FrameLoop loop;
        Forms.NotifyIcon tray;
        /// <summary>
        /// trackTimer drives window snapshots, slowTimer drives the three-second housekeeping in
        /// Slow, and licenseTimer re-checks the subscription.
        /// </summary>
        System.Windows.Threading.DispatcherTimer trackTimer, slowTimer, licenseTimer;
        /// <summary>
        /// Debounces display changes: each change event restarts it, so a burst of changes leads to
        /// one rebuild a second after the last one.
        /// </summary>
        System.Windows.Threading.DispatcherTimer displayTimer;
        /// <summary>
        /// folderIconsOn mirrors the last state passed to FolderIcons.SetEnabled, so the call is
        /// made only when the wanted state changes.
        /// </summary>
        bool quitting, folderIconsOn;
        /// <summary>
        /// tracking is set while a background snapshot is in flight; desktopClear is true when the
        /// last snapshot counted no application windows; autostartPref mirrors the Run registry
        /// value.
        /// </summary>
        bool tracking, desktopClear, autostartPref;
        /// <summary>
        /// The foreground window seen on the previous frame and its frame rectangle;
        /// FollowForeground compares against these to detect a window being dragged.
        /// </summary>
        IntPtr followWin;
        Native.RECT followRect;
        GlobePopup globe;
        SettingsWin settings;
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const uint SPI_SETDESKWALLPAPER = 20;
        const uint SPI_GETDESKWALLPAPER = 115;
        const uint SPIF_UPDATEINIFILE = 1;
        const uint SPIF_SENDCHANGE = 2;
        /// <summary>
        /// Seconds left until the next Santa flight; Random.Next excludes the upper bound, so the
        /// first Pro flight lands 1500 to 2399 seconds after start.
        /// </summary>
        double santaIn = new Random().Next(1500, 2400);
        /// <summary>
        /// Lets the free version replace the random start with a short first delay, once per
        /// session.
        /// </summary>
        bool freeSantaFirst = true;

        /// <summary>
        /// Read by scenes and OnFrame; Slow recomputes it and rebuilds the flakes only when it
        /// flips.
        /// </summary>
        public static bool OnBatterySaver;    // экономия от батареи
        public static bool StartedByLogin;    // запуск Zalbevel из автозагрузки Windows
        /// <summary>
        /// Performance mode clamped to 0..2, where 0 means the lowest frame cap and slower
        /// tracking. It starts at 1, so an unchanged mode 1 in the settings causes no rebuild on
        /// the first ApplySettings.
        /// </summary>
        public static int PerfMode = 1;

        public static App Instance { get; private set; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SystemParametersInfo(uint action, uint param, string pv, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SystemParametersInfo(uint action, uint param, System.Text.StringBuilder pv, uint flags);

        [STAThread]
        public static void Main(string[] args)
        {
            // Must run before any type from the embedded libraries is touched, which is why it
            // comes first in Main.
            EmbeddedLibs.Register();
            StartedByLogin = Array.IndexOf(args, "--autostart") >= 0;
            // одна копия: мьютекс + именованное событие, чтобы второй запуск поднял панель в первой
            bool created;
            // The mutex is requested as initially owned; created is false when another instance
            // already holds the name.
            var mutex = new Mutex(true, "Zalbevel-Windows-Single", out created);
            var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Zalbevel-Windows-Show");
            // A second launch only signals the running instance's show event and exits without
            // building any UI.
            if (!created) { showEvent.Set(); return; }

            var app = new App();
            // The app does not end when windows close; only Quit calls Shutdown, so the tray-only
            // state keeps running.
            app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            // Marking UI exceptions handled keeps the process alive after a logged error instead
            // of terminating.
            app.DispatcherUnhandledException += (s, e) => { Log(e.Exception); e.Handled = true; };
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log(e.ExceptionObject as Exception);
            app.Startup += (s, e) => app.Start(showEvent);
            app.Run();
            // Keeps the mutex reachable until Run returns; otherwise it could be collected early,
            // and a later launch would then see no running instance.
            GC.KeepAlive(mutex);
        }

        public static void Log(Exception ex)
        {
            // error.log не должен разрастаться бесконечно: при превышении размера старый удаляем.
            try
            {
                string file = Path.Combine(Settings.Dir, "error.log");
                // Once the log passes 512 KB it is deleted, and the next entry starts a fresh
                // file, so its size stays near that limit.
                if (File.Exists(file) && new FileInfo(file).Length > 512 * 1024) File.Delete(file);
                // Every failure inside the try is swallowed, so logging can never throw into a
                // caller, including the unhandled-exception handlers.
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + ex + "\r\n\r\n");
            }
            catch { }
        }

        void Start(EventWaitHandle showEvent)
        {
            Instance = this;
            // The licence state must be loaded before the tray, renderer choice, overlays and
            // ApplySettings, because all of them branch on License.IsPro.
            License.Load();          // ключ и кэш — до всего, что от него зависит
            // один раз включаем иконку в трее для настроек, сохранённых до её появления
            if (!st.Has("trayV2")) { st.SetQuiet("trayV2", "1"); st.SetQuiet("trayIcon", "1"); }
            // The tray flag is set once through the trayV2 marker and is never forced again after
            // the user turns the icon off.
            if (st.B("trayIcon")) CreateTray();
            // Decides the renderer before BuildOverlays creates any window; choosing "wpf" in the
            // settings or lacking Direct2D gives WPF overlays.
            fast = st.S("renderer") != "wpf" && D2DTry.Available();   // D2D-окна — если быстрый режим
            BuildOverlays();
            ApplySettings();
            // Changed can be raised off the UI thread, so ApplySettings is queued on the
            // Dispatcher rather than called directly.
            st.Changed += () => Dispatcher.BeginInvoke(new Action(ApplySettings));
            st.Changed += () => { if (Dispatcher.CheckAccess() && globe != null && globe.IsActive) globe.BuiltVersion = st.Version; };
            // панель заранее создаём в фоне, когда приложение простаивает
            new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(5), System.Windows.Threading.DispatcherPriority.ApplicationIdle, (s, e) =>
            {
                ((System.Windows.Threading.DispatcherTimer)s).Stop();
                // Creating the panel ahead of time makes the first tray click faster; the timer
                // stops itself so this runs only once.
                try { if (globe == null) globe = new GlobePopup(); } catch (Exception ex) { Log(ex); }
            }, Dispatcher).Start();

            // режим GC с меньшими паузами
            try { GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency; } catch { }

            // OnFrame is the per-frame callback; the loop only calls it, and OnFrame does its own
            // frame-rate capping.
            loop = new FrameLoop(Dispatcher, OnFrame);
            loop.Start();
            RegisterHotkeys();
            StartTicker();

            // Иконки папок — Pro; включаем сразу при запуске, дальше — только при изменении флага.
            if (License.IsPro && st.B("folderIcons")) { FolderIcons.SetEnabled(true); folderIconsOn = true; }

            // This DispatcherTimer constructor starts the timer at once, so tracking begins here:
            // every 300 ms in mode 0, otherwise every 150 ms.
            trackTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(PerfMode == 0 ? 300 : 150),
                System.Windows.Threading.DispatcherPriority.Background, (s, e) => Track(), Dispatcher);
            slowTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(3),
                System.Windows.Threading.DispatcherPriority.Background, (s, e) => Slow(), Dispatcher);
            // сверка подписки раз в полчаса, пока приложение запущено
            licenseTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMinutes(30),
                System.Windows.Threading.DispatcherPriority.Background, async (s, e) =>
                {
                    // Runs every 30 minutes; the UI is rebuilt only when Recheck reports that the
                    // licence state changed.
                    License.StatPing();
                    if (await License.Recheck()) LicenseChanged();
                }, Dispatcher);
            // смена разрешения / масштаба — перестраиваем окна и применяем настройки заново
            displayTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
            { Interval = TimeSpan.FromSeconds(1) };
            // Rebuilds the overlay windows for the new monitor layout and then reapplies the
            // settings so the scenes pick up new sizes.
            displayTimer.Tick += (s, e) => { displayTimer.Stop(); BuildOverlays(); ApplySettings(); };
            // события SystemEvents приходят не из UI-потока — переносим обработку в Dispatcher
            SystemEvents.DisplaySettingsChanged += (s, e) => Dispatcher.BeginInvoke(new Action(() => { displayTimer.Stop(); displayTimer.Start(); }));
            // Re-evaluates battery power at once on a power change, and restarts the update
            // checker after resume.
            SystemEvents.PowerModeChanged += (s, e) => Dispatcher.BeginInvoke(new Action(() => { Slow(); if (e.Mode == Microsoft.Win32.PowerModes.Resume) Updates.Resume(); }));
            // смена темы Windows — сбрасываем оттенок
            SystemEvents.UserPreferenceChanged += (s, e) => WallTint.Invalidate();
            Updates.Changed += () => { if (globe != null && globe.IsVisible) globe.BuildPages(); };
            // NotifyUpdate is the callback for a found release, and the open panel is rebuilt
            // whenever the update state changes.
            Updates.Start(Dispatcher, NotifyUpdate);
            // первую сверку подписки откладываем на 6 секунд после запуска
            new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(6), System.Windows.Threading.DispatcherPriority.Background, async (s, e) =>
            { ((System.Windows.Threading.DispatcherTimer)s).Stop(); License.StatPing(); if (await License.Recheck()) LicenseChanged(); }, Dispatcher);

            // поднять панель по сигналу второго запуска
            new Thread(() => { while (true) { showEvent.WaitOne(); Dispatcher.BeginInvoke(new Action(ShowPanel)); } }) { IsBackground = true }.Start();
            // A separate named event lets an outside process ask this instance to quit; the
            // waiting thread marshals Quit onto the UI thread.
            var quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Zalbevel-Windows-Quit");
            new Thread(() => { quitEvent.WaitOne(); Dispatcher.BeginInvoke(new Action(Quit)); }) { IsBackground = true }.Start();

            if (!st.Has("welcomed")) st.SetQuiet("welcomed", "1");
            // Loads the real Run-key state before the panel can show it.
            SyncAutostart();
            // Free users always get style 0, whatever panelStyle holds.
            Pal.Apply(License.IsPro ? st.I("panelStyle") : 0);
            // автозапуск — тихо: панель только по клику на иконку в трее, а не на каждом входе в Windows
            if (!StartedByLogin) ShowPanel();                // по явному запуску — панель сразу
        }

        // ---- Трей ----
        void CreateTray()
        {
            // The icon follows the Windows light or dark taskbar theme as it is when the tray is
            // created.
            tray = new NotifyIcon { Text = "Zalbevel", Visible = true, Icon = TrayIcon() };
            // A left click toggles the panel, and a right click opens the context menu.
            tray.MouseUp += (s, e) => { if (e.Button == MouseButtons.Left) TogglePanel(); };

            var menu = new ContextMenuStrip();
            ToolStripMenuItem plTitle = null, plPlay = null, plNext = null, plShow = null;
            ToolStripSeparator plSep = null;
            plTitle = new ToolStripMenuItem("") { Enabled = false };
            plPlay  = new ToolStripMenuItem("", null, (s, e) => PlayerWindow.TogglePlay());
            plNext  = new ToolStripMenuItem(Lang.T("Следующий трек", "Next track"), null, (s, e) => PlayerWindow.Next());
            plShow  = new ToolStripMenuItem(Lang.T("Показать плеер", "Show player"), null, (s, e) => PlayerWindow.ShowNow());
            plSep   = new ToolStripSeparator();
            menu.Items.AddRange(new ToolStripItem[] { plTitle, plPlay, plNext, plShow, plSep });
            // The player entries are built up front and only shown or hidden here, so their order
            // at the top of the menu never changes.
            menu.Opening += (s, e) =>
            {
                bool on = PlayerWindow.Exists;
                foreach (var it in new ToolStripItem[] { plTitle, plPlay, plNext, plShow, plSep }) it.Visible = on;
                plTitle.Text = "♫ " + PlayerWindow.NowTitle;
                plPlay.Text = PlayerWindow.PlayingNow ? Lang.T("Пауза", "Pause") : Lang.T("Играть", "Play");
            };
            menu.Items.Add(Lang.T("Настройки", "Settings"), null, (s, e) => ShowSettings(-1));
            // Снег — флажком прямо в меню.
            var snowItem = new ToolStripMenuItem(Lang.T("Снег идёт", "Snow is falling")) { CheckOnClick = true };
            // With CheckOnClick the item has already flipped by the time Click fires, so Checked
            // is the new wanted value.
            snowItem.Click += (s, e) => st.Set("snow", snowItem.Checked);
            menu.Items.Add(snowItem);
            menu.Items.Add(Lang.T("Вызвать трактор", "Call the tractor"), null, (s, e) => { if (License.IsPro) CallTractor(); else ShowProHint(); });
            menu.Items.Add(Lang.T("Позвать Деда Мороза", "Call Santa"), null, (s, e) => SummonSanta());
            menu.Items.Add(Lang.T("Варежка (Ctrl+Alt+M)", "Mitten (Ctrl+Alt+M)"), null, (s, e) => ToggleMitten());
            menu.Items.Add(Lang.T("Нарядить ёлку", "Decorate a tree"), null, (s, e) => SetTreeMode(!TreeModeOn));
            menu.Items.Add(Lang.T("Салют", "Fireworks"), null, (s, e) => ShowFireworks(12, false));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Lang.T("Удалить Zalbevel…", "Uninstall Zalbevel…"), null, (s, e) => Installer.Uninstall());
            menu.Items.Add(Lang.T("Выйти", "Quit"), null, (s, e) => Quit());
            // A second Opening handler re-reads the snow setting, so a change made elsewhere shows
            // up in the checkmark.
            menu.Opening += (s, e) => { snowItem.Checked = st.B("snow"); };
            tray.ContextMenuStrip = menu;
        }

        // Иконка в трее по теме Windows — светлый или тёмный вариант.
        static System.Drawing.Icon TrayIcon()
        {
            // Any registry failure, or a missing or non-integer value, leaves light false and
            // picks the dark icon.
            bool light = false;
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    light = (k?.GetValue("SystemUsesLightTheme") as int? ?? 0) == 1;
            }
            catch { }
            // The icon is built at the system small-icon size, so it stays sharp at any DPI.
            using (var s = Res.Stream(light ? "tray_light.ico" : "tray_dark.ico"))
                return new System.Drawing.Icon(s, Forms.SystemInformation.SmallIconSize);
        }

        /// <summary>
        /// Hides the panel if it is visible, and otherwise shows it, unless it was hidden within
        /// the last 350 ms.
        /// </summary>
        void TogglePanel()
        {
            // клик по трею сразу после скрытия панели — не открываем её снова
            if (globe != null && globe.IsVisible) { globe.Hide(); return; }
            if (globe != null) {
                var fromTray = DateTime.Now - globe.HiddenAt;
                // A tray click that arrives within 350 ms of the panel hiding is taken as the same
                // click that hid it, so the panel is not reopened.
                if (fromTray.TotalMilliseconds < 350) return;
            }
            ShowPanel();
        }

        public void ShowPanel()
        {
            // Refreshes the autostart flag from the registry first, so the panel shows the current
            // state even if it was changed outside the app.
            SyncAutostart();
            // The panel is created lazily, and only one instance exists at a time.
            if (globe == null) globe = new GlobePopup();
            globe.ShowNear();
        }

        /// <summary>
        /// Settings follow the same pattern: one window, created lazily; section -1 and the
        /// optional note are passed straight to ShowAt.
        /// </summary>
        public void ShowSettings(int section, string note = null)
        {
            SyncAutostart();
            if (settings == null) settings = new SettingsWin();
            settings.ShowAt(section, note);
        }

        // Объявление о новой версии — один раз на релиз, с примечаниями к выпуску.
        void NotifyUpdate()
        {
            string ver = Updates.Available;
            // Skips the notice when no version is available or when this release id was already
            // announced.
            if (string.IsNullOrEmpty(ver) || st.S("updateNotified") == Updates.ReleaseId) return;
            st.SetQuiet("updateNotified", Updates.ReleaseId);   // до показа — чтобы не повторять
            Sound.Play("jingle", 0.3);
            if (tray != null)
            {
                // Removing the handler before adding it keeps exactly one subscription, however
                // many times releases are announced.
                tray.BalloonTipClicked -= OnBalloonClick;
                tray.BalloonTipClicked += OnBalloonClick;
                tray.ShowBalloonTip(15000, Lang.T("Вышла новая версия Zalbevel ", "A new Zalbevel version is out: ") + ver,
                    string.IsNullOrEmpty(Updates.Notes) ? Lang.T("Нажмите, чтобы скачать", "Click to download") : Updates.Notes, ToolTipIcon.Info);
            }
            else ShowPanel();
        }
        void OnBalloonClick(object s, EventArgs e) { Updates.Open(); }

        // Бесплатная версия: подсказка про Pro рядом с местом действия.
        public void OfferPro(Scene sc, double x, double y)
        {
            // Finds the overlay whose scene raised the offer, then turns scene coordinates into
            // screen pixels. For example, with MonLeft 1920, x = 100 and Scale 1.5, the offer
            // appears at sx = 2070.
            foreach (var o in overlays)
            {
                if (o.Scene != sc) continue;
                // No offer is shown while the panel or the settings window is visible.
                if ((globe != null && globe.IsVisible) || (settings != null && settings.IsVisible)) return;
                int sx = (int)Math.Round(sc.MonLeft + x * sc.Scale), sy = (int)Math.Round(sc.MonTop + y * sc.Scale);
                ProOffer.Offer(sx, sy, o.Monitor.Work);
                return;
            }
        }

        // Бесплатная версия: подсказка вместо молчания — где лежит ключ и что делать.
        public void ShowProHint()
        {
            if (globe != null) globe.Hide();
            // Section 7 of the settings window is opened with the explanatory note.
            ShowSettings(7, Lang.T("Это есть в полной версии — вставьте ключ.", "This is part of the full version — paste your key."));
        }

        // ---- Подписка: при смене состояния лицензии перестраиваем настройки и страницы ----
        public void LicenseChanged()
        {
            if (!License.IsPro)
            {
                // Losing Pro turns off sculpting and drops Pro outfits before ApplySettings turns
                // off the other Pro features.
                SetSculpting(false);
                foreach (var o in overlays) o.Scene.DropProOutfits();
            }
            ApplySettings();             // выключит Pro-возможности, если ключа больше нет
            globe?.BuildPages();
            settings?.Build();
        }

        // ---- Глобальные горячие клавиши ----
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
        System.Windows.Interop.HwndSource hotkeys;
        void RegisterHotkeys()
        {
            try
            {
                // A zero-size hidden message window exists only to receive WM_HOTKEY, because
                // RegisterHotKey needs a window handle.
                hotkeys = new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters("Zalbevel hotkeys") { Width = 0, Height = 0, WindowStyle = 0 });
                hotkeys.AddHook(Hotkey);
                const uint CTRLALT = 0x0001 | 0x0002 | 0x4000;   // CTRL | ALT | NOREPEAT
                // The return values are not checked, so a combination already taken by another
                // program simply stays inactive.
                RegisterHotKey(hotkeys.Handle, 1, CTRLALT, 0x58);  // ctrl+alt+X — бросить снежок
                RegisterHotKey(hotkeys.Handle, 2, CTRLALT, 0x54);  // ctrl+alt+T — вызвать трактор
                RegisterHotKey(hotkeys.Handle, 3, CTRLALT, 0x4D);  // ctrl+alt+M — положить/убрать варежку
            }
            catch (Exception ex) { Log(ex); }
        }
        /// <summary>
        /// Window hook for the hotkey window: 0x0312 is WM_HOTKEY, and wParam carries the id given
        /// to RegisterHotKey, which is 1 to 3 for the fixed keys and 9 for Esc.
        /// </summary>
        IntPtr Hotkey(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
        {
            if (msg != 0x0312) return IntPtr.Zero;
            handled = true;
            // горячие клавиши — только в Pro: Ctrl+Alt+X / Ctrl+Alt+T / Ctrl+Alt+M и Esc.
            if (!License.IsPro) { ShowProHint(); return IntPtr.Zero; }
            // Any hotkey pressed in the free version, including Esc, shows the Pro hint instead of
            // acting.
            if (w.ToInt32() == 1) ThrowAtCursor();
            else if (w.ToInt32() == 2) CallTractor();
            else if (w.ToInt32() == 3) ToggleMitten();
            else if (w.ToInt32() == 9) EscPressed();
            return IntPtr.Zero;
        }
        /// <summary>
        /// Throws a snowball at the cursor on the monitor under it, and does nothing if the cursor
        /// is on no overlay's monitor.
        /// </summary>
        void ThrowAtCursor()
        {
            Native.POINT p;
            Native.GetCursorPos(out p);
            foreach (var o in overlays)
            {
                Native.RECT b = o.Monitor.Bounds;
                if (p.X >= b.Left && p.X < b.Right && p.Y >= b.Top && p.Y < b.Bottom)
                {
                    // Turns physical pixels into scene units. For example, a cursor at X 2100 on a
                    // monitor starting at 1920 with scale 1.5 gives 120; a scale of 0 or less is
                    // treated as 1.
                    double sc = o.Monitor.Scale > 0 ? o.Monitor.Scale : 1;
                    o.Scene.ThrowSnowball((p.X - b.Left) / sc, (p.Y - b.Top) / sc);
                    return;
                }
            }
        }

        // ---- Дед Мороз: бесплатная версия — вскоре после запуска и потом примерно раз в 3 часа; Pro — по настройке каждые 55–65 минут ----
        void SantaSchedule()
        {
            // Called from Slow, so each call counts as three seconds off santaIn. ApplySettings
            // and power events also run Slow, and those calls subtract three seconds as well.
            bool pro = License.IsPro;
            if (pro && !st.B("santa")) return;
            // Free version: the first flight comes after 150 seconds, which is 50 calls of three
            // seconds each.
            if (!pro && freeSantaFirst) { freeSantaFirst = false; santaIn = 150; }   // первый — примерно через 2.5 минуты
            santaIn -= 3;
            if (santaIn > 0) return;
            // следующий: Pro — через час ± 5 минут; бесплатная — через 170–190 минут
            santaIn = pro ? new Random().Next(3300, 3900) : new Random().Next(10200, 11400);
            FlySanta();
        }

        /// <summary>
        /// Santa flies on the monitor under the cursor; if the cursor is on none of them, the first
        /// overlay is used.
        /// </summary>
        void FlySanta()
        {
            Native.POINT p;
            Native.GetCursorPos(out p);
            foreach (var o in overlays)
            {
                Native.RECT b = o.Monitor.Bounds;
                if (p.X >= b.Left && p.X < b.Right && p.Y >= b.Top && p.Y < b.Bottom) { o.Scene.SummonSanta(); return; }
            }
            if (overlays.Count > 0) overlays[0].Scene.SummonSanta();
        }

        public void SummonSanta()
        {
            // The on-demand call is Pro-only, while the scheduled flights in SantaSchedule also
            // run in the free version.
            if (!License.IsPro) { ShowProHint(); return; }
            FlySanta();
        }

        public void ClearSnowmen() { foreach (var o in overlays) o.Scene.ClearSnowmen(); }
        public void DressSnowmen(string set) { foreach (var o in overlays) o.Scene.DressSnowmen(set); }
        /// <summary>
        /// Totals across all monitors are summed on every read.
        /// </summary>
        public int SnowmenCount { get { int n = 0; foreach (var o in overlays) n += o.Scene.SnowmenCount; return n; } }

        public void CallTractor()
        {
            // The tractor is sent on every monitor at once, and the Pro check is left to the
            // callers.
            foreach (var o in overlays) o.Scene.CallTractor();
        }

        // ---- окна под мониторы ----
        // Быстрый режим — Direct2D-окна; если создать не удалось — WPF-окно.
        void BuildOverlays()
        {
            // Extra overlays are closed from the end. For example, going from three monitors to
            // two closes overlays[2], and overlays[0] and [1] are updated in place.
            var mons = MonitorInfo.All();
            while (overlays.Count > mons.Count) { overlays[overlays.Count - 1].Close(); overlays.RemoveAt(overlays.Count - 1); }
            for (int i = 0; i < mons.Count; i++)
            {
                if (i < overlays.Count) { overlays[i].Update(mons[i]); continue; }
                IOverlay ov = null;
                if (fast)
                {
                    // A D2D failure is logged, and fast is turned off, so this and every later new
                    // overlay falls back to the WPF Overlay.
                    try { ov = D2DTry.Make(mons[i], i); }
                    catch (Exception ex) { Log(ex); fast = false; }
                }
                if (ov == null) ov = new Overlay(mons[i], i);
                // New overlays take on the current sculpting state, so a monitor plugged in
                // mid-tool matches the others.
                ov.Scene.SetSculpting(Sculpting);
                ov.Show();
                overlays.Add(ov);
            }
        }

        /// <summary>
        /// Reconciles every setting-driven state with the store. It is run on start, after each
        /// settings change, after display rebuilds and on licence changes, so each step compares
        /// with the current state and acts only on a difference.
        /// </summary>
        void ApplySettings()
        {
            // Runs the three-second housekeeping at once, so battery and Santa changes take effect
            // without waiting for slowTimer.
            Slow();   // Дед Мороз и батарейное питание — не ждать таймера при переключении настроек
            // значок в трее — по настройке
            if (st.B("trayIcon") && tray == null) CreateTray();
            else if (!st.B("trayIcon") && tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
            foreach (var o in overlays) o.Scene.ApplySettings();
            Sound.UpdateFire();
            // Скин панели — Pro; на бесплатной версии держим стандартный. Если меняется — перестраиваем уже открытую панель.
            int sty = License.IsPro ? st.I("panelStyle") : 0;
            // The panel rebuild is queued rather than done inline, so it runs after the current
            // settings pass and any handler still in progress.
            if (sty != Pal.Current) { Pal.Apply(sty); Dispatcher.BeginInvoke(new Action(ReopenPanel)); }
            // Иконки папок — Pro; без ключа выключаются.
            bool wantFolder = License.IsPro && st.B("folderIcons");
            if (wantFolder != folderIconsOn) { folderIconsOn = wantFolder; FolderIcons.SetEnabled(wantFolder); }
            // Автозапуск Windows — по настройке.
            if (st.B("launchAtLogin") != autostartPref) { autostartPref = st.B("launchAtLogin"); SetAutostart(autostartPref); }
            PlayerWindow.Apply();                                              // плеер появляется или убирается по настройке
            PlayerWindow.ApplyScale();                                         // …и по масштабу тоже
            // perfMode is clamped to 0..2; out-of-range stored values such as 5 act as 2.
            int mode = Math.Max(0, Math.Min(2, st.I("perfMode")));
            if (mode != PerfMode)
            {
                PerfMode = mode;
                if (trackTimer != null)
                    trackTimer.Interval = TimeSpan.FromMilliseconds(mode == 0 ? 300 : 150);   // комп послабее — реже след за окнами
                // Only a real mode change rebuilds the flakes, because rebuilding resets each
                // scene's particles.
                foreach (var o in overlays) o.Scene.RebuildFlakes();                          // плотность снега зависит от режима
            }
        }

        /// <summary>
        /// Per-frame step: enforces the frame cap, smooths the time step, updates snow on the
        /// followed window and the blizzard sound, and then updates and renders each visible
        /// overlay.
        /// </summary>
        void OnFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            double cap = PerfMode == 0 || OnBatterySaver ? 30 : PerfMode == 2 ? 240 : 60;   // экономный режим и батарея — 30 кадров, обычный — 60, высокий — до 240

            // Skips callbacks that come too early, with 4 ms of slack. At a cap of 60 the minimum
            // gap is 1/60 - 0.004, about 12.7 ms, so a source ticking slightly fast does not drop
            // every other frame.
            if (now - lastFrame < 1.0 / cap - 0.004) return;
            // The raw step is clamped to between 1 and 50 ms, so a stall after sleep or dragging
            // does not launch the particles forward in one large step.
            double raw = Math.Max(0.001, Math.Min(0.05, now - lastFrame));
            lastFrame = now;

            // сглаживаем шаг кадра, чтобы частицы не дёргались от джиттера таймера
            dtSmooth = dtSmooth == 0 ? raw : dtSmooth + (raw - dtSmooth) * 0.18;
            double dt = dtSmooth;

            Native.POINT pt;
            Native.GetCursorPos(out pt);
            // The cursor stays in physical screen pixels; each scene converts it against its own
            // monitor.
            Point cursor = new Point(pt.X, pt.Y);

            FollowForeground(now);

            // The blizzard sound plays only for Pro, at snow intensity 2, with no application
            // windows open and no overlay hidden or in calm mode.
            bool blizz = License.IsPro && desktopClear && st.B("blizzardSound") && st.B("snow") && st.I("intensity") == 2 &&
                         overlays.Count > 0 && !overlays.Exists(o => o.IsHiddenNow || o.Scene.ImmersiveNow);
            Sound.UpdateBlizzard(dt, blizz, overlays.Count > 0 ? overlays[0].Scene.LiveLevelNow : 1);

            foreach (var o in overlays)
            {
                // Hidden overlays, such as those under a fullscreen app, are neither updated nor
                // rendered, which saves the frame's work for that monitor.
                if (o.IsHiddenNow) continue;
                o.Scene.Update(dt, cursor);
                // Click-through is toggled each frame, so the overlay takes mouse input only while
                // its scene asks for it.
                o.Interactive = o.Scene.WantsMouse;
                o.Render();
            }
        }

        // ---- Снимок окон делаем в фоновом потоке: перечисление окон тяжёлое ----

        double fastTrackUntil;

        /// <summary>
        /// Reads the foreground window every frame, and treats it as moving only when it is the
        /// same window as last frame and its rectangle changed; the first frame after a focus
        /// change only records it.
        /// </summary>
        void FollowForeground(double now)
        {
            IntPtr fg = Native.GetForegroundWindow();
            Native.RECT r;
            if (fg == IntPtr.Zero || !Native.FrameBounds(fg, out r)) return;
            bool moving = fg == followWin && (r.Left != followRect.Left || r.Top != followRect.Top || r.Right != followRect.Right || r.Bottom != followRect.Bottom);
            followWin = fg; followRect = r;
            if (!moving) return;
            foreach (var o in overlays) o.Scene.FollowWindow(fg.ToInt64(), r.Left, r.Top, r.Right);
            // While a window moves, snapshots run every 33 ms, and the deadline is pushed 0.6 s
            // past the last detected movement.
            fastTrackUntil = now + 0.6;
            // Shortening only when the interval is above 40 ms avoids resetting the timer on every
            // frame of a drag; Track is also called directly so the first snapshot does not wait a
            // tick.
            if (trackTimer != null && trackTimer.Interval.TotalMilliseconds > 40)
            { trackTimer.Interval = TimeSpan.FromMilliseconds(33); Track(); }
        }

        void Track()
        {
            // Once the fast-track deadline passes, the interval returns to the mode's normal 300
            // or 150 ms.
            if (trackTimer != null && trackTimer.Interval.TotalMilliseconds < 100 && clock.Elapsed.TotalSeconds > fastTrackUntil)
                trackTimer.Interval = TimeSpan.FromMilliseconds(PerfMode == 0 ? 300 : 150);
            // The tracking flag allows one snapshot at a time; a tick during a snapshot is
            // dropped, not queued.
            if (overlays.Count == 0 || tracking) return;
            tracking = true;
            Task.Run(() =>
            {
                WindowTracker.Snapshot snap = null;
                // WindowTracker.Take runs on a pool thread; a failure is logged, and snap stays
                // null so nothing is applied.
                try { snap = WindowTracker.Take(); } catch (Exception ex) { Log(ex); }
                // tracking is cleared on the UI thread, where it is read, even when the snapshot
                // failed, so the next tick can retry.
                Dispatcher.BeginInvoke(new Action(() => { tracking = false; if (snap != null) ApplyTrack(snap); }),
                    System.Windows.Threading.DispatcherPriority.Background);
            });
        }

        // ---- применяем снимок (UI-поток) ----
        void ApplyTrack(WindowTracker.Snapshot snap)
        {
            if (overlays.Count == 0) return;
            // окно, которое двигают, берём по живой геометрии, а не по снимку — чтобы снег на нём не отставал.
            Native.RECT live;
            // The snapshot lags behind a dragged window, so its entry is moved to the live frame
            // bounds, and its segments are shifted by the same horizontal offset.
            if (followWin != IntPtr.Zero && Native.FrameBounds(followWin, out live))
                foreach (var t in snap.Tops)
                    if (t.Id == followWin.ToInt64())
                    {
                        double dx = live.Left - t.Left, dy = live.Top - t.Top;
                        // Stops without changes when the window has not moved since the snapshot.
                        if (dx == 0 && dy == 0) break;
                        t.Left = live.Left; t.Right = live.Right; t.Top = live.Top; t.Bottom = live.Bottom;
                        for (int i = 0; i < t.Segs.Count; i++) t.Segs[i] = (t.Segs[i].L + dx, t.Segs[i].R + dx);
                        break;
                    }
            // No application windows in the snapshot means a clear desktop, which is one of the
            // blizzard-sound conditions in OnFrame.
            desktopClear = snap.AppCount == 0;
            bool hide = st.B("hideFullscreenAll"), calm = st.B("calmMaximized");
            foreach (var o in overlays)
            {
                Native.RECT b = o.Monitor.Bounds;
                // A fullscreen foreground window counts for the monitor whose top-left corner
                // matches the window's top-left corner.
                bool fullHere = snap.ForegroundFullscreen && snap.ForegroundRect.Left == b.Left && snap.ForegroundRect.Top == b.Top;

                o.SetHidden(fullHere && hide);

                // ---- Развёрнутое окно на этом мониторе — сцена переходит в спокойный режим ----
                bool maxHere = false;
                // A window counts as maximized on this monitor when its centre lies inside it and
                // it covers at least 80% of the width and 70% of the height; on a 1920×1080
                // monitor that means at least 1536×756.
                if (calm && !fullHere)
                {
                    foreach (var mr in snap.Maximized)
                    {
                        double cx = (mr.Left + mr.Right) / 2.0, cy = (mr.Top + mr.Bottom) / 2.0;
                        if (cx < b.Left || cx >= b.Right || cy < b.Top || cy >= b.Bottom) continue;
                        if (mr.Width < b.Width * 0.8 || mr.Height < b.Height * 0.7) continue;
                        maxHere = true; break;
                    }
                }
                // The scene goes calm for a fullscreen or a maximized window; the second flag
                // tells it the cause was fullscreen.
                o.Scene.SetImmersive(fullHere || maxHere, fullHere);

                // A hidden overlay gets no window geometry, because it is not drawn.
                if (fullHere && hide) continue;
                // Windows whose horizontal centre and top edge lie on this monitor are the
                // surfaces snow can land on, so each window belongs to one monitor.
                var rects = snap.Tops.Where(t => { double cx=(t.Left+t.Right)/2.0; return cx>=b.Left && cx<b.Right && t.Top>=b.Top && t.Top<b.Bottom; }).ToList();
                o.Scene.SetWindows(rects);
                // Holes include every window overlapping this monitor at all, so a window spanning
                // two monitors covers snow on both.
                o.Scene.SetHoles(snap.Tops.Where(t => t.Right > b.Left && t.Left < b.Right && t.Bottom > b.Top && t.Top < b.Bottom).ToList());
            }
        }

        /// <summary>
        /// Three-second housekeeping: advances the Santa timer, tracks battery state and re-asserts
        /// topmost on every overlay.
        /// </summary>
        void Slow()
        {
            SantaSchedule();
            // экономия при работе от батареи, если она включена в настройках
            bool bat = st.B("batterySaver") && (Forms.SystemInformation.PowerStatus.PowerLineStatus == Forms.PowerLineStatus.Offline);
            if (bat != OnBatterySaver) { OnBatterySaver = bat; foreach (var o in overlays) o.Scene.RebuildFlakes(); }
            foreach (var o in overlays) o.KeepOnTop();
        }

        // ---- Autostart Windows ----
        void SyncAutostart()
        {
            // The registry is the source of truth for autostart; the setting is overwritten
            // quietly to match, and the mirror is updated, so ApplySettings sees no difference to
            // act on.
            autostartPref = AutostartOn();
            st.SetQuiet("launchAtLogin", autostartPref ? "1" : "0");
        }
        public static bool AutostartOn()
        { try { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k?.GetValue("Zalbevel") != null; } catch { return false; } }
        public static void SetAutostart(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The quoted path with --autostart is what Main detects to set StartedByLogin,
                    // so a login start does not open the panel.
                    if (on) k.SetValue("Zalbevel", "\"" + Installer.ExePath + "\" --autostart");
                    else if (k.GetValue("Zalbevel") != null) k.DeleteValue("Zalbevel", false);
                }
            }
            catch { }
        }

        int tickNo;

        public void Quit()
        {
            // Guards against a second call, since both the tray menu and the quit event can call
            // Quit.
            if (quitting) return; quitting = true;
            Updates.Stop();
            if (loop != null) loop.Stop();
            try { if (tray != null) { tray.Visible = false; tray.Dispose(); } } catch { }
            // AllowClose lets the windows really close here; each close is wrapped so one failure
            // cannot stop Shutdown from running.
            if (globe != null) { globe.AllowClose = true; try { globe.Close(); } catch { } }
            if (settings != null) { settings.AllowClose = true; try { settings.Close(); } catch { } }
            foreach (var o in overlays) { try { o.Close(); } catch { } }
            Shutdown();
        }

        // ---- Счётчик до Нового года и салют ----
        void StartTicker()
        {
            // One-second tick for the New Year checks; this constructor starts the timer, and the
            // Start call after it leaves it running.
            ticker = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background, (s, e) => Tick(), Dispatcher);
            ticker.Start();
        }
        System.Windows.Threading.DispatcherTimer ticker;

        void Tick()
        {
            // tickNo counts ticks since start; tickNo % 30 == 1 refreshes the tray text on ticks
            // 1, 31, 61 and so on, which is every 30 seconds starting with the first.
            tickNo++;
            CheckNewYear();
            UpdateNewYearCountdown();
            if (tickNo % 30 == 1) UpdateTrayText();
        }

        void CheckNewYear()
        {
            DateTime now = DateTime.Now;
            if (now.Month != 1 || now.Day != 1) return;
            // The fireworks window is from 00:00 to 00:09 on January 1 local time; any other time
            // returns early.
            if (now.Hour != 0 || now.Minute >= 10) return;        // окно с полуночи и ещё 10 минут
            if (st.I("fireworksYear") == now.Year) return;        // один раз за год
            // The year is stored before the Pro check, so the free version also uses up the year's
            // launch, and a later upgrade that night does not replay it.
            st.Set("fireworksYear", now.Year);
            if (!License.IsPro) return;                           // салют — Pro
            ShowFireworks(90, text: true);
            Sound.Play("bells", 1);
        }

        /// <summary>
        /// Runs the fireworks on every monitor for the given number of seconds; free callers get
        /// the Pro hint instead.
        /// </summary>
        public void ShowFireworks(double seconds, bool text)
        {
            if (!License.IsPro) { ShowProHint(); return; }
            foreach (var o in overlays) o.Scene.Fireworks(seconds, text);
        }

        void UpdateNewYearCountdown()
        {
            DateTime now = DateTime.Now;
            // Outside 23:00 to 23:59 on December 31, or when the countdown setting is off, the
            // countdown is cleared with a null line and -1.
            if (!(st.B("countdown") && now.Month == 12 && now.Day == 31 && now.Hour == 23))
            {
                foreach (var o in overlays) o.Scene.ShowCountdown(null, -1);
                return;
            }
            // Seconds left to midnight; at 23:59:55 this is 3600 - 3540 - 55 = 5, and from 10
            // seconds down the number is passed on for the final count.
            int sec = Math.Max(0, 3600 - now.Minute * 60 - now.Second);
            string line = Lang.T("До Нового года — ", "New Year in ") + string.Format("{0:00}:{1:00}", sec / 60, sec % 60);
            foreach (var o in overlays) o.Scene.ShowCountdown(line, sec <= 10 ? sec : -1);
        }

        // Текст для подсказки трея — счётчик виден без открытия панели.
        public static string CountdownText()
        {
            var n = DateTime.Now;
            // Returns a greeting for January 1 to 10, and otherwise the time left until next
            // January 1.
            if (n.Month == 1 && n.Day <= 10) return Lang.T("С Новым годом! 🎉", "Happy New Year! 🎉");
            TimeSpan t = new DateTime(n.Year + 1, 1, 1) - n;
            int days = t.Days, hh = t.Hours, mm = t.Minutes;
            // With a day or more left it shows days and hours. For example, December 30 at 10:00
            // gives 1 day 14 hours, which is "New Year in 1 day 14h".
            if (days > 0) return Lang.T("До Нового года: " + days + " " + Plural(days, "день", "дня", "дней") + " " + hh + " " + Plural(hh, "час", "часа", "часов"),
                "New Year in " + days + (days == 1 ? " day " : " days ") + hh + "h");
            return Lang.T("До Нового года: " + hh + " ч " + mm + " мин", "New Year in " + hh + "h " + mm + "m");
        }
        /// <summary>
        /// Picks the Russian plural form: 11 to 14 take the many form, otherwise the last digit
        /// decides, so 21 takes one, 23 takes few and 12 takes many.
        /// </summary>
        static string Plural(int n, string one, string few, string many)
        {
            int m100 = n % 100, m10 = n % 10;
            if (m100 >= 11 && m100 <= 14) return many;
            if (m10 == 1) return one;
            if (m10 >= 2 && m10 <= 4) return few;
            return many;
        }

        void UpdateTrayText()
        {
            if (tray == null) return;
            string txt = "Zalbevel — " + CountdownText();
            // The tooltip is cut to 63 characters before it is set, and the setter stays inside a
            // try so a rejected value cannot break the tick.
            if (txt.Length > 63) txt = txt.Substring(0, 63);
            try { tray.Text = txt; } catch { }
        }

        // ---- Варежка ----
        public bool MittenOn { get; private set; }
        public void ToggleMitten() { SetMitten(!MittenOn); }
        /// <summary>
        /// Turning a tool on first turns off the other two tools, hides the panel and minimises an
        /// open settings window so the desktop is reachable; Esc is then re-registered to match.
        /// </summary>
        public void SetMitten(bool on)
        {
            if (on && !License.IsPro) { ShowProHint(); return; }
            if (on && TreeModeOn) SetTreeMode(false);   // инструменты взаимоисключающие
            if (on && Sculpting) SetSculpting(false);
            MittenOn = on;
            foreach (var o in overlays) o.Scene.SetMitten(on);
            if (on) { if (globe != null) globe.Hide(); if (settings != null && settings.IsVisible) settings.WindowState = WindowState.Minimized; }
            UpdateEscKey();
        }

        // Скин панели: панель пересоздаётся с той же вкладкой (ReopenPanel).
        public void SetPanelStyle(int i) { if (i != 0 && !License.IsPro) { ShowProHint(); return; } st.Set("panelStyle", i); Pal.Apply(i); ReopenPanel(); }
        /// <summary>
        /// Swaps in a new panel built with the old panel's tab and position, shows it only if the
        /// old one was open and not minimised, and closes the old one after the swap.
        /// </summary>
        void ReopenPanel()
        {
            if (globe == null) return;
            GlobePopup old = globe;
            bool wasOpen = old.IsVisible && old.WindowState != WindowState.Minimized;
            var np = new GlobePopup { Tab = old.Tab, WindowStartupLocation = WindowStartupLocation.Manual, Left = old.Left, Top = old.Top };
            np.Build();
            globe = np;
            if (wasOpen) np.ShowWindow();
            old.AllowClose = true; old.Close();
        }

        // ---- Ёлка ----
        public bool TreeModeOn { get; private set; }

        // ---- Скульптинг снега ----
        public bool Sculpting { get; private set; }
        public void SetSculpting(bool on)
        {
            if (on && !License.IsPro) { ShowProHint(); return; }
            // Returns early when the state is unchanged, so repeated calls do not hide the panel
            // or re-register Esc.
            if (Sculpting == on) return;
            // Turning the other tools off cannot call back into this method, because each tool
            // setter disables the others only when it is turned on.
            if (on && MittenOn) SetMitten(false);   // инструменты взаимоисключающие
            if (on && TreeModeOn) SetTreeMode(false);
            Sculpting = on;
            foreach (var o in overlays) o.Scene.SetSculpting(on);
            if (on) { if (globe != null) globe.Hide(); if (settings != null && settings.IsVisible) settings.WindowState = WindowState.Minimized; }
            UpdateEscKey();
        }
        public void SetTreeMode(bool on)
        {
            if (on && !License.IsPro) { ShowProHint(); return; }
            if (on && MittenOn) SetMitten(false);  // инструменты взаимоисключающие
            if (on && Sculpting) SetSculpting(false);
            TreeModeOn = on;
            foreach (var o in overlays) o.Scene.SetTreeMode(on);
            if (on) { if (globe != null) globe.Hide(); if (settings != null && settings.IsVisible) settings.WindowState = WindowState.Minimized; }
            UpdateEscKey();
            // Leaving tree mode rebuilds the panel, if one exists.
            if (!on) globe?.Build();
        }
        public void ClearTrees() { foreach (var o in overlays) o.Scene.ClearTrees(); }
        public int TreesCount { get { int n = 0; foreach (var o in overlays) n += o.Scene.TreesCount; return n; } }

        // Esc — выход из активного инструмента; глобальная клавиша регистрируется только пока инструмент включён.
        bool escRegistered;
        /// <summary>
        /// Registers Esc (id 9, virtual key 0x1B, no modifiers, with NOREPEAT) only while a tool is
        /// active, so Esc works normally in other programs the rest of the time.
        /// </summary>
        void UpdateEscKey()
        {
            if (hotkeys == null) return;
            bool need = MittenOn || TreeModeOn || Sculpting;
            if (need == escRegistered) return;
            // escRegistered keeps the result of RegisterHotKey, so a failed registration is tried
            // again on the next tool change.
            if (need) escRegistered = RegisterHotKey(hotkeys.Handle, 9, 0x4000, 0x1B);
            else { UnregisterHotKey(hotkeys.Handle, 9); escRegistered = false; }
        }
        /// <summary>
        /// Esc turns off whichever tools are on; at most one is active at a time, so at most one
        /// setter does any work.
        /// </summary>
        void EscPressed()
        {
            if (MittenOn) SetMitten(false);
            if (TreeModeOn) SetTreeMode(false);
            if (Sculpting) SetSculpting(false);
        }
        // ---- Тема и обои (Pro) ----
        public void ApplyTheme(int i)
        {
            if (!License.IsPro) { ShowProHint(); return; }
            // The theme index is clamped to 0..2 and selects a fixed garland palette: theme 0 →
            // "0", 1 → "1", 2 → "3".
            i = Math.Max(0, Math.Min(2, i));
            st.SetQuiet("theme", i.ToString());
            st.SetQuiet("garlandPalette", new[] { "0", "1", "3" }[i]);   // палитра гирлянды под тему
            // SetQuiet stores the theme and palette without raising Changed, so the single Set
            // here triggers one ApplySettings that sees both values.
            st.Set("garland", true);
            SetWallpaper(i);
        }
        static readonly string[] WallNames = { "wallpaper", "wallpaper_forest", "wallpaper_aurora" };
        // обои ставим в режиме «Заполнение»: WallpaperStyle=10 с TileWallpaper=0
        public void SetWallpaper(int idx)
        {
            try
            {
                int v = Math.Max(0, Math.Min(WallNames.Length - 1, idx));
                // The resource name is the theme's base name plus a suffix chosen by wallVariant,
                // clamped to 0..3. For example, theme 1 with variant 2 gives
                // "wallpaper_forest_castle2".
                string variant = WallNames[v] + new[] { "", "_castle", "_castle2", "_castle3" }[Math.Max(0, Math.Min(3, st.I("wallVariant")))];
                string path;
                using (var src = Res.Stream("wall." + variant + ".jpg"))
                {
                    // A missing resource stops the method before any registry or wallpaper change.
                    if (src == null) return;
                    // имя — с длиной файла: система обновляет обои только при смене имени (при том же имени, но других байтах — нет)
                    path = Path.Combine(Settings.Dir, variant + "-newyear-" + src.Length + ".jpg");
                    // Copied beside it and renamed once whole, so a broken-off copy is never taken for the picture.
                    if (!File.Exists(path)) { using (var fs = File.Create(path + ".part")) src.CopyTo(fs); File.Move(path + ".part", path); }
                }
                // The user's wallpaper path, style and tile values are saved only once, as
                // "path|style|tile", so switching between themes never records one of the app's
                // own wallpapers as the previous one.
                if (!st.Has("prevWallpaper"))
                {
                    var sb = new System.Text.StringBuilder(520);
                    SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0);
                    string ws = "", tw = "";
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
                    { ws = key?.GetValue("WallpaperStyle") as string ?? ""; tw = key?.GetValue("TileWallpaper") as string ?? ""; }
                    st.SetQuiet("prevWallpaper", sb + "|" + ws + "|" + tw);
                }
                // Style 10 with tile 0 is the fill mode named in the comment above; both values
                // must be written before the SPI call, which applies them.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
                { key?.SetValue("WallpaperStyle", "10"); key?.SetValue("TileWallpaper", "0"); }
                // SPIF_UPDATEINIFILE keeps the wallpaper after sign-out, and SPIF_SENDCHANGE
                // notifies running programs of the change.
                SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
                // удалить более ранние обои нового года: иначе папка Zalbevel растёт.
                foreach (var old in Directory.GetFiles(Settings.Dir, "*-newyear-*.jpg"))
                    if (!string.Equals(old, path, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(old); } catch { } }
            }
            catch (Exception ex) { Log(ex); }
        }
        /// <summary>
        /// True from the first wallpaper change until RestoreWallpaper removes the saved entry.
        /// </summary>
        public bool HasSavedWallpaper { get { return st.Has("prevWallpaper"); } }
        public void RestoreWallpaper()
        {
            string prev = st.S("prevWallpaper");
            if (string.IsNullOrEmpty(prev)) return;
            try
            {
                string[] p = prev.Split('|');
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
                { if (p.Length > 1 && p[1] != "") key?.SetValue("WallpaperStyle", p[1]); if (p.Length > 2 && p[2] != "") key?.SetValue("TileWallpaper", p[2]); }
                SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, p[0], SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
            }
            catch (Exception ex) { Log(ex); }
            // The saved entry is removed even when restoring failed, so a later theme change
            // records a fresh previous wallpaper.
            st.Remove("prevWallpaper");
        }

        // ---- Pro — снимок того, что нарисовано, в Изображениях/Zalbevel (PNG поверх текущих обоев, без окон и панели) ----
        public bool HasCreations { get { return overlays.Exists(o => o.Scene.HasCreations); } }
        /// <summary>
        /// Writes one PNG per monitor that has creations, drawn over the current wallpaper, into a
        /// Zalbevel folder in Pictures; all files share one millisecond timestamp and are told
        /// apart by the monitor number.
        /// </summary>
        public void SaveCreationsSnapshot()
        {
            if (!License.IsPro || !HasCreations) return;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Zalbevel");
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss.fff");
            var buf = new System.Text.StringBuilder(520);
            SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)buf.Capacity, buf, 0);
            System.Windows.Media.Imaging.BitmapImage background = null;
            // When the wallpaper path is missing or fails to load, background stays null and the
            // creations are rendered without it.
            try { if (File.Exists(buf.ToString())) background = new System.Windows.Media.Imaging.BitmapImage(new Uri(buf.ToString())); }
            catch (Exception ex) { Log(ex); }
            string firstSaved = null;
            for (int i = 0; i < overlays.Count; i++)
            {
                var sc = overlays[i].Scene;
                if (!sc.HasCreations) continue;
                try
                {
                    var bmp = sc.RenderCreations(background);
                    if (bmp == null) continue;     // нет рисунков на этом мониторе — без пустого фона
                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, "Zalbevel " + stamp + " (" + (i + 1) + ").png");
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                    // FileMode.CreateNew throws if the name already exists; the catch logs that
                    // and moves on to the next monitor.
                    using (var fs = File.Open(file, FileMode.CreateNew)) enc.Save(fs);
                    // The variable is overwritten for every saved file, so after the loop it holds
                    // the last file written.
                    firstSaved = file;
                }
                catch (Exception ex) { Log(ex); }
            }
            // The warning appears only when no monitor produced a file.
            if (firstSaved == null) { System.Windows.MessageBox.Show(Lang.T("Не удалось сохранить снимок.", "Could not save the snapshot."), "Zalbevel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
            // Opens Explorer with the saved file selected.
            try { Process.Start("explorer.exe", "/select,\"" + firstSaved + "\""); } catch (Exception ex) { Log(ex); }
        }
    }
}
