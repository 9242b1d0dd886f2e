// Stand-in for MahApps.Metro.Controls.TextBoxHelper: the attached Watermark shows its hint text over an empty text box, combo box or password box.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached("Watermark", typeof(string), typeof(TextBoxHelper), new PropertyMetadata(null, OnWatermarkChanged));
        public static readonly DependencyProperty UseFloatingWatermarkProperty =
            DependencyProperty.RegisterAttached("UseFloatingWatermark", typeof(bool), typeof(TextBoxHelper), new PropertyMetadata(false));
        public static readonly DependencyProperty ClearTextButtonProperty =
            DependencyProperty.RegisterAttached("ClearTextButton", typeof(bool), typeof(TextBoxHelper), new PropertyMetadata(false));

        public static string GetWatermark(DependencyObject d) => (string)d.GetValue(WatermarkProperty);
        public static void SetWatermark(DependencyObject d, string value) => d.SetValue(WatermarkProperty, value);
        public static bool GetUseFloatingWatermark(DependencyObject d) => (bool)d.GetValue(UseFloatingWatermarkProperty);
        public static void SetUseFloatingWatermark(DependencyObject d, bool value) => d.SetValue(UseFloatingWatermarkProperty, value);
        public static bool GetClearTextButton(DependencyObject d) => (bool)d.GetValue(ClearTextButtonProperty);
        public static void SetClearTextButton(DependencyObject d, bool value) => d.SetValue(ClearTextButtonProperty, value);

        private static readonly DependencyProperty HookedProperty =
            DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(TextBoxHelper), new PropertyMetadata(false));

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is Control c)) return;
            Refresh(c);
            if ((bool)c.GetValue(HookedProperty)) return;
            c.SetValue(HookedProperty, true);
            c.Loaded += (s, a) => Refresh(c);
            c.IsVisibleChanged += (s, a) => Refresh(c);
            c.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, a) => Refresh(c)));
            if (c is ComboBox cb) cb.SelectionChanged += (s, a) => Refresh(c);
            else if (c is PasswordBox p) p.PasswordChanged += (s, a) => Refresh(c);
        }

        private static bool IsEmpty(Control c)
        {
            switch (c)
            {
                case TextBox t: return t.Text.Length == 0;
                case ComboBox cb: return cb.SelectedItem == null && string.IsNullOrEmpty(cb.Text);
                case PasswordBox p: return p.SecurePassword.Length == 0;
                default: return false;
            }
        }

        private static void Refresh(Control c)
        {
            var layer = AdornerLayer.GetAdornerLayer(c);
            if (layer == null) return;
            foreach (var a in layer.GetAdorners(c) ?? new Adorner[0])
                if (a is WatermarkAdorner) layer.Remove(a);
            if (c.IsVisible && !string.IsNullOrEmpty(GetWatermark(c)) && IsEmpty(c)) layer.Add(new WatermarkAdorner(c));
        }

        private sealed class WatermarkAdorner : Adorner
        {
            public WatermarkAdorner(Control c) : base(c) { IsHitTestVisible = false; }

            protected override void OnRender(DrawingContext dc)
            {
                var c = (Control)AdornedElement;
                var text = new FormattedText(GetWatermark(c), CultureInfo.CurrentUICulture, c.FlowDirection,
                    new Typeface(c.FontFamily, FontStyles.Italic, c.FontWeight, c.FontStretch), c.FontSize, Brushes.Gray, 1.0);
                dc.DrawText(text, new Point(c.Padding.Left + 4, (c.ActualHeight - text.Height) / 2));
            }
        }
    }
}
