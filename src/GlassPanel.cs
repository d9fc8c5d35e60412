/*
 * Small WPF input controls built from Border and Grid: a toggle switch and a labelled row that
 * wraps it, a segmented picker, a pill button and a horizontal slider. Each reports user input
 * through public Action fields that callers assign after construction, and each also has a method
 * that changes its state from code without raising those user callbacks (except SetAndCommit).
 * Handlers on inner elements mark MouseLeftButtonUp handled so the enclosing element's own click
 * handler does not run for the same click. GK.KeyboardAction is given the same action the mouse
 * click runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Zalbevel {
    /// <summary>
    /// On/off toggle drawn as a 44×26 rounded track whose colour, and a knob offset of 0 or 18,
    /// follow the state.
    /// </summary>
    internal sealed class GSwitch : Border {
        private bool on;
        /// <summary>
        /// Called by Flip with the new value after the state has changed; Set never calls it, so
        /// changes made from code stay silent.
        /// </summary>
        public Action<bool> Toggled;
        public Action OnLocked;
        /// <summary>
        /// When true, Flip leaves the state alone and calls OnLocked instead; the dimmed opacity is
        /// only applied the next time Set runs.
        /// </summary>
        public bool Locked;
        private readonly System.Windows.Shapes.Ellipse knob = new System.Windows.Shapes.Ellipse
        {
            Width = 20, Height = 20,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        /// <summary>
        /// Knob offset: the track is 44 wide minus 3+3 padding, leaving 38, and the knob is 20, so
        /// the "on" position is 18.
        /// </summary>
        private readonly TranslateTransform tx = new TranslateTransform();

        public GSwitch(bool v) {
            Width = 44; Height = 26;
            CornerRadius = new CornerRadius(13);
            Padding = new Thickness(3);
            Cursor = Cursors.Hand;

            knob.RenderTransform = tx;
            knob.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 6, ShadowDepth = 1.5, Direction = 270, Opacity = 0.3
            };
            Child = knob;
            // A fresh brush is built from GK.Off's colour (gray if that is not a SolidColorBrush)
            // so it can be animated later; a shared or frozen brush could not.
            Background = new SolidColorBrush((GK.Off as SolidColorBrush)?.Color ?? Colors.Gray);

            // No animation here, so the first frame already shows the final state.
            Set(v, false);
            // Marking the event handled keeps an enclosing GSwitchRow's click handler from
            // flipping the switch a second time.
            MouseLeftButtonUp += (s, e) => { e.Handled = true; Flip(); };
        }

        public bool IsOn { get { return on; } }

        public void Flip() {
            if (Locked) { OnLocked?.Invoke(); return; }
            Set(!on, true);
            Toggled?.Invoke(on);
        }

        public void Set(bool v, bool animate) {
            on = v;
            Color col = v ? GK.OnC : Color.FromArgb(56, 255, 255, 255);
            var b = (SolidColorBrush)Background;
            // A frozen brush cannot be animated or changed, so it is swapped for an editable copy
            // first.
            if (b.IsFrozen) { b = new SolidColorBrush(b.Color); Background = b; }
            if (animate) {
                b.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(col, TimeSpan.FromSeconds(0.35)) { EasingFunction = Bez.Ease });
                Anim.To(tx, TranslateTransform.XProperty, v ? 18 : 0, 0.4);
            } else {
                // Clearing any running animation is needed before the direct assignment, otherwise
                // the animation would keep overriding the local value.
                b.BeginAnimation(SolidColorBrush.ColorProperty, null);
                b.Color = col;
                tx.BeginAnimation(TranslateTransform.XProperty, null);
                tx.X = v ? 18 : 0;
            }
            Opacity = Locked ? 0.45 : 1;
        }
    }

    /// <summary>
    /// Labelled row: title, optional hint and a GK.ProTag in the left column, a GSwitch in the
    /// right, with an optional divider in the first row; a click anywhere on the row flips the
    /// switch.
    /// </summary>
    internal sealed class GSwitchRow : Grid {
        public readonly GSwitch Sw;

        public GSwitchRow(string text, bool value, Action<bool> changed, bool locked, Action onLocked, string hint = null, double height = 44, bool line = true) {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;

            // The divider sits alone in auto-sized row 0, so with line false that row collapses to
            // nothing.
            if (line) { var dv = GK.Divider(); Grid.SetColumnSpan(dv, 2); Children.Add(dv); }

            var texts = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = GK.T(text, 14, GK.Text, FontWeights.Medium);
            title.TextWrapping = TextWrapping.Wrap;
            head.Children.Add(title);
            if (locked) { var tag = GK.ProTag(); Grid.SetColumn(tag, 1); head.Children.Add(tag); }
            texts.Children.Add(head);
            if (!string.IsNullOrEmpty(hint)) {
                var h = GK.T(hint, 12, GK.Mist, FontWeights.Normal);
                h.TextWrapping = TextWrapping.Wrap;
                h.Margin = new Thickness(0, 2, 0, 0);
                texts.Children.Add(h);
            }
            // Keeps the content row at least one unit under the requested height, 43 for the
            // default 44.
            var col = new Grid { MinHeight = height - 1 };
            col.Children.Add(texts);
            Grid.SetRow(col, 1);
            Children.Add(col);

            // A locked row always starts off, whatever value was passed.
            Sw = new GSwitch(!locked && value) { Locked = locked, OnLocked = onLocked, VerticalAlignment = VerticalAlignment.Center };
            // Needed because Locked is assigned in the initializer after the constructor's own Set
            // ran; this call applies the 0.45 opacity for locked rows.
            Sw.Set(!locked && value, false);
            // changed fires only through Flip, never from the two Set calls above.
            Sw.Toggled = changed;
            Grid.SetRow(Sw, 1); Grid.SetColumn(Sw, 1);
            Children.Add(Sw);
            // Clicks on the switch itself are marked handled there, so this runs only for clicks
            // elsewhere on the row; locked rows reach onLocked through Flip.
            MouseLeftButtonUp += (s, e) => { Sw.Flip(); };
            GK.KeyboardAction(this, text, Sw.Flip);
        }
    }

    /// <summary>
    /// Segmented picker: equal star columns of clickable labels over a rounded track, with a
    /// GK.Lens border on a Canvas that slides to cover the selected column.
    /// </summary>
    internal sealed class GSegments : Grid {
        private readonly Border lens;
        private readonly Canvas lensLayer = new Canvas { IsHitTestVisible = false };
        private readonly TextBlock[] labels;
        /// <summary>
        /// Selected index; a negative value hides the lens.
        /// </summary>
        private int sel;
        public Action<int> Picked;

        public GSegments(string[] items, int selected, double height = 40, double font = 14) {
            Height = height;
            var track = new Border { CornerRadius = new CornerRadius(height / 2), Background = GK.Well };
            Children.Add(track);
            lens = GK.Lens(height / 2 - 2);
            lens.Height = height - 4;
            Canvas.SetTop(lens, 2);
            lensLayer.Children.Add(lens);
            Children.Add(lensLayer);

            var inner = new Grid { Margin = new Thickness(2) };
            labels = new TextBlock[items.Length];
            for (int i = 0; i < items.Length; i++) {
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Each lambda needs its own copy of the index, since the loop variable is shared
                // across iterations.
                int k = i;
                var t = GK.T(items[i], font, GK.Sub, FontWeights.SemiBold);
                t.HorizontalAlignment = HorizontalAlignment.Center;
                var zone = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = t };
                // Clicks and keyboard both select and report; Select called from code does not
                // invoke Picked.
                Action pick = () => { Select(k, true); Picked?.Invoke(k); };
                zone.MouseLeftButtonUp += (s, e) => { e.Handled = true; pick(); };
                GK.KeyboardAction(zone, items[i], pick);
                Grid.SetColumn(zone, i);
                inner.Children.Add(zone);
                labels[i] = t;
            }
            Children.Add(inner);
            sel = selected;
            // Lens position depends on ActualWidth, which is only known after layout, so it is
            // recomputed without animation on every resize.
            SizeChanged += (s, e) => Layout(false);
            Paint();
        }

        private void Paint() {
            for (int i = 0; i < labels.Length; i++) labels[i].Foreground = (i == sel) ? GK.Text : GK.Sub;
        }

        private void Layout(bool animate) {
            // The 2 on each side matches the inner grid's margin. Width 304 with 3 items gives w =
            // 100; selecting index 1 puts the lens at left 102.
            double w = (ActualWidth - 4) / labels.Length;
            lens.Visibility = sel >= 0 ? Visibility.Visible : Visibility.Hidden;
            if (sel < 0) return;
            double left = 2 + w * sel;
            if (animate) {
                Anim.To(lens, Canvas.LeftProperty, left, 0.6);
                Anim.To(lens, WidthProperty, w, 0.6);
            } else {
                lens.BeginAnimation(Canvas.LeftProperty, null);
                lens.BeginAnimation(WidthProperty, null);
                Canvas.SetLeft(lens, left);
                lens.Width = w;
            }
        }

        public void Select(int i, bool animate) {
            bool first = sel < 0;
            sel = i;
            Paint();
            // Moving from no selection snaps the lens into place instead of sliding it in from an
            // undefined position.
            Layout(animate && !first);
        }
    }

    /// <summary>
    /// Rounded button: filled shows black bold text on white; otherwise a GK.Lens fills the pill
    /// behind the text, which takes GK.Danger colour when danger is set.
    /// </summary>
    internal sealed class GPill : Border {
        public Action Click;

        public GPill(string text, bool filled, double height = 42, bool danger = false) {
            Height = height;
            CornerRadius = new CornerRadius(height / 2);
            Cursor = Cursors.Hand;
            Padding = new Thickness(16, 0, 16, 0);
            var g = new Grid();
            if (!filled) g.Children.Add(GK.Lens(height / 2));
            var t = GK.T(text, 14.5, filled ? Brushes.Black : (danger ? GK.Danger : GK.Text), FontWeights.Bold);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            g.Children.Add(t);
            // For the outlined form the 16 horizontal padding moves onto the text margin, so the
            // lens fills the whole pill while the text keeps its inset.
            if (filled) Background = Brushes.White; else Padding = new Thickness(0);
            if (!filled) t.Margin = new Thickness(16, 0, 16, 0);
            Child = g;

            // Scaling about the centre gives the 0.97 press effect without shifting the pill's
            // position.
            var sc = new ScaleTransform(1, 1);
            RenderTransform = sc;
            RenderTransformOrigin = new Point(0.5, 0.5);
            MouseLeftButtonDown += (s, e) => {
                Anim.To(sc, ScaleTransform.ScaleXProperty, 0.97, 0.12);
                Anim.To(sc, ScaleTransform.ScaleYProperty, 0.97, 0.12);
            };
            // Leaving while pressed restores the scale without clicking; without mouse capture, a
            // release outside never reaches the up handler.
            MouseLeave += (s, e) => {
                Anim.To(sc, ScaleTransform.ScaleXProperty, 1, 0.2);
                Anim.To(sc, ScaleTransform.ScaleYProperty, 1, 0.2);
            };
            MouseLeftButtonUp += (s, e) => {
                e.Handled = true;
                Anim.To(sc, ScaleTransform.ScaleXProperty, 1, 0.2);
                Anim.To(sc, ScaleTransform.ScaleYProperty, 1, 0.2);
                Click?.Invoke();
            };
            // The lambda reads Click when it runs, so a Click assigned after construction still
            // works from the keyboard.
            GK.KeyboardAction(this, text, () => Click?.Invoke());
        }
    }

    /// <summary>
    /// Horizontal slider clamped to [min, max]: a grey track, a fill up to the knob centre and an
    /// 18-wide knob. Changed fires on every value change; Committed fires when a drag ends and on
    /// keyboard steps or SetAndCommit.
    /// </summary>
    internal sealed class GSlider : Grid {
        private readonly Border fill, knob;
        private readonly double min, max;
        private double val;
        /// <summary>
        /// True from button down until mouse capture is lost; it gates drag tracking and makes
        /// Committed fire once per drag.
        /// </summary>
        private bool drag;
        public Action<double> Changed;
        public Action<double> Committed;

        public double Value { get { return val; } }

        public GSlider(double value, double min, double max) {
            // The initial value is not clamped; Paint only clamps where it is drawn.
            this.min = min; this.max = max; val = value;
            Height = 24;
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            // Tab reaches it, so the arrow keys below get their KeyDown.
            Focusable = true;
            Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = GK.Off, VerticalAlignment = VerticalAlignment.Center });
            fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = GK.On, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            Children.Add(fill);
            knob = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1.5, Direction = 270, Opacity = 0.3 }
            };
            Children.Add(knob);

            SizeChanged += (s, e) => Paint();
            MouseLeftButtonDown += (s, e) => {
                drag = true;
                // Capture keeps move and up events arriving while the pointer is outside the
                // control.
                CaptureMouse();
                Pick(e.GetPosition(this).X);
                e.Handled = true;
            };
            MouseMove += (s, e) => { if (drag) Pick(e.GetPosition(this).X); };
            // Releasing capture raises LostMouseCapture, which sends Committed; capture lost any
            // other way commits the same way.
            MouseLeftButtonUp += (s, e) => { ReleaseMouseCapture(); e.Handled = true; };
            LostMouseCapture += (s, e) => {
                if (!drag) return;
                drag = false;
                Committed?.Invoke(val);
            };
            KeyDown += (s, e) => {
                int d;
                if (e.Key == Key.Left || e.Key == Key.Down)       d = -1;
                else if (e.Key == Key.Right || e.Key == Key.Up)   d = +1;
                else return;
                e.Handled = true;
                // Each key press moves one twentieth of the range, e.g. ±5 for 0..100; Change
                // clamps the result.
                SetAndCommit(val + d * (max - min) / 20);
            };
        }

        private void Pick(double x) {
            // Travel is the width minus the knob, and the 9 is half the knob, so the knob centre
            // follows the pointer. Width 218 gives w = 200; x = 109 maps to t = 0.5.
            double w = Math.Max(1, ActualWidth - 18);
            double t = Math.Max(0, Math.Min(1, (x - 9) / w));
            Change(min + t * (max - min));
        }

        private void Change(double value) {
            val = Math.Max(min, Math.Min(max, value));
            Paint();
            Changed?.Invoke(val);
        }

        /// <summary>
        /// Neither clamps nor raises Changed or Committed.
        /// </summary>
        public void Set(double v) { val = v; Paint(); }

        public void SetAndCommit(double value) {
            Change(value);
            Committed?.Invoke(val);
        }

        private void Paint() {
            double w = Math.Max(1, ActualWidth - 18);
            // With max not above min the knob sits at the start, avoiding a division by zero.
            double t = max > min ? Math.Max(0, Math.Min(1, (val - min) / (max - min))) : 0;
            knob.Margin = new Thickness(t * w, 0, 0, 0);
            // The +9 extends the fill to the knob's centre.
            fill.Width = t * w + 9;
        }
    }
}
