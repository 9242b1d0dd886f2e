/*
 * Lets the user add a manual charge for the selected student from a modal dialog: Abre hosts the
 * control in a BaseModal and turns its outcome into an integer code. When the dialog loads, it
 * sets defaults, checks privileges and fills the concept combo. Picking a concept fills the name,
 * VAT id and amount. Accept validates the form and records the charge through
 * DbCore.SetCargoInteligente. TienePrivilegoTodo is shared by the combo query, the amount lock and
 * the privilege button, so granting it later reloads the combo and unlocks the amount.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using Fun = VelneMex.Controles.Base.Fun;

namespace VelneMex.Alumnos
{
    public partial class CargoManual
    {
        /// <summary>
        /// Created only when the user lacks the all-concepts privilege, and disabled once that
        /// privilege is granted.
        /// </summary>
        private Button BtnPrivilegio;
        private bool TienePrivilegoTodo;
        private bool FechaCajaManual;

        public CargoManual()
        {
            InitializeComponent();
            Loaded += CargoManual_Loaded;
        }

        /// <summary>
        /// Returns 1 when the dialog was accepted. Returns -1 when it closed because a concept with
        /// vouchers was picked, after telling the user why. Returns 0 for any other cancel.
        /// </summary>
        public static int Abre()
        {
            var control = new CargoManual();
            var ventana = new BaseModal();
            bool? result = ventana.Abre("Cargo manual", control);

            if (result == true)
                return 1;

            if (control.AvisoConcepto)
            {
                control.EnError("Concepto con vales asociados, el cargo debe realizarse en el menú de vales.");
                return -1;
            }

            return 0;
        }

        public DateTime Fecha { get; set; }

        public Guid ConId { get; set; }

        public Guid IvaId { get; set; }

        public string Importe { get; set; }

        public int Unidades { get; set; }

        public string Nombre { get; set; }

        /// <summary>
        /// Set by the concept handler just before it cancels the dialog, so that Abre can tell that
        /// cancel apart from a plain one.
        /// </summary>
        public bool AvisoConcepto { get; set; }

        private void CargoManual_Loaded(object sender, RoutedEventArgs e)
        {
            ComboConcepto.Focus();

            // Default values for the bound fields: today and one unit; the panel's DataContext is
            // set right after so its bindings pick these up.
            Fecha = Ahora.Now;
            Unidades = 1;
            MainPanel.DataContext = this;

            AvisoConcepto = false;

            TienePrivilegoTodo = GetPrivilegio("MovimientosManualesTodos", TiposPrivilegio.Consulta);
            if (!TienePrivilegoTodo)
                BtnPrivilegio = BaseModal.Botonera.AddBoton("Pedir privilegio|Todos los conceptos", MahApps.Metro.IconPacks.PackIconFontAwesomeKind.KeySolid, Privilegio_Click);

            FechaCajaManual = GetPrivilegio("FechaCajaManual", TiposPrivilegio.Consulta);
            // Without this privilege the date picker is hidden, but Comprobacion still reads its
            // value.
            if (!FechaCajaManual)
                CarFecha.Visibility = Visibility.Collapsed;

            CargaCombo();
        }

        private void Privilegio_Click(object sender, RoutedEventArgs e)
        {
            if (PedirPrivilegio("MovimientosManualesTodos", TiposPrivilegio.Consulta))
            {
                // The flag must be set before CargaCombo, because the concept query takes it as an
                // argument and then lists every concept.
                TienePrivilegoTodo = true;
                CargaCombo();
                BtnPrivilegio.IsEnabled = false;

                TextBoxImporte.IsReadOnly = false;
            }
        }

        private void CargaCombo()
        {
            ComboUtils.CargaComboAsync(ComboConcepto, DbCore.getComboConceptosMovimientosManualesAlumno(DbCore.PTiCodeSeleccionado, TienePrivilegoTodo, DbCore.IdSeleccionado, GetPrivilegio("CambiarTarifaAlumnos", TiposPrivilegio.GrabarO)), null, true);
        }

        private void ComboConcepto_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes that leave no data row, such as a cleared combo.
            if (!(ComboConcepto.SelectedItem is DataRowView row))
                return;

            if (ComboConcepto.SelectedValue != null)
            {
                // A concept flagged Aviso cannot be charged here unless DbCore.IsSinVales is set;
                // the dialog is cancelled so that Abre can report it.
                if ((bool)row["Aviso"] && !DbCore.IsSinVales)
                {
                    AvisoConcepto = true;
                    Cancelar_Click(sender, e);
                    return;
                }

                Nombre = row["Display"].ToString();
                TextBoxNombre.Text = Nombre;
                IvaId = (Guid)row["ConIvaId"];
                Importe = Fun.ToDecimal(row["Importe"], 0).ToString();
                TextBoxImporte.Text = Importe.ToString();
                // Users with the all-concepts privilege can always edit the amount. For others it
                // stays locked unless the row's Personalizable column is true; a null value keeps
                // it locked.
                TextBoxImporte.IsReadOnly = !TienePrivilegoTodo;
                if (!TienePrivilegoTodo)
                    if (row["Personalizable"] != DBNull.Value)
                        TextBoxImporte.IsReadOnly = !(bool)row["Personalizable"];
            }
        }

        private async void Comprobacion()
        {
            // Locks the form and the Accept button so the charge cannot be submitted twice; the
            // finally block unlocks them again on every path.
            MainPanel.IsEnabled = false;
            BaseModal.BtnAceptar.IsEnabled = false;

            try
            {
                if (ComboConcepto.SelectedIndex < 0)
                {
                    EnError("Seleccione un concepto");
                    return;
                }
                if (Nombre.Length < 3)
                {
                    EnError("Escriba un descripción");
                    return;
                }
                var fechas = CarFecha.SelectedDateTime.Value;
                // The amount is parsed again from the textbox rather than taken from Importe, and
                // falls back to 0 if it cannot be parsed.
                DbCore.SetCargoInteligente(DbCore.IdSeleccionado, ConId, Guid.Empty, Nombre, Unidades, Fun.ToDecimal(TextBoxImporte.Text, 0), DbCore.SecIdSeleccionada, DbCore.UsuIdSeleccionada, Guid.Empty, Guid.Empty, DbCore.SecSaldAut, fechas, Guid.Empty, Guid.Empty);

                base.Aceptar_Click(null, null);
            }
            catch (Exception ex)
            {
                // Any failure while saving is shown to the user and the dialog stays open.
                EnError(ex.Message);
            }
            finally
            {
                BaseModal.BtnAceptar.IsEnabled = true;
                MainPanel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the alert and re-enables the form only once the alert has been handled.
        /// </summary>
        private async void EnError(string Mensaje)
        {
            await Base.Alertas.Aviso(Mensaje, null, Alertas.Animaciones.Si, false, true);

            BaseModal.BtnAceptar.IsEnabled = true;
            MainPanel.IsEnabled = true;
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            Comprobacion();
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Pushes both textboxes into their bound properties first, so the total uses the
                // values just typed, e.g. 3 units of 12 give 36. If anything throws, the total
                // shows 0.
                TextBoxUnidades.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                TextBoxImporte.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                TextBoxTotal.Text = (Unidades * Fun.ToDecimal(Importe, 0)).ToString();
            }
            catch
            {
                TextBoxTotal.Text = "0";
            }
        }
    }
}
