// Stand-in for the MahApps.Metro input controls (Tile, ToggleSwitch, NumericUpDown, DateTimePicker, ProgressRing): each does its plain WPF job.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    public class Tile : Button
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(Tile));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public Tile()
        {
            var content = Templates.Make<ContentPresenter>();
            content.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var title = Templates.Bound<TextBlock>(TextBlock.TextProperty, nameof(Title));
            title.SetValue(VerticalAlignmentProperty, VerticalAlignment.Bottom);
            title.SetValue(MarginProperty, new Thickness(6, 0, 6, 4));
            Template = Templates.Of<Tile>(Templates.Border(Templates.Make<Grid>(content, title)));
        }
    }

    public class ToggleSwitch : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOnProperty =
            DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(ToggleSwitch),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((ToggleSwitch)d).RaiseEvent(new RoutedEventArgs(ToggledEvent, d))));
        public static readonly RoutedEvent ToggledEvent =
            EventManager.RegisterRoutedEvent(nameof(Toggled), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ToggleSwitch));

        public bool IsOn
        {
            get => (bool)GetValue(IsOnProperty);
            set => SetValue(IsOnProperty, value);
        }

        public event RoutedEventHandler Toggled
        {
            add => AddHandler(ToggledEvent, value);
            remove => RemoveHandler(ToggledEvent, value);
        }

        public ToggleSwitch()
        {
            var header = Templates.Make<ContentPresenter>();
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            var check = Templates.Bound<CheckBox>(ToggleButton.IsCheckedProperty, nameof(IsOn), BindingMode.TwoWay);
            check.SetValue(MarginProperty, new Thickness(0, 4, 0, 0));
            Template = Templates.Of<ToggleSwitch>(Templates.Make<StackPanel>(header, check));
        }
    }

    public class NumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, Coerce));
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue));
        public static readonly DependencyProperty IntervalProperty =
            DependencyProperty.Register(nameof(Interval), typeof(double), typeof(NumericUpDown), new PropertyMetadata(1d));
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double?>), typeof(NumericUpDown));

        private TextBox box;

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Interval
        {
            get => (double)GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        public NumericUpDown()
        {
            var up = Templates.Make<RepeatButton>();
            up.SetValue(ContentControl.ContentProperty, "+");
            up.SetValue(DockPanel.DockProperty, Dock.Right);
            up.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => Step(1)));
            var down = Templates.Make<RepeatButton>();
            down.SetValue(ContentControl.ContentProperty, "-");
            down.SetValue(DockPanel.DockProperty, Dock.Right);
            down.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => Step(-1)));
            var text = Templates.Make<TextBox>();
            text.Name = "PART_TextBox";
            Template = Templates.Of<NumericUpDown>(Templates.Make<DockPanel>(up, down, text));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            box = GetTemplateChild("PART_TextBox") as TextBox;
            if (box == null) return;
            box.LostFocus += (s, e) => Commit();
            box.KeyDown += (s, e) => { if (e.Key == Key.Enter) Commit(); };
            box.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Up) Step(1);
                else if (e.Key == Key.Down) Step(-1);
            };
            ShowValue();
        }

        private void Commit()
        {
            if (string.IsNullOrWhiteSpace(box.Text)) Value = null;
            else if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) Value = v;
            ShowValue();
        }

        private void Step(int sign)
        {
            Value = (Value ?? Math.Max(0, Minimum)) + sign * Interval;
        }

        private void ShowValue()
        {
            if (box != null) box.Text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private static object Coerce(DependencyObject d, object value)
        {
            var n = (NumericUpDown)d;
            if (value is double v) return Math.Max(n.Minimum, Math.Min(n.Maximum, v));
            return value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var n = (NumericUpDown)d;
            n.ShowValue();
            n.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue, ValueChangedEvent));
        }
    }

    public class DateTimePicker : DatePicker
    {
        public static readonly DependencyProperty SelectedDateTimeProperty =
            DependencyProperty.Register(nameof(SelectedDateTime), typeof(DateTime?), typeof(DateTimePicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((DateTimePicker)d).SelectedDate = ((DateTime?)e.NewValue)?.Date));

        public DateTime? SelectedDateTime
        {
            get => (DateTime?)GetValue(SelectedDateTimeProperty);
            set => SetValue(SelectedDateTimeProperty, value);
        }

        protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            var time = SelectedDateTime?.TimeOfDay ?? TimeSpan.Zero;
            var value = SelectedDate?.Add(time);
            if (value != SelectedDateTime) SelectedDateTime = value;
        }
    }

    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing), new PropertyMetadata(true));

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public ProgressRing()
        {
            var bar = Templates.Make<ProgressBar>();
            bar.SetValue(ProgressBar.IsIndeterminateProperty, true);
            bar.SetValue(MinWidthProperty, 60d);
            bar.SetValue(MinHeightProperty, 8d);
            bar.SetBinding(VisibilityProperty, new Binding(nameof(IsActive)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            Template = Templates.Of<ProgressRing>(bar);
        }
    }
}
