using System.ComponentModel;
using System.Linq;

namespace DevComponents.WPF.Controls
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Reads a dotted property path ("Address.City") from the object; null when a step is missing or null.
        /// </summary>
        public static object GetPropertyValue( this object source, string path )
        {
            if( string.IsNullOrEmpty( path ) )
                return source;

            foreach( var name in path.Split( '.' ) )
            {
                if( source == null )
                    return null;
                var property = TypeDescriptor.GetProperties( source )[ name ];
                if( property == null )
                    return null;
                source = property.GetValue( source );
            }

            return source;
        }
    }

    public static class PropertyDescriptorExtensions
    {
        public static T GetAttribute<T>( this PropertyDescriptor property ) where T : System.Attribute
        {
            return property.Attributes.OfType<T>().FirstOrDefault();
        }
    }
}
