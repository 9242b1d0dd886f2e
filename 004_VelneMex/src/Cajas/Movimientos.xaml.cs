/*
 * Lists cash movements (charges, payments and their group counterparts) in four bound grids, in
 * one of three modes chosen by public static fields that OnLoaded and Buscar_Click read: movements
 * not yet reconciled for a section and user, the movements of one ArqId, or a date range narrowed
 * by the filter row. OnLoaded sets filter defaults, restores the grouping choice and starts the
 * combo loads. PostCarga then sets the date and runs the first search. Buscar_Click builds a key
 * from the mode and the filters so that an identical search is skipped, queries, and binds four
 * result tables. Cascading combo handlers reload permits, concepts and rates, and Unloaded saves
 * the grouping checkbox.
 */
using TorleLio;
using VelneMex.Controles;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Cajas
{
    public partial class Movimientos : BaseListado
    {
        /// <summary>
        /// Static, so it is shared by every instance and kept between openings; PostCarga copies it
        /// into the date range control's reference date.
        /// </summary>
        public static DateTime FechaInicial = Ahora.Today;
        /// <summary>
        /// When not empty, OnLoaded writes it into the filter row's PrfUsuId.
        /// </summary>
        public static Guid PrfUsuIdInicial = Guid.Empty;

        /// <summary>
        /// A non-empty ArqId hides the filter panels, switches Tabla, and makes Buscar_Click query
        /// with a fixed 1900–2999 range and this id.
        /// </summary>
        public static Guid ArqId = Guid.Empty;
        /// <summary>
        /// Checked before ArqId in Buscar_Click, so it wins when both are set; that query uses
        /// ArqueadoSecId and ArqueadoUsuId and only Agrupado from the filter row.
        /// </summary>
        public static bool SoloNoArqueados = false;
        public static object ArqueadoUsuId = null;
        public static object ArqueadoSecId = null;

        /// <summary>
        /// Not null means a fixed client: OnLoaded hides most filters, the date-range query
        /// receives it, and an earlier Desde date is not blocked when the privilege is denied.
        /// </summary>
        public static object CliId = null;

        /// <summary>
        /// Key of the last search that was started; Buscar_Click skips a search with the same key.
        /// It is cleared on a failed query and in IrAlumno, so the next search always runs.
        /// </summary>
        string LastBuscar_Click = string.Empty;

        public Movimientos()
        {
            InitializeComponent();

            // Tabla principal
            Tabla = "Economicos";

            // Solo Botón de filtro
            ConBtnSoloFiltro();

            // Cascade: a type selection reloads permits and concepts, and a permit selection
            // reloads rates.
            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            ComboPermiso.SelectionChanged += ComboPermiso_SelectionChanged;

            IrAlumnosTabNombre = "Ficha económica";
            // Saves the grouping checkbox, which OnLoaded restores through the "MovAgrupados"
            // setting.
            Unloaded += Movimientos_Unloaded;
        }

        protected override async System.Threading.Tasks.Task OnLoaded()
        {
            // Changing the movement section needs read access to "CajaMoviEcoCambiarSec"; without
            // it the combo shows the value but is disabled.
            ComboSeccion.IsEnabled = GetPrivilegio("CajaMoviEcoCambiarSec", TiposPrivilegio.Lectura);

            // In either reconciliation mode the filter row is mostly ignored by Buscar_Click, so
            // the filter panels are hidden, and Tabla is changed before base.OnLoaded is awaited.
            if (SoloNoArqueados || ArqId != Guid.Empty)
            {
                FiltroListBox.Visibility = Visibility.Collapsed;
                FiltroStackPanel1.Visibility = Visibility.Collapsed;
                FiltroStackPanel2.Visibility = Visibility.Collapsed;

                Tabla = "EconomicosArqueos";
            }

            await base.OnLoaded();

            // Por ahora sin autobusqueda
            ConAutoBusqueda = false;

            // Valores iniciales
            Filtro.drFiltro["Cargos"] = true;
            // Defaults show charges and payments and hide group columns; these must be set before
            // VisibilidadColumnas reads them as bool.
            Filtro.drFiltro["Pagos"] = true;
            Filtro.drFiltro["GCargos"] = false;
            Filtro.drFiltro["GPagos"] = false;

            // The movement section starts as the currently selected section.
            Filtro.drFiltro["SecIdMovi"] = DbCore.SecIdSeleccionada;

            // Defaults to false when the setting has never been saved.
            Filtro.drFiltro["Agrupado"] = ConfigLocal.Read("MovAgrupados", false);

            VisibilidadColumnas();

            if (PrfUsuIdInicial != Guid.Empty)
            {
	            Filtro.drFiltro["PrfUsuId"] = PrfUsuIdInicial;
            }

            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            // Automatic search stays off until PostCarga sets the reference date, turns it on and
            // runs the first search itself.
            SetPostCarga(6, 100);

            // The loads are started without being awaited, so the combos fill after OnLoaded
            // returns; ComboSeccionUsu gets the same section list with two extra arguments.
            ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, true));
            ComboUtils.CargaComboAsync(ComboGrupo, DbCore.getComboGrupoClientes(true, false));
            ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTiposPTi(true));
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true));
            ComboUtils.CargaComboAsync(ComboSeccionUsu, DbCore.getComboSeccionesAsync(true, true, true), null, false);
            ComboUtils.CargaComboAsync(ComboPago, DbCore.getComboPagoFormas(true, false, false));

			// With a fixed client the query takes CliId, so the controls that would narrow by
			// section, group, user, type, permit, concept or rate are hidden.
			if (!Fun.IsNull(CliId))
			{
				FiltroListBox.Visibility = Visibility.Collapsed;
				ComboSeccion.Visibility = Visibility.Collapsed;
				ComboSeccionUsu.Visibility = Visibility.Collapsed;
				ComboGrupo.Visibility = Visibility.Collapsed;
				ComboUsuario.Visibility = Visibility.Collapsed;
				ComboTipo.Visibility = Visibility.Collapsed;
				ComboPermiso.Visibility = Visibility.Collapsed;
				ComboConcepto.Visibility = Visibility.Collapsed;
				ComboTarifa.Visibility = Visibility.Collapsed;
			}
		}

		protected override void PostCarga()
        {
            GDesdeHasta1.FechaReferencia = FechaInicial;
            ConAutoBusqueda = true;
            // Null sender and args are fine because Buscar_Click does not read them.
            Buscar_Click(null, null);
        }

        public void IrAlumno_Modal(object sender, RoutedEventArgs e)
        {
            IrAlumno_Click(sender, e);
        }

        /// <summary>
        /// Read on each access, so the column layout follows the grid's width at the moment
        /// VisibilidadColumnas runs; for example, 1280 gives the narrow layout.
        /// </summary>
        private bool ModoAncho => DataGrid1.ActualWidth >= 1300;

        /// <summary>
        /// Matches columns to the checked movement kinds and the grid width. It returns early
        /// before the filter table exists, since every line below unboxes filter values.
        /// </summary>
        private void VisibilidadColumnas()
        {
            if (Filtro == null || Filtro.dtFiltro == null)
            {
                return;
            }

            DataRow drFiltro = Filtro.drFiltro;

            ColCargo.Visibility = (bool)drFiltro["Cargos"] ? Visibility.Visible : Visibility.Hidden;
            ColCargoT.Visibility = (bool)drFiltro["Cargos"] ? Visibility.Visible : Visibility.Hidden;
            ColPago.Visibility = (bool)drFiltro["Pagos"] ? Visibility.Visible : Visibility.Hidden;
            ColPagoT.Visibility = (bool)drFiltro["Pagos"] ? Visibility.Visible : Visibility.Hidden;
            ColGCargos.Visibility = (bool)drFiltro["GCargos"] ? Visibility.Visible : Visibility.Hidden;
            ColGPagos.Visibility = (bool)drFiltro["GPagos"] ? Visibility.Visible : Visibility.Hidden;
            ColGCargoT.Visibility = (bool)drFiltro["GCargos"] ? Visibility.Visible : Visibility.Hidden;
            ColGPagoT.Visibility = (bool)drFiltro["GPagos"] ? Visibility.Visible : Visibility.Hidden;

            // The payments grid shows when either payment kind is on; with Pagos false and GPagos
            // true it stays visible.
            DataGridPagos.Visibility = (bool)drFiltro["Pagos"] || (bool)drFiltro["GPagos"] ? Visibility.Visible : Visibility.Hidden;
            ColFormaPago.Visibility = DataGridPagos.Visibility;

            // Modo
            ColFecha.Visibility = ModoAncho ? Visibility.Visible : Visibility.Hidden;
            ColCon.Visibility = ModoAncho ? Visibility.Visible : Visibility.Hidden;
            ColNom.Visibility = ModoAncho ? Visibility.Visible : Visibility.Hidden;
            ColPer.Visibility = ModoAncho ? Visibility.Visible : Visibility.Hidden;
            ColTip.Visibility = ModoAncho ? Visibility.Visible : Visibility.Hidden;
            ColSec.Visibility = ModoAncho ? Visibility.Visible : Visibility.Hidden;
            ColSecMov.Visibility = ModoAncho ? Visibility.Visible : Visibility.Hidden;

            // The narrow layout is the exact complement of the wide one: combined columns replace
            // the separate date, concept, name, permit, type and section columns.
            ColFechaCorta.Visibility = !ModoAncho ? Visibility.Visible : Visibility.Hidden;
            ColCon_ColNom.Visibility = !ModoAncho ? Visibility.Visible : Visibility.Hidden;
            ColTip_ColPer.Visibility = !ModoAncho ? Visibility.Visible : Visibility.Hidden;
            ColSecMov_ColSec.Visibility = !ModoAncho ? Visibility.Visible : Visibility.Hidden;

            // Grouping is only offered while plain payments are shown.
            CheckAgrupado.Visibility = (bool)drFiltro["Pagos"] ? Visibility.Visible : Visibility.Hidden;

            DataGrid1.AplicaTipoCampos();
        }

        private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView drv = ComboTipo.SelectedItem as DataRowView;

            // A row and a value are both needed; permits load by the type id and concepts by the
            // row's TipPTiCode, and clearing the type empties both dependent combos.
            if (drv != null && ComboTipo.SelectedValue != null)
            {
                int TipPTiCode = (int)drv["TipPTiCode"];

                ComboUtils.CargaComboAsync(ComboPermiso, DbCore.getComboPermisos(true, false, ComboTipo.SelectedValue.ToGuid()));
                ComboUtils.CargaComboAsync(ComboConcepto, DbCore.getComboConceptos(true, false, TipPTiCode));
            }
            else
            {
                ComboPermiso.ItemsSource = null;
                ComboConcepto.ItemsSource = null;
            }
        }

        private void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rates depend on both the permit and the type, so losing either selection empties the
            // rate combo.
            if (ComboTipo.SelectedItem != null && ComboPermiso.SelectedItem != null)
            {
                ComboUtils.CargaComboAsync(ComboTarifa, DbCore.getComboTarifas(true, false,
                    ComboPermiso.SelectedValue.ToGuid(), ComboTipo.SelectedValue.ToGuid()));
            }
            else
            {
                ComboTarifa.ItemsSource = null;
            }
        }

        protected async override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null)
            {
                return;
            }

            DataRow dr = Filtro.drFiltro;

            if (!GDesdeHasta1.Validate()) return;

            // PedirPrivilegio runs only for a Desde before today and is asked before CliId is
            // checked; when it is denied and no client is set, the reference date returns to today
            // and no search runs.
            if ((DateTime)dr["Desde"] < Ahora.Today && !PedirPrivilegio("CajaMoviAnt", TiposPrivilegio.Lectura) && Fun.IsNull(CliId))
            {
                GDesdeHasta1.FechaReferencia = Ahora.Today;
                return;
            }

            // Moving focus to the grid and back makes the focused filter control lose focus, so
            // bindings that update on lost focus write into the filter row before the key is
            // built.
            Control PrevControl = (Control)FocusManager.GetFocusedElement(MainWindow.Current);

            DataGrid1.Focus();

            if (PrevControl != null)
            {
                PrevControl.Focus();
            }


            // Detección de la misma búsqueda
            string readidi = SoloNoArqueados.ToString() +
                             (ArqueadoUsuId ?? "").ToString() +
                             ArqId.ToString() +
                             dr["Desde"].ToString() +
                             dr["Hasta"].ToString() +
                             dr["Cargos"].ToString() +
                             dr["Pagos"].ToString() +
                             dr["GCargos"].ToString() +
                             dr["GPagos"].ToString() +
                             dr["SecIdMovi"].ToString() +
                             dr["SecId"].ToString() +
                             dr["GruId"].ToString() +
                             dr["UsuId"].ToString() +
                             dr["FPaId"].ToString() +
                             dr["TipId"].ToString() +
                             dr["PerId"].ToString() +
                             dr["ConId"].ToString() +
                             dr["Agrupado"].ToString();

            // The key joins the mode fields and every filter value; when it equals the last one,
            // only the wait state is cleared and no query runs.
            if (readidi == LastBuscar_Click)
            {
                EndWait(DataGrid1, DataGridPagos, DataGridPagoTotal, DataGridTotal);
                Mouse.OverrideCursor = null;
                return;
            }

            // Stored before the query runs; a query that throws clears it again, so the same
            // filters can be searched again.
            LastBuscar_Click = readidi;

            // From here, the finally block always clears the cursor and the wait state, even when
            // the query throws.
            Mouse.OverrideCursor = Cursors.Wait;
            Wait(DataGrid1, DataGridPagos, DataGridPagoTotal, DataGridTotal);

            try
            {

            VisibilidadColumnas();

            FiltroTexto = Filtro.FiltroTexto;

            if (GDesdeHasta1.Validate())
            {
                DataGridTotal.AplicaTipoCampos();

                // Busqueda
                DataSet ds;

                // Mode order: not reconciled first, then one ArqId, and otherwise the date range
                // with all filters.
                if (SoloNoArqueados)
                {
                    // The fixed 1900–2999 range and all four kinds set to true make the date and
                    // kind filters have no effect in this mode.
                    ds = await DbCore.getCajasMovimientos(
                        new DateTime(1900, 1, 1), new DateTime(2999, 1, 1), true, true, true, true,
                        ArqueadoSecId, null, null, ArqueadoUsuId, null, null, null, null, SoloNoArqueados, null, null, (bool)dr["Agrupado"]);
                }
                else
                {
                    if (ArqId != Guid.Empty)
                    {
                        ds = await DbCore.getCajasMovimientos(
                            new DateTime(1900, 1, 1), new DateTime(2999, 1, 1), true, true, true, true,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null, null, null, false, ArqId, null, (bool)dr["Agrupado"]);
                    }
                    else
                    {
                        ds = await DbCore.getCajasMovimientos(
                            (DateTime)dr["Desde"], (DateTime)dr["Hasta"], (bool)dr["Cargos"], (bool)dr["Pagos"], (bool)dr["GCargos"], (bool)dr["GPagos"],
                            dr["SecIdMovi"], dr["SecId"], dr["GruId"], dr["UsuId"], dr["FPaId"], dr["TipId"], dr["PerId"], dr["ConId"], false, null, CliId, (bool)dr["Agrupado"]);
                    }
                }
                

                // The result must hold four tables in this order: movements, payments, payment
                // totals and totals.
                DataGrid1.DataContext = ds.Tables[0].DefaultView;
                DataGridPagos.DataContext = ds.Tables[1].DefaultView;
                DataGridPagoTotal.DataContext = ds.Tables[2].DefaultView;
                DataGridTotal.DataContext = ds.Tables[3].DefaultView;

                // Selecting the first row of each totals grid shows its single summary row as
                // current.
                DataGridPagoTotal.SelectedIndex = 0;
                DataGridTotal.SelectedIndex = 0;
            }
            }
            catch (Exception ex)
            {
                // Clearing the key lets the user retry the same filters after an error.
                LastBuscar_Click = string.Empty;
                MessageBox.Show(ex.Message);
            }
            finally
            {
                EndWait(DataGrid1, DataGridPagos, DataGridPagoTotal, DataGridTotal);
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Clearing the key first makes the next search run again after the user returns. Rows with
        /// a client go to the base navigation, rows with an invoice open the invoice modal, and
        /// other rows do nothing.
        /// </summary>
        protected override void IrAlumno(DataGrid mDataGrid, string TabNombre)
        {
            DataRowView drv = mDataGrid.SelectedItem as DataRowView;

            if (drv != null)
            {
                LastBuscar_Click = string.Empty;

                if (drv["CliId"] != DBNull.Value)
                {
                    base.IrAlumno(mDataGrid, TabNombre);
                }
                else if (drv["FraId"] != DBNull.Value)
                {
                    // A concept name starting with "Factura" opens it as an invoice; any other
                    // name, for example "Abono", opens it as a quote.
                    VelneMex.Facturas.TabFacturas.TipoFactura = drv["ConNombre"].ToString().StartsWith("Factura") ? VelneMex.Facturas.TabFacturas.TiposFacturas.Factura : VelneMex.Facturas.TabFacturas.TiposFacturas.Presupuesto;
                    // A type name starting with "Cliente" marks the invoice as income.
                    VelneMex.Facturas.TabFacturas.EsIngresos = drv["TipNombre"].ToString().StartsWith("Cliente");

                    VelneMex.Facturas.ModalDetFacturas.Abre((Guid)drv["FraId"]);
                }
            }
        }

        public void CargaCliId(object ClienteId)
        {
            // Static, so the client stays set for later instances until it is assigned again.
            CliId = ClienteId;
        }

        private void Movimientos_Unloaded(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; comparing with true stores false for both unchecked
            // and indeterminate.
            ConfigLocal.Write("MovAgrupados", CheckAgrupado.IsChecked == true);
        }
	}
}
