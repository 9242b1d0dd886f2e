using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines the converter that transposes the orientation of a LinearGradientBrush.
    /// </summary>
    public class ReverseBrushOrientationValueConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value produced by the binding source.</param><param name="targetType">The type of the binding target property.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a LinearGradientBrush passes through unchanged.
            return ReverseBrush(value as LinearGradientBrush) ?? value;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value that is produced by the binding target.</param><param name="targetType">The type to convert to.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ReverseBrush(value as LinearGradientBrush) ?? value;
        }

        private static object ReverseBrush(LinearGradientBrush brush)
        {
            if (brush == null)
            {
                return null;
            }

            // The brush is cloned so the bound or frozen original is never changed.
            var transposed = brush.Clone();
            var startPoint = brush.StartPoint;
            // Swapping X and Y reflects the gradient across the diagonal; a horizontal (0,0)-(1,0)
            // gradient becomes vertical (0,0)-(0,1). Applying it twice restores the original, so
            // ConvertBack uses the same step.
            transposed.StartPoint = new Point(startPoint.Y, startPoint.X);
            var endPoint = brush.EndPoint;
            transposed.EndPoint = new Point(endPoint.Y, endPoint.X);
            return transposed;
        }
    }
}
