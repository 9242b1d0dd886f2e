/*
 * Shows a client's invoices, their VAT breakdown and totals, and the client's charges that have
 * not been invoiced, and lets the user view, emit, delete or print an invoice or build a new one
 * from marked charges. The client id is copied from DbCore.IdSeleccionado when the page is
 * constructed, used for every load, and written back when the page unloads. OnLoaded builds the
 * two button bars only on the first load and then defers to the base class. Every invoice and
 * charge action that opens a dialog or changes data calls OnLoaded again when it finishes. The
 * FraBorrador flag of the selected invoice decides which buttons show and which actions are
 * allowed.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Facturas;
using VelneMex.Impresion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Alumnos
{
    public partial class Facturas : BaseDetalle
    {
        /// <summary>
        /// Assigned on the first OnLoaded and then shown or hidden by DataGrid1_SelectionChanged,
        /// depending on whether the selected invoice is a draft.
        /// </summary>
        protected Button BtnBajaFac;
        protected Button BtnEmitirFac;
        protected Button BtnImprimirFac;
        private DataTable dtCargos;
        private Guid TempIdSeleccionado = Guid.Empty;

        public Facturas()
        {
            InitializeComponent();
            this.Tabla = "Clientes";
            this.IsEnabledChanged += Facturas_IsEnabledChanged;
            this.conBtnImprimir = false;
            // The id is copied here so that a later change to the shared DbCore.IdSeleccionado
            // does not change which client this page loads. OnUnloaded restores it.
            TempIdSeleccionado = DbCore.IdSeleccionado;
        }

        private void Facturas_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any change to IsEnabled is reverted, so the page itself stays enabled. Read-only
            // behaviour is handled in SoloLectura_Change instead.
            this.IsEnabled = true;
        }

        protected override void SoloLectura_Change()
        {
            // Opacity is kept at 1 so that read-only mode does not dim the page. Only the charges
            // panel is locked, so the invoice buttons stay usable.
            this.Opacity = 1;
            PanelCargos.IsEnabled = !SoloLectura;
        }

        protected override async Task OnLoaded()
        {
            // The handlers call OnLoaded again after each action, and this guard keeps the buttons
            // from being added a second time.
            if (!this.PrimerLoaded)
            {
                // Sólo si tiene privilegios muestra detalles
                if (!GetPrivilegio("AlumnoFacturasTotal", TiposPrivilegio.Escritura))
                {
                    this.DataGridIva.Visibility = Visibility.Collapsed;
                    this.DataGridTotal.Visibility = Visibility.Collapsed;
                }

                BotoneraFacturas.Clear();
                // A button with no handler acts as the bar's caption. The trailing spaces pad it
                // away from the real buttons.
                BotoneraFacturas.AddBoton("Facturas   ");
                BotoneraFacturas.AddBoton("Ver", MahApps.Metro.IconPacks.PackIconEntypoKind.ZoomIn, Ver_Click);
                BtnBajaFac = BotoneraFacturas.AddBoton("Eliminar", MahApps.Metro.IconPacks.PackIconMaterialKind.TrashCanOutline, Eliminar_Click);
                BtnEmitirFac = BotoneraFacturas.AddBoton("Emitir", MahApps.Metro.IconPacks.PackIconMaterialKind.FilePdfBox, Emitir_Click);
                BtnImprimirFac = BotoneraFacturas.AddBoton("Imprimir", MahApps.Metro.IconPacks.PackIconModernKind.Print, Imprimir_Click);

                BotoneraCargos.Clear();
                BotoneraCargos.AddBoton("Movimientos sin facturar   ");
                BotoneraCargos.AddBoton("Marcar todo", MahApps.Metro.IconPacks.PackIconMaterialKind.Select, Todo_Click);
                BotoneraCargos.AddBoton("Facturar", MahApps.Metro.IconPacks.PackIconEntypoKind.AddToList, Facturar_Click);
            }
            await base.OnLoaded();
        }

        protected override async Task OnUnloaded()
        {
            DbCore.IdSeleccionado = TempIdSeleccionado;
            await base.OnUnloaded();
        }

        protected override async Task CargaDatos()
        {
            this.EnCargaDatos = true;

            BotoneraCargos.IsEnabled = false;

            DataSet ds = await DbCore.getBusFacturas(this.TempIdSeleccionado);

            // Three tables are expected, in order: invoices, VAT lines and totals. With fewer, the
            // page is cleared through SinSeleccion and the charges bar is re-enabled.
            if (ds.Tables != null && ds.Tables.Count >= 3)
            {
                this.DataGrid1.DataContext = ds.Tables[0];
                this.DataGridIva.DataContext = ds.Tables[1].DefaultView;
                this.DataGridTotal.DataContext = ds.Tables[2];
                // Selects the first totals row, so it is highlighted as soon as the data appears.
                this.DataGridTotal.SelectedIndex = 0;

                TextBoxObjetivo.Text = (await DbCore.getDatosFacturacion(TempIdSeleccionado)).ToString();

                // The charge rows come back bound through DefaultView, so toggling _Selected in
                // the grid writes straight into dtCargos.
                dtCargos = await DbCore.getAlumnosCargosSinFacturar(TempIdSeleccionado);
                DataGridCargos.DataContext = dtCargos.DefaultView;
                BotoneraCargos.IsEnabled = true;

                this.EnCargaDatos = false;
            }
            else
            {
                BotoneraCargos.IsEnabled = true;
                this.EnCargaDatos = false;
                this.SinSeleccion();
            }
        }

        protected override async Task<bool> NuevosDatos()
        {
            return await base.NuevosDatos();
        }

        /// <summary>
        /// No combos to load and nothing to save here: each change is made through dialogs or
        /// direct DbCore calls, so GrabaDatos always reports success.
        /// </summary>
        protected override async Task CargaCombos()
        {
        }

        protected override bool GrabaDatos()
        {
            return true;
        }

        private void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared, SelectedItem is not a row, and the buttons keep their
            // previous visibility.
            if (this.DataGrid1.SelectedItem is DataRowView d)
            {
                // Example: for a draft row, Eliminar and Emitir are shown and Imprimir is hidden.
                // For an emitted row, it is the other way round.
                this.BtnBajaFac.Visibility = Fun.BoolToVisibility((bool)d["FraBorrador"]);
                this.BtnEmitirFac.Visibility = Fun.BoolToVisibility((bool)d["FraBorrador"]);
                this.BtnImprimirFac.Visibility = Fun.BoolToVisibility(!(bool)d["FraBorrador"]);
            }
        }

        private async void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.DataGrid1.SelectedItem is DataRowView d)
            {
                try
                {
                    // The static TabFacturas settings are set before the modal opens, so the modal
                    // treats the invoice as an income invoice of type Factura.
                    TabFacturas.EsIngresos = true;
                    TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;
                    ModalDetFacturas.Abre((Guid)d["FraId"], null, d);
                }
                finally
                {
                    // Because this runs in finally, the page is refreshed and the tab names are
                    // updated even if the modal throws.
                    await OnLoaded();
                    FindParentBaseTab()?.ActualizaNombreTabs();
                }
            }
            else
            {
                Alertas.Toast("Por favor seleccione una factura.", ToastTipos.Info);
            }
        }

        private async void Emitir_Click(object sender, RoutedEventArgs e)
        {
            if (DataGrid1.SelectedItem is DataRowView dr)
            {
                // Only drafts can be emitted. For an invoice that is already emitted, the handler
                // shows a warning and returns before anything is disabled.
                if (!(bool)dr["FraBorrador"])
                {
                    Alertas.Toast("La factura ya está emitida.", ToastTipos.Warning);
                    return;
                }
                // The base Botonera is disabled while the dialogs run and re-enabled in finally on
                // every path.
                Botonera.IsEnabled = false;
                try
                {
                    if (await Alertas.Pregunta("¿Desea emitir esta factura?", Alertas.TiposPregunta.AceptarCancelar) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                    {
                        var lista = new List<Guid>() { (Guid)dr["FraId"] };
                        // The earliest allowed date is the latest invoice date found for this
                        // series and section. If SqlDateTime.MinValue comes back, as when there is
                        // no prior invoice, the date falls back to today.
                        DateTime FechaMin = await DbCore.getMaxFechaFacturaAsync((Guid)dr["FraFrSId"], false, (Guid)dr["FraSecId"]);
                        if (FechaMin == System.Data.SqlTypes.SqlDateTime.MinValue.Value) FechaMin = Ahora.Today;
                        // A null result means the calendar was dismissed, and nothing is emitted.
                        DateTime? Fecha = Calendario.Abre(FechaMin);
                        if (Fecha.HasValue)
                        {
                            // Both bounds are inclusive. Example: if the last invoice in the
                            // series is three days old, any date from that day up to today is
                            // accepted, and a date in the future is rejected.
                            if (Fecha < FechaMin || Fecha > Ahora.Today)
                            {
                                await Alertas.Aviso("Fecha factura incorrecta, rango admitido de " + FechaMin.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " a " + Ahora.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " incluidos.");
                                return;
                            }
                            // The notification is sent only when EmitirFacturas returns true for
                            // this one-invoice list.
                            if (DbCore.EmitirFacturas(DbCore.BBDD, lista, (Guid)dr["FraFrSId"], "Fra", Fecha))
                            {
                                NotificarDatosGuardados(1, new List<string>() { "Fracab" }, true);
                            }
                        }
                    }
                    // This return inside try still runs finally, and it keeps execution from
                    // falling through to the "select an invoice" toast below.
                    return;
                }
                finally
                {
                    Botonera.IsEnabled = true;
                    await OnLoaded();
                }
            }
            Alertas.Toast("Por favor seleccione una factura.", ToastTipos.Info);
        }

        protected async void Eliminar_Click(object sender, RoutedEventArgs e)
        {
            if (DataGrid1.SelectedItem is DataRowView dr)
            {
                if (!(bool)dr["FraBorrador"])
                {
                    Alertas.Toast("La facturas emitidas no se pueden borrar.", ToastTipos.Warning);
                    return;
                }
                Botonera.IsEnabled = false;
                try
                {
                    string s = "¿Está seguro de querer ELIMINAR la factura?\n\n(No podrá revertir esta acción)";
                    // There are three delete paths. A rectified original removes its dependants
                    // with itself. An invoice made by cancelling or rectifying another (FraIdRect
                    // and FraTipoFac set) first resets the original's flags. Any other draft is
                    // deleted on its own.
                    if ((bool)dr["FraRectificada"] == true)
                    {
                        s = "¿Está seguro de querer ELIMINAR la factura rectificada y sus dependientes?\n\n(No podrá revertir esta acción)";
                        if (await Alertas.Pregunta(s, Alertas.TiposPregunta.AceptarCancelar) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                        {
                            // Dependent rows are deleted first, before the invoice itself.
                            await DbCore.delRow("Fracab", (Guid)dr["FraId"], "FraIdRect");
                            await DbCore.delRow("Fracab", (Guid)dr["FraId"], "FraId");
                            NotificarDatosGuardados(1, new string[] { "Fracab" });
                        }
                    }
                    else if (!Fun.IsNullOrDbNull(dr["FraIdRect"]) && !Fun.IsNullOrDbNull(dr["FraTipoFac"]))
                    {
                        // FraTipoFac "AN" marks the result of a cancellation. Any other value is
                        // treated as a rectification, both in the prompt text and in which flag is
                        // reset on the original.
                        if (dr["FraTipoFac"].ToString() == "AN")
                            s = "¿Está seguro de querer ELIMINAR la factura resultado de una anulación (" + dr["FraTipoFac"].ToString() + ") y sus dependientes?\n\n(No podrá revertir esta acción)";
                        else
                            s = "¿Está seguro de querer ELIMINAR la factura resultado de una rectificación (" + dr["FraTipoFac"].ToString() + ") y sus dependientes?\n\n(No podrá revertir esta acción)";

                        if (await Alertas.Pregunta(s, Alertas.TiposPregunta.AceptarCancelar) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                        {
                            // The invoice referenced by FraIdRect has its FraAnulada or
                            // FraRectificada flag cleared and its FraObs emptied before the rows
                            // are deleted.
                            if (dr["FraTipoFac"].ToString() == "AN")
                                DbCore.setCampo("Fracab", (Guid)dr["FraIdRect"], "FraAnulada", false);
                            else
                                DbCore.setCampo("Fracab", (Guid)dr["FraIdRect"], "FraRectificada", false);
                            DbCore.setCampo("Fracab", (Guid)dr["FraIdRect"], "FraObs", string.Empty);
                            // Rows are deleted keyed on FraIdRect with the referenced invoice's
                            // id, then keyed on FraId with this invoice's id.
                            await DbCore.delRow("Fracab", (Guid)dr["FraIdRect"], "FraIdRect");
                            await DbCore.delRow("Fracab", (Guid)dr["FraId"], "FraId");
                            NotificarDatosGuardados(1, new string[] { "Fracab" });
                        }
                    }
                    else
                    {
                        // In this case, s still holds the default confirmation text set above.
                        if (await Alertas.Pregunta(s, Alertas.TiposPregunta.AceptarCancelar) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                        {
                            await DbCore.delRow("Fracab", (Guid)dr["FraId"], "FraId");
                            NotificarDatosGuardados(1, new string[] { "Fracab" });
                        }
                    }
                }
                finally
                {
                    Botonera.IsEnabled = true;
                    await OnLoaded();
                    FindParentBaseTab()?.ActualizaNombreTabs();
                }
            }
            else
            {
                Alertas.Toast("Por favor seleccione una factura.", ToastTipos.Info);
            }
        }

        private void Ver_Click(object sender, RoutedEventArgs e)
        {
            // The double-click handler ignores its sender and event arguments, so passing nulls is
            // enough.
            DataGrid1_MouseDoubleClick(null, null);
        }

        private void DataGridCargos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataGridCargos.SelectedItem is DataRowView dr)
            {
                // Each double-click flips the charge's mark, so a second double-click unmarks it.
                dr["_Selected"] = !(bool)dr["_Selected"];
            }
            else
            {
                Alertas.Toast("Por favor seleccione un cargo.", ToastTipos.Info);
            }
        }

        private void Todo_Click(object sender, RoutedEventArgs e)
        {
            // Every row in dtCargos is marked. Nothing here unmarks rows.
            foreach (DataRow row in dtCargos.Rows)
            {
                row["_Selected"] = true;
            }
        }

        private async void Facturar_Click(object sender, RoutedEventArgs e)
        {
            // Select uses a DataTable filter expression on the boolean _Selected column. With no
            // marked row, the user gets a warning and no invoice is started.
            if (dtCargos.Select("_Selected=True").Count() == 0)
            {
                Alertas.Aviso("Use doble click para marcar algún movimiento");
                return;
            }
            // CopyToDataTable throws on an empty row set, and the check above keeps it from ever
            // receiving one.
            dtCargos = dtCargos.Select("_Selected=True").CopyToDataTable();
            try
            {
                this.EnCargaDatos = true;
                TabFacturas.EsIngresos = true;
                TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;
                // The remembered values are cleared, so the new invoice does not start from data
                // left over from an earlier one.
                TabFacturas.AntDirId = Guid.Empty;
                TabFacturas.AntFPaId = Guid.Empty;
                TabFacturas.AntFecha = DateTime.MinValue;
                // DbCore.ConstanteNuevoId is passed in place of an existing invoice id, along with
                // the marked charges as the invoice lines.
                ModalDetFacturas.Abre(DbCore.ConstanteNuevoId, dtCargos);
            }
            finally
            {
                await OnLoaded();
                FindParentBaseTab()?.ActualizaNombreTabs();
            }
        }

        protected override async void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            if (DataGrid1.SelectedItem is DataRowView dr)
            {
                // Drafts cannot be printed. Only emitted invoices reach the report.
                if ((bool)dr["FraBorrador"])
                {
                    Alertas.Toast("La facturas en borrador no se pueden imprimir.", ToastTipos.Warning);
                    return;
                }
                DataSet dsImp = await DbCore.getFacturasImpLista(Fun.ToSql(dr["FraId"]));
                DataTable dtImp = dsImp.Tables["FraLin"];

                TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;

                // Blank lines, each tagged with this invoice's id, are added until the count is a
                // multiple of 30. Example: 7 lines get 23 blanks for a total of 30. A count of 30,
                // or of 0, gets none.
                while (dtImp.Rows.Count % 30 != 0)
                {
                    dtImp.Rows.Add(dtImp.NewRow());
                    dtImp.Rows[dtImp.Rows.Count - 1]["FrLFraId"] = (Guid)dr["FraId"];
                }

                // The invoice's series row is added to the same DataSet before it goes to the
                // print preview.
                dsImp.Tables.Add(await DbCore.getTable("FraSeries", (Guid)dr["FraFrSId"]));
                // The print is recorded only when PreImpresion.Abre returns true.
                if (PreImpresion.Abre("Detalles", TabFacturas.TipoFactura + " ingresos", dsImp))
                    this.Impreso(this.NombreTab, this.Tabla);
            }
            else
            {
                Alertas.Toast("Por favor seleccione una factura.", ToastTipos.Info);
            }
        }
    }
}
