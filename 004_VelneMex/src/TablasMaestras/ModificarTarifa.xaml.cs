/*
 * Modal dialog that changes prices in bulk, through one database call, from an origin amount to a
 * destination amount for a chosen concept, narrowed by optional filters. When the control loads,
 * the filter combos are filled for the permit type held in BusTarifas. Accept parses both prices,
 * requires a concept and a positive destination, and asks for confirmation because the change
 * cannot be undone. It then runs the update, reports the count, and notifies ClienteTarifaLineas
 * listeners when at least one price changed.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Alertas;
using static VelneMex.Controles.Base;

using TorleLio;

using MahApps.Metro.Controls.Dialogs;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para ModificarTarifa.xaml
    /// </summary>
    public partial class ModificarTarifa : BaseControlModal
    {
        public int CodPosSeleccionado = 0;
        public ModificarTarifa()
        {
            InitializeComponent();
            this.Loaded += ModificarTarifa_Loaded;
        }

        #region Miembros de PopUp

        public static bool Abre()
        {
            // Returns true only when the modal result is true; a null or false result gives false.
            return new VelneMex.Controles.BaseModal().Abre("Modificación precios", new TablasMaestras.ModificarTarifa(), null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.Check, MahApps.Metro.IconPacks.PackIconMaterialKind.Close) == true;
        }

        private void ModificarTarifa_Loaded(object sender, RoutedEventArgs e)
        {
            // The second radio button's label carries the permit type name.
            Radio2.Content = "Alumnos " + BusTarifas.PTiNombre;
            ComboUtils.CargaComboAsync(ComboPermiso, DbCore.getComboPermisos(true, false, BusTarifas.PTiCode));
            ComboUtils.CargaComboAsync(ComboGrupo, DbCore.getComboGrupoClientes(true, false));
            ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTipos(true, false, BusTarifas.PTiCode));
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true));
            ComboUtils.CargaComboAsync(ComboConcepto, DbCore.getComboConceptos(true, false, BusTarifas.PTiCode));
        }

        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            decimal OrigenPrecio;
            decimal DestinoPrecio;
            try
            {
                // Dots are turned into commas and read under the comma-decimal es-ES culture, so
                // both decimal separators parse whatever the thread culture. Any parse failure,
                // including empty text, is reported as missing prices.
                OrigenPrecio = Convert.ToDecimal(TextOrigenPrecio.Text.Replace(".", ","), System.Globalization.CultureInfo.GetCultureInfo("es-ES"));
                DestinoPrecio = Convert.ToDecimal(TextDestinoPrecio.Text.Replace(".", ","), System.Globalization.CultureInfo.GetCultureInfo("es-ES"));
            }
            catch
            {
                Alertas.Aviso("Los precios son obligatorios");
                return;
            }

            // The concept is required because it is cast to Guid for the update.
            if (ComboConcepto.SelectedValue == null)
            {
                Alertas.Aviso("El concepto es obligatorio");
                return;
            }

            // Only the destination must be positive; an origin of 0 or less still passes.
            if (DestinoPrecio <= 0)
            {
                Alertas.Aviso("Precio incorrecto");
                return;
            }

            // Nothing changes unless the user answers Affirmative.
            if (await Alertas.Pregunta("Modificación precios" + "\n" + "Este proceso no es reversible, asegurase que todo es correcto" + "\n" + "¿Está seguro de continuar?", TiposPregunta.AceptarCancelar) != MessageDialogResult.Affirmative)
                return;

            // With Radio2 checked, Guid.Empty is passed in place of DbCore.IdSeleccionado. The
            // other combos are passed as raw SelectedValue, which may be null.
            int Resultado = DbCore.ModificarPrecios(
                OrigenPrecio,
                DestinoPrecio,
                (Guid)ComboConcepto.SelectedValue,
                (bool)Radio2.IsChecked ? Guid.Empty : DbCore.IdSeleccionado,
                ComboTipo.SelectedValue,
                ComboSeccion.SelectedValue,
                ComboPermiso.SelectedValue,
                ComboGrupo.SelectedValue);

            await Alertas.Aviso(Resultado.ToString() + " precios modificados");

            // The notification is sent only when at least one price was modified.
            if ( Resultado > 0)
                NotificarDatosGuardados(Resultado, new List<string>() { "ClienteTarifaLineas" });

            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        #endregion

        protected void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the grid runs the same accept path, with a null sender and null
            // event args.
            this.Aceptar_Click(null, null);
        }
    }
}
