using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VelneMex
{
    /// <summary>
    /// Conversores de fechas para XAML ({x:Static local:CONV_Fecha.toDiaSemana}).
    /// </summary>
    public static class CONV_Fecha
    {
        /// <summary>
        /// Fecha con el formato del parámetro, donde "dddd" es el nombre del día de la semana,
        /// p. ej. 'dddd, {0:d} {0:MMMM}'.
        /// </summary>
        public static readonly IValueConverter toDiaSemana = new DiaSemanaConv();

        private class DiaSemanaConv : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (!(value is DateTime Fecha)) return "";
                string Formato = parameter?.ToString() ?? "{0:d}";
                return string.Format(CultureInfo.CurrentCulture, Formato.Replace("dddd", Fecha.ToString("dddd", CultureInfo.CurrentCulture)), Fecha);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
        }
    }

    /// <summary>
    /// Conversores de códigos a su texto ({x:Static local:CONV_CODE.X}).
    /// </summary>
    public static class CONV_CODE
    {
        public static readonly CodigoATexto CodePermisoTipos = new CodigoATexto();
        public static readonly CodigoATexto CodeCitacionEstado = new CodigoATexto();

        /// <summary>
        /// Muestra el texto de un código según la tabla Textos; un código que no está se muestra tal cual.
        /// </summary>
        public class CodigoATexto : IValueConverter
        {
            public Dictionary<string, string> Textos { get; } = new Dictionary<string, string>();

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                string Codigo = value == null || value == DBNull.Value ? "" : value.ToString();
                return Textos.TryGetValue(Codigo, out string Texto) ? Texto : Codigo;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
        }
    }

    /// <summary>
    /// Conversores a Visibility ({x:Static local:CONV_Visibility.X}).
    /// </summary>
    public static class CONV_Visibility
    {
        /// <summary>
        /// Visible si hay valor (no nulo, vacío, false ni 0); si no, Hidden, para que conserve su sitio.
        /// </summary>
        public static readonly IValueConverter OkAHidden = new OkAHiddenConv();

        private class OkAHiddenConv : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                string Valor = value == null || value == DBNull.Value ? "" : value.ToString();
                bool Ok = Valor != "" && Valor != "0" && !Valor.Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase);
                return Ok ? Visibility.Visible : Visibility.Hidden;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
        }
    }
}
