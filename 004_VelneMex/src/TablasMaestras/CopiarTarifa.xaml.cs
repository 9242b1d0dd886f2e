/*
 * Shows a modal dialog where the user picks another tariff, filtered by permit, and copies its
 * contents into the currently selected tariff. Abre builds the control, hosts it in a BaseModal
 * and reports whether the dialog ended with a true result. On load, the permit combo is filled for
 * the current permit type and preset to the current permit. That fills the grid with that permit's
 * tariffs, minus the destination tariff. Accepting, by button or double-click, takes the selected
 * row as the source, may ask for confirmation, calls DbCore.CopiarTarifa and then runs the base
 * accept handling.
 */
#pragma warning disable 1591

namespace VelneMex.TablasMaestras
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Threading;
    using MahApps.Metro.Controls.Dialogs;
    using System.CodeDom.Compiler;
    using VelneMex.Controles;
    using static VelneMex.Controles.Base;
    using VelneMex.Properties;
    using MahApps.Metro.IconPacks;

    /// <summary>
    /// Lógica de interacción para CopiarTarifa.xaml
    /// </summary>
    public partial class CopiarTarifa : BaseControlModal
    {
        /// <summary>
        /// When true, the warning label stays visible and Aceptar_Click asks for confirmation
        /// before copying. Abre sets it before the dialog is shown.
        /// </summary>
        public bool ConAdvertencia = false;
        public Int32 CodPosSeleccionado = 0;

        public CopiarTarifa()
        {
            InitializeComponent();
            this.Loaded += CopiarTarifa_Loaded;
        }

        /// <summary>
        /// Abre la forma de CopiarTarifa
        /// </summary>
        public static bool Abre(bool ConAdvertencia)
        {
            CopiarTarifa control = new CopiarTarifa();
            BaseModal modal = new BaseModal();

            control.ConAdvertencia = ConAdvertencia;
            var resultado = modal.Abre("Copiar de otra tarifa", control, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.ContentCopy, MahApps.Metro.IconPacks.PackIconMaterialKind.CancelCircleOutline, false);

            // Comparing with true makes any other result, including a null one, count as not
            // accepted.
            return (resultado == true);
        }

        private void CopiarTarifa_Loaded(object sender, RoutedEventArgs e)
        {
            ComboUtils.CargaComboAsync(ComboPermiso, DbCore.getComboPermisos(true, false, BusTarifas.PTiCode), (sender2, e2) =>
            {
                // Selecting the current permit is deferred until the combo has finished loading.
                // The selection handler is then called directly, so the tariff grid is filled for
                // that permit.
                LanzaEnOtroHilo((sender3, e3) =>
                {
                    ComboPermiso.SelectedValue = BusTarifas.PerId;
                    ComboPermiso_SelectionChanged(null, null);
                });
            });

            if (!ConAdvertencia)
            {
                LabelAdvertencia.Visibility = Visibility.Collapsed;
            }
        }

        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected nothing happens and the dialog stays open.
            if (DataGrid1.SelectedItem is DataRowView drv)
            {
                Guid TarIdOrigen = (Guid)drv["TarId"];
                // The destination is the globally selected tariff. The grid hides that tariff, so
                // it cannot be picked as its own source.
                Guid TarIdDestino = DbCore.IdSeleccionado;

                if (ConAdvertencia)
                {
                    // Any answer other than affirmative returns without copying and leaves the
                    // dialog open.
                    if (await Alertas.Pregunta("Copiar de otra tarifa\n¿Está seguro de continuar?", Alertas.TiposPregunta.AceptarCancelar) != MessageDialogResult.Affirmative)
                    {
                        return;
                    }
                }

                DbCore.CopiarTarifa(TarIdOrigen, TarIdDestino);
                // The base accept handling runs only after the copy call has been made.
                base.Aceptar_Click(sender, e);
            }
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        protected void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click goes through the same accept path, including the selection check and
            // the optional confirmation.
            Aceptar_Click(null, null);
        }

        DataTable dt;

        async void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboPermiso.SelectedValue == null)
            {
                return;
            }

            dt = await DbCore.getBusTarifas((Guid)ComboPermiso.SelectedValue, 1);
            // The destination tariff's row is removed only from the local table, which keeps it
            // out of the list of sources.
            if (dt.Select("TarId='" + DbCore.IdSeleccionado.ToString() + "'").Length > 0)
            {
                dt.Rows.Remove(dt.Select("TarId='" + DbCore.IdSeleccionado.ToString() + "'")[0]);
            }

            DataGrid1.ItemsSource = dt.DefaultView;
        }
    }
}

#pragma warning restore 1591
