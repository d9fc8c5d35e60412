/*
 * Builds a labelled slider in three rows. The header holds an icon, the title, a percentage
 * readout and a reset control. The track comes next, and a line of endpoint captions sits last.
 * The local Refresh keeps the readout and the reset control's enabled state in step with the
 * slider's value. It runs once at build time and then on every ValueChanged, before Changed is
 * raised with the new value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zalbevel
{
    // Slider with a live percentage readout above, tick endpoints under the track.
    internal sealed class SliderRow : StackPanel
    {
        public Action<double> Changed;

        public SliderRow(string iconData, string title, double value, double min, double max, string left, string right, double resetTo = 1.0)
        {
            Margin = new Thickness(0, 4, 0, 4);

            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = Ico.Make(iconData, Pal.Sub, 13.0, 1.7);
            icon.Margin = new Thickness(0, 0, 8, 0);
            head.Children.Add(icon);

            var label = UiKit.Label(title, 12.5);
            Grid.SetColumn(label, 1);
            head.Children.Add(label);

            var pct = new TextBlock
            {
                FontFamily = Pal.Font, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = Pal.Accent, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(pct, 2);
            head.Children.Add(pct);

            var slider = new Slider
            {
                Minimum = min, Maximum = max, Value = value,
                Margin = new Thickness(0, 4, 0, 0),
                Style = UiKit.SliderStyle()
            };

            // The reset callback only assigns slider.Value. That raises ValueChanged, so Refresh
            // and Changed run just as they do after a drag.
            var reset = GK.SliderReset(title, () => slider.Value = resetTo);
            Grid.SetColumn(reset, 3);
            head.Children.Add(reset);

            void Refresh()
            {
                // The value is scaled by 100 and rounded, without regard to min or max. For
                // example, 0.25 shows "25%", and on a 0 to 2 range the value 2 shows "200%".
                pct.Text = Math.Round(slider.Value * 100).ToString() + "%";
                // Recomputed on each change from the current value and resetTo. The control
                // therefore enables and disables itself as the slider moves toward or away from
                // its default.
                reset.IsEnabled = !GK.AtSliderDefault(slider.Value, resetTo);
            }

            Children.Add(head);
            Children.Add(slider);

            // The grid has no columns, so both captions share one cell. The right-hand one is
            // pushed to the edge by its alignment, and long captions can overlap.
            var ticks = new Grid();
            ticks.Children.Add(UiKit.Label(left, 10.5, color: Pal.Mist));
            var r = UiKit.Label(right, 10.5, color: Pal.Mist);
            r.HorizontalAlignment = HorizontalAlignment.Right;
            ticks.Children.Add(r);
            Children.Add(ticks);

            // Called before the handler is attached, so the initial readout is set without raising
            // Changed.
            Refresh();
            slider.ValueChanged += (s, e) =>
            {
                Refresh();
                // The field is read once into a local, so the null check and the call use the same
                // delegate.
                var cb = Changed; if (cb != null) cb(slider.Value);
            };
        }
    }
}
