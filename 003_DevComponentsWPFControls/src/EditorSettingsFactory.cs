using System;
using System.ComponentModel;
using System.Linq;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Makes the default EditorSettings for a property or a type.
    /// </summary>
    public static class EditorSettingsFactory
    {
        /// <summary>
        /// The EditorSettings attribute of the property when it has one, otherwise the default for its type.
        /// </summary>
        public static EditorSettings GetSettings( PropertyDescriptor property )
        {
            var settings = property.GetAttribute<EditorSettings>() ?? GetSettings( property.PropertyType );
            if( settings.PropertyType == null )
                settings.PropertyType = property.PropertyType;
            return settings;
        }

        public static EditorSettings GetSettings( Type type )
        {
            var settings = CreateSettings( type );
            settings.PropertyType = type;
            settings.IsDefaultForType = true;
            return settings;
        }

        private static EditorSettings CreateSettings( Type type )
        {
            var valueType = type.IsNullable() ? Nullable.GetUnderlyingType( type ) : type;

            if( valueType == typeof( bool ) )
                return new BooleanEditorSettings();
            if( valueType.IsEnum )
                return new EnumEditorSettings();
            if( valueType == typeof( DateTime ) )
                return new DateEditorSettings();
            if( valueType == typeof( TimeSpan ) )
                return new TimeOfDayEditorSettings();
            if( valueType == typeof( decimal ) || valueType.IsPrimitive && valueType != typeof( char ) && valueType != typeof( IntPtr ) && valueType != typeof( UIntPtr ) )
                return new NumericEditorSettings();

            var memberType = valueType.IsList() ? valueType.GetCollectionMemberType() : null;
            if( memberType != null && ( memberType.IsPrimitive || memberType == typeof( string ) || memberType == typeof( decimal ) ) )
                return new PrimitiveCollectionEditorSettings();

            return new EditorSettings();
        }
    }
}
