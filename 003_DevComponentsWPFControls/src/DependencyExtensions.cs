using System.Linq;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public static class DependencyExtensions
    {
        /// <summary>
        /// True when the property has no value of its own on the object; unless localValid, a local binding counts as unset too.
        /// </summary>
        public static bool IsUnsetValue( this DependencyProperty property, DependencyObject obj, bool localValid = false )
        {
            var source = DependencyPropertyHelper.GetValueSource( obj, property );
            return source.BaseValueSource == BaseValueSource.Default
                   || ( !localValid && source.BaseValueSource == BaseValueSource.Local && source.IsExpression );
        }

        /// <summary>
        /// True when the property's value comes from one of the given sources.
        /// </summary>
        public static bool IsUnsetValue( this DependencyProperty property, DependencyObject obj, params BaseValueSource[] unsetSources )
        {
            return unsetSources.Contains( DependencyPropertyHelper.GetValueSource( obj, property ).BaseValueSource );
        }
    }
}
