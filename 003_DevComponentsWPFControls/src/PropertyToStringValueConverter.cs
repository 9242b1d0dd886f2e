using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Converts a value to an editor's text and back; the parameter is the EditingContentControl or PropertyGridProperty.
    /// </summary>
    public class PropertyToStringValueConverter : IValueConverter
    {
        public virtual object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            if( value == null )
                return string.Empty;

            var format = GetStringFormat( parameter );
            var formattable = value as IFormattable;
            if( !string.IsNullOrEmpty( format ) && formattable != null )
                return formattable.ToString( format, culture );

            var converter = TypeDescriptor.GetConverter( value );
            return converter.CanConvertTo( typeof( string ) ) ? converter.ConvertToString( null, culture, value ) : value.ToString();
        }

        public virtual object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            var type = GetPropertyType( parameter ) ?? targetType;
            var text = value as string;
            if( text == null || type == null || type == typeof( object ) || type == typeof( string ) )
                return value;

            if( text.Length == 0 && ( !type.IsValueType || type.IsNullable() ) )
                return null;

            var converter = TypeDescriptor.GetConverter( type );
            return converter.CanConvertFrom( typeof( string ) ) ? converter.ConvertFromString( null, culture, text ) : value;
        }

        private static string GetStringFormat( object parameter )
        {
            var editor = parameter as EditingContentControl;
            if( editor == null )
                return null;
            return editor.ContentStringFormat ?? ( editor.EditorSettings != null ? editor.EditorSettings.StringFormat : null );
        }

        private static Type GetPropertyType( object parameter )
        {
            var editor = parameter as EditingContentControl;
            if( editor != null )
                return editor.EditorSettings != null ? editor.EditorSettings.PropertyType : null;

            var property = parameter as PropertyGridProperty;
            return property != null ? property.PropertyType : null;
        }
    }
}
