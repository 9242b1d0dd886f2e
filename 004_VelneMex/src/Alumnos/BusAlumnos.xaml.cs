/*
 * Lists and searches the "Clientes" table for the code held in PTiCode, keeping the last result in
 * DbCore.dtCacheCliente and the last filter in DbCore.dtFiltroCliente so that a reopened view can
 * show them without querying again. OnLoaded restores the filter and fills the combos. PostCarga
 * then either shows the cache, resets the filter or runs a search. Buscar_Click builds a
 * dictionary of the filter row and combo values, skips the query when its string signature matches
 * the previous one, and stores the result. MuestraDatos binds the cache, reselects
 * DbCore.IdSeleccionado and may start a background refresh of the same search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorleLio;
using VelneMex.Controles;
using MahApps.Metro.Controls.Dialogs;

namespace VelneMex.Alumnos
{
    public partial class BusAlumnos : BaseListado
    {
        /// <summary>
        /// Passed to every BuscarClientes call and compared with DbCore.LastPTiCode to decide
        /// whether the shared cache belongs to this view.
        /// </summary>
        public int PTiCode = -1;

        /// <summary>
        /// True when the TuAutoescuela email setting is not empty; it shows the related column and
        /// combo and enables the sync in RefrescaBusqueda.
        /// </summary>
        bool TuAuto;

        /// <summary>
        /// Set on first load when there is no saved filter, so that PostCarga resets the filter
        /// instead of searching with an empty one.
        /// </summary>
        bool IniciarFiltro;

        /// <summary>
        /// Signature of the last search that was run; an identical signature makes Buscar_Click
        /// reuse the cache, and an empty value forces a query.
        /// </summary>
        string LastBusqueda = string.Empty;

        /// <summary>
        /// Start of the two-hour window after which MuestraDatos triggers a background refresh.
        /// </summary>
        private DateTime FechaRefresco = Ahora.Now;

        /// <summary>
        /// Set when OnLoaded has already shown cached data, so the PostCarga callback skips its own
        /// display or search.
        /// </summary>
        private bool PostCargaYaMostrado;

        /// <summary>
        /// Parameters of the last search, kept so that RefrescaBusqueda can rerun it; it stays null
        /// until Buscar_Click has run.
        /// </summary>
        Dictionary<string, object> ddr;

        public EventHandler EventoDblClick;

        public BusAlumnos()
        {
            this.InitializeComponent();

            this.conBtnImprimirCartas = true;
            conBtnOrden = false;
            conBtnDefecto = false;

            // Event wiring and data lookups are skipped in the designer; only the button flags
            // above apply there.
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            ComboPermiso.SelectionChanged += ComboPermiso_SelectionChanged;

            Tabla = "Clientes";
            // Any non-empty email counts as a configured TuAutoescuela account.
            TuAuto = TablasMaestras.TuAutoescuela.GetValor("email", "") != string.Empty;
            ColTuAuto.Visibility = TuAuto ? Visibility.Visible : Visibility.Collapsed;
            ComboTuAuto.Visibility = TuAuto ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();

            SetEventoEnviar((b, c) => Enviar.PreEmisor.Abre("Cli", DbCore.dtCacheCliente, null, null));

            // Without a filter row nothing can be bound or searched, so the load stops before the
            // cursor is changed.
            if (Filtro == null || Filtro.dtFiltro == null) return;

            Mouse.OverrideCursor = Cursors.Wait;

            // First-load branch: it restores state and fills the combos, and the actual display is
            // left to PostCarga unless a matching cache can be shown now.
            if (this.PrimerLoaded)
            {
                // Auto search stays off while the combos are filled and is turned back on at the
                // start of PostCarga.
                ConAutoBusqueda = false;

                if (DbCore.dtFiltroCliente != null)
                    Filtro.dtFiltro = DbCore.dtFiltroCliente;
                else IniciarFiltro = true;

                // The filter controls bind to the first row of the filter table, whether restored
                // or new.
                Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

                DataTable dtAbc = ComboUtils.DtVacio();

                // The five TuAutoescuela options get Guid values built from 101 to 105 in this
                // order; the search itself receives ComboTuAuto.SelectedIndex, not these values.
                int pos = 101;
                dtAbc.Rows.Add(this.Traduce("Sin cuenta"), Fun.IntToGuid(pos++));
                dtAbc.Rows.Add(this.Traduce("Con cuenta"), Fun.IntToGuid(pos++));
                dtAbc.Rows.Add(this.Traduce("Cuentas activas"), Fun.IntToGuid(pos++));
                dtAbc.Rows.Add(this.Traduce("Cuentas desactivadas"), Fun.IntToGuid(pos++));
                dtAbc.Rows.Add(this.Traduce("Sin haber iniciado"), Fun.IntToGuid(pos++));

                ComboUtils.CargaCombo(this.ComboTuAuto, dtAbc, true, true);

                SetPostCarga(3, 100);

                ComboUtils.CargaComboAsync(this.ComboGrupo,
                    DbCore.getComboGrupoClientes(true, false), null, true, null, true);

                ComboUtils.CargaComboAsync(this.ComboTipo,
                    DbCore.getComboClienteTiposPTi(true, PTiCode), null, true, null, true);

                ComboUtils.CargaComboAsync(this.ComboSeccion,
                    DbCore.getComboSeccionesAsync(true, true, false), null, true, null, true);



                // A cache is reused only if it was produced for the same PTiCode, because
                // DbCore.dtCacheCliente is shared.
                if (DbCore.dtCacheCliente != null && this.PTiCode == DbCore.LastPTiCode)
                {
                    PostCargaYaMostrado = true;
                    MuestraDatos();
                }

                return;
            }

            // On later loads a pending update forces a new search; otherwise the existing cache is
            // shown again.
            if (BaseTab.NecesitaActualizacionBusqueda)
            {
                LanzaEnOtroHilo(10, (b, c) => Buscar_Click(null, null));
                return;
            }

            MuestraDatos();
        }

        protected override void PostCarga()
        {
            // From here on, changes to the filter may trigger searches.
            ConAutoBusqueda = true;

            // Chooses one of three outcomes: show a cache that needs no update, reset the filter
            // when there was none to restore, or search with the restored filter.
            LanzaEnOtroHilo(10, (b, c) =>
            {
                if (!PostCargaYaMostrado)
                {
                    if (DbCore.dtCacheCliente != null && BaseTab.NecesitaActualizacionBusqueda == false)
                    {
                        MuestraDatos();
                        return;
                    }
                    else if (this.IniciarFiltro)
                    {
                        IniciaFiltro();
                        return;
                    }

                    Buscar_Click(null, null);
                }
                return;
            });

            PostCargaYaMostrado = false;


            // Focuses the first surname box with the caret after any restored text, so typing
            // continues the previous value.
            LanzaEnOtroHilo(300, (b, c) =>
            {
                this.tbApe1.Focus();
                this.tbApe1.SelectionStart = this.tbApe1.Text.Length;

            });
        }

        /// <summary>
        /// Resets the filter to its defaults and runs a fresh search: active index 1, the current
        /// section, and Solo50 on.
        /// </summary>
        private void IniciaFiltro()
        {
            Mouse.OverrideCursor = Cursors.Wait;

            // The grid is shown as busy, together with the button bar when there is one.
            if (Botonera != null)
                Wait(DataGrid1, Botonera);
            else
                Wait(DataGrid1);

            // Auto search is off while the defaults are written and back on before the explicit
            // search below.
            ConAutoBusqueda = false;

            this.Filtro.Prepara(this);

            // Rebinding is needed because Prepara may have replaced the filter row.
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            ComboActivo.SelectedIndex = 1;
            ComboSeccion.SelectedValue = DbCore.SecIdSeleccionada;
            Filtro.drFiltro["Solo50"] = true;

            ConAutoBusqueda = true;
              
            IniciarFiltro = false;
            // Clearing the selected id makes MuestraDatos select the first row of the new result.
            DbCore.IdSeleccionado = Guid.Empty;
            Buscar_Click(null, null);
        }

        protected override void ContentRendered()
        {
            LanzaEnOtroHilo(200, (b, c) => { this.tbApe1.Focus(); });
        }

        /// <summary>
        /// Swallows Return so that it does not reach handlers further up.
        /// </summary>
        void PreventEnter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Permits depend on the selected type. When there is no type, both dependent lists are
        /// emptied, because tariffs need a type as well.
        /// </summary>
        private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboTipo.SelectedItem != null && ComboTipo.SelectedValue != null)
            {
                ComboUtils.CargaComboAsync(this.ComboPermiso,
                        DbCore.getComboPermisos(true, false, (Guid)ComboTipo.SelectedValue), null, true, null, false);
            }
            else
            {
                ComboPermiso.ItemsSource = null;
                ComboTarifa.ItemsSource = null;
            }

        }

        /// <summary>
        /// Tariffs are loaded only when both a permit and a type are selected; for example,
        /// clearing the type empties the tariff list here too.
        /// </summary>
        private void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboPermiso.SelectedValue != null && ComboTipo.SelectedValue != null)
            {
                ComboUtils.CargaComboAsync(this.ComboTarifa, 
                    DbCore.getComboTarifas(true, false, (Guid)ComboPermiso.SelectedValue, (Guid)ComboTipo.SelectedValue), 
                    null, true, null, false);
            }
            else
                ComboTarifa.ItemsSource = null;
        }

        public void Buscar() { Buscar_Click(null, null); }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            // Returns without a search when there is no filter row or it yields no fields.
            if (Filtro == null || Filtro.drFiltro == null) return;

            ddr = Fun.DictionaryFromDataRow((Filtro.drFiltro));

            if (ddr == null || ddr.Count <= 0) return;

            Mouse.OverrideCursor = Cursors.Wait;

            // A pending update clears the signature, so the query below always runs even with an
            // unchanged filter.
            if (BaseTab.NecesitaActualizacionBusqueda) LastBusqueda = string.Empty;
            BaseTab.NecesitaActualizacionBusqueda = false;
            // A copy is saved so that later edits to the live filter do not change what the next
            // first load restores.
            DbCore.dtFiltroCliente = this.Filtro.dtFiltro.Copy();

            DataContext = null;
            // A null Solo50 counts as true, which limits the result in the same way as the default
            // set in IniciaFiltro.
            bool Solo50 = true;
            if (Filtro.drFiltro["Solo50"] != DBNull.Value) 
                Solo50 = (bool)Filtro.drFiltro["Solo50"];

            ddr.Add("PTiCode", this.PTiCode);
            ddr.Add("ComboTipo", ComboTipo.SelectedValue);
            ddr.Add("ComboSeccion", ComboSeccion.SelectedValue);
            ddr.Add("ComboPermiso", ComboPermiso.SelectedValue);
            ddr.Add("ComboTarifa", ComboTarifa.SelectedValue);
            ddr.Add("ComboGrupo", ComboGrupo.SelectedValue);
            ddr.Add("ComboActivo", ComboActivo.SelectedIndex);
            ddr.Add("ComboTuAuto", ComboTuAuto.SelectedIndex);
            ddr["Solo50"] = Solo50;

            // The signature is every value in dictionary order with null written as "null";
            // searching twice with the same filter and combos gives the same string, and the
            // second call only redisplays the cache.
            StringBuilder sb = new StringBuilder();

            foreach (var par in ddr)
                Fun.Concatena(ref sb, par.Value == null ? "null" : par.Value.ToString());

            if (LastBusqueda == sb.ToString())
            {
                MuestraDatos();
                return;
            }

            LastBusqueda = sb.ToString();

            try
            {
                DataTable dt = null;

                // Apostrophes are removed from the name, surname and Dni fields before they reach
                // the query.
                dt = await DbCore.BuscarClientes(PTiCode,
                    ddr["Nombre"].ToString().Replace("'", ""), ddr["Apellido1"].ToString().Replace("'", ""), ddr["Apellido2"].ToString().Replace("'", ""), ddr["Dni"].ToString().Replace("'", ""),
                    ddr["ComboTipo"], ddr["ComboSeccion"], ddr["ComboPermiso"], ddr["ComboTarifa"], ddr["ComboGrupo"], (int)ddr["ComboActivo"], (int)ddr["ComboTuAuto"], (bool)ddr["Solo50"]);

                DbCore.LastPTiCode = this.PTiCode;
                DbCore.dtCacheCliente = dt;
            }
            catch
            {
                // Clearing the signature makes a retry with the same filter query again instead of
                // reusing the previous cache.
                LastBusqueda = string.Empty;
                Alertas.Toast("No ha sido posible realizar la búsqueda", ToastTipos.Info);
            }

            // Runs after both success and failure; after a failure the grid shows whatever cache
            // was already there.
            MuestraDatos();
        }

        /// <summary>
        /// Runs when a TuAutoescuela update is flagged or more than two hours have passed; for
        /// example, a view built at 09:00 refreshes on the first MuestraDatos after 11:00.
        /// </summary>
        private void RefrescaBusqueda()
        {
            if (BaseTab.NecesitaActualizacionTuAuto || Ahora.Now - FechaRefresco > new TimeSpan(2, 0, 0))
            {
                // The timestamp and flag are reset before the background work starts, so further
                // MuestraDatos calls do not queue it again.
                FechaRefresco = Ahora.Now;
                BaseTab.NecesitaActualizacionTuAuto = false;
                LanzaEnOtroHilo(10, false, async (b, c) =>
                {
                    try
                    {
                        // The account is synced first so that the repeated search sees the synced
                        // data.
                        if (TuAuto) await DbCore.SyncAlumnosTuAutoescuela();

                        
                        // Reruns the last search and only replaces the cache; the grid picks it up
                        // on the next MuestraDatos.
                        if (ddr != null)
                        {
                            DataTable dtt = await DbCore.BuscarClientes(PTiCode,
                                ddr["Nombre"].ToString().Replace("'", ""), ddr["Apellido1"].ToString().Replace("'", ""), ddr["Apellido2"].ToString().Replace("'", ""), ddr["Dni"].ToString().Replace("'", ""),
                                ddr["ComboTipo"], ddr["ComboSeccion"], ddr["ComboPermiso"], ddr["ComboTarifa"], ddr["ComboGrupo"], (int)ddr["ComboActivo"], (int)ddr["ComboTuAuto"], (bool)ddr["Solo50"]);

                            DbCore.LastPTiCode = this.PTiCode;
                            DbCore.dtCacheCliente = dtt;
                        }
                        
                    }
                    catch
                    {
                        // No hemos podido pero no pasa nada
                    }
                });
            }

        }

        /// <summary>
        /// Binds the cache to the grid and moves to the row whose CliId equals
        /// DbCore.IdSeleccionado, or to row 0 when there is no match or no cache.
        /// </summary>
        private void MuestraDatos()
        {
            AsignarDataGrid(DataGrid1, DbCore.dtCacheCliente, false, true);

            if (DbCore.dtCacheCliente != null)
            {
                // The id is formatted with "D" (hyphenated, no braces) to match CliId in the
                // Select expression.
                string filtro = "CliId ='{0}'";
                filtro = string.Format(filtro, DbCore.IdSeleccionado.ToString("D"));

                DataRow[] filas = DbCore.dtCacheCliente.Select(filtro);
                if (filas.Length > 0)
                {
                    foreach (DataRow dr in filas)
                        DataGridIr(DataGrid1, DbCore.dtCacheCliente.Rows.IndexOf(dr));
                }
                else
                {
                    DataGridIr(DataGrid1, 0);
                }
            }

            else
            {
                DataGridIr(DataGrid1, 0);
            }

            // The refresh check runs on every display, and the wait cursor set by the callers is
            // cleared here.
            RefrescaBusqueda();
            Mouse.OverrideCursor = null;
        }

        protected override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            base.DataGrid1_SelectionChanged(sender, e);

            // When a change only removes items, the removed row is selected again, so the grid
            // keeps a selection.
            if (sender is DataGrid dg && e.AddedItems.Count == 0 && e.RemovedItems.Count > 0)
                dg.SelectedItem = e.RemovedItems[0];


            if (e.AddedItems != null && e.AddedItems.Count > 0 && e.AddedItems[0] is DataRowView)
            {
                // Reads DbCore.IdSeleccionado after the base handler has run, and copies it to
                // BaseTab.
                BaseTab.CliIdSeleccionado = DbCore.IdSeleccionado;
                LanzaEnOtroHilo((b, c) =>
                {
                    // Walks up the logical parents, and every BaseModal found points its photo at
                    // the selected client.
                    for (FrameworkElement Ctrl = this; Ctrl.Parent != null; Ctrl = ((FrameworkElement)Ctrl.Parent))
                    {
                        if (Ctrl.Parent is BaseModal)
                        {
                            (Ctrl.Parent as BaseModal).Foto.ImaTabla = "Clientes";
                            (Ctrl.Parent as BaseModal).Foto.ImaOrigenId = DbCore.IdSeleccionado;
                        }
                    }
                });
            }
        }

        protected override void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Switches the enclosing tab, if there is one, to "Ficha económica" before any
            // external handler runs.
            FindParentBaseTab()?.CambiarTab("Ficha económica");

            if (EventoDblClick != null)
            {
                // Records the consulted client only outside invisible mode, and only when a
                // handler is attached.
                if (DbCore.ModoInvisible == false)
                    DbCore.SetClienteConsultado();
                EventoDblClick(sender, e);
            }

        }

        protected override async void Baja_Click(object sender, RoutedEventArgs e)
        {
            if (!HaySeleccion) return;
            // The delete needs the privilege for this view, restricted by section.
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.RestringePorSeccion))
            {
                // The button bar is disabled during the dialog and the delete and is re-enabled in
                // finally.
                Botonera.IsEnabled = false;
                bool confirmado = false;
                try
                {
                    if (await Alertas.Pregunta("¿Confirma que desea ELIMINAR?\n\n(No podrá deshacer esta acción)",
                            Alertas.TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
                    {
                        // Set before the row is fetched, so the cache cleanup in finally runs for
                        // any confirmed delete, whatever its outcome.
                        confirmado = true;
                        DataRow dr = await DbCore.GetRow("Clientes", DbCore.IdSeleccionado, "CliId");
                        if (dr != null)
                        {

                            if (DbCore.DelMovimientosAlumno(DbCore.IdSeleccionado, "Baja por orden de usuario"))
                            {
                                // When the deleted client holds the last number issued, the
                                // counter for its type and section steps back by one; for example,
                                // with a counter of 58, the client numbered 57 lowers it to 57.
                                if ((int)dr["CliNumeracion"] == DbCore.getNumeraciones((Guid)dr["CliTipId"], (Guid)dr["CliSecId"]) - 1)
                                    DbCore.setNumeraciones((Guid)dr["CliTipId"], (Guid)dr["CliSecId"], -1);

                                Alertas.Toast("Eliminado con éxito", ToastTipos.Success);
                            }
                            else
                                Alertas.Toast("No ha sido posible el borrado, pero se ha desactivado con éxito" +
                                    "\n\n(Posiblemente está asignado, y por ese motivo no se puede eliminar.)", ToastTipos.Info);

                            // Notifies the tables that the delete may affect, which covers both
                            // the deleted and the deactivated outcome.
                            NotificarDatosGuardados(1, new List<string>() { "Clientes", "Vales", "Clases", "Cargos", "Pagos", "Movimientos", "ClienteConsultado", "NumSecciones" }, true);
                        }
                    }
                }
                finally
                {
                    Botonera.IsEnabled = true;
                    // Once the user confirms, the selected row is removed from the cache and the
                    // selection cleared. Without a cache a fresh search is forced instead.
                    if (confirmado && DbCore.dtCacheCliente != null)
                    {
                        string filtro = "CliId ='{0}'";
                        filtro = string.Format(filtro, DbCore.IdSeleccionado.ToString("D"));
                        if (DbCore.dtCacheCliente.Select(filtro).Length > 0)
                        {
                            foreach (DataRow dr in DbCore.dtCacheCliente.Select(filtro))
                                DbCore.dtCacheCliente.Rows.Remove(dr);
                            DbCore.dtCacheCliente.AcceptChanges();
                        }
                        DbCore.IdSeleccionado = Guid.Empty;
                        MuestraDatos();
                    }
                    else if (confirmado)
                    {
                        BaseTab.NecesitaActualizacionBusqueda = true;
                        Buscar_Click(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Setting the update flag makes the search that IniciaFiltro runs bypass the signature
        /// check.
        /// </summary>
        private void BorrarFiltro_Click(object sender, RoutedEventArgs e)
        {
            BaseTab.NecesitaActualizacionBusqueda = true;
            IniciaFiltro();
        }
    }
}
