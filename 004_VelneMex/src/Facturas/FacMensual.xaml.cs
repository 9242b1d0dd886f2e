/*
 * Runs the monthly billing page: a filter row holds the section, series, date range, an "only new"
 * flag and an optional student query, and these feed a delayed search that fills the summary grids
 * and the list of advanced billing rules. Filter edits, rule edits and the draft actions all go
 * through AutoRefrescar, which either reruns Buscar_Click or, without the auto-refresh privilege,
 * only puts the grids into a waiting state until Refresh is pressed. Each search also stores the
 * latest draft invoice date in FechaHastaBorrador, and the delete and issue buttons check that
 * date first. Choosing a section preselects its configured income series, and picking a different
 * series sets AvisoSerie, so generating or issuing asks for confirmation. TabFacMensual puts this
 * page in one tab with related billing pages.
 */
using TorleLio;
using VelneMex.Alumnos;
using VelneMex.Controles;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelneMex.Facturas
{
    /// <summary>
    /// Lógica de interacción para FacMensual.xaml
    /// </summary>
    public partial class FacMensual : BaseListado
    {
        /// <summary>
        /// Read from the "Fra_Autorefresco" privilege in OnLoaded; when false, a Refresh button is
        /// added and changes only mark the grids as waiting instead of searching.
        /// </summary>
        bool AutoRefresco;
        /// <summary>
        /// Set by every change to the advanced rules; Dispose checks it and calls
        /// NotificarDatosGuardados for "FraExperto" before base disposal.
        /// </summary>
        bool ExpertoCambiado;
        /// <summary>
        /// Holds the pending delayed search; Buscar_Click stops and disposes any previous one
        /// before creating a new one, so rapid filter changes leave only the latest search pending.
        /// </summary>
        System.Timers.Timer TimerBusqueda;
        /// <summary>
        /// True when the chosen series differs from the income series configured for the section,
        /// and only if the section has one; generate and issue then ask for confirmation.
        /// </summary>
        bool AvisoSerie;

        /// <summary>
        /// Virtual, so a derived page may return true; with false the constructor hides the
        /// advanced panel, the second grid and both of their total grids, and it widens the first
        /// grid.
        /// </summary>
        protected virtual bool ModoAvanzado => false;

        /// <summary>
        /// Student selection returned by SelAlumnoListado.Abre; null means no extra filter, and the
        /// value goes to GetFraMensual and FacFacturar.Abre.
        /// </summary>
        private object QueryFiltro { get; set; }

        public override bool SinControlPrivilegios()
        {
            return true;
        }

        /// <summary>
        /// Latest draft invoice date for the filtered section and series, rewritten by every
        /// search; DateTime.MinValue means no draft was found.
        /// </summary>
        private DateTime FechaHastaBorrador = DateTime.MinValue;

        /// <summary>
        /// Income series configured for the selected section, loaded in
        /// ComboSeccion_SelectionChanged; Guid.Empty when the section has none.
        /// </summary>
        private Guid SecFrSIdIngresos = Guid.Empty;

        public FacMensual()
        {
            InitializeComponent();
            Tabla = string.Empty;
            ConBtnSoloFiltro();
            ConAutoBusqueda = false;
            conBtnBuscar = false;
            conBtnImprimir = false;
            FExId = Guid.Empty;
            QueryFiltro = null;
            // The Loaded handler is registered only in non-advanced mode, so the default date
            // range below applies only there; advanced mode instead sets DateIni in OnLoaded.
            if (!ModoAvanzado)
            {
                PanelEcom.Visibility = Visibility.Collapsed;
                DataGrid2.Visibility = Visibility.Collapsed;
                DataGrid2Total.Visibility = Visibility.Collapsed;
                DataGridExpertoTotal.Visibility = Visibility.Collapsed;

                DataGrid1.SetValue(Grid.ColumnSpanProperty, 2);
                DataGrid1Total.SetValue(Grid.ColumnSpanProperty, 2);

                Loaded += FacMensual_Loaded;
            }
        }

        private void FacMensual_Loaded(object sender, RoutedEventArgs e)
        {
            // Example: on 17 March the range becomes 1 March to 17 March.
            DateIni.SelectedDate = new DateTime(Ahora.Today.Year, Ahora.Today.Month, 1);
            DateFin.SelectedDate = Ahora.Today;
        }

        public override void Dispose()
        {
            if (ExpertoCambiado == true)
            {
                NotificarDatosGuardados(1, "FraExperto");
            }
            base.Dispose();
        }

        protected override async Task OnLoaded()
        {
            // CargarBotones and AutoRefrescar both branch on this value.
            AutoRefresco = GetPrivilegio("Fra_Autorefresco", TiposPrivilegio.soloLectura);
            await base.OnLoaded();
            if (PrimerLoaded)
            {
                // The series combo stays locked unless the user holds both privileges.
                ComboSerie.IsEnabled = GetPrivilegio("TodoGrupos") && GetPrivilegio("Todas_Series_Ingresos");

                // Binds the filter controls to the first filter row; SoloNuevos starts as true, so
                // the first search begins at the last monthly invoice date.
                Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
                Filtro.drFiltro["SoloNuevos"] = true;
                QueryFiltro = null;
                // Subscribed after the defaults above are set, so setting SoloNuevos does not
                // reach this handler.
                Filtro.dtFiltro.RowChanged += DtFiltro_RowChanged;
                                                
                ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true));

                if (ModoAvanzado == true)
                {
                    ComboUtils.CargaComboAsync(ComboSerie, DbCore.getComboFraSeries(true, true, false, 1));
                    DateIni.SelectedDate = Ahora.Today;
                }
                else
                {
                    ComboUtils.CargaComboAsync(ComboSerie, DbCore.getComboFraSeries(true, true, false, 1));
                }

                // Without auto-refresh the grids start in the waiting state until Refresh is
                // pressed.
                if (AutoRefresco == false)
                {
                    Wait(DataGrid1, DataGrid2, Botonera);
                }
            }

        }

        protected override void PostCarga()
        {
        }

        protected override void CargarBotones()
        {
            if (AutoRefresco == false)
            {
                // Only offered when auto-refresh is off, because otherwise every filter change
                // already searches.
                Botonera.AddBoton("Refrescar", PackIconModernKind.Refresh, Buscar_Click, true);
            }
            Botonera.AddBoton("Generar|borrador", PackIconModernKind.UserBusiness, GenerarBorrar_Click);
            Botonera.AddBoton("Eliminar|borrador", PackIconMaterialKind.TransferRemove, EliminarBorra_Click);
            Botonera.AddBoton("Emitir|facturas", PackIconMaterialKind.Currency, EmitirFac_Click);

            // This first entry has no icon and no handler.
            BotoneraEcom.AddBoton("Facturación avanzada     ", null, null);
            BotoneraEcom.AddBoton("Activar/Desactivar    ", PackIconMaterialKind.TickCircleOutline, Activar_Click);
            BotoneraEcom.AddBoton("Nuevo", PackIconModernKind.ArrangeBringToFront, NuevoAvan_Click);
            BotoneraEcom.AddBoton("Editar", PackIconModernKind.Pen, EditAvan_Click);
            BotoneraEcom.AddBoton("Baja", PackIconModernKind.ArrangeSendToBack, BajaAvan_Click);
            BotoneraEcom.AddBoton("", PackIconModernKind.ArrowUp, Up_Click);
            BotoneraEcom.AddBoton("", PackIconModernKind.ArrowDown, Down_Click);
        }



        /// <summary>
        /// Column 0 of a rule row holds its id; the flag is flipped in the grid row and the same
        /// value is written to the database, then the view refreshes.
        /// </summary>
        private void Activar_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridExperto.SelectedItem is DataRowView drv)
            {
                FExId = (Guid)drv[0];
                drv["FExActivo"] = !(bool)drv["FExActivo"];
                DbCore.setCampo("FraExperto", FExId, "FExActivo", drv["FExActivo"]);
                ExpertoCambiado = true;
                AutoRefrescar();
            }
        }

        /// <summary>
        /// Same flow as Activar_Click, but always writes false.
        /// </summary>
        private void Desactivar_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridExperto.SelectedItem is DataRowView drv)
            {
                FExId = (Guid)drv[0];
                drv["FExActivo"] = false;
                DbCore.setCampo("FraExperto", FExId, "FExActivo", drv["FExActivo"]);
                ExpertoCambiado = true;
                AutoRefrescar();
            }
        }
        /// <summary>
        /// Series from the filter row; Guid.Empty when there is no filter row, otherwise whatever
        /// Fun.GuidorEmpty returns for the field.
        /// </summary>
        private Guid FrSId
        {
            get
            {
                if (Filtro.drFiltro != null)
                {
                    return Fun.GuidorEmpty(Filtro.drFiltro["FrSId"]);
                }
                return Guid.Empty;
            }
        }
        private Guid SecId
        {
            get
            {
                if (Filtro.drFiltro != null)
                {
                    return Fun.GuidorEmpty(Filtro.drFiltro["SecId"]);
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Last rule chosen by the user; searches and CargaExperto reselect it after reloading, and
        /// Guid.Empty means none.
        /// </summary>
        private Guid FExId { get; set; }

        /// <summary>
        /// Moves the rule one step in the ordering; the condition limits the reordering to rules of
        /// the current series, then the rule list reloads.
        /// </summary>
        private async void Down_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridExperto.SelectedItem is DataRowView drv)
            {
                FExId = (Guid)drv[0];
                await DbCore.ordenRow("FraExperto", FExId, dbAccess.DirOrden.desc, "FExFrSId ='" + FrSId.ToString() + "'");
                await CargaExperto();
                ExpertoCambiado = true;
            }
        }
        private async void Up_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridExperto.SelectedItem is DataRowView drv)
            {
                FExId = (Guid)drv[0];
                await DbCore.ordenRow("FraExperto", FExId, dbAccess.DirOrden.asc, "FExFrSId ='" + FrSId.ToString() + "'");
                await CargaExperto();
                ExpertoCambiado = true;
            }
        }

        /// <summary>
        /// FExId is cleared after deletion so the reload does not try to reselect the removed row.
        /// </summary>
        private async void BajaAvan_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridExperto.SelectedItem is DataRowView drv)
            {
                FExId = (Guid)drv[0];
                if (await Alertas.Pregunta("¿Estás seguro de eliminar?") == MessageDialogResult.Affirmative)
                {
                    await DbCore.delRow("FraExperto", FExId);
                    FExId = Guid.Empty;
                    await CargaExperto();
                    ExpertoCambiado = true;
                }
            }
        }

        /// <summary>
        /// A double click behaves exactly like the Edit button.
        /// </summary>
        private void DataGridAvan_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditAvan_Click(sender, null);
        }
        private async void EditAvan_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridExperto.SelectedItem is DataRowView drv)
            {
                FExId = (Guid)drv[0];
		        // The return value is ignored here; the reload that follows picks up any edits.
		        DetAvan.Abre(FrSId,FExId);
                await CargaExperto();
                ExpertoCambiado = true;
            }
        }
        private async void NuevoAvan_Click(object sender, RoutedEventArgs e)
        {
            // Opened with ConstanteNuevoId; the returned id is kept so the reload selects the new
            // rule.
            FExId = DetAvan.Abre(FrSId, DbCore.ConstanteNuevoId);
            await CargaExperto();
            ExpertoCambiado = true;
        }

        protected override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null) { return; }
            // The label turns red with "Filtro activo" while a student query is set, otherwise
            // black.
            if (QueryFiltro != null)
            {
                LabelBtnFiltro.Foreground = new SolidColorBrush(Colors.Red);
                LabelBtnFiltro.Content = "Filtro activo";
            }
            else
            {
                LabelBtnFiltro.Foreground = new SolidColorBrush(Colors.Black);
                LabelBtnFiltro.Content = "Filtrar facturación";
            }

            DataRow dr = Filtro.drFiltro;

            // If section, series or either date is missing, the search stops here and the grids
            // keep their current contents.
            if (Fun.IsNull(dr["SecId"]) || Fun.IsNull(dr["FrSId"]) || Fun.IsNull(dr["Desde"]) || Fun.IsNull(dr["Hasta"])) { return; }
            DateTime Desde = (DateTime)dr["Desde"];
            // With SoloNuevos set, the start moves to the last monthly invoice date for this
            // series and section; if getMaxFechaFactura returns SqlDateTime.MinValue (no such
            // invoice), the filter's own start date is kept.
            if (Filtro.drFiltro["SoloNuevos"] != DBNull.Value && (bool)Filtro.drFiltro["SoloNuevos"] == true)
            {
                Desde = DbCore.getMaxFechaFactura((Guid)dr["FrSId"], true, (Guid)dr["SecId"]);
                if (Desde == SqlDateTime.MinValue.Value)
                {
                    Desde = (DateTime)dr["Desde"];
                }
            }

            if (Fun.IsNull(dr["SecId"]) == false && Fun.IsNull(dr["FrSId"]) == false && Fun.IsNull(dr["Desde"]) == false && Fun.IsNull(dr["Hasta"]) == false)
            {
                // Grids and buttons stay in the waiting state until EndWait at the end of the
                // callback.
                Wait(DataGrid1, DataGrid2, DataGridExperto, Botonera);

                if (TimerBusqueda != null)
                {
                    TimerBusqueda.Stop();
                    TimerBusqueda.Dispose();
                    TimerBusqueda = null;
                }

                // The query runs in the callback passed to LanzaEnOtroHilo; Desde is captured as
                // computed above, while the other dr fields are read when the callback runs.
                TimerBusqueda = LanzaEnOtroHilo(200, async (b, c) =>
                {
                    // The returned set must contain the tables Fra1, Fra2, FraExperto and
                    // FraExpertoTotal used below.
                    DataSet ds = await DbCore.GetFraMensual((Guid)dr["SecId"], (Guid)dr["FrSId"], Desde, (DateTime)dr["Hasta"], ModoAvanzado,QueryFiltro);
                    var existe = ((object)(await DbCore.GetCampostSql("SELECT MAX(FraFecha) FraFecha FROM FraCab WHERE FraBorrador = 1" +
                        " AND FraFrSId =" + Fun.GuidToSql((Guid)dr["FrSId"])
                        + " AND FraSecId = " + Fun.GuidToSql((Guid)dr["SecId"])
                        )));
                    // The MAX query yields DBNull (one row, a NULL value) when no draft exists; FechaHastaBorrador then
                    // stays at DateTime.MinValue, which the delete and issue buttons treat as "no
                    // draft".
                    FechaHastaBorrador = !Fun.IsNullOrDbNull(existe) ? (DateTime)existe : DateTime.MinValue;

                    // Fra1 and Fra2 are each split by the Facturacion column: rows equal to
                    // 'Total' feed the total grid, and all other rows, sorted by orden, feed the
                    // main grid.
                    DataGrid1.DataContext = new DataView(ds.Tables["Fra1"], "Facturacion <> 'Total'", "orden", DataViewRowState.CurrentRows);
                    DataGrid1Total.DataContext = new DataView(ds.Tables["Fra1"], "Facturacion = 'Total'", "", DataViewRowState.CurrentRows);
                    DataGrid1Total.SelectedIndex = 0;

                    DataGrid2.DataContext = new DataView(ds.Tables["Fra2"], "Facturacion <> 'Total'", "orden", DataViewRowState.CurrentRows);
                    DataGrid2Total.DataContext = new DataView(ds.Tables["Fra2"], "Facturacion = 'Total'", "", DataViewRowState.CurrentRows);
                    DataGrid2Total.SelectedIndex = 0;

                    AsignarDataGrid(DataGridExperto, ds.Tables["FraExperto"]);
                    DataGridExpertoTotal.DataContext = ds.Tables["FraExpertoTotal"];
                    DataGridExpertoTotal.SelectedIndex = 0;
                    // Keeps the user's rule selected across refreshes.
                    if (FExId != Guid.Empty)
                    {
                        SeleccionaDataGrid(DataGridExperto, FExId);
                    }

                    EndWait(DataGrid1, DataGrid2, DataGridExperto, Botonera);
                });
            }
        }
        /// <summary>
        /// Reloads only the rule list for the current series, reselects FExId, then calls
        /// AutoRefrescar, which may run a full search.
        /// </summary>
        public async Task CargaExperto()
        {
            FiltroTexto = Filtro.FiltroTexto;
            var dt = await DbCore.getBusExperto(FrSId);
            AsignarDataGrid(DataGridExperto, dt, false);
            if (FExId != Guid.Empty)
            {
                SeleccionaDataGrid(DataGridExperto, FExId);
            }

            AutoRefrescar();
        }

        private async void ComboSerie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing happens while no series is set in the filter row.
            if (FrSId != Guid.Empty)
            {
                // Taken from the section combo rather than the filter row, and left as Guid.Empty
                // when no section is selected.
                Guid SecId = Guid.Empty;
                if (ComboSeccion.SelectedValue != null)
                {
                    SecId = (Guid)ComboSeccion.SelectedValue;
                }

                // The start date jumps to the earliest unbilled charge date for this section and
                // series.
                var fecha = await DbCore.getMinFechaCargoSinFacturar(SecId, FrSId);
                DateIni.SelectedDate = fecha;
                await CargaExperto();

                // Example: if the section is configured for series A and the user picks B, the
                // flag is true; if the section has no configured series, it stays false.
                AvisoSerie = (SecFrSIdIngresos != (Guid)ComboSerie.SelectedValue) && (SecFrSIdIngresos != Guid.Empty);

                LabelUltFecha.Text = "Fecha última factura: " + await DbCore.getMaxFechaFacturaString(FrSId, false, null)
                    + Environment.NewLine + "Fecha última facturación mensual: " + await DbCore.getMaxFechaFacturaString(FrSId, true, SecId) + Environment.NewLine + "Fecha último borrador: " + await DbCore.getMaxFechaBorradorString(SecId, FrSId);
            }
        }

        private async void ComboSeccion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboSeccion.SelectedValue != null)
            {
                Guid SecId = (Guid)ComboSeccion.SelectedValue;
                DataTable SeccionGen = await DbCore.getSecciones(SecId);
                if (SeccionGen.Rows.Count > 0)
                {
                    SecFrSIdIngresos = (Guid)SeccionGen.Rows[0]["SecFrSIdIngresos"];
                    // Preselects the section's income series in the series combo and clears the
                    // mismatch warning.
                    ComboSerie.SelectedValue = SecFrSIdIngresos;
                    AvisoSerie = false;
                }
                else
                {
                    SecFrSIdIngresos = Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Central refresh point: with auto-refresh it searches immediately, otherwise it only
        /// marks the grids as waiting so the user knows to press Refresh.
        /// </summary>
        private void AutoRefrescar()
        {
            if (AutoRefresco)
            {
                Buscar_Click(null, null);
            }
            else
            {
                Wait(DataGrid1, DataGrid2, Botonera);
            }
        }

        /// <summary>
        /// Any edit to the filter row, including dates, flags and combo values, refreshes through
        /// AutoRefrescar.
        /// </summary>
        private void DtFiltro_RowChanged(object sender, System.Data.DataRowChangeEventArgs e)
        {
            AutoRefrescar();
        }

        #region Mensual facturas
        private async void EliminarBorra_Click(object sender, RoutedEventArgs e)
        {
            // Relies on FechaHastaBorrador from the last search; a search that found no draft
            // blocks deletion.
            if (FechaHastaBorrador.Equals(DateTime.MinValue))
            {
                await Alertas.Aviso("No existe ningún borrador para la sección y serie: " + ComboSeccion.Text.ToString() + ", " + ComboSerie.Text.ToString());
                return;
            }

            if (await Alertas.Pregunta("Este proceso elimina el borrador generado hasta el " + FechaHastaBorrador.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " para la sección y serie: " + ComboSeccion.Text.ToString()
            + ", " + ComboSerie.Text.ToString() + ". ¿Desea continuar?") == MessageDialogResult.Affirmative)
            {
                // Tells MasterTabIngresos to send a notification when it closes, because invoice
                // data changes here.
                MasterTabIngresos.NotificaAlCerrar = true;
                DbCore.FacEliminarBorrador(SecId, FrSId);
                LabelUltFecha.Text = "Fecha última factura: " + await DbCore.getMaxFechaFacturaString(FrSId, false, null)
                    + Environment.NewLine + "Fecha última facturación mensual: " + await DbCore.getMaxFechaFacturaString(FrSId, true, null);
                AutoRefrescar();
            }
        }
        private async void GenerarBorrar_Click(object sender, RoutedEventArgs e)
        {
            // A series mismatch needs explicit confirmation before a draft is generated.
            if (AvisoSerie)
            {
                if (await Alertas.Pregunta("La serie seleccionada no corresponde con las configurada para la sección. ¿Desea continuar?") != MessageDialogResult.Affirmative)
                {
                    return;
                }
            }

            // FacFacturar runs the draft generation with the current filter row, mode and student
            // query; afterwards the start date and the date label are recomputed.
            FacFacturar.Abre("Borrador", Filtro.drFiltro, ModoAvanzado, false,QueryFiltro);
            var fecha = await DbCore.getMinFechaCargoSinFacturar(SecId, FrSId);
            DateIni.SelectedDate = fecha;
            LabelUltFecha.Text = "Fecha última factura: " + await DbCore.getMaxFechaFacturaString(FrSId, false, null)
                + Environment.NewLine + "Fecha última facturación mensual: " + await DbCore.getMaxFechaFacturaString(FrSId, true, null) + Environment.NewLine + "Fecha último borrador: " + await DbCore.getMaxFechaBorradorString(SecId, FrSId);
            AutoRefrescar();
        }
        private async void EmitirFac_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: series mismatch confirmation, then a pending invoice count of
            // zero, then no draft from the last search; each failure returns without issuing.
            if (AvisoSerie)
            {
                if (await Alertas.Pregunta("La serie seleccionada no corresponde con las configurada para la sección. ¿Desea continuar?") != MessageDialogResult.Affirmative)
                {
                    return;
                }
            }

            var Numfacturas = await DbCore.GetNumEmitirMensual(SecId, FrSId);
            if (Numfacturas == 0)
            {
                await Alertas.Aviso("No existe ninguna factura pendiente de emitir para la sección: " + ComboSeccion.Text.ToString() + " y serie: " + ComboSerie.Text.ToString());
                return;
            }
            if (FechaHastaBorrador.Equals(DateTime.MinValue))
            {
                await Alertas.Aviso("No existe ningún borrador para la sección: " + ComboSeccion.Text.ToString() + " y serie: " + ComboSerie.Text.ToString());
                return;
            }

            // The final confirmation shows the pending count and the draft date, and warns that
            // issuing cannot be undone.
            if (await Alertas.Pregunta("¿Desea emitir las " + Numfacturas + " facturas en borrador generadas hasta el " + FechaHastaBorrador.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " para la sección: " + ComboSeccion.Text.ToString()
            + " y serie: " + ComboSerie.Text.ToString() + "?\n No es posible deshacer esta operación.") == MessageDialogResult.Affirmative)
            {
                // Same dialog as generation, but with "Emitir" and true as the fourth argument.
                FacFacturar.Abre("Emitir", Filtro.drFiltro, ModoAvanzado, true,QueryFiltro);
                var fecha = await DbCore.getMinFechaCargoSinFacturar(SecId, FrSId);
                DateIni.SelectedDate = fecha;
                LabelUltFecha.Text = "Fecha última factura: " + await DbCore.getMaxFechaFacturaString(FrSId, false, null)
                    + Environment.NewLine + "Fecha última facturación mensual: " + await DbCore.getMaxFechaFacturaString(FrSId, true, null);
                AutoRefrescar();
            }
        }
        #endregion Mensual facturas

        #region Filtrado avanzado
        #region Mensual alumnos
        private void FiltrarFacturas_Click(object sender, RoutedEventArgs e)
        {
            // The label colour for this selection is updated by the next Buscar_Click.
            QueryFiltro = SelAlumnoListado.Abre();

            AutoRefrescar();
        }
        #endregion Mensual alumnos
        #endregion Filtrado avanzado

        #region Validaciones
        private void DateIni_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking any start date resets the end date to today.
            if (DateIni.SelectedDate.HasValue)
            {
                DateFin.SelectedDate = Ahora.Today;
            }
        }
        #endregion Validaciones
    }

    /// <summary>
    /// Tab titled "Facturación mensual" with four pages, plus "Facturación avanzada" only for users
    /// with the Fra_AVAN privilege.
    /// </summary>
    internal class TabFacMensual : BaseTab
    {
        public TabFacMensual() : base()
        {

            Titulo = "Facturación mensual";
            ConFoto = false;
            AddBase("Resumen", typeof(LisFacMensual), false);
            AddBase("Abonar Deudas", typeof(FacAbonoDeuda), false);
            AddBase("Faltan datos alumnos", typeof(FacAlumnosMal), false);
            AddBase("Facturar", typeof(FacMensual), false);

            if (GetPrivilegio("Fra_AVAN"))
            {
                AddBase("Facturación avanzada", typeof(FacAvanzada), false);
            }
        }
    }
}
