using System;
using System.Windows;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.Alumnos
{
    /// <summary>
    /// Edición de un cargo o pago de la ficha económica: descripción, fecha y, en los pagos, la
    /// forma de pago.
    /// </summary>
    public partial class ModalMovimiento : BaseControlModal
    {
        public ModalMovimiento()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Devuelve { descripción, fecha, FPaId, fecha } en texto, vacío lo que no cambia, o null si se
        /// cancela; la cuarta, no vacía, pide recargar los movimientos (cambian de fecha). Un cargo
        /// facturado no cambia de fecha. MovId, MovConId y SecId identifican el movimiento en la
        /// llamada; el que graba es quien llama.
        /// </summary>
        public static string[] Abre(bool IsPag, bool IsArqMov, bool IsFacCargo, string Nombre, DateTime Fecha, object FPaId, Guid MovId, Guid MovConId, Guid SecId)
        {
            var v = new ModalMovimiento();
            v.TextBoxNombre.Text = Nombre;
            v.DatePickerFecha.SelectedDate = Fecha;
            v.DatePickerFecha.IsEnabled = !IsFacCargo;
            v.LabelPago.Visibility = v.ComboPago.Visibility = IsPag ? Visibility.Visible : Visibility.Collapsed;
            if (IsPag)
                ComboUtils.CargaComboAsync(v.ComboPago, DbCore.getComboPagoFormas(true, true, false), (b, c) => v.ComboPago.SelectedValue = FPaId, false);
            if (new BaseModal().Abre(IsArqMov ? "Movimiento arqueado" : "Movimiento", v) != true)
                return null;
            string fecha = v.DatePickerFecha.SelectedDate == null || v.DatePickerFecha.SelectedDate.Value.Date == Fecha.Date ? string.Empty : v.DatePickerFecha.SelectedDate.Value.ToString();
            return new string[]
            {
                v.TextBoxNombre.Text,
                fecha,
                v.ComboPago.SelectedValue is Guid g ? g.ToString() : Guid.Empty.ToString(),
                fecha
            };
        }
    }
}
