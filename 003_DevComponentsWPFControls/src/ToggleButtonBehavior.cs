using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
    {
    /// <summary>
    /// Provides attached properties for ToggleButton.
    /// </summary>
    public static class ToggleButtonBehavior
        {
        /// <summary>
        /// Property definition for InterceptClick attached property.
        /// </summary>
        public static readonly DependencyProperty InterceptClickProperty =
        DependencyProperty.RegisterAttached("InterceptClick", typeof(bool), typeof(ToggleButtonBehavior),
            new UIPropertyMetadata(false, (s, e) =>
                {
                var tb = (ToggleButton)s;

                if ((bool)e.NewValue)
                    tb.PreviewMouseLeftButtonDown += ToggleButton_PreviewMouseLeftButtonDown;
                else
                    tb.PreviewMouseLeftButtonDown -= ToggleButton_PreviewMouseLeftButtonDown;
                }));

        /// <summary>
        /// Gets value indicating whether ToggleButton will switch state on mouse down event. This property can be used to change the initial state of the object.
        /// </summary>
        /// <param name="obj"> ToggleButton object that property will be applied to. </param>
        /// <returns> Property value.</returns>
        public static bool GetInterceptClick(ToggleButton obj)
            {
            return (bool)obj.GetValue(InterceptClickProperty);
            }

        /// <summary>
        /// Sets value indicating whether ToggleButton will switch state on mouse down event. This property can be used to change the initial state of the object.
        /// </summary>
        /// <param name="obj">ToggleButton object that property value will be set on.</param>
        /// <param name="value">Property value.</param>
        public static void SetInterceptClick(ToggleButton obj, bool value)
            {
            obj.SetValue(InterceptClickProperty, value);
            }


        /// <summary>
        /// The check state flips on the press itself, and handling the event stops the button's own
        /// click from flipping it back.
        /// </summary>
        static void ToggleButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
            var btn = (ToggleButton)sender;
            btn.IsChecked = !btn.IsChecked;
            e.Handled = true;
            }
        }
    }
