using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DevComponents.WPF.Controls
{
    public static class TypeExtensions
    {
        /// <summary>
        /// True for Nullable&lt;T&gt;.
        /// </summary>
        public static bool IsNullable( this Type type )
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof( Nullable<> );
        }

        /// <summary>
        /// The value a field of this type starts with: null for reference and nullable types.
        /// </summary>
        public static object DefaultValue( this Type type )
        {
            return type.IsValueType && !type.IsNullable() ? Activator.CreateInstance( type ) : null;
        }

        /// <summary>
        /// True when the value is a defined member of the enum type, or a combination of its flags.
        /// </summary>
        public static bool IsValidEnumValue( this Type enumType, object value )
        {
            if( enumType.IsNullable() )
                enumType = Nullable.GetUnderlyingType( enumType );
            if( value == null || !enumType.IsEnum )
                return false;
            if( value is string )
                return Enum.IsDefined( enumType, value );
            if( value.GetType() != enumType && value.GetType().IsEnum )
                return false;
            var enumValue = Enum.ToObject( enumType, value );
            if( Enum.IsDefined( enumType, enumValue ) )
                return true;
            // a flags combination has no name of its own but formats as a list of names
            return enumType.IsDefined( typeof( FlagsAttribute ), false ) && !char.IsDigit( enumValue.ToString()[ 0 ] ) && enumValue.ToString()[ 0 ] != '-';
        }

        /// <summary>
        /// True for types that hold a list of items (IList), arrays included.
        /// </summary>
        public static bool IsList( this Type type )
        {
            return typeof( IList ).IsAssignableFrom( type )
                   || type.GetInterfaces().Concat( new[] { type } ).Any( i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof( IList<> ) );
        }

        /// <summary>
        /// True for types that hold a counted set of items (ICollection or ICollection&lt;T&gt;).
        /// </summary>
        public static bool IsCollection( this Type type )
        {
            return typeof( ICollection ).IsAssignableFrom( type )
                   || type.GetInterfaces().Concat( new[] { type } ).Any( i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof( ICollection<> ) );
        }

        /// <summary>
        /// True for enumerable types other than string.
        /// </summary>
        public static bool IsEnumerable( this Type type )
        {
            return type != typeof( string ) && typeof( IEnumerable ).IsAssignableFrom( type );
        }

        /// <summary>
        /// The item type of an array or a generic collection, or null when it cannot be told.
        /// </summary>
        public static Type GetCollectionMemberType( this Type type )
        {
            if( type.IsArray )
                return type.GetElementType();
            var enumerable = type.GetInterfaces().Concat( new[] { type } )
                                 .FirstOrDefault( i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof( IEnumerable<> ) );
            return enumerable != null ? enumerable.GetGenericArguments()[ 0 ] : null;
        }
    }
}
