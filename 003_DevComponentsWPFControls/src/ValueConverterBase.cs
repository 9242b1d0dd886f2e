using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Base of the converters: usable as a markup extension, which hands out the shared Default instance.
    /// </summary>
    public abstract class ValueConverterBase<T> : MarkupExtension, IValueConverter where T : ValueConverterBase<T>, new()
    {
        public static readonly T Default = new T();

        public abstract object Convert( object value, Type targetType, object parameter, CultureInfo culture );

        public virtual object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue( IServiceProvider serviceProvider )
        {
            return Default;
        }
    }
}
