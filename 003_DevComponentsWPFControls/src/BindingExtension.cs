using System.Windows;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    public static class BindingExtension
    {
        public static BindingExpressionBase Bind( this DependencyObject target, DependencyProperty property, object source, DependencyProperty sourceProperty, BindingMode mode = BindingMode.Default, IValueConverter converter = null )
        {
            return Bind( target, property, source, new PropertyPath( sourceProperty ), mode, converter );
        }

        public static BindingExpressionBase Bind( this DependencyObject target, DependencyProperty property, object source, string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null )
        {
            return Bind( target, property, source, new PropertyPath( path ), mode, converter );
        }

        static BindingExpressionBase Bind( DependencyObject target, DependencyProperty property, object source, PropertyPath path, BindingMode mode, IValueConverter converter )
        {
            var binding = new Binding { Source = source, Path = path, Mode = mode, Converter = converter };
            return BindingOperations.SetBinding( target, property, binding );
        }
    }
}
