/*
 * Reads one side of a Thickness as a double, chosen by the parameter "Left", "Top", "Right" or
 * "Bottom".
 */
using System;
using System.Globalization;

using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class ThicknessToDoubleConverter : ValueConverterBase<ThicknessToDoubleConverter>
    {
        public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            var thickness = (Thickness)value;
            var stringParameter = parameter as string;

            if( stringParameter != null )
            {
                // Matching is case-sensitive, and a null, unknown or non-string parameter falls
                // through to Left, e.g. "top" on (1,2,3,4) returns 1.
                switch( stringParameter )
                {
                    case "Left":
                        return thickness.Left;
                    case "Top":
                        return thickness.Top;
                    case "Right":
                        return thickness.Right;
                    case "Bottom":
                        return thickness.Bottom;
                }
            }

            return thickness.Left;
        }
    }
}
