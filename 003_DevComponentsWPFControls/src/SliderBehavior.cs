using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
    {
    /// <summary>
    /// Provides attached properties for slider control.
    /// </summary>
    public static class SliderBehavior
        {
        /// <summary>
        /// Property definition for IsMoveToPointEnabled property.
        /// </summary>
        public static readonly DependencyProperty IsMoveToPointEnabledProperty =
            DependencyProperty.RegisterAttached("IsMoveToPointEnabled", typeof(bool), typeof(SliderBehavior),
            new UIPropertyMetadata(false, (s, e) =>
                {
                var slider = (Slider)s;

                if ((bool)e.NewValue)
                    slider.PreviewMouseDown += Slider_PreviewMouseDown;
                else
                    slider.PreviewMouseDown -= Slider_PreviewMouseDown;
                }));


        /// <summary>
        /// Gets whether mouse clicking anywhere on the slider will move the slider thumb to the point immediately.
        /// </summary>
        /// <param name="obj">Slider instance that property will be applied to.</param>
        /// <returns>Property value.</returns>
        public static bool GetIsMoveToPointEnabled(Slider obj)
            {
            return (bool)obj.GetValue(IsMoveToPointEnabledProperty);
            }
        /// <summary>
        /// Sets whether mouse clicking anywhere on the slider will move the slider thumb to the point immediately.
        /// </summary>
        /// <param name="obj">Slider instance that property value will be set on.</param>
        /// <param name="value">Property value.</param>
        public static void SetIsMoveToPointEnabled(Slider obj, bool value)
            {
            obj.SetValue(IsMoveToPointEnabledProperty, value);
            }


        static void Slider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
            {
            // A press on the thumb itself is left to the thumb's normal dragging.
            if (((UIElement)e.OriginalSource).GetVisualParent<Thumb>(null, true, false) != null)
                return;

            if (e.ChangedButton != MouseButton.Left)
                return;

            var slider = (Slider)sender;
            var pos = e.GetPosition(slider);
            SetSliderValueFromMousePosition(slider, pos);
            // After the jump the slider holds the mouse, so dragging goes on updating the value
            // until the left button is released.
            if (slider.CaptureMouse())
                {
                slider.MouseMove += HandleSliderMouseMove;
                slider.MouseLeftButtonUp += HandleSliderMouseUp;
                }
            }


        static void HandleSliderMouseMove(object sender, MouseEventArgs e)
            {
            var slider = (Slider)sender;
            SetSliderValueFromMousePosition(slider, e.GetPosition(slider));
            }

        static void HandleSliderMouseUp(object sender, MouseButtonEventArgs e)
            {
            var slider = (Slider)sender;
            slider.ReleaseMouseCapture();
            slider.MouseMove -= HandleSliderMouseMove;
            slider.MouseLeftButtonUp -= HandleSliderMouseUp;
            }


        /// <summary>
        /// Maps a point to a value in proportion to the width or height less the border; for
        /// example Maximum 100, Minimum 0, X 50 and width 200 give 25.
        /// </summary>
        static void SetSliderValueFromMousePosition(Slider slider, Point pos)
            {
            if (slider.Orientation == Orientation.Horizontal)
                {
                // The result is an offset from Minimum and is added to Minimum when the value is set.
                double v = (slider.Maximum - slider.Minimum) * pos.X;
                v = v / (slider.ActualWidth - slider.BorderThickness.Left - slider.BorderThickness.Right);
                if (slider.IsDirectionReversed)
                    v = slider.Maximum - slider.Minimum - v;

                slider.Value = slider.Minimum + v;
                }
            else
                {
                double v = (slider.Maximum - slider.Minimum) * pos.Y;
                v = v / (slider.ActualHeight - slider.BorderThickness.Top - slider.BorderThickness.Bottom);
                // A vertical slider runs bottom to top by default, so the value is flipped unless
                // direction is reversed.
                if (!slider.IsDirectionReversed)
                    v = slider.Maximum - slider.Minimum - v;

                slider.Value = slider.Minimum + v;
                }
            }
        }
    }
