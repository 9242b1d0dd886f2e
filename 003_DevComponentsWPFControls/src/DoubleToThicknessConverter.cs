/*
 * Builds a Thickness from a double for bindings; the converter parameter picks the sides that get
 * the value, supplies a Thickness or Thickness string to scale, or negates the value with a
 * leading minus.
 */
using System;
using System.Globalization;

using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class DoubleToThicknessConverter : ValueConverterBase<DoubleToThicknessConverter>
    {
        public override object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // A null value yields a zero Thickness; any other value must be a boxed double, or the
            // cast throws.
            if( value == null )
                return default( Thickness );

            var thickness = (double)value;
            var stringValue = parameter as string;

            if( string.IsNullOrEmpty( stringValue ) )
            {
                // With no string parameter, a Thickness parameter is scaled per side, e.g. value 2
                // with (1,0,1,0) gives (2,0,2,0); otherwise every side gets the value.
                var parameterThickness = parameter as Thickness?;
                return parameterThickness == null ? new Thickness( thickness ) : new Thickness( parameterThickness.Value.Left * thickness, parameterThickness.Value.Top * thickness, parameterThickness.Value.Right * thickness, parameterThickness.Value.Bottom * thickness );
            }

            if( stringValue[ 0 ] == '-' )
            {
                if( stringValue.Length == 1 )
                    return new Thickness( -thickness );

                int i;
                // A minus before a non-digit, as in "-Top", is stripped and negates the value, so
                // 5 gives (0,-5,0,0); before a digit, as in "-1,2", it stays for
                // ThicknessConverter to read as a negative number.
                if( !int.TryParse( stringValue.Substring( 1, 1 ), out i ) )
                {
                    stringValue = stringValue.Remove( 0, 1 );
                    thickness = -thickness;
                }
            }

            switch( stringValue )
            {
                case "Top":
                    return new Thickness( 0, thickness, 0, 0 );
                case "Left":
                    return new Thickness( thickness, 0, 0, 0 );
                case "Right":
                    return new Thickness( 0, 0, thickness, 0 );
                case "Bottom":
                    return new Thickness( 0, 0, 0, thickness );
                default:
                    // Other strings are parsed as invariant Thickness text and scaled, e.g. "1,0"
                    // with value 3 gives (3,0,3,0); unparseable text falls back to a uniform
                    // Thickness.
                    try
                    {
                        var par = (Thickness)new ThicknessConverter().ConvertFromInvariantString( stringValue );
                        return new Thickness( par.Left * thickness, par.Top * thickness, par.Right * thickness, par.Bottom * thickness );
                    }
                    catch( Exception )
                    {
                        return new Thickness( thickness );
                    }
            }
        }
    }
}
