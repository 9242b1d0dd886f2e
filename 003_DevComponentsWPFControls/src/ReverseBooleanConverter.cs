/*
 * Negates a boolean in both directions; the value must be a boxed bool, since null or other types
 * fail the cast.
 */
using System;

using System.Windows;
using System.Globalization;

namespace DevComponents.WPF.Controls
{
    public class ReverseBooleanConverter : ValueConverterBase<ReverseBooleanConverter>
    {
        public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            return !(bool)value;
        }

        public override object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            return !(bool)value;
        }
    }
}
