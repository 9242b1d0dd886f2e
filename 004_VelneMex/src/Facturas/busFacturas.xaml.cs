/*
 * Lists invoice headers from table "FraCab" for the kind and direction held in TabFacturas
 * (invoice, delivery note or receipt; income or expense), with filtering, printing, deletion and a
 * jump to the linked student record. The constructor hides grid columns and filter controls by
 * kind and direction, and OnLoaded later reads those visibilities to decide how to seed the filter
 * row. On the first load, OnLoaded fills the combos and schedules PostCarga, which sets the date
 * range and runs the first Buscar. Buscar stores its result in dtFra, which both print actions
 * read, and it binds the totals, VAT and payment grids. Tabla is renamed only briefly for user
 * messages and is put back to "FraCab".
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Impresion;
using System;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace VelneMex.Facturas
{
    public class VMDetFacturas
    {
        public DataView FraLin { get; set; }
        public DataView Conceptos { get; set; }
    }
	
    /// <summary>
    /// Lógica de interacción para busFacturas.xaml
    /// </summary>
    public partial class BusFacturas : BaseListado
    {
		
        public BusFacturas()
        {
            InitializeComponent();
            Tabla = "FraCab";
            // The privilege code is the DrTCode text with "Cliente" or "Proveedor" replaced by the
            // invoice kind name. For example, with TipoFactura Recibo, each "Cliente" in that text
            // becomes "Recibo".
            PrivilegiosTabla = TabDirecciones.DrTCode.ToString().Replace("Cliente", TabFacturas.TipoFactura.ToString()).Replace("Proveedor", TabFacturas.TipoFactura.ToString());

            // The base search, default, order and print buttons are turned off; CargarBotones adds
            // this form's own print buttons instead.
            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnOrden = false;
            conBtnImprimir = false;

            // Income receipts show the payment and creation dates and hide the subtype, manual,
            // annulled, rectified and draft controls. Other income kinds show only the payment
            // date. Expenses hide the subtype and manual filters and the type and creation-date
            // columns, and relabel the client column as supplier.
            if (TabFacturas.EsIngresos == true)
            {
                if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)
                { // recibos ingresos...
                    ColFPago.Visibility = Visibility.Visible; //Fecha pago,
                    ColFAlta.Visibility = Visibility.Visible; // Fecha Alta
                    
                    SubTipoFactura.Visibility = Visibility.Hidden; // Sub tipo de fra
                    Manual.Visibility = Visibility.Hidden; // Solo manuales, no mensual
                    ColAnul.Visibility = Visibility.Hidden; // Anulada
                    ColRect.Visibility = Visibility.Hidden; // Rectificada
                    ColBorrador.Visibility = Visibility.Hidden; // Borrador
                }
                else
                {
                    ColFPago.Visibility = Visibility.Visible;           //Fecha pago,
                    ColFAlta.Visibility = Visibility.Hidden; // Fecha Alta
                }

                // Every income kind hides the supplier's own number column; expenses keep it.
                ColSuN.Visibility = Visibility.Hidden; // su numero de fra a usar
            }
            else
            {
                ColAnul.Visibility = Visibility.Hidden; // Anulada
                ColRect.Visibility = Visibility.Hidden; // Rectificada
                SubTipoFactura.Visibility = Visibility.Hidden; // Sub tipo de fra
                Manual.Visibility = Visibility.Hidden; // Solo manuales, no mensual

                ColTipo.Visibility = Visibility.Hidden; // tipo de cliente
                ColFAlta.Visibility = Visibility.Hidden; //Fecha alta
                ColCliente.Header = "Proveedor"; // tipo de cliente
                TextBoxBusqueda.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Proveedor o CIF");
            }
        }

		
        /// <summary>
        /// When a caller sets this handler, it replaces the base double-click behaviour on
        /// DataGrid1 (see DataGrid1_MouseDoubleClick).
        /// </summary>
        public EventHandler? EventoDblClick;

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();

            // Setup runs on the first load only; every later load just repeats the search with the
            // filter as it stands.
            if (PrimerLoaded)
            {
                // The series combo is editable only when both privileges are held. The second
                // privilege name depends on direction, for example "Todas_Series_Gastos" for
                // expenses.
                ComboSerie.IsEnabled =
                    GetPrivilegio("TodoGrupos", TiposPrivilegio.Leer) &&
                    GetPrivilegio("Todas_Series_" + (TabFacturas.EsIngresos ? "Ingresos" : "Gastos"), TiposPrivilegio.Leer);

                // Auto search stays off while the filter is seeded, so setting values does not
                // start searches; PostCarga turns it back on and then searches itself.
                ConAutoBusqueda = false;
                Filtro.drFiltro["Enviadas"] = false;
                Filtro.drFiltro["Impresas"] = false;

                if (Manual.Visibility == Visibility.Visible)
                {
                    Filtro.drFiltro["Manual"] = true;
                    Filtro.drFiltro["Mensual"] = true;
                }
                else
                {
                    // With the manual/monthly control hidden, the columns are only ensured to
                    // exist and stay null. Buscar indexes these columns by name, which would throw
                    // without them, and it defaults the nulls to true.
                    if (!Filtro.dtFiltro.Columns.Contains("Manual")) Filtro.dtFiltro.Columns.Add("Manual", typeof(Boolean));
                    if (!Filtro.dtFiltro.Columns.Contains("Mensual")) Filtro.dtFiltro.Columns.Add("Mensual", typeof(Boolean));
                }
                if (SubTipoFactura.Visibility == Visibility.Visible)
                { // solo normal, anuladas, rectificadas o borradoresbm todas
                    Filtro.drFiltro["Normales"] = true;
                    Filtro.drFiltro["Anuladas"] = true;
                    Filtro.drFiltro["Rectificadas"] = true;
                    Filtro.drFiltro["Borradores"] = true;
                }
                else
                {
                    // The same applies here: hidden subtype filters get empty columns, which
                    // Buscar defaults to normal invoices only (Normales true, the other three
                    // false).
                    if (!Filtro.dtFiltro.Columns.Contains("Normales")) Filtro.dtFiltro.Columns.Add("Normales", typeof(Boolean));
                    if (!Filtro.dtFiltro.Columns.Contains("Anuladas")) Filtro.dtFiltro.Columns.Add("Anuladas", typeof(Boolean));
                    if (!Filtro.dtFiltro.Columns.Contains("Rectificadas")) Filtro.dtFiltro.Columns.Add("Rectificadas", typeof(Boolean));
                    if (!Filtro.dtFiltro.Columns.Contains("Borradores")) Filtro.dtFiltro.Columns.Add("Borradores", typeof(Boolean));
                }
                // The filter is rebound to its first row after any columns may have been added.
                Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
                // The first argument equals the number of CargaComboAsync calls made below: three
                // for income (series, type, payment) and two for expenses (series, payment).
                SetPostCarga(2 + (TabFacturas.EsIngresos ? 1 : 0), 100);

                // For receipts, the series list is requested with the prefix "Alb"; other kinds
                // pass an empty prefix.
                var Prefijo = TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo ? "Alb" : string.Empty;
                if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)
                    ComboSerie.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Prefijo serie");

                ComboUtils.CargaComboAsync(ComboSerie, DbCore.getComboFraSeries(TabFacturas.EsIngresos, true, false, -1, Prefijo), null, true, null);

                if (TabFacturas.EsIngresos)
                {
                    TextBoxSuNumero.Visibility = Visibility.Hidden;
                    // Once loaded, the client-type table gets an extra "Cliente ingresos" entry
                    // with Guid.Empty as its value.
                    ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTiposPTi(true), (b, c) => ComboUtils.AddTodt("Cliente ingresos", Guid.Empty, ((DataView)ComboTipo.ItemsSource).Table), true, null);
                }
                else
                {
                    ComboTipo.Visibility = Visibility.Hidden;
                }
                // The payment-method table likewise gets a "No pagado" entry keyed by Guid.Empty.
                ComboUtils.CargaComboAsync(ComboPago, DbCore.getComboPagoFormas(true, false, false), (b, c) => ComboUtils.AddTodt("No pagado", Guid.Empty, ((DataView)ComboPago.ItemsSource).Table), true, null);
            }
            else
            {
                Buscar();
            }
        }

		
        /// <summary>
        /// Holds the selected id across a trip to the student tab, so that the next Buscar can
        /// restore that selection once.
        /// </summary>
        Guid TempIdSeleccionado = Guid.Empty;
        protected override void IrAlumno_Click(object sender, RoutedEventArgs e)
        {
            if (DataGrid1.SelectedValue == null) return;
            var dr = (DataRowView)DataGrid1.SelectedValue;

            // A DBNull first cell already fails the Guid type test, so only non-empty Guid ids get
            // past this check.
            if (dr[0].GetType() != typeof(Guid) || dr[0] == DBNull.Value || (Guid)dr[0] == Guid.Empty)
            {
                Alertas.Toast("La selección no es un alumno", ToastTipos.Info);
                return;
            }

            // The callback runs Buscar_Click when the student tab reports back, and Buscar then
            // puts this saved id back into DbCore.IdSeleccionado.
            TempIdSeleccionado = DbCore.IdSeleccionado;
            if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura)
                Alumnos.TabAlumnos.Abrir("Facturas", (Guid)dr["CliId"], null, (b, c) => { Buscar_Click(null, null); });
            else
                Alumnos.TabAlumnos.Abrir("Recibos", (Guid)dr["CliId"], null, (b, c) => { Buscar_Click(null, null); });
        }

        protected override void PostCarga()
        {
            // A forced search text is used once: it is copied into the filter and cleared, so
            // later loads fall back to the quarter range.
            if (TabFacturas.BusquedaForzada != string.Empty)
            {
                try
                {
                    Filtro.drFiltro["Busqueda"] = TabFacturas.BusquedaForzada;
                    TabFacturas.BusquedaForzada = string.Empty;
                    // The 1900–2999 range and the cleared series let the forced text match
                    // invoices of any date and series.
                    Filtro.drFiltro["Desde"] = new DateTime(1900, 1, 1); // algo bien pronto
                    Filtro.drFiltro["Hasta"] = new DateTime(2999, 12, 31); // algo bien tarde
                    ComboSerie.SelectedValue = DBNull.Value;
                }
                catch(Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                // Without a forced search, the range runs from the quarter start to the day before
                // three months later. For example, a start of 1 April gives 30 June.
                GDesdeHasta1.Desde = Ahora.GetQuarterStartingDate(Ahora.Today);
                GDesdeHasta1.Hasta = Ahora.GetQuarterStartingDate(Ahora.Today).AddMonths(3).AddDays(-1);
            }
            // The first search runs here, after the filter has been fully seeded and auto search
            // switched back on.
            ConAutoBusqueda = true;
            Buscar();
        }

		
        protected override void CargarBotones()
        {
            switch (TabFacturas.TipoFactura)
            {
                // Only one bulk-print button is added, labelled by invoice kind; other kinds get
                // none.
                case TabFacturas.TiposFacturas.Factura:Botonera.AddBoton("Imprimir|facturas", MahApps.Metro.IconPacks.PackIconModernKind.Printer2, Impresion_Masivo_Click); break;
                case TabFacturas.TiposFacturas.Albaran: Botonera.AddBoton("Imprimir|albaranes", MahApps.Metro.IconPacks.PackIconModernKind.Printer2, Impresion_Masivo_Click); break;
                case TabFacturas.TiposFacturas.Recibo: Botonera.AddBoton("Imprimir|recibos", MahApps.Metro.IconPacks.PackIconModernKind.Printer2, Impresion_Masivo_Click); break;
            }
            Botonera.AddBoton("Imprimir|listado", MahApps.Metro.IconPacks.PackIconMaterialKind.Printer, Imprimir_Click, false, false, false);
            // The ContaPlus export is offered only for invoices, and the student button only for
            // income.
            if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura)
            {
                Botonera.AddBoton("Fichero|ContaPlus", MahApps.Metro.IconPacks.PackIconMaterialKind.FileExport, ContaPlusFile_Click, false, false, false);
            }
            if(TabFacturas.EsIngresos) Botonera.AddBoton("Ficha del|alumno", MahApps.Metro.IconPacks.PackIconModernKind.AppWindow, IrAlumno_Click, false, false, false);
        }
        protected void ContaPlusFile_Click(object sender, RoutedEventArgs e)
        {
            ModalContaPlusFile.Abre();
        }
        protected override void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tabla holds the readable name only while the empty check and base.Imprimir_Click
                // run. The finally block restores "FraCab" even after the early return or an
                // exception.
                Tabla = TabFacturas.TipoFactura.ToString() + " " + (TabFacturas.EsIngresos ? "ingresos" : "gastos");
                if (dtFra == null || dtFra.Rows.Count == 0) { Alertas.Toast("No existe " + Tabla + " con el filtro actual.", ToastTipos.Warning); return; }
                base.Imprimir_Click(sender, e);
            }
            finally
            {
                Tabla = "FraCab";
            }
        }
        protected async override void Baja_Click(object sender, RoutedEventArgs e)
        {
            // Deletion needs a selection and the Anadir privilege.
            if (!HaySeleccion)
            {
                Alertas.Toast("No hay selección");
                return;
            }
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Anadir)) // con anadir hasta poner mas privilegios
            {
                // The button bar stays disabled during the dialogs and database calls. The finally
                // block re-enables it and refreshes the list on every exit path, including the
                // early return below.
                Botonera.IsEnabled = false;
                try
                {
                    var mensaje = "¿Está seguro de querer ELIMINAR la factura?\n\n(No podrá revertir esta acción)";
                    var dt = ((DataView)DataGrid1.ItemsSource).Table;
                    object? seleccion = DataGrid1.SelectedItem;
                    DataRowView? dr = seleccion as DataRowView;
                    if (dr != null)
                    {
                        // Issued income invoices cannot be deleted, only income drafts; expense
                        // invoices of any state pass this check.
                        if (!(bool)dr["FraBorrador"] && TabFacturas.EsIngresos)
                        {
                            Alertas.Toast("La facturas emitidas no se pueden borrar.", ToastTipos.Warning);
                            return;
                        }
                        // For a rectified invoice, delRow is called with the selected id and the
                        // FraIdRect column, and then AccionBaja runs, but only after the user
                        // confirms.
                        if ((bool)dr["FraRectificada"])
                        {
                            mensaje = "¿Está seguro de querer ELIMINAR la factura rectificada y sus dependientes?\n\n(No podrá revertir esta acción)";
                            if (await Alertas.Pregunta(mensaje, Alertas.TiposPregunta.AceptarCancelar) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                            {
                                await DbCore.delRow("Fracab", DbCore.IdSeleccionado, "FraIdRect");

                                await AccionBaja();
                                DbCore.IdSeleccionado = Guid.Empty;
                                NotificarDatosGuardados(1, Tabla);
                            }
                        }
                        else if (!Fun.IsNullOrDbNull(dr["FraIdRect"]) && !Fun.IsNullOrDbNull(dr["FraTipoFac"]))
                        {
                            // This row came from an annulment ("AN") or a rectification of the
                            // invoice referenced by FraIdRect; only the message wording differs
                            // between the two.
                            if (dr["FraTipoFac"].ToString() == "AN")
                                mensaje = "¿Está seguro de querer ELIMINAR la factura resultado de una anulación (" + dr["FraTipoFac"].ToString() + ") y sus dependientes?\n\n(No podrá revertir esta acción)";
                            else
                                mensaje = "¿Está seguro de querer ELIMINAR la factura resultado de una rectificación (" + dr["FraTipoFac"].ToString() + ") y sus dependientes?\n\n(No podrá revertir esta acción)";
                            if (await Alertas.Pregunta(mensaje, Alertas.TiposPregunta.AceptarCancelar) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                            {
                                // Before deletion, the referenced invoice has its FraAnulada (for
                                // "AN") or FraRectificada flag cleared, so it no longer shows as
                                // annulled or rectified.
                                if (dr["FraTipoFac"].ToString() == "AN")
                                    DbCore.setCampo("Fracab", (Guid)dr["FraIdRect"], "FraAnulada", false);
                                else
                                    DbCore.setCampo("Fracab", (Guid)dr["FraIdRect"], "FraRectificada", false);
                                // The referenced invoice's observations are emptied in both cases,
                                // and delRow then runs with the referenced id.
                                DbCore.setCampo("Fracab", (Guid)dr["FraIdRect"], "FraObs", string.Empty);
                                await DbCore.delRow("Fracab", (Guid)dr["FraIdRect"], "FraIdRect");

                                await AccionBaja();
                                DbCore.IdSeleccionado = Guid.Empty;
                                NotificarDatosGuardados(1, Tabla);
                            }
                        }
                        else if (await Alertas.Pregunta(mensaje, Alertas.TiposPregunta.AceptarCancelar) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                        {
                            // A plain invoice goes straight to AccionBaja after confirmation.
                            // Every successful path clears the selected id and sends one
                            // saved-data notice.
                            await AccionBaja();
                            DbCore.IdSeleccionado = Guid.Empty;
                            NotificarDatosGuardados(1, Tabla);
                        }
                    }
                }
                finally
                {
                    Botonera.IsEnabled = true;
                    Buscar();
                }
            }
        }

        private async void Impresion_Masivo_Click(object sender, RoutedEventArgs e)
        {
            // Here Tabla is changed to the readable name only for the message and put back to
            // "FraCab" right after, so later actions see the real table name.
            Tabla = TabFacturas.TipoFactura.ToString() + " " + (TabFacturas.EsIngresos ? "ingresos" : "gastos");
            if(dtFra == null || dtFra.Rows.Count == 0)
            {
                Alertas.Toast("No existe " + Tabla + " con el filtro actual.", ToastTipos.Warning); Tabla = "FraCab"; return;
            }
            Tabla = "FraCab";
            // Each FraId in the current result is turned into an SQL literal and joined with ", "
            // to request the lines of all listed invoices in one call.
            var ids = new StringBuilder();
            foreach (DataRow dr in dtFra.Rows)
                Fun.Concatena(ref ids, Fun.ToSql(dr["FraId"]), ", ");
            var dsDat = await DbCore.getFacturasImpLista(ids.ToString());
            DataTable dtLin = dsDat.Tables["FraLin"];
            foreach (DataRow dr in dtFra.Rows)
            {
                // Blank lines are added to each invoice until its line count is a multiple of 30.
                // For example, 42 lines get 18 blank rows, making 60. An invoice with 0 lines gets
                // none, since 0 % 30 is already 0.
                while (dtLin.Select("FrLFraId = '" + dr["FraId"].ToString() + "'").Length % 30 != 0)
                {
                    dtLin.Rows.Add(dtLin.NewRow());
                    dtLin.Rows[dtLin.Rows.Count - 1]["FrLFraId"] = (Guid)dr["FraId"];
                }
            }

            // The report gets the selected series row, or all series for the current direction
            // when none is selected.
            if(!Fun.IsNullOrDbNull(ComboSerie.SelectedValue))
                dsDat.Tables.Add(await DbCore.getTable("FraSeries", (Guid)ComboSerie.SelectedValue));
            else
                dsDat.Tables.Add(await DbCore.getBusFraSeries(TabFacturas.EsIngresos));
            Impresion.PreImpresion.Abre("Listado Detalles", TabFacturas.TipoFactura.ToString() + " " + (TabFacturas.EsIngresos ? "ingresos" : "gastos"), dsDat);

            // The list is searched again after the preview is opened.
            Buscar();
        }

        protected async override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            await Buscar();
        }

        /// <summary>
        /// Result of the last search; it stays null until Buscar first runs. The print actions
        /// check it for null or no rows.
        /// </summary>
        DataTable dtFra;

        public async Task Buscar()
        {
            // Nothing runs until the filter row exists and the date range validates.
            if (this.Filtro == null || Filtro.dtFiltro == null)
                return;
            DataRow filtro = Filtro.drFiltro;
            if (!GDesdeHasta1.Validate(false)) return;

            // Null flags get defaults: Normales, Mensual and Manual become true, while Anuladas,
            // Rectificadas and Borradores become false. The bool casts below also rely on OnLoaded
            // having set Enviadas and Impresas.
            filtro["Normales"] = Fun.IsNullOrDbNull(filtro["Normales"]) ? true : filtro["Normales"];
            filtro["Anuladas"] = Fun.IsNullOrDbNull(filtro["Anuladas"]) ? false : filtro["Anuladas"];
            filtro["Rectificadas"] = Fun.IsNullOrDbNull(filtro["Rectificadas"]) ? false : filtro["Rectificadas"];
            filtro["Borradores"] = Fun.IsNullOrDbNull(filtro["Borradores"]) ? false : filtro["Borradores"];
            filtro["Mensual"] = Fun.IsNullOrDbNull(filtro["Mensual"]) ? true : filtro["Mensual"];
            filtro["Manual"] = Fun.IsNullOrDbNull(filtro["Manual"]) ? true : filtro["Manual"];

            // The wait cursor covers the database call and is cleared at the end of the method.
            Mouse.OverrideCursor = Cursors.Wait;
            var ds = await DbCore.getBusFacturas(TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura, TabFacturas.EsIngresos,
                filtro["FrSId"], (DateTime)filtro["Desde"], (DateTime)filtro["Hasta"], filtro["nDesde"], filtro["nHasta"],
                filtro["TipId"], filtro["FPaId"], filtro["Busqueda"], filtro["SuNumero"],
                null, 
                (bool)filtro["Normales"], (bool)filtro["Anuladas"], (bool)filtro["Rectificadas"], 
                (bool)filtro["Enviadas"], (bool)filtro["Impresas"],
                (bool)filtro["Borradores"],
                (bool)filtro["Manual"], (bool)filtro["Mensual"]);
            dtFra = ds.Tables[0];
            // An empty result clears both the shared and the saved selection. Otherwise, an id
            // saved by IrAlumno_Click is restored once and then forgotten.
            if (dtFra.Rows.Count == 0)
            {
                DbCore.IdSeleccionado = Guid.Empty;
                TempIdSeleccionado = Guid.Empty;
            }
            else if (TempIdSeleccionado != Guid.Empty)
            {
                DbCore.IdSeleccionado = TempIdSeleccionado;
                TempIdSeleccionado = Guid.Empty;
            }
            // The result tables are used by position: 0 for headers, 1 for VAT, 2 for totals. The
            // payment tables are used by name, and "_Pago" is shown only for rows with Activo=1.
            AsignarDataGrid(DataGrid1, ds.Tables[0]);
            DataGridIva.DataContext = ds.Tables[1].DefaultView;
            AsignarDataGrid(DataGridTotal, ds.Tables[2], true, false);
            DataGridTotal.SelectedIndex = 0;
            DataGridPago.DataContext = new DataView(ds.Tables["_Pago"], "Activo=1", "", DataViewRowState.CurrentRows);
            AsignarDataGrid(DataGridTotalPago, ds.Tables["_PagoTotal"], true, false);
            DataGridTotalPago.SelectedIndex = 0;
            // The summary text combines the invoice kind, the direction and the filter's own text.
            FiltroTexto = TabFacturas.TipoFactura.ToString() + " " + (TabFacturas.EsIngresos ? " ingresos" : "gastos") + " " + Filtro.FiltroTexto;
            Mouse.OverrideCursor = null;
        }

        protected override void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A caller-supplied handler takes the double-click in place of the base behaviour.
            if (EventoDblClick != null)
            {
                EventoDblClick(sender, e);
            }
            else
            {
                base.DataGrid1_MouseDoubleClick(sender, e);
            }
        }
    }
}
