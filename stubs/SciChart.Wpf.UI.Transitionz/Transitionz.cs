// Stand-in for SciChart.Wpf.UI.Transitionz: the attached Visibility sets the element's visibility and, with Opacity params on Visibility, fades it in.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace SciChart.Wpf.UI.Transitionz
{
    public enum TransitionOn
    {
        Visibility
    }

    public class OpacityParams : MarkupExtension
    {
        public double From { get; set; }
        public double To { get; set; }
        public double Duration { get; set; }
        public TransitionOn TransitionOn { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) => this;
    }

    public static class Transitionz
    {
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.RegisterAttached("Opacity", typeof(OpacityParams), typeof(Transitionz));
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.RegisterAttached("Visibility", typeof(Visibility), typeof(Transitionz),
                new PropertyMetadata(Visibility.Visible, OnVisibilityChanged));

        public static OpacityParams GetOpacity(DependencyObject d) => (OpacityParams)d.GetValue(OpacityProperty);
        public static void SetOpacity(DependencyObject d, OpacityParams value) => d.SetValue(OpacityProperty, value);
        public static Visibility GetVisibility(DependencyObject d) => (Visibility)d.GetValue(VisibilityProperty);
        public static void SetVisibility(DependencyObject d, Visibility value) => d.SetValue(VisibilityProperty, value);

        private static void OnVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element)) return;
            var visibility = (Visibility)e.NewValue;
            element.Visibility = visibility;
            var fade = GetOpacity(d);
            if (visibility == Visibility.Visible && fade != null)
                element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(fade.From, fade.To, TimeSpan.FromMilliseconds(fade.Duration)));
        }
    }
}
