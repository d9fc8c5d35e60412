/*
 * Shows a borderless, topmost popup near a screen point that offers the Pro upgrade, with at most
 * one popup at a time and at most one per cooldown. Offer is the entry point: it checks
 * License.IsPro, the static current instance and the time since the last offer, then shows the
 * window and plays a sound. The constructor builds the layout and starts a 15-second timer, and
 * Loaded runs Place, which sizes and positions the window in device pixels inside the work area
 * and fades it in. The buttons, the close glyph and the timer all end through Dismiss, and the
 * Closed handler clears current so a later Offer can run.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Zalbevel {
    /// <summary>A small anchored pitch that appears beside the castle once — and then not again for a while.
    /// Not modal, dismissible with one click, and never shown when Pro is already active.</summary>
    sealed class ProOffer : Window {
        public const string BuyUrl = "https://store.example/#buy";
        const double CooldownSec = 600; // at most one offer every 10 minutes
        /// <summary>
        /// Starting at DateTime.MinValue makes the first Offer pass the cooldown check; the value
        /// is shared by all instances.
        /// </summary>
        static DateTime last = DateTime.MinValue;
        static ProOffer current;

        public static void Offer(int x, int y, Native.RECT workArea) {
            if (License.IsPro || current != null) return;
            if ((DateTime.Now - last).TotalSeconds < CooldownSec) return;
            // The cooldown is stamped when the offer appears, not when it is dismissed, so the
            // next offer can come 600 s after this one was shown.
            last = DateTime.Now;
            // px and py are used directly against device-pixel sizes in Place, so callers pass
            // screen pixels in the same space as workArea.
            var w = new ProOffer { px = x, py = y, work = workArea };
            current = w;
            w.Show();
            Sound.Play("jingle", 0.3);
        }

        int px, py;
        Native.RECT work;
        readonly DispatcherTimer life;

        ProOffer() {
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false; Topmost = true;
            // Opacity starts at 0 so nothing shows at the default position before Place has moved
            // the window and begun the fade-in.
            SizeToContent = SizeToContent.WidthAndHeight; Opacity = 0;

            var title = UiKit.Label(Lang.T("Хотите ещё снеговика?", "Want another snowman?"),
                                    14, Pal.Text, FontWeights.SemiBold);
            var text = UiKit.Label(Lang.T("Больше снеговиков, шапки и шарфы — в Pro за 299 ₽. Ключ навсегда, на Mac и Windows.",
                                          "More snowmen, hats and scarves — in Pro for $5. A lifetime key for Mac and Windows."),
                                   12.5, Pal.Mist);
            text.Margin = new Thickness(0, 4, 0, 10);

            var buy = new PanelButton(Lang.T("Получить Pro", "Get Pro"), true) { Click = () => { Open(BuyUrl); Dismiss(); } };
            var have = new PanelButton(Lang.T("У меня есть ключ", "I have a key"), false) {
                Margin = new Thickness(8, 0, 0, 0),
                Click = () => { App.Instance?.ShowProHint(); Dismiss(); } };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(buy); row.Children.Add(have);

            var inner = new StackPanel { Width = 300 };
            inner.Children.Add(title); inner.Children.Add(text); inner.Children.Add(row);

            // Tiny dismiss corner — always available, never hidden
            var close = new TextBlock { Text = "✕", FontSize = 12, Foreground = Pal.Mist, Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(10, -2, 0, 0), VerticalAlignment = VerticalAlignment.Top,
                ToolTip = Lang.T("Не сейчас", "Not now") };
            // Marking the click handled keeps it from bubbling to handlers further up the tree.
            close.MouseLeftButtonUp += (s, e) => { e.Handled = true; Dismiss(); };

            var frame = new Grid();
            frame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            frame.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            frame.Children.Add(inner);
            Grid.SetColumn(close, 1); frame.Children.Add(close);

            Content = new Border { Child = frame, Background = Pal.Card, BorderBrush = Pal.Accent, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(16, 14, 14, 14), Margin = new Thickness(10),
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.45, Color = Colors.Black } };

            // ActualWidth and ActualHeight are only valid after layout, which is why placement
            // waits for Loaded.
            Loaded += (s, e) => Place();
            // Leaves on its own after a while.
            life = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background,
                (s, e) => Dismiss(), Dispatcher);
            life.Start();
            // The identity check means only the instance stored in current clears it.
            Closed += (s, e) => { life.Stop(); if (current == this) current = null; };
        }

        void Place() {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Sizes convert from DIPs to device pixels, e.g. 320 wide at a 1.5 scale gives 480.
            int w = (int)Math.Ceiling(ActualWidth * dpi), h = (int)Math.Ceiling(ActualHeight * dpi);
            // Centers the popup on px and puts its bottom edge 8 DIPs above py.
            int x = px - w / 2, y = py - h - (int)(8 * dpi);            // above the castle
            // Clamps to an 8-pixel margin, e.g. work.Left 0 and x -30 gives 8; if the popup is
            // wider than the work area, the outer Max wins and the left margin is kept.
            x = Math.Max(work.Left + 8, Math.Min(work.Right - w - 8, x));
            y = Math.Max(work.Top + 8, Math.Min(work.Bottom - h - 8, y));
            Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, x, y, w, h, 0x0050u); // SWP_NOACTIVATE | SWP_SHOWWINDOW
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        }

        void Dismiss() {
            life.Stop();
            // The fade starts from the current opacity, so a dismiss during the fade-in does not
            // jump to fully opaque first.
            var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(220));
            fade.Completed += (s, e) => Close();
            BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Any failure to launch the URL is swallowed; the popup still dismisses.
        /// </summary>
        static void Open(string u) { try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { } }
    }
}
