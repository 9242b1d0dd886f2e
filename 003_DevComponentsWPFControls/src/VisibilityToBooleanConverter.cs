/*
 * Treats only Collapsed as false, so Hidden converts to true; converting back gives Visible for
 * true and Collapsed for false, never Hidden.
 */
using System;
using System.Globalization;

using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class VisibilityToBooleanConverter : ValueConverterBase<VisibilityToBooleanConverter>
    {
        public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            return !( (Visibility)value == Visibility.Collapsed );
        }

        public override object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            return ( (bool)value ) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
