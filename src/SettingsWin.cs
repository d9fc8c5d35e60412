/*
 * Builds the settings window as a sidebar of eight sections on the left and the selected section's
 * page on the right, with the page recreated from the shared settings every time it is shown.
 * Build is the single rendering pass: it redraws the sidebar, clears the page body, calls one page
 * method by the section index, then fades the body in. Page methods compose rows from the Sw,
 * Slider, Choice, Buttons and Note helpers, and Group wraps them into cards, greying and locking
 * them when the free version applies. Controls write straight to Settings, and those that change
 * which rows exist call Rebuild, which redraws on the dispatcher while keeping the scroll
 * position. The window is hidden rather than closed unless AllowClose is set, and ShowAt is the
 * entry point for reopening it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Zalbevel
{
    // Окно настроек Zalbevel: слева восемь разделов, справа их содержимое.
    // Каждый переключатель сразу показывает то, что включил, недоступные в бесплатной версии группы затемнены.
    internal sealed class SettingsWin : GlassWindow
    {
        /// <summary>
        /// Shared settings store that every control on every page reads from and writes to.
        /// </summary>
        private readonly Settings st = Settings.Shared;
        /// <summary>
        /// Sidebar list of section rows; Build clears and refills it, and the drag handler checks
        /// clicks against it.
        /// </summary>
        private readonly StackPanel side = new StackPanel();
        private readonly ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        private readonly StackPanel body = new StackPanel { Margin = new Thickness(28, 0, 28, 28) };
        /// <summary>
        /// Text next to the version number that shows PRO or FREE; Build refreshes it on every pass
        /// so it follows license changes.
        /// </summary>
        private readonly TextBlock badge;
        /// <summary>
        /// Index of the shown section, 0 to 7; Build sends any value outside 0 to 6 to the key
        /// page.
        /// </summary>
        private int section;
        /// <summary>
        /// When false, a close request is cancelled and the window is only hidden, so the same
        /// instance can be shown again later.
        /// </summary>
        public bool AllowClose;

        private const double ContentWidth = 760;
        private const double ContentHeight = 540;

        /// <summary>
        /// One icon path per section, used in the same order as Names, because Build reads both
        /// arrays with the same index.
        /// </summary>
        private static readonly string[] Icons = {   // пиктограммы разделов, viewBox 0 0 24 24
            "M12,2 L12,22 M3.3,7 L20.7,17 M3.3,17 L20.7,7 M12,5 L9.8,3 M12,5 L14.2,3 M12,19 L9.8,21 M12,19 L14.2,21 M5.3,8.2 L2.4,9 M5.3,8.2 L4.6,5.3 M18.7,15.8 L21.6,15 M18.7,15.8 L19.4,18.7 M5.3,15.8 L2.4,15 M5.3,15.8 L4.6,18.7 M18.7,8.2 L21.6,9 M18.7,8.2 L19.4,5.3",
            "M9,18 L15,18 M10,21 L14,21 M12,3 C8.7,3 6,5.6 6,8.9 C6,11.2 7.3,12.6 8.4,13.8 C9.1,14.6 9.4,15.4 9.4,16.2 L14.6,16.2 C14.6,15.4 14.9,14.6 15.6,13.8 C16.7,12.6 18,11.2 18,8.9 C18,5.6 15.3,3 12,3 Z",
            "M12,3 A3.5,3.5 0 1 0 12.01,3 M12,10 A5.5,5.5 0 1 0 12.01,10 M10.8,6 A0.5,0.5 0 1 0 10.81,6 M13.2,6 A0.5,0.5 0 1 0 13.21,6",
            "M3,9 L21,9 L21,13 L3,13 Z M5,13 L5,21 L19,21 L19,13 M12,9 L12,21 M12,9 C10,5 6,5 7.5,8 C8.2,9 10,9 12,9 C14,9 15.8,9 16.5,8 C18,5 14,5 12,9",
            "M4,9 L8,9 L13,5 L13,19 L8,15 L4,15 Z M16.5,9 C17.5,10 17.5,14 16.5,15 M19,6.5 C21.3,9 21.3,15 19,17.5",
            "M3,4 L21,4 L21,16 L3,16 Z M9,20 L15,20 M12,16 L12,20",
            "M12,8.5 A3.5,3.5 0 1 0 12.01,8.5 M12,2 L13.4,4.6 L16.3,3.8 L16.9,6.7 L19.8,7.4 L19,10.3 L21.6,12 L19,13.7 L19.8,16.6 L16.9,17.3 L16.3,20.2 L13.4,19.4 L12,22 L10.6,19.4 L7.7,20.2 L7.1,17.3 L4.2,16.6 L5,13.7 L2.4,12 L5,10.3 L4.2,7.4 L7.1,6.7 L7.7,3.8 L10.6,4.6 Z",
            "M8,15 A4,4 0 1 0 8.01,15 M11,12 L21,12 L21,15 M17,12 L17,14" };

        /// <summary>
        /// A property rather than a field, so each Build call fetches the captions again through
        /// Lang.T in the current language.
        /// </summary>
        private static string[] Names => new[] { Lang.T("Снег", "Snow"), Lang.T("Гирлянда", "Garland"),
            Lang.T("Снеговики и ёлка", "Snowmen & tree"), Lang.T("Гости", "Guests"), Lang.T("Звук и плеер", "Sound & player"),
            Lang.T("Оформление", "Appearance"), Lang.T("Системное", "System"), Lang.T("Ключ", "Key") };

        /// <summary>
        /// The window is split into three columns: a 210-unit sidebar, a 1-unit divider line and a
        /// page area that takes the remaining width.
        /// </summary>
        public SettingsWin() : base(18, Color.FromRgb(14, 18, 32), 120)
        {
            Title = "Zalbevel"; ShowInTaskbar = true; Width = 804; Height = 584;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var sb = new Grid { Background = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)) };
            sb.MouseLeftButtonDown += (s, e) => {
                // Walks up the visual tree from the clicked element; if the click lands inside the
                // section list, dragging is skipped so that row clicks still select sections.
                for (DependencyObject o = e.OriginalSource as DependencyObject; o != null; o = VisualTreeHelper.GetParent(o))
                    if (o == side) return;
                // DragMove throws when the left button is not actually down, so the call is
                // guarded and any failure is ignored.
                if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
            };
            var dots = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 16, 0, 0),
                VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left };
            // Close only hides the window, in line with the Closing handler below.
            dots.Children.Add(Dot(Color.FromRgb(255, 95, 87), () => Hide(), Lang.T("Закрыть", "Close")));
            dots.Children.Add(Dot(Color.FromRgb(254, 188, 46), () => WindowState = WindowState.Minimized, Lang.T("Свернуть", "Minimize")));
            // Third dot gets no action and no tooltip, so Dot leaves it without a cursor, handlers
            // or keyboard binding.
            dots.Children.Add(Dot(Color.FromArgb(90, 255, 255, 255), null, null));
            sb.Children.Add(dots);
            var titles = new StackPanel { Margin = new Thickness(10, 52, 10, 0) };
            var wordmark = GK.T("Zalbevel", 15, new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)), FontWeights.Bold);
            wordmark.Margin = new Thickness(12, 0, 0, 14);
            titles.Children.Add(wordmark); titles.Children.Add(side);
            sb.Children.Add(titles);
            var ver = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 0, 0, 16), VerticalAlignment = VerticalAlignment.Bottom };
            // The version text and the license badge sit together at the bottom of the sidebar.
            ver.Children.Add(GK.T(Updates.Current, 11, GK.Mist, FontWeights.Normal));
            badge = new TextBlock { FontFamily = GK.Font, FontSize = 9, FontWeight = FontWeights.Black,
                Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            ver.Children.Add(badge);
            sb.Children.Add(ver);
            grid.Children.Add(sb);
            var edge = new Border { Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)) };
            Grid.SetColumn(edge, 1); grid.Children.Add(edge);
            var content = new Grid();
            scroll.Content = body;
            content.Children.Add(scroll);
            // Узкая полоса наверху панели: за неё можно тащить окно без пустой шапки.
            var bar = new Border { Height = 26, VerticalAlignment = VerticalAlignment.Top, Background = Brushes.Transparent };
            // The transparent strip overlays the top of the scroll area, so clicks there move the
            // window instead of reaching the page.
            bar.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            content.Children.Add(bar);
            Grid.SetColumn(content, 2); grid.Children.Add(content);
            Pane.Body.Children.Add(grid);
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Hide(); };
            // A close request such as the system close command is turned into Hide unless
            // AllowClose has been set first.
            Closing += (s, e) => { if (!AllowClose) { e.Cancel = true; Hide(); } };
            // The folder icons report from their own thread; the Look page shows the news while it is open.
            FolderIcons.Status += _ => Dispatcher.BeginInvoke(new Action(() => { if (section == 5 && IsVisible) Rebuild(); }));
            // First render happens at construction, so the window already has content before it is
            // ever shown.
            Build();
        }

        /// <summary>
        /// Makes one round title-bar dot; a click or keyboard activation runs the action, and a
        /// null action leaves an inert coloured dot.
        /// </summary>
        private static Border Dot(Color c, Action a, string tip)
        {
            var d = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(c), Margin = new Thickness(0, 0, 8, 0), ToolTip = tip };
            if (a != null)
            {
                d.Cursor = Cursors.Hand;
                // Both button events are marked handled so the sidebar's drag handler never sees
                // them, and the action runs on button release.
                d.MouseLeftButtonUp += (s, e) => { e.Handled = true; a(); };
                d.MouseLeftButtonDown += (s, e) => e.Handled = true;
                GK.KeyboardAction(d, tip, a);
            }
            return d;
        }

        // Открывает окно с нужным разделом (примечание показывается на странице ключа).
        public void ShowAt(int sec, string note = null)
        {
            // A negative section keeps the current one, so callers can bring the window forward
            // without changing page.
            if (sec >= 0) section = sec;
            // The note is kept until KeyPage builds and shows it once; KeyPage then clears it.
            pendingNote = note;
            Build();
            // An already visible window is only restored from minimized and activated, and its
            // size and position stay as they are.
            if (IsVisible)
            {
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                return;
            }
            // Окно не больше рабочей области экрана под курсором и центрируется на ней.
            GlassNative.POINT at; GlassNative.GetCursorPos(out at);
            var scr = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(at.X, at.Y));
            double scale = GlassNative.ScaleAt(at.X, at.Y);
            var wa = scr.WorkingArea;
            // The working area is in physical pixels, so it is divided by the scale to get
            // device-independent units. Example: a 1280×680 area at scale 1.25 gives a limit of
            // 1024×544, so the window becomes 804×544.
            Width = Math.Min(804, wa.Width / scale);
            Height = Math.Min(584, wa.Height / scale);
            // Converts back to pixels for centring; in the example 804×544 becomes 1005×680, so
            // the left edge is wa.Left + 137 and the top edge is wa.Top + 0.
            int ww = (int)Math.Round(Width * scale), wh = (int)Math.Round(Height * scale);
            // Math.Max keeps the top edge from going above the working area when the window is as
            // tall as that area.
            PlacePx(wa.Left + (wa.Width - ww) / 2, wa.Top + Math.Max(0, (wa.Height - wh) / 2));
            CaptureAndShow(scr);
            // Placement is applied again after CaptureAndShow, so the window ends centred on the
            // cursor's screen once it is shown.
            PlacePx(wa.Left + (wa.Width - ww) / 2, wa.Top + Math.Max(0, (wa.Height - wh) / 2));
        }
        private string pendingNote;
        /// <summary>
        /// True when no Pro license is active; groups and actions use it to lock or redirect to the
        /// key page.
        /// </summary>
        private bool Free => !License.IsPro;

        /// <summary>
        /// Jumps to the key section; locked cards, free-only switches and Pro-only buttons all lead
        /// here.
        /// </summary>
        private void ToKey() { section = 7; Build(); }

        /// <summary>
        /// Full redraw of sidebar and page; anything that changes license, language or section must
        /// call this or Rebuild to be reflected.
        /// </summary>
        public void Build()
        {
            badge.Text = License.IsPro ? "PRO" : "FREE";
            badge.Foreground = License.IsPro ? new SolidColorBrush(Color.FromRgb(255, 199, 107)) : GK.Mist;
            side.Children.Clear();
            for (int i = 0; i < Names.Length; i++)
            {
                // Copies the loop index so each row's lambda captures its own section number
                // instead of the final loop value.
                int local = i;
                bool on = i == section;
                var item = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var ico = Ico.Make(Icons[i], on ? Brushes.White : GK.Sub, 15, 1.6);
                ico.Margin = new Thickness(0, 0, 10, 0); ico.VerticalAlignment = VerticalAlignment.Center;
                item.Children.Add(ico);
                item.Children.Add(GK.T(Names[i], 13.5, on ? Brushes.White : GK.Sub, FontWeights.SemiBold));
                var row = new Border { Height = 34,
                    Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(10), Child = item, Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 0, 2),
                    Background = on ? new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)) : Brushes.Transparent,
                    BorderBrush = on ? new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)) : Brushes.Transparent, BorderThickness = new Thickness(1) };
                // Clicking the current section does nothing. Otherwise Build recreates every
                // sidebar row, so keyboard focus is moved to the new row at the same index when
                // the old row had it.
                Action select = () => { if (section == local) return; bool kbd = row.IsKeyboardFocused; section = local; Build(); if (kbd) ((FrameworkElement)side.Children[local]).Focus(); };
                row.MouseLeftButtonUp += (s, e) => select();
                GK.KeyboardAction(row, Names[i], select);
                side.Children.Add(row);
            }
            // Clears the page body so the page method below can refill it from the start.
            body.Children.Clear();
            var head = GK.T(Names[section], 22, Brushes.White, FontWeights.Bold);
            head.Margin = new Thickness(0, 34, 0, 18);
            body.Children.Add(head);
            switch (section)
            {
                case 0: SnowPage(); break;
                case 1: GarlandPage(); break;
                case 2: SnowmenPage(); break;
                case 3: GuestsPage(); break;
                case 4: SoundPage(); break;
                case 5: LookPage(); break;
                case 6: SystemPage(); break;
                // Section 7 and any value above it show the key page.
                default: KeyPage(); break;
            }
            scroll.ScrollToTop();
            // Every full build starts the body transparent and 12 units low, then animates it into
            // place; Rebuild cancels this.
            body.Opacity = 0;
            var bt = new TranslateTransform(0, 12); body.RenderTransform = bt;
            Anim.To(body, UIElement.OpacityProperty, 1, 0.45);
            Anim.To(bt, TranslateTransform.YProperty, 0, 0.6);
        }

        // пересборка с сохранением места прокрутки — строки появляются и пропадают от рычагов
        private void Rebuild()
        {
            // Runs at Background priority, so the redraw happens after the current input handling,
            // such as the switch or choice that asked for it, has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Scroll offset is saved before Build, because Build scrolls back to the top.
                double at = scroll.VerticalOffset;
                Build();
                scroll.ScrollToVerticalOffset(at);
                // пересборка вернула страницу на место без полёта
                body.BeginAnimation(UIElement.OpacityProperty, null); body.Opacity = 1;
                ((TranslateTransform)body.RenderTransform).BeginAnimation(TranslateTransform.YProperty, null);
                ((TranslateTransform)body.RenderTransform).Y = 0;
            }), DispatcherPriority.Background);
        }

        // ---------- сборка ----------

        private void Group(string title, bool locked, params UIElement[] rows)
        {
            var outer = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
            if (title != null)
            {
                var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 6) };
                head.Children.Add(GK.T(title.ToUpperInvariant(), 11, GK.Mist, FontWeights.SemiBold));
                if (locked) head.Children.Add(GK.ProTag());
                outer.Children.Add(head);
            }
            var col = new StackPanel();
            bool first = true;
            // The divider goes before every row except the first non-null one, so no divider
            // appears at the top or bottom of a card.
            foreach (var r in rows) { if (r == null) continue;
                if (!first) col.Children.Add(GK.Divider()); first = false; col.Children.Add(r); }
            var card = new Border { Padding = new Thickness(14, 2, 14, 2), CornerRadius = new CornerRadius(14),
                Background = GK.Card, BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                BorderThickness = new Thickness(1), Child = col };
            // A locked card is dimmed and disabled, and a transparent layer on top takes mouse and
            // keyboard activation and sends them to the key page.
            if (locked)
            {
                var slot = new Grid { Cursor = Cursors.Hand };
                card.Opacity = 0.4; card.IsEnabled = false;
                slot.Children.Add(card);
                var blocker = new Border { Background = Brushes.Transparent,
                    ToolTip = Lang.T("Доступно в полной версии — нажмите, чтобы ввести ключ", "Available in the full version — click to enter your key") };
                blocker.MouseLeftButtonUp += (s, e) => ToKey();
                GK.KeyboardAction(blocker, (title ?? Lang.T("Полная версия", "Full version")) + " · Pro", () => ToKey());
                slot.Children.Add(blocker);
                outer.Children.Add(slot);
                // Groups without a title have no header to carry the Pro tag, so the tag is placed
                // above the card on its own.
                if (title == null)
                    outer.Children.Insert(0, new Border { Child = GK.ProTag(), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-4, 0, 0, 6) });
            }
            else outer.Children.Add(card);
            body.Children.Add(outer);
        }

        /// <summary>
        /// On/off row bound to a boolean setting. A switch counts as free-locked only when the
        /// version is free and its key is in Settings.FreeOff; ToKey is passed to the row along
        /// with that flag.
        /// </summary>
        private UIElement Sw(string text, string key, string hint = null, bool rebuild = false, Action after = null)
        {
            bool free = Free && Settings.FreeOff.Contains(key);
            // Toggling saves the value first, then runs the optional follow-up, then queues a
            // rebuild when rows on the page depend on this switch.
            return new GSwitchRow(text, st.B(key), v => { st.Set(key, v); after?.Invoke(); if (rebuild) Rebuild(); },
                free, ToKey, hint) { Margin = new Thickness(0, 3, 0, 3) };
        }

        /// <summary>
        /// Slider row: caption, slider, optional value label and a reset button that returns the
        /// slider to the setting's default.
        /// </summary>
        private UIElement Slider(string text, string key, double min, double max, Func<double, string> label = null, Action<double> extra = null)
        {
            var row = new Grid { Height = 46 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(GK.T(text, 14, GK.Text, FontWeights.Medium));
            double defaultValue = Settings.DefaultDouble(key);
            // A setting that was never stored shows the default; a stored value goes through
            // ClampSliderValue.
            double cur = st.S(key) == null ? defaultValue : ClampSliderValue(st.D(key), min, max, defaultValue);
            var sl = new GSlider(cur, min, max) { VerticalAlignment = VerticalAlignment.Center };
            GK.KeyboardFocus(sl, text);
            TextBlock lb = null;
            if (label != null)
            {
                lb = GK.T(label(cur), 12, GK.Sub, FontWeights.SemiBold);
                lb.Margin = new Thickness(12, 0, 0, 0); lb.MinWidth = 70;
                lb.TextAlignment = TextAlignment.Right;
            }
            var reset = GK.SliderReset(text, () => sl.SetAndCommit(defaultValue));
            reset.IsEnabled = !GK.AtSliderDefault(cur, defaultValue);
            sl.Changed = v => {
                // While dragging, each step is stored quietly and the label, reset button and
                // extra callback are updated; the formatted value is saved once on commit.
                st.SetQuiet(key, v);
                if (lb != null) lb.Text = label(v);
                reset.IsEnabled = !GK.AtSliderDefault(v, defaultValue);
                extra?.Invoke(v);   // изменения подхватываются сразу
            };
            // Commit stores the value as invariant text with up to three decimals, e.g. 1.23456 is
            // stored as "1.235".
            sl.Committed = v => st.Set(key, F(v), true);
            Grid.SetColumn(sl, 1); row.Children.Add(sl);
            if (lb != null) { Grid.SetColumn(lb, 2); row.Children.Add(lb); }
            Grid.SetColumn(reset, 3); row.Children.Add(reset);
            return row;
        }

        // NaN и неположительное значение там, где минимум больше нуля, заменяются значением по умолчанию
        private static double ClampSliderValue(double value, double min, double max, double defaultValue)
        {
            if (double.IsNaN(value) || (min > 0 && value <= 0)) return defaultValue;
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Segmented picker with an optional caption; the pick callback gets the chosen index, and
        /// sel is the index shown as selected.
        /// </summary>
        private UIElement Choice(string text, string[] items, int sel, Action<int> pick, double font = 13.5)
        {
            var wrap = new StackPanel { Margin = new Thickness(0, 10, 0, 12) };
            if (text != null) { var head = GK.T(text, 14, GK.Text, FontWeights.Medium); head.Margin = new Thickness(0, 0, 0, 8); wrap.Children.Add(head); }
            var seg = new GSegments(items, sel, 36, font) { Picked = pick };
            wrap.Children.Add(seg);
            return wrap;
        }

        /// <summary>
        /// Wraps the given pills in a row that breaks onto new lines when needed; null pills are
        /// skipped so optional buttons can be passed conditionally.
        /// </summary>
        private UIElement Buttons(params GPill[] pills)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
            foreach (var p in pills) { if (p == null) continue;
                p.Margin = new Thickness(0, 0, 8, 0); row.Children.Add(p); }
            return row;
        }

        /// <summary>
        /// Makes a pill button and restyles its caption, which is child 0 of the pill's grid for
        /// filled pills and child 1 otherwise.
        /// </summary>
        private static GPill Pill(string t, bool filled, Action a, bool danger = false)
        {
            var p = new GPill(t, filled, 34, danger);
            var txt = (TextBlock)((Grid)p.Child).Children[filled ? 0 : 1];
            txt.FontSize = 13; txt.FontWeight = FontWeights.SemiBold; p.Click = a;
            return p;
        }

        private UIElement Note(string s)
        {
            var n = GK.T(s, 12, GK.Mist, FontWeights.Normal);
            n.TextWrapping = TextWrapping.Wrap; n.TextTrimming = TextTrimming.None;
            n.Margin = new Thickness(0, 10, 0, 12);
            return n;
        }

        /// <summary>
        /// Limits v to the range a to b, e.g. Clamp(5, 0, 2) is 2; pages use it so that
        /// out-of-range stored indexes still select a valid segment.
        /// </summary>
        private static int Clamp(int v, int a, int b) => Math.Max(a, Math.Min(b, v));
        /// <summary>
        /// Formats with the invariant culture, so the decimal separator is always a point whatever
        /// the system locale.
        /// </summary>
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // ---------- страницы ----------

        private void SnowPage()
        {
            // Base switch and intensity are in an untitled, never-locked group, so the free
            // version can use them.
            Group(null, false,
                Sw(Lang.T("Снегопад", "Snowfall"), "snow"),
                Choice(null, new[] { Lang.T("Лёгкий", "Light"), Lang.T("Ровный", "Steady"), Lang.T("Метель", "Blizzard") },
                    Clamp(st.I("intensity"), 0, 2), i => st.Set("intensity", i), font: 13.5));
            Group(Lang.T("Как идёт снег", "How the snow falls"), Free,
                Slider(Lang.T("Скорость", "Speed"), "snowSpeed", 0.4, 2.2),
                Slider(Lang.T("Густота", "Density"), "snowDensity", 0.3, 2.5),
                Choice(Lang.T("Направление", "Direction"), new[] { Lang.T("Вниз", "Down"), Lang.T("Влево", "Left"),
                    Lang.T("Вправо", "Right"), Lang.T("Ветер", "Wind") }, Clamp(st.I("windDir"), 0, 3), i => st.Set("windDir", i), font: 13.5),
                Sw(Lang.T("Живой снегопад", "Living snowfall"), "liveSnow",
                    Lang.T("То тише, то сильнее", "Now softer, now stronger")));
            // Pixel style only counts for Pro users, so a free user with a stored pixel style sees
            // the classic shape rows.
            bool px = License.IsPro && st.I("snowStyle") == 1;
            // Holds each shape's name localized through Lang.T, in shape order; the two shape rows
            // below read indexes 0 to 6.
            var shapeNamesRu = new string[FlakeShapes.Count];
            for (int i = 0; i < shapeNamesRu.Length; i++)
            {
                shapeNamesRu[i] = Lang.T(FlakeShapes.NamesRu[i], FlakeShapes.NamesEn[i]);
            }
            // Shapes are split over two segment rows: a shape below 4 selects in the first row,
            // otherwise in the second. Example: shape 5 gives -1 for the first row and 1 for the
            // second, and picking index 1 in the second row stores 4 + 1.
            int fs = Clamp(st.I("flakeShape"), 0, FlakeShapes.Count - 1);
            Group(Lang.T("Снежинки", "Snowflakes"), Free,
                Choice(null, new[] { Lang.T("Обычный", "Classic"), Lang.T("Пиксельный", "Pixel") }, px ? 1 : 0, i => { st.Set("snowStyle", i); Rebuild(); }),
                px ? null : Choice(Lang.T("Форма", "Shape"), new[] { shapeNamesRu[0], shapeNamesRu[1], shapeNamesRu[2], shapeNamesRu[3] },
                    fs < 4 ? fs : -1, i => { st.Set("flakeShape", i); Rebuild(); }, font: 12.5),
                px ? null : Choice(null, new[] { shapeNamesRu[4], shapeNamesRu[5], shapeNamesRu[6] },
                    fs >= 4 ? fs - 4 : -1, i => { st.Set("flakeShape", i + 4); Rebuild(); }, font: 12.5),
                px ? Slider(Lang.T("Размер пикселей", "Pixel size"), "pxSize", 0.4, 3.0) : null,
                Slider(Lang.T("Ширина", "Width"), "flakeW", 0.4, 2.5),
                Slider(Lang.T("Длина", "Length"), "flakeL", 0.4, 2.5),
                Slider(Lang.T("Яркость", "Brightness"), "flakeAlpha", 0.2, 2.0));
            // The drift switches rebuild the page, because the wallpaper-match and blend rows
            // appear only when drifts are on and automatic matching is off.
            bool drifts = st.B("drifts"), auto = st.B("driftBlendAuto");
            Group(Lang.T("Сугробы и окна", "Drifts & windows"), Free,
                Sw(Lang.T("Сугробы над панелью задач", "Drifts above the taskbar"), "drifts", rebuild: true),
                drifts ? Sw(Lang.T("Сугроб под цвет обоев", "Drift matches wallpaper"), "driftBlendAuto", rebuild: true) : null,
                drifts && !auto ? Slider(Lang.T("Цвет обоев в сугробе", "Wallpaper color in drift"), "driftBlend", 0, 1) : null,
                Sw(Lang.T("Снег на окнах", "Snow on windows"), "windowSnow"),
                Sw(Lang.T("Смахивать снег с окон курсором", "Brush snow off windows"), "brushSnow"),
                Sw(Lang.T("Развёрнутое окно: сугроб тает, снег приглушается", "Maximized window: the drift melts and snow dims"), "calmMaximized"),
                Sw(Lang.T("Во весь экран прятать снег совсем", "Fully hide snow in fullscreen"), "hideFullscreenAll"));
            // Picking a cleaner rebuilds the page, so the penguin-look row and the call button's
            // caption follow the choice.
            int cl = Clamp(st.I("cleaner"), 0, 2);
            Group(Lang.T("Уборка снега", "Snow clearing"), Free,
                Choice(Lang.T("Кто убирает", "Who clears it"), new[] { Lang.T("Трактор", "Tractor"), Lang.T("Пингвин", "Penguin"), Lang.T("Снеговик", "Snowman") },
                    cl, i => { st.Set("cleaner", i); Rebuild(); }),
                cl == 1 ? Choice(Lang.T("Облик пингвина", "Penguin look"), new[] { Lang.T("В шапочке", "Winter hat"), Lang.T("Классический", "Classic") },
                    Clamp(st.I("penguinSkin"), 0, 1), i => st.Set("penguinSkin", i)) : null,
                Sw(Lang.T("Приезжает сам, когда сугробы большие", "Comes by itself when drifts are deep"), "autoTractor"),
                Buttons(Pill(cl == 2 ? Lang.T("Позвать снеговика", "Call the snowman") : cl == 1 ? Lang.T("Позвать пингвина", "Call the penguin") : Lang.T("Вызвать трактор", "Call the tractor"),
                    true, () => App.Instance.CallTractor()),
                    Pill(Lang.T("Варежка  Ctrl+Alt+M", "Mitten  Ctrl+Alt+M"), false, () => App.Instance.SetMitten(true))));
        }

        private void GarlandPage()
        {
            Group(null, false, Sw(Lang.T("Гирлянда", "Garland"), "garland",
                Lang.T("Проведите курсором вдоль гирлянды — лампочки качнутся и разгорятся.", "Run the cursor along the garland — the bulbs swing and glow.")));
            Group(Lang.T("Цвет", "Color"), Free, Choice(null, new[] { Lang.T("Цветная", "Multicolor"), Lang.T("Тёплая", "Warm"), Lang.T("Холодная", "Cool"), Lang.T("Сияние", "Aurora") },
                Clamp(st.I("garlandPalette"), 0, 3), i => st.Set("garlandPalette", i)));
            Group(Lang.T("Эффект", "Effect"), Free, Choice(null, new[] { Lang.T("Горит", "Steady"), Lang.T("Мерцает", "Twinkle"), Lang.T("Волна", "Wave"), Lang.T("Бегает", "Chase") },
                Clamp(st.I("garlandMode"), 0, 3), i => st.Set("garlandMode", i)));
        }

        private void SnowmenPage()
        {
            // Counts fall back to 0 when the application instance is missing, which shows the
            // empty-state text.
            int snx = App.Instance?.SnowmenCount ?? 0, trees = App.Instance?.TreesCount ?? 0;
            var snap = Pill(Lang.T("Снимок", "Snapshot"), false, () =>
            { if (Free) { ToKey(); return; } App.Instance.SaveCreationsSnapshot(); });
            // In the free version the snapshot button stays clickable so it can lead to the key
            // page; with Pro it is enabled only when there are creations.
            snap.IsEnabled = Free || (App.Instance?.HasCreations ?? false);
            if (!snap.IsEnabled) snap.Opacity = 0.4;
            var count = GK.T(snx == 0 ? Lang.T("Пока пусто — самое время слепить!", "Nothing yet — time to build one!")
                : Lang.T("Снеговиков на экране: ", "Snowmen on screen: ") + snx, 14, GK.Text, FontWeights.Medium);
            count.Margin = new Thickness(0, 13, 0, 13);
            Group(Lang.T("Снеговики", "Snowmen"), false,
                count,
                Sw(Lang.T("Лепить прямо из сугроба", "Build right from the drift"), "snowPlay",
                    Lang.T("Зажмите снег у панели задач и катайте ком", "Hold the snow above the taskbar and roll a ball")),
                Sw(Lang.T("Живут за окнами", "Live behind windows"), "snowmenBehind"),
                Buttons(Pill(Lang.T("Слепить снеговика", "Build a snowman"), true, () =>
                    { if (Free) { ToKey(); return; } App.Instance.SetSculpting(true); }),
                    snap,
                    Pill(Lang.T("Салют", "Fireworks"), false, () =>
                        { if (Free) { ToKey(); return; } App.Instance.ShowFireworks(12, true); }),
                    snx > 0 ? Pill(Lang.T("Растопить", "Melt"), false, () => { App.Instance.ClearSnowmen(); Rebuild(); }, true) : null),
                Note(Lang.T("Ctrl + Alt + X — бросить снежок туда, где курсор", "Ctrl + Alt + X — throw a snowball at the cursor")));
            Group(Lang.T("Ёлка", "Tree"), Free,
                Note(Lang.T("Сверху экрана появится палитра: ставьте ёлки, вешайте шарики, шишки, сосульки, огоньки и мишуру, кладите подарки.",
                    "A palette appears at the top of the screen: place trees, hang baubles, cones, icicles, lights and tinsel, put gifts.")),
                Buttons(Pill(Lang.T("Нарядить ёлку", "Decorate a tree"), true, () => { Hide(); App.Instance.SetTreeMode(true); }),
                    trees > 0 ? Pill(Lang.T("Убрать ёлки", "Remove trees"), false, () => { App.Instance.ClearTrees(); Rebuild(); }, true) : null));
        }

        /// <summary>
        /// The Santa call row has the caption in a star column and the button in an auto column, so
        /// the button stays right-aligned.
        /// </summary>
        private void GuestsPage()
        {
            var call = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            call.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            call.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var cap = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            cap.Children.Add(GK.T(Lang.T("Позвать Деда Мороза", "Call Santa"), 14, GK.Text, FontWeights.Medium));
            cap.Children.Add(GK.T(Lang.T("Пролетит на санях и сбросит подарок", "Flies by on a sleigh and drops a gift"), 12, GK.Mist, FontWeights.Normal));
            call.Children.Add(cap);
            var go = Pill(Lang.T("Позвать", "Call"), true, () => App.Instance.SummonSanta());
            Grid.SetColumn(go, 1); call.Children.Add(go);
            Group(null, false, call,
                Sw(Lang.T("Дед Мороз прилетает раз в час", "Santa flies by every hour"), "santa"),
                Sw(Lang.T("Падающие звёзды вечером", "Shooting stars in the evening"), "stars"),
                Sw(Lang.T("Новогодний котёнок", "Holiday kitten"), "cat"));
            Group(Lang.T("Окрас котёнка", "Kitten coat"), Free,
                Choice(null, new[] { Lang.T("Рыжий", "Ginger"), Lang.T("Снежный барс", "Snow leopard") },
                    st.I("kittenSkin") == 1 ? 1 : 0, i => { st.Set("kittenSkin", i); Rebuild(); }));
            // The tip goes straight into the body instead of through Group, so it has no card.
            body.Children.Add(Note(Lang.T("Кликните по упавшему подарку — внутри пожелание. Снежком (Ctrl + Alt + X) можно попасть в звезду — загадайте желание.", "Click a fallen gift — there's a wish inside. Hit a star with a snowball (Ctrl + Alt + X) — make a wish.")));
        }

        private void SoundPage()
        {
            // The general sound switches and the volume slider come first, then one slider per
            // entry of Sound.Groups is appended.
            var rows = new List<UIElement>
            {
                Sw(Lang.T("Звуки", "Sounds"), "sounds", Lang.T("Хруст снега, снежки, звон, салют и бой курантов в новогоднюю ночь", "Snow crunch, snowballs, chimes, fireworks and the New Year bells")),
                Slider(Lang.T("Громкость", "Volume"), "volume", 0, 1, v => Math.Round(v * 100) + "%", v => Sound.UpdateFire()),
                Sw(Lang.T("Треск камина", "Fireplace crackle"), "fireplace", rebuild: false, after: () => Sound.UpdateFire()),
                Sw(Lang.T("Шум метели на рабочем столе", "Blizzard sound on the desktop"), "blizzardSound",
                    Lang.T("Только в режиме «Метель», когда видно рабочий стол", "Only in Blizzard mode, when the desktop is visible"))
            };
            foreach (var g in Sound.Groups)
            {
                // Copies the group's key into a loop-local variable, so each slider's callback
                // checks its own key.
                string key = g.Item1;
                // Values below 0.005 are labelled as off, e.g. 0.004 shows off and 0.37 shows 37%.
                rows.Add(Slider(Lang.T(g.Item2, g.Item3), key, 0, 1, v => v < 0.005 ? Lang.T("выкл", "off") : Math.Round(v * 100) + "%",
                    v => { if (key == "vol_fire") Sound.UpdateFire(); }));
            }
            Group(Lang.T("Звуки", "Sounds"), Free, rows.ToArray());
            Group(Lang.T("Проигрыватель", "Record player"), Free,
                Sw(Lang.T("Проигрыватель", "Record player"), "player", Lang.T("Пластинка на рабочем столе с новогодними мелодиями и вашей музыкой", "A record on your desktop with holiday tunes and your music")),
                Slider(Lang.T("Размер плеера", "Player size"), "playerScale", 0.6, 1.6, extra: v => PlayerWindow.Current?.SetScale(v, false)),
                Sw(Lang.T("Лёгкое потрескивание винила", "Soft vinyl crackle"), "playerCrackle"),
                Sw(Lang.T("Зафиксировать положение — не перетаскивать", "Lock position — no dragging"), "playerLocked"),
                Sw(Lang.T("Закрепить на рабочем столе", "Pin to desktop"), "playerPinned", rebuild: true),
                st.B("playerPinned") ? null : Sw(Lang.T("Поверх всех окон", "Always on top"), "playerOnTop"),
                Buttons(Pill(Lang.T("Добавить свою музыку", "Add your music"), true, () => PlayerWindow.AddFiles()),
                    Pill(Lang.T("Убрать свою", "Remove mine"), false, () => PlayerWindow.ClearFiles(), true)));
        }

        private void LookPage()
        {
            // Theme and variant indexes are clamped, so stored values outside the segment count
            // still select a valid segment.
            int theme = Clamp(st.I("theme"), 0, 2);
            int def = Clamp(st.I("wallVariant"), 0, 3);
            Group(Lang.T("Обои", "Wallpaper"), Free,
                Choice(Lang.T("Тема обоев и гирлянды", "Wallpaper & garland theme"),
                    new[] { Lang.T("Рождество", "Christmas"), Lang.T("Ночной лес", "Night forest"), Lang.T("Сияние", "Aurora") },
                    st.Has("prevWallpaper") ? theme : -1, i => { App.Instance.ApplyTheme(i); Rebuild(); }),
                Choice(Lang.T("Вариант", "Variant"), new[] { Lang.T("Классика", "Classic"), Lang.T("Замок", "Castle"),
                    Lang.T("Замок 2", "Castle 2"), Lang.T("Замок 3", "Castle 3") }, def,
                    i => { st.SetQuiet("wallVariant", i.ToString()); App.Instance.SetWallpaper(Clamp(st.I("theme"), 0, 2)); Rebuild(); }),
                Buttons(Pill(Lang.T("Поставить обои", "Set wallpaper"), true, () => { App.Instance.SetWallpaper(Clamp(st.I("theme"), 0, 2)); Rebuild(); }),
                    App.Instance.HasSavedWallpaper ? Pill(Lang.T("Вернуть мои обои", "Restore my wallpaper"), false, () => { App.Instance.RestoreWallpaper(); Rebuild(); }) : null));
            // The folder-icon hint shows the latest status text when there is one; otherwise it
            // shows the folder count when the feature is on under Pro, and otherwise the list of
            // affected folders.
            string folderLine = FolderIcons.LastStatus != "" ? FolderIcons.LastStatus
                : (st.B("folderIcons") && License.IsPro) ? Lang.T("Новогодних папок: ", "New Year folders: ") + FolderIcons.Count : null;
            Group(Lang.T("Windows", "Windows"), Free,
                Sw(Lang.T("Новогодние иконки у папок", "New Year folder icons"), "folderIcons",
                    folderLine ?? Lang.T("Рабочий стол, Документы, Загрузки, Изображения, Музыка, Видео", "Desktop, Documents, Downloads, Pictures, Music, Videos")),
                Sw(Lang.T("Отсчёт на экране в последний час года", "On-screen countdown in the last hour of the year"), "countdown", App.CountdownText()));
        }

        private void SystemPage()
        {
            // Performance mode is clamped to 0 to 2, and the same index picks the explanatory note
            // from a three-item array.
            int perf = Clamp(st.I("perfMode"), 0, 2);
            // This group is never locked, so system settings stay usable in the free version.
            Group(Lang.T("Работа", "Performance"), false,
                Choice(Lang.T("Режим работы", "Performance mode"), new[] { Lang.T("Производительность", "Performance"),
                    Lang.T("Баланс", "Balanced"), Lang.T("Качество", "Quality") }, perf, i => { st.Set("perfMode", i); Rebuild(); }, font: 12.5),
                Note(new[] { Lang.T("Для слабых компьютеров: меньше снежинок, 30 кадров в секунду — нагрузка примерно втрое ниже.", "For slower computers: fewer flakes, 30 frames per second — about a third of the load."),
                    Lang.T("Плавно и экономно: 60 кадров в секунду. Подходит большинству.", "Smooth and efficient: 60 frames per second. Right for most computers."),
                    Lang.T("Максимальная плавность: столько кадров, сколько умеет экран. Нагрузка выше.", "Maximum smoothness: as many frames as your display can show. Higher load.") }[perf]),
                Sw(Lang.T("Экономить батарею", "Save battery"), "batterySaver"),
                Sw(Lang.T("Запускать вместе с Windows", "Start with Windows"), "launchAtLogin"),
                Sw(Lang.T("Значок у часов на панели задач", "Icon next to the clock"), "trayIcon"));
            // Links, uninstall and quit share one untitled, unlocked group; the uninstall and quit
            // pills use the danger style.
            Group(null, false, Buttons(Pill("snowdesk.example", false, () => OpenUrl("https://snowdesk.example/")),
                Pill("Telegram", false, Updates.OpenTelegram), Pill(Lang.T("Удалить", "Uninstall"), false, () => Installer.Uninstall(), true), Pill(Lang.T("Выйти", "Quit"), false, () => App.Instance.Quit(), true)));
        }

        // ---------- ключ ----------

        private TextBox keyBox; private TextBlock keyNote;
        private void KeyPage()
        {
            // With Pro active, the page shows the license owner and a button that removes this
            // computer's activation instead of an input box.
            if (License.IsPro)
            {
                var who = GK.T(Lang.T("Ключ на имя: ", "Licensed to: ") + License.Owner, 14, GK.Text, FontWeights.Medium);
                who.Margin = new Thickness(0, 13, 0, 13);
                Group(Lang.T("Полная версия", "Full version"), false, who,
                    Note(Lang.T("Один ключ работает на 2 устройствах — Mac и Windows вместе.", "One key works on 2 devices — Mac and Windows together.")),
                    Buttons(Pill(Lang.T("Отвязать ключ от этого компьютера", "Remove the key from this PC"), false, () =>
                    {
                        // Deactivation happens only after the user confirms with Yes; any other
                        // answer returns with the license unchanged.
                        if (MessageBox.Show(this, Lang.T("Отвязать ключ от этого компьютера? Его можно будет активировать на другом.", "Remove the key from this PC? You can then activate it on another one."),
                            "Zalbevel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            return;
                        // After deactivation the application is notified of the license change.
                        License.Deactivate(); App.Instance.LicenseChanged();
                    }, danger: true)));
                return;
            }
            // Key input box with a monospace font; wrapping and a 90-unit maximum height let a
            // long key show on several lines inside a single-line box.
            keyBox = new TextBox { FontFamily = new FontFamily("Consolas"), FontSize = 13, Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 12, 0, 0), Background = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
                Foreground = Brushes.White, CaretBrush = GK.On, BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1), TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, MaxHeight = 90 };
            // Return runs activation, the same as the Activate button.
            keyBox.KeyDown += (s, e) => { if (e.Key == Key.Return) DoActivate(); };
            // Shows the note passed to ShowAt, then clears it so it appears only on the first
            // key-page build after that call.
            keyNote = GK.T(pendingNote ?? "", 12, GK.Mist, FontWeights.Normal);
            keyNote.TextWrapping = TextWrapping.Wrap; keyNote.Margin = new Thickness(0, 4, 0, 6);
            pendingNote = null;
            Group(Lang.T("Полная версия", "Full version"), false,
                Note(Lang.T("Вставьте ключ из письма — тот же ключ работает и на Mac.", "Paste the key from your email — the same key works on Mac.")), keyBox,
                Buttons(Pill(Lang.T("Активировать", "Activate"), true, () => DoActivate()), Pill(Lang.T("Купить ключ — 299 ₽", "Buy a key"), false, () => OpenUrl("https://snowdesk.example/#buy"))),
                keyNote);
            // Focus is deferred until the new box is in the visual tree, and the null-conditional
            // skips it when there is no box.
            Dispatcher.BeginInvoke(new Action(() => keyBox?.Focus()), DispatcherPriority.Input);
        }

        /// <summary>
        /// Checks the key through License.Activate and turns the result into a message under the
        /// input box; a null result means success and notifies the application.
        /// </summary>
        private async void DoActivate()
        {
            // Missing box or text becomes an empty string, which leads to the paste-your-key
            // message.
            string k = keyBox?.Text ?? "";
            if (string.IsNullOrWhiteSpace(k)) { KNote(Lang.T("Вставьте ключ, он начинается с WF1-", "Paste your key, it starts with WF1-"), true); return; }
            KNote(Lang.T("Проверяем ключ…", "Checking the key…"), false);
            string err = await License.Activate(k, false);
            if (err == null) { App.Instance.LicenseChanged(); return; }
            // Only the exact code "bad_key" counts as an invalid key; every unrecognised code
            // falls through to the connection message.
            if (err == "bad_key") KNote(Lang.T("Ключ не подходит. Скопируйте его из письма целиком.", "This key isn't valid. Copy it from the email in full."), true);
            else if (err.StartsWith("limit")) KNote(Lang.T("Ключ уже активирован на 2 устройствах: ", "The key is already active on 2 devices: ") + err.Substring(Math.Min(err.Length, 6)) + Lang.T(". Отвяжите его на одном из них.", ". Remove it on one of them first."), true);
            else if (err == "revoked") KNote(Lang.T("Этот ключ отключён. Напишите нам: snowdesk.example", "This key has been disabled. Contact us: snowdesk.example"), true);
            else KNote(Lang.T("Нет связи с сервером. Проверьте интернет и попробуйте ещё раз.", "Can't reach the server. Check your connection and try again."), true);
        }

        /// <summary>
        /// Does nothing when the key page was never built; otherwise it sets the text and uses the
        /// danger colour for errors and the muted colour for progress.
        /// </summary>
        private void KNote(string s, bool bad) { if (keyNote == null) return; keyNote.Text = s; keyNote.Foreground = bad ? GK.Danger : GK.Mist; }
        /// <summary>
        /// Opens the address through the shell; any failure is ignored.
        /// </summary>
        private static void OpenUrl(string u) { try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { } }
    }
}
