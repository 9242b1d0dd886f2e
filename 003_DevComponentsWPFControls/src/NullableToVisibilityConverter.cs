/*
 * Maps null to Collapsed and any other value to Visible, reversed by the exact parameter
 * "Inverse"; values such as 0 or an empty string count as non-null.
 */
using System;
using System.Globalization;

using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class NullableToVisibilityConverter : ValueConverterBase<NullableToVisibilityConverter>
    {
        public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            return ( ( parameter as string ) != "Inverse" )
                       ? ( value == null ? Visibility.Collapsed : Visibility.Visible )
                       : ( value == null ? Visibility.Visible : Visibility.Collapsed );
        }
    }
}
