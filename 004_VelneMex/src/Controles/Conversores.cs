using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace VelneMex.Controles
{
    /// <summary>
    /// Muestra un valor lógico como texto: "Sí" o "No"; vacío si no hay valor.
    /// </summary>
    public class BoolToTextConv : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value == DBNull.Value) return "";
            return System.Convert.ToBoolean(value) ? "Sí" : "No";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>
    /// Muestra una fecha como dd/MM/yyyy, o como HH:mm si el parámetro es "Hora". Un texto se muestra tal cual.
    /// </summary>
    public class DateStrConv : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool Hora = parameter?.ToString() == "Hora";
            if (value is DateTime Fecha) return Fecha.ToString(Hora ? "HH:mm" : "dd/MM/yyyy", culture);
            if (value is TimeSpan Tiempo) return Tiempo.ToString(@"hh\:mm", culture);
            return value == null || value == DBNull.Value ? "" : value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    /// <summary>
    /// Convierte un DataView en la lista de sus filas (DataRowView).
    /// </summary>
    public class DataViewAListConv : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DataView mDataView ? mDataView.Cast<DataRowView>().ToList() : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
