/*
 * Static factory for the styled WPF elements that panels are assembled from: labels, section
 * headers, icon badges, boxed panels, feature cards, option rows and the PRO tag. Card composes
 * Badge for its header and Box for its frame. Option rows, which can carry a ProBadge, are
 * typically passed in as Card rows. Each call returns fresh elements, except SliderStyle, which
 * parses its Style once and then hands the same instance to every slider.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;

namespace Zalbevel
{
    internal static class UiKit
    {
        /// <summary>
        /// A null color falls back to Pal.Text and a null weight to Normal. Text wraps and is
        /// vertically centred, so the label fits inside grid rows.
        /// </summary>
        public static TextBlock Label(string s, double size = 13, Brush color = null, FontWeight? weight = null)
        {
            return new TextBlock
            {
                Text = s, FontFamily = Pal.Font, FontSize = size,
                Foreground = color ?? Pal.Text,
                FontWeight = weight ?? FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // Overline for a group header - uppercase, muted, bold.
        public static TextBlock Section(string s)
        {
            // The invariant culture keeps the uppercasing the same under every UI language.
            return new TextBlock
            {
                Text = s.ToUpperInvariant(), FontFamily = Pal.Font, FontSize = 9.5,
                FontWeight = FontWeights.Bold, Foreground = Pal.Label,
                Margin = new Thickness(1, 8, 0, 4)
            };
        }

        // Rounded badge holding the feature icon.
        public static Border Badge(string iconData, bool active, double size = 34)
        {
            // Rounding and icon size scale with size. The default 34 gives a corner radius of 10.2
            // and an icon size of about 17.7.
            return new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.3),
                Background = active ? Pal.AccentGrad : Pal.Solid(0xFFFFFF, 18),
                Child = Ico.Make(iconData, active ? Pal.AccentDark : Pal.Sub, size * 0.52, 1.8)
            };
        }

        // Feature card: badge + title + optional subtitle, a toggle on the right, and the
        // options below. Options are hidden while the feature is off.
        public static Border Card(string iconData, string title, string subtitle, Switch toggle, params UIElement[] rows)
        {
            var stack = new StackPanel();

            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A card without a toggle counts as on, so its badge is active and its rows are shown.
            // This state is read once here, so flipping the switch later does not restyle this
            // card by itself.
            bool on = (toggle == null) || toggle.IsOn;

            var badge = Badge(iconData, on);
            badge.Margin = new Thickness(0, 0, 10, 0);
            head.Children.Add(badge);

            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock
            {
                Text = title, FontFamily = Pal.Serif, FontSize = 16,
                FontWeight = FontWeights.Bold, Foreground = Pal.Text
            });
            if (subtitle != null)
                titles.Children.Add(new TextBlock
                {
                    Text = subtitle, FontFamily = Pal.Font, FontSize = 11,
                    Foreground = on ? Pal.Accent : Pal.Mist
                });
            Grid.SetColumn(titles, 1);
            head.Children.Add(titles);

            // The switch becomes a child of this header, and a WPF element can have only one
            // parent. A Switch instance therefore belongs to one card only.
            if (toggle != null)
            {
                toggle.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(toggle, 2);
                head.Children.Add(toggle);
            }
            stack.Children.Add(head);

            // Null rows are skipped, so callers can pass rows conditionally. With no rows, or only
            // null ones, the body and its top gap are left out.
            if (on && Array.Exists(rows, r => r != null))
            {
                // The 10-unit top gap exists only when a body is added, so a header-only card
                // stays compact.
                var body = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
                foreach (var r in rows)
                    if (r != null) body.Children.Add(r);
                stack.Children.Add(body);
            }

            // The accent stroke needs both a real toggle and its on state. A toggle-less card,
            // though treated as on, keeps the plain stroke.
            return Box(stack, on && toggle != null);
        }

        // Content panel with a thin stroke; the stroke takes the accent when asked.
        public static Border Box(UIElement child, bool accent = false)
        {
            // The bottom margin spaces out boxes stacked one after another.
            return new Border
            {
                Background = Pal.Card,
                CornerRadius = new CornerRadius(14),
                BorderBrush = accent ? Pal.AccentLine : Pal.Stroke,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = child
            };
        }

        // One option inside a feature card: icon + wrapping text (+ PRO badge) + toggle.
        public static Grid Option(string iconData, string text, Switch sw, bool locked = false)
        {
            // Fixed 22-unit icon column, a star text column and an auto column for the switch.
            // Rows built this way line up with each other.
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = Ico.Make(iconData, Pal.Sub, 13.0, 1.7);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            row.Children.Add(icon);

            // The caption takes the whole star column, so the PRO badge sits just left of the
            // switch. A long caption wraps rather than pushing the badge away.
            var labelStack = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            labelStack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            labelStack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var caption = Label(text, 12.5);
            caption.TextWrapping = TextWrapping.Wrap;
            labelStack.Children.Add(caption);
            if (locked)
            {
                var badge = ProBadge();
                badge.HorizontalAlignment = HorizontalAlignment.Left;
                Grid.SetColumn(badge, 1);
                labelStack.Children.Add(badge);
            }
            Grid.SetColumn(labelStack, 1);
            row.Children.Add(labelStack);

            // Top alignment plus the 2-unit offset keeps the icon level with the caption's first
            // line when the text wraps.
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 2, 0, 0);

            // Like the card toggle, this switch is parented here and cannot be placed in a second
            // row.
            sw.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(sw, 2);
            row.Children.Add(sw);
            return row;
        }

        // Inline label marking a paid option.
        public static Border ProBadge()
        {
            // The 7-unit left margin separates the tag from the caption beside it.
            return new Border
            {
                Margin = new Thickness(7, 0, 0, 0),
                Padding = new Thickness(5, 0, 5, 1),
                CornerRadius = new CornerRadius(5),
                Background = Pal.AccentGrad,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "PRO",
                    FontFamily = Pal.Font, FontSize = 9,
                    FontWeight = FontWeights.Black,
                    Foreground = Pal.AccentDark
                }
            };
        }

        /// <summary>
        /// Null until the first SliderStyle call. After that it holds the parsed Style shared by
        /// every slider.
        /// </summary>
        private static Style slider;
        public static Style SliderStyle()
        {
            if (slider != null) return slider;
            // The track and thumb colours are fixed inside the XAML rather than taken from Pal.
            // PART_Track is the part name Slider looks up to wire dragging. The decrease button
            // draws the filled section left of the thumb, and the increase button stays
            // transparent.
            slider = (Style)XamlReader.Parse(
@"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Slider'>
  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Slider'>
    <Grid Height='18' Background='Transparent'>
      <Border Height='4' CornerRadius='2' Background='#5A3C2C' VerticalAlignment='Center'/>
      <Track x:Name='PART_Track' VerticalAlignment='Center'>
        <Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Height='4' CornerRadius='2' Background='#F4B54C'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>
        <Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>
        <Track.Thumb><Thumb Focusable='False'><Thumb.Template><ControlTemplate TargetType='Thumb'><Ellipse Width='14' Height='14' Fill='White'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
      </Track>
    </Grid>
  </ControlTemplate></Setter.Value></Setter>
</Style>");
            return slider;
        }
    }
}
