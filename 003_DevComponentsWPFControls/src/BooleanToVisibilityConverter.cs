/*
 * Maps a boolean to Visible or Collapsed and back, and the exact parameter string "Inverse" swaps
 * the mapping in both directions.
 */
using System;
using System.Globalization;

using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class BooleanToVisibilityConverter : ValueConverterBase<BooleanToVisibilityConverter>
    {
        public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            return ( ( parameter as string ) != "Inverse" )
                       ? ( ( (bool)value ) ? Visibility.Visible : Visibility.Collapsed )
                       : ( ( (bool)value ) ? Visibility.Collapsed : Visibility.Visible );
        }

        public override object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // Hidden is not Visible, so it converts back to false normally and to true under
            // "Inverse".
            return ( ( parameter as string ) != "Inverse" )
                       ? ( (Visibility)value == Visibility.Visible )
                       : ( (Visibility)value != Visibility.Visible );
        }
    }
}
