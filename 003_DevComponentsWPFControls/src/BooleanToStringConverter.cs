/*
 * Maps a boolean to display text for a binding and back, with the converter parameter choosing
 * "Yes"/"No" wording over the Boolean.TrueString and FalseString words.
 */
using System;

using System.Windows;
using System.Globalization;

namespace DevComponents.WPF.Controls
{
    public class BooleanToStringConverter : ValueConverterBase<BooleanToStringConverter>
    {
        public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // Any parameter containing Y in any case, such as "YesNo" or "y", picks Yes/No; a
            // non-string parameter throws on the cast.
            var yesno = parameter != null && ( (string)parameter ).IndexOf( "Y", StringComparison.OrdinalIgnoreCase ) >= 0;
            return ( (bool)value ) ? yesno ? "Yes" : Boolean.TrueString : yesno ? "No" : Boolean.FalseString;
        }

        public override object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            var stringValue = (string)value;
            // The comparison is ordinal and case-sensitive, so only "True" or "Yes" give true,
            // while "yes", "true" or null give false.
            return ( stringValue == Boolean.TrueString || stringValue == "Yes" );
        }
    }
}
