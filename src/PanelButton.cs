/*
 * Builds a rounded, clickable action button with an optional icon followed by a caption. The
 * background is the given fill if there is one, otherwise the primary or the card tone. The text
 * and the icon share one foreground colour. Hovering dims the button, and releasing the left mouse
 * button calls Click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zalbevel
{
    // Uniform action button. Primary is the accent colour; the rest are card-toned.
    internal sealed class PanelButton : Border
    {
        /// <summary>
        /// Read when the button is released, so it can be assigned or swapped at any time after
        /// construction. When it is null, a release still marks the event handled but nothing runs.
        /// </summary>
        public Action Click;

        private readonly TextBlock tb;

        public PanelButton(string text, bool primary, string iconData = null, Brush fill = null)
        {
            CornerRadius = new CornerRadius(10);
            Padding = new Thickness(12, 8, 12, 8);
            Cursor = Cursors.Hand;
            // An explicit fill takes priority over primary. With a fill given, the primary flag
            // only has to do with nothing here except being ignored.
            Background = fill ?? (primary ? Pal.Accent : Pal.CardHi);

            // Computed once so the caption and the icon match. Any custom fill forces white text,
            // whatever primary says.
            var rest = fill != null ? Brushes.White : (primary ? Pal.AccentDark : Pal.Text);

            tb = new TextBlock
            {
                Text = text, FontFamily = Pal.Font, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = rest, VerticalAlignment = VerticalAlignment.Center
            };

            var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            if (iconData != null)
            {
                var p = Ico.Make(iconData, rest, 14.0, 1.7);
                p.Margin = new Thickness(0, 0, 7, 0);
                sp.Children.Add(p);
            }
            sp.Children.Add(tb);
            Child = sp;

            MouseEnter += (s, e) => Opacity = 0.88;
            MouseLeave += (s, e) => Opacity = 1.0;
            // The event is marked handled before Click runs, so containers further up do not also
            // act on the same release.
            MouseLeftButtonUp += (s, e) => { e.Handled = true; if (Click != null) Click(); };
        }

        /// <summary>
        /// Changes only the caption; the icon stays as it was built.
        /// </summary>
        public string Text
        {
            get { return tb.Text; }
            set { tb.Text = value; }
        }
    }
}
