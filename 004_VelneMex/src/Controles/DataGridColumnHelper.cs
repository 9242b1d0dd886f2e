/*
 * Defines an attached TipoCampo value that XAML can set on DataGrid columns; GDataGrid reads it to
 * choose each column's minimum width, actual width and default display format.
 */
using System.Windows;
using System.Windows.Controls;
namespace VelneMex.Controles
{
    public class DataGridColumnHelper
    {
        /// <summary>
        /// Columns that set nothing report Medio.
        /// </summary>
        public static readonly DependencyProperty TipoCampoProperty =
                 DependencyProperty.RegisterAttached("TipoCampo", typeof(TipoCampos), typeof(DataGridColumnHelper),
                 new UIPropertyMetadata(TipoCampos.Medio));

    [AttachedPropertyBrowsableForType(typeof(DataGridColumn))]
    [AttachedPropertyBrowsableForType(typeof(DataGridTextColumn))]
    public static TipoCampos GetTipoCampo(DependencyObject obj)
        {
            return (TipoCampos)obj.GetValue(TipoCampoProperty);
        }

        public static void SetTipoCampo(DependencyObject obj, TipoCampos value)
        {
            obj.SetValue(TipoCampoProperty, value);
        }
    }
}
