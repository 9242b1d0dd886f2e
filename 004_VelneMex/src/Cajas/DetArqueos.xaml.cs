/*
 * Edits one cash count record of a section (optionally tied to a user) together with its per-line
 * counts, shown in DataGrid1 with a one-row totals grid beside it. The type combo drives the whole
 * form: its handler sets which columns and controls show, then calls ArqueoLineas to reload the
 * lines from DbCore. Each edit of a line runs CalculaDataRow for that row and getdtTotal for the
 * totals. Without the ArqueoNoCiego privilege, a new X or Z count is blind: the first accept saves
 * it as type "C", and only then are the figures revealed. DbCore.IdSeleccionado is shared with
 * child windows, so it is saved before one opens and written back when it unloads.
 */
namespace VelneMex.Cajas
{
    using VelneMex.Controles;
    using MahApps.Metro.IconPacks;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Lógica de interacción para DetArqueos.xaml
    /// </summary>
    public partial class DetArqueos : BaseDetalle
    {
        /// <summary>
        /// Read once from the "ArqueoNoCiego" privilege. When false, the grids of existing records
        /// start hidden and new X/Z counts go through the blind first save.
        /// </summary>
        private readonly bool ArqueoNoCiego;
        /// <summary>
        /// Read once from the "ArqueoConImportes" privilege. It gates printing, the Movimientos
        /// button and whether grids show for existing records.
        /// </summary>
        private readonly bool ArqueoConImportes;

        /// <summary>
        /// Set in OnLoaded for the current section and refreshed when the section combo changes. It
        /// decides whether ArqUsuId gets the current user or DBNull, and whether a user id is
        /// passed to the line queries.
        /// </summary>
        private bool SecArqueoPorUsuario;
        /// <summary>
        /// True for new records from NuevosDatos, or after BtnEditar_Click passes its checks. It
        /// enables the combos and picks the editable count column.
        /// </summary>
        private bool ModoEdicion = false;

        private StackPanel BtnMovim;
        private StackPanel BtnConsul;
        /// <summary>
        /// True only while counting blind and before the first save. GrabaDatos sets ArqueoC on
        /// that save, so afterwards this stays false for the life of the form.
        /// </summary>
        private bool EnInicioArqueoCiego => !this.ArqueoNoCiego && this.ArqueoC == Guid.Empty;
        /// <summary>
        /// Follows the on-screen combo rather than DrBase. It needs a selected value to be present.
        /// </summary>
        private bool EnArqueo => this.ComboTipo.SelectedValue.ToString() == "X" || this.ComboTipo.SelectedValue.ToString() == "Z";

        /// <summary>
        /// Always true. BtnEditar_Click asks for the edit privilege itself through PedirPrivilegio.
        /// </summary>
        public override bool SinControlPrivilegiosEditar()
        {
            return true;
        }

        /// <summary>
        /// Reentrancy flag for ArqueoLineas. It is set while the lines load and cleared in its
        /// finally block.
        /// </summary>
        private bool EnArqueoLineas;
        /// <summary>
        /// Pending retry scheduled by a reentrant ArqueoLineas call. Each new call disposes the
        /// previous timer, so only the latest retry is kept.
        /// </summary>
        private System.Timers.Timer TimerArqueoLineas;
        /// <summary>
        /// Sum of ArLArqueo from the last getdtTotal call. EsTodoValido compares Convert.ToInt32 of
        /// it with zero, so a total of 0.4 rounds to 0 and is rejected.
        /// </summary>
        private decimal TotalArqueo = 0;
        /// <summary>
        /// Id of the record saved as type "C" during a blind count. Guid.Empty until then.
        /// </summary>
        private Guid ArqueoC = Guid.Empty;

        /// <summary>
        /// Copy of the shared selected id, restored after child windows unload because they may
        /// change DbCore.IdSeleccionado.
        /// </summary>
        private Guid TempIdSeleccionado = DbCore.IdSeleccionado;

        public DetArqueos()
        {
            this.InitializeComponent();

            this.Tabla = "Arqueos";

            this.ComboSeccion.SelectionChanged += ComboSeccion_SelectionChanged;
            this.ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            this.ComboUsuario.SelectionChanged += ComboUsuario_SelectionChanged;

            // Both combos hang on the same "ArqueoCualquierSeccion" privilege.
            this.ComboSeccion.IsEnabled = this.GetPrivilegio("ArqueoCualquierSeccion", TorleLio.TiposPrivilegio.Lectura);
            this.ComboUsuario.IsEnabled = this.GetPrivilegio("ArqueoCualquierSeccion", TorleLio.TiposPrivilegio.Lectura);

            this.ArqueoNoCiego = this.GetPrivilegio("ArqueoNoCiego", TorleLio.TiposPrivilegio.Lectura);
            this.ArqueoConImportes = this.GetPrivilegio("ArqueoConImportes", TorleLio.TiposPrivilegio.Lectura);

            // Existing records open with the grids hidden when counting blind. BtnEditar_Click
            // shows them again.
            if (DbCore.IdSeleccionado != DbCore.ConstanteNuevoId && !this.ArqueoNoCiego)
            {
                this.DataGrid1.Visibility = System.Windows.Visibility.Hidden;
                this.DataGridTotal.Visibility = System.Windows.Visibility.Hidden;
            }

            if (!this.ArqueoConImportes)
            {
                this.conBtnImprimir = false;
            }
        }

        protected override async Task OnLoaded()
        {
            _ = PrimerLoaded;

            base.OnLoaded();

            // Hides the grids again for users without the amounts privilege. This covers the case
            // the constructor skips when ArqueoNoCiego is true.
            if (!this.EsNuevo && !this.ArqueoConImportes)
            {
                this.DataGrid1.Visibility = Fun.BoolToVisibility(this.ArqueoConImportes);
                this.DataGridTotal.Visibility = this.DataGrid1.Visibility;
            }

            // Synchronous read of the flag for the currently selected section. The bool cast
            // requires the field to be non-null.
            this.SecArqueoPorUsuario = (bool)DbCore.GetCampoNoAsync("Secciones"
                                                                  , "SecArqueoPorUsuario"
                                                                  , DbCore.SecIdSeleccionada);
        }

        /// <summary>
        /// Central refresh, also called with null arguments from editing, from child window unload
        /// and after the blind first save. A null sender passes true to ArqueoLineas, so typed
        /// counts are kept. A real user change of type passes false, so the lines load fresh.
        /// </summary>
        private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection events raised while the form is not visible, such as those fired
            // while the combos load.
            if (this.ComboTipo.SelectedItem == null || this.ComboTipo.SelectedValue == null || !this.IsVisible)
            {
                return;
            }

            var CualquierSeccion = this.GetPrivilegio("ArqueoCualquierSeccion", TorleLio.TiposPrivilegio.Lectura);

            // The section can only change on a new record in edit mode, and only with the
            // "ArqueoCualquierSeccion" privilege.
            this.ComboSeccion.IsEnabled = this.ModoEdicion && this.EsNuevo;
            if (this.ComboSeccion.IsEnabled)
            {
                this.ComboSeccion.IsEnabled = CualquierSeccion;
            }

            this.ComboTipo.IsEnabled = this.ModoEdicion && this.EsNuevo;
            // The creator may edit the observation even outside edit mode. The Guid cast requires
            // ArqCreadorUsuId to hold a value.
            this.TextBoxObs.IsEnabled = this.ModoEdicion || (Guid)this.DrBase["ArqCreadorUsuId"] == DbCore.UsuIdSeleccionada;
            // The user combo is only offered for "+" and "-" counts on a new record.
            this.ComboUsuario.IsEnabled = (this.TipoArqueo == "+" || this.TipoArqueo == "-") && this.ModoEdicion && this.EsNuevo;
            if (this.ComboUsuario.IsEnabled)
            {
                this.ComboUsuario.IsEnabled = CualquierSeccion;
            }

            // Whenever the user combo is enabled, ArqUsuId is reset to the current user or to
            // DBNull, depending on the section flag.
            if (this.ComboUsuario.IsEnabled)
            {
                if (this.SecArqueoPorUsuario)
                {
                    this.DrBase["ArqUsuId"] = DbCore.UsuIdSeleccionada;
                }
                else 
                {
                    this.DrBase["ArqUsuId"] = DBNull.Value;
                }
            }

            this.TextBoxObs.Visibility = Visibility.Visible;

            // Restarts arrow-key navigation at the first row after each refresh.
            this.LastSelectedIndex = 0;

            // Types X and Z show income, expense and mismatch only outside the blind start. "+"
            // and "-" show the resulting cash column instead. "C" shows the full figures and locks
            // the observation. Any other value leaves column visibility as it was.
            switch (this.ComboTipo.SelectedValue.ToString())
            {
                case "X":
                case "Z":
                    this.ColCajaAnterior.Visibility = Visibility.Visible;
                    if (!this.EnInicioArqueoCiego)
                    {
                        this.ColIngreso.Visibility = Visibility.Visible;
                        this.ColGasto.Visibility = Visibility.Visible;
                        this.ColDescuadre.Visibility = Visibility.Visible;
                    } 
                    else
                    {
                        this.ColIngreso.Visibility = Visibility.Collapsed;
                        this.ColGasto.Visibility = Visibility.Collapsed;
                        this.ColDescuadre.Visibility = Visibility.Collapsed;
                    }

                    this.ColEnCaja.Visibility = Visibility.Collapsed;
                    if (this.EsNuevo && this.EnInicioArqueoCiego)
                    {
                        this.TextBoxObs.Visibility = Visibility.Collapsed;
                    }

                    break;

                case "+":
                case "-":
                    this.ColIngreso.Visibility = Visibility.Collapsed;
                    this.ColGasto.Visibility = Visibility.Collapsed;
                    this.ColDescuadre.Visibility = Visibility.Collapsed;
                    this.ColCajaAnterior.Visibility = Visibility.Visible;
                    this.ColEnCaja.Visibility = Visibility.Visible;
                    break;

                case "C":
                    this.ColIngreso.Visibility = Visibility.Visible;
                    this.ColGasto.Visibility = Visibility.Visible;
                    this.ColCajaAnterior.Visibility = Visibility.Visible;
                    this.ColDescuadre.Visibility = Visibility.Visible;
                    this.ColEnCaja.Visibility = Visibility.Collapsed;

                    this.TextBoxObs.IsEnabled = false;
                    break;
            }

            // Names the count column after the selected type's "Display" text, and copies that
            // name to the editable and totals columns.
            this.ColArqueo.Header = ((DataRowView)this.ComboTipo.SelectedItem)["Display"].ToString();
            this.ColArqueoEdit.Header = this.ColArqueo.Header;
            this.TColArqueo.Header = this.ColArqueo.Header;

            this.ColCuadrado.Visibility = this.ColDescuadre.Visibility;

            // Decides which count column shows. With ArqueoNoCiego the editable one shows whenever
            // in edit mode. A blind user gets it only during the blind start. For example, in a
            // new blind Z before the first save the count column is editable; after that save,
            // ArqueoC is set and the read-only column shows with the figures.
            var EnModoEdicionArqueoCiego = this.ModoEdicion;
            if (EnModoEdicionArqueoCiego && !this.ArqueoNoCiego)
            {
               EnModoEdicionArqueoCiego = this.EnInicioArqueoCiego;
            }

            this.ColArqueo.Visibility = Fun.BoolToVisibility(!EnModoEdicionArqueoCiego);
            this.ColArqueoEdit.Visibility = Fun.BoolToVisibility(EnModoEdicionArqueoCiego);

            this.DataGrid1.AplicaTipoCampos();

            // The totals grid mirrors the visibility of the line columns.
            this.TColCuadrado.Visibility = this.ColDescuadre.Visibility;
            this.TColIngreso.Visibility = this.ColIngreso.Visibility;
            this.TColGasto.Visibility = this.ColGasto.Visibility;
            this.TColCajaAnterior.Visibility = this.ColCajaAnterior.Visibility;
            this.TColDescuadre.Visibility = this.ColDescuadre.Visibility;
            this.TColEnCaja.Visibility = this.ColEnCaja.Visibility;
            this.DataGridTotal.AplicaTipoCampos();

            this.EstadoBotones();
            ArqueoLineas(sender == null);
            
        }

        /// <summary>
        /// Either button may still be null if CargarBotones has not run yet.
        /// </summary>
        private void EstadoBotones()
        {
            if (this.BtnMovim != null)
            {
                this.BtnMovim.Visibility = Fun.BoolToVisibility(this.TipoArqueoZX && !this.EnInicioArqueoCiego && this.ArqueoConImportes);
            }

            if (this.BtnConsul != null)
            {
                this.BtnConsul.Visibility = Fun.BoolToVisibility(this.EsNuevo && this.TipoArqueoZX && !this.EnInicioArqueoCiego);
            }
        }

        protected override void CargarBotones()
        {
            if (!this.EsNuevo)
            {
                this.BtnEditar.Visibility = Visibility.Visible;
            }

            // Each button's parent panel is stored so the whole panel can be shown or hidden. For
            // a new record, Movimientos opens with the section, the user only when the section
            // counts per user, and Guid.Empty. For an existing record it uses the stored ids and
            // the record id. On unload it restores the shared id and refreshes the form, keeping
            // the typed counts.
            this.BtnMovim = this.Botonera.AddBoton("Movimientos", (PackIconModernKind)98
                                , (object b, RoutedEventArgs c) =>
            {
                this.TempIdSeleccionado = DbCore.IdSeleccionado;
                Base control;
                if (EsNuevo)
                {
                    object UsuId = SecArqueoPorUsuario ? DrBase["ArqUsuId"] : null;
                    control = new TabMovArqueos(true, DrBase["ArqSecId"], UsuId, Guid.Empty);
                }
                else
                {
                    control = new TabMovArqueos(false, DrBase["ArqSecId"], DrBase["ArqUsuId"], DbCore.IdSeleccionado);
                }

                control.Unloaded += (object e, RoutedEventArgs o) =>
                {
                    DbCore.IdSeleccionado = this.TempIdSeleccionado;
                    ComboTipo_SelectionChanged(null, null);
                };

                Principal.MenuPrincipal.StaticAbrirVentana(control, true);
            }, false, false, false).Parent as StackPanel;

            // Same pattern as Movimientos, except the Unloaded handler is attached after the
            // window opens.
            this.BtnConsul = this.Botonera.AddBoton("Alumnos|consultados", (PackIconModernKind)810
                                , (object b, RoutedEventArgs c) =>
            {
                var control = new VelneMex.Historiales.TabClienteConsultado();
                this.TempIdSeleccionado = DbCore.IdSeleccionado;
                Principal.MenuPrincipal.StaticAbrirVentana(control, true);
                control.Unloaded += (object e, RoutedEventArgs f) =>
                {
                    DbCore.IdSeleccionado = this.TempIdSeleccionado;
                    ComboTipo_SelectionChanged(null, null);
                };
            }, false, false, false).Parent as StackPanel;
        }

        /// <summary>
        /// Only the latest cash count may be edited, and only after the edit privilege is granted.
        /// The grids are then shown and the form is rebuilt in edit mode.
        /// </summary>
        protected override async void BtnEditar_Click(Object sender, RoutedEventArgs e)
        {
            if (await DbCore.esArqueoUltimo())
            {
                if (this.PedirPrivilegio(this.GetCode(), TorleLio.TiposPrivilegio.Edición))
                {
                    this.ModoEdicion = true;
                    this.DataGrid1.Visibility = Visibility.Visible;
                    this.DataGridTotal.Visibility = Visibility.Visible;
                    this.BtnEditar.Visibility = Visibility.Collapsed;
                    this.ComboTipo_SelectionChanged(null, null);
                }
            } 
            else 
            {
                await Alertas.Aviso("Solo el último arqueo se puede modificar");
            }
        }

        /// <summary>
        /// Reads the per-user flag of the chosen section. For a new record, the user combo shows
        /// according to that flag. For an existing record it shows only if the record has a user.
        /// Grid column 3 collapses to 0 pixels when the combo is hidden.
        /// </summary>
        private async void ComboSeccion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ComboSeccion.SelectedValue != null)
            {
                var SecArqueoPorUsuario_aux = await DbCore.GetCampo("Secciones", "SecArqueoPorUsuario", (Guid)this.ComboSeccion.SelectedValue);

                this.SecArqueoPorUsuario = (bool)SecArqueoPorUsuario_aux;

                if (this.EsNuevo)
                {
                    this.ComboUsuario.Visibility = Fun.BoolToVisibility(this.SecArqueoPorUsuario);
                }
                else
                {
                    this.ComboUsuario.Visibility = Fun.BoolToVisibility(!Fun.IsNull(this.DrBase["ArqUsuId"]));
                }

                this.GridCampos.ColumnDefinitions[3].Width = this.ComboUsuario.Visibility == Visibility.Visible
                    ? new GridLength(100, GridUnitType.Star)
                    : new GridLength(0, GridUnitType.Pixel);

                // The previous date depends on section and user, so it is fetched again, and the
                // lines reload keeping the typed counts.
                this.SetFechaAnterior();
                this.ArqueoLineas(true);
            }
        }

        private void ComboUsuario_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SetFechaAnterior();
            this.ArqueoLineas(true);
        }

        /// <summary>
        /// Each user combo gets its own data source from a separate call.
        /// </summary>
        protected override async Task CargaCombos()
        {
            var dv = DbCore.getComboUsuariosAsync(true, false, false, true);
            ComboUtils.CargaComboAsync(this.ComboUsuario, dv);
            dv = DbCore.getComboUsuariosAsync(true, false, false, true);
            ComboUtils.CargaComboAsync(this.ComboUsuarioCreador, dv);

            dv = DbCore.getComboSeccionesAsync(true, false, true);
            ComboUtils.CargaComboAsync(this.ComboSeccion, dv);

            ComboUtils.CargaComboAsync(this.ComboTipo, DbCore.getComboArqueoTipos());
        }

        protected override async Task<bool> NuevosDatos()
        {
            // Set before the base call, and left true even if the base call returns false.
            this.ModoEdicion = true;
            if (!await base.NuevosDatos())
            {
                return false;
            }

            this.DrBase["ArqSecId"] = DbCore.SecIdSeleccionada;
            if (this.SecArqueoPorUsuario)
            {
                this.DrBase["ArqUsuId"] = DbCore.UsuIdSeleccionada;
            }
            else
            {
                this.DrBase["ArqUsuId"] = DBNull.Value;
            }

            this.DrBase["ArqCreadorUsuId"] = DbCore.UsuIdSeleccionada;

            // New records default to type "Z".
            this.DrBase["ArqArTCode"] = "Z";

            this.SetFechaAnterior();

            return true;
        }

        /// <summary>
        /// Rebuilds the ArqueoLineas and Total tables. If a load is already running, it schedules a
        /// single delayed retry (500) that keeps the data, and returns. While loading, the grid is
        /// unbound, the cursor is set to wait and Cancel is disabled. The finally block undoes all
        /// of this, even on the early return when dsBase is null.
        /// </summary>
        private async void ArqueoLineas(bool ConsevarDatos = true)
        {
            if (this.EnArqueoLineas)
            {
                if (this.TimerArqueoLineas != null)
                {
                    this.TimerArqueoLineas.Dispose();
                    this.TimerArqueoLineas = null;
                }

                this.TimerArqueoLineas = LanzaEnOtroHilo(500, (object b, EventArgs c) =>
                {
                    ArqueoLineas(true);
                });

                return;
            }

            this.EnArqueoLineas = true;
            this.DataGrid1.DataContext = null;
            Mouse.OverrideCursor = Cursors.Wait;
            this.BtnCancelar.IsEnabled = false;

            try
            {

                if (this.dsBase == null)
                {
                    return;
                }

                // Copies of the header and lines taken before the tables are replaced. They are
                // used below to put back typed counts and the observation.
                DataSet dsConservar = null;
                if (this.dsBase != null && this.dsBase.Tables.Contains("ArqueoLineas") && ConsevarDatos)
                {
                    dsConservar = new DataSet();
                    dsConservar.Tables.Add(this.dsBase.Tables["Arqueos"].Copy());
                    dsConservar.Tables.Add(this.dsBase.Tables["ArqueoLineas"].Copy());
                }
                

                DataTable dtLineas;

                if (this.EsNuevo)
                {
                    // ArqCreadorUsuId is blanked while the query runs and set back to the current
                    // user afterwards.
                    this.DrBase["ArqCreadorUsuId"] = DBNull.Value;

                    var UsuId = SecArqueoPorUsuario ? this.DrBase["ArqUsuId"] : null;
                    // The user id is passed only when the section counts per user; otherwise null
                    // is passed.
                    dtLineas = await DbCore.getArqueoLineasNuevo(this.DrBase["ArqArTCode"].ToString(), this.DrBase["ArqSecId"], UsuId);
                    dtLineas.TableName = "ArqueoLineas";

                    // strArqueo holds the typed count text, which CalculaDataRow parses.
                    // ImageFilePath holds the match icon.
                    dtLineas.Columns.Add("strArqueo");
                    dtLineas.Columns.Add("ImageFilePath");

                    if (this.dsBase != null)
                    {
                        if (this.dsBase.Tables.Contains("ArqueoLineas"))
                        {
                            this.dsBase.Tables.Remove("ArqueoLineas");
                        }
                        
                        this.dsBase.Tables.Add(dtLineas);
                    }

                    this.CalculaHash(false);
                    foreach (DataRow dr in dtLineas.Rows)
                    {
                        // Links every new line to the record being created.
                        dr["ArLArqId"] = DbCore.IdSeleccionado;
                        this.CalculaDataRow(dr);

                    }

                    this.DrBase["ArqCreadorUsuId"] = DbCore.UsuIdSeleccionada;
                    // The date is stamped now and also kept in ArqFecha, which PosGrabaDatos uses
                    // for setArqueoZ.
                    this.DrBase["ArqFecha"] = Ahora.Now;
                    this.ArqFecha = (DateTime)this.DrBase["ArqFecha"];
                    this.DrBase["ArqObs"] = string.Empty;
                }
                else
                {
                    // Existing lines get strArqueo filled from the stored count so the text box
                    // shows it.
                    dtLineas = await DbCore.getArqueoLineas();
                    dtLineas.TableName = "ArqueoLineas";

                    dtLineas.Columns.Add("strArqueo");
                    dtLineas.Columns.Add("ImageFilePath");
                    foreach (DataRow dr in dtLineas.Rows)
                    {
                        if (dr["ArLArqueo"] != DBNull.Value)
                        {
                            dr["strArqueo"] = dr["ArLArqueo"].ToString();
                        }
                    }

                    if (this.dsBase != null)
                    {
                        if (this.dsBase.Tables.Contains("ArqueoLineas"))
                        {
                            this.dsBase.Tables.Remove("ArqueoLineas");
                        }

                        this.dsBase.Tables.Add(dtLineas);
                    }

                    this.CalculaHash(false);
                }

                this.DataGrid1.DataContext = dtLineas.DefaultView;

                // Pairs rows by position, so it relies on the reload returning the same lines in
                // the same order: row 2's kept count goes to row 2. Only positive counts are
                // copied into strArqueo. Because CalculaDataRow then recomputes ArLArqueo from
                // that text, a kept zero or negative count follows whatever strArqueo holds after
                // the reload.
                if (this.dsBase != null && dsConservar != null)
                {
                    for (var i = 0; i < this.dsBase.Tables["ArqueoLineas"].Rows.Count; i++)
                    {
                        this.dsBase.Tables["ArqueoLineas"].Rows[i]["ArLArqueo"] = dsConservar.Tables["ArqueoLineas"].Rows[i]["ArLArqueo"];

                        if (this.dsBase.Tables["ArqueoLineas"].Columns.Contains("strArqueo") && dsConservar.Tables["ArqueoLineas"].Rows[i]["ArLArqueo"] != DBNull.Value && ((decimal)dsConservar.Tables["ArqueoLineas"].Rows[i]["ArLArqueo"]) > 0)
                        {
                            this.dsBase.Tables["ArqueoLineas"].Rows[i]["strArqueo"] = dsConservar.Tables["ArqueoLineas"].Rows[i]["ArLArqueo"].ToString();
                        }
                    }

                    // Puts back the observation that the new-record branch cleared.
                    this.dsBase.Tables["Arqueos"].Rows[0]["ArqObs"] = dsConservar.Tables["Arqueos"].Rows[0]["ArqObs"];

                    foreach (DataRow dr in dtLineas.Rows)
                    {
                        this.CalculaDataRow(dr);
                    }
                }

                if (this.dsBase != null)
                {
                    // Full rebuild, so per-line match icons are refreshed as well.
                    this.getdtTotal(dtLineas, true);
                }

                // Handlers are attached to each freshly loaded table. The previous table was
                // removed from dsBase.
                dtLineas.RowChanging += this.DtLineas_RowChanging;
                dtLineas.RowChanged += this.DtLineas_RowChanged;
            }
            finally
            {
                this.EnArqueoLineas = false;
                this.BtnCancelar.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }


        private bool CuadraTodo = true;
        /// <summary>
        /// Builds a one-row table with the lines' schema, summing each of six amount columns that
        /// exist and skipping DBNull cells. For example, mismatches of 0, 2.50 and -2.50 total 0,
        /// so CuadraTodo becomes true and the total icon is "1". The Total table replaces any
        /// earlier one in dsBase.
        /// </summary>
        private void getdtTotal(DataTable dtLineas, bool ConCuadradoLineas)
        {
            DataTable dtTotal = dtLineas.Clone();
            dtTotal.TableName = "Total";

            var dr = dtTotal.NewRow();            

            foreach (var Campo in new string[] { "ArLIngreso", "ArLGasto", "ArLArqueo", "ArLDescuadre", "ArLCaja", "ArLCajaAnterior" })
            {
                if (dtLineas.Columns.Contains(Campo))
                {
                    dr[Campo] = 0;
                    foreach (DataRow d in dtLineas.Rows)
                    {
                        if (d[Campo] != DBNull.Value)
                        {
                            dr[Campo] = (decimal)dr[Campo] + (decimal)d[Campo];
                            // Per-line icons are set only on a full reload. A single row edit
                            // relies on CalculaDataRow for that row's icon.
                            if (ConCuadradoLineas && Campo == ("ArLDescuadre"))
                            {
                                d["ImageFilePath"] = string.Format(FunImage.MascaraConTema(""), ((decimal)d["ArLDescuadre"]) == 0 ? "1" : "2");
                            }
                        }
                    }
                }
            }

            if (dtLineas.Columns.Contains("ArLDescuadre"))
            {
                // CuadraTodo feeds the observation rule in EsTodoValido.
                this.CuadraTodo = (decimal)dr["ArLDescuadre"] == 0;
                dr["ImageFilePath"] = string.Format(FunImage.MascaraConTema(""), ((decimal)dr["ArLDescuadre"]) == 0 ? "1" : "2");
            }
            
            this.TotalArqueo = (decimal)dr["ArLArqueo"];

            dtTotal.Rows.Add(dr);
            this.DataGridTotal.DataContext = dtTotal.DefaultView;

            // GrabaDatos removes this table again before saving.
            if (this.dsBase != null)
            {
                if (this.dsBase.Tables.Contains("Total"))
                {
                    this.dsBase.Tables.Remove("Total");
                }

                this.dsBase.Tables.Add(dtTotal);
            }
        }

        /// <summary>
        /// Recomputes the edited row and the totals. The handler is detached meanwhile because
        /// CalculaDataRow writes to the same row, which would raise RowChanged again. It is
        /// reattached in finally.
        /// </summary>
        private void DtLineas_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            if (!this.IsVisible)
            {
                return;
            }

            ((DataTable)sender).RowChanged -= this.DtLineas_RowChanged;
            try
            {
                this.CalculaDataRow(e.Row);
                this.getdtTotal((DataTable)sender, false);
                
            }
            finally
            {
                ((DataTable)sender).RowChanged += this.DtLineas_RowChanged;
            }
        }

        private bool TipoArqueoZX => this.TipoArqueo == "Z" || this.TipoArqueo == "X";
        /// <summary>
        /// Type code of the current record. Any failure, such as DrBase being null, yields an empty
        /// string, which matches none of the type checks.
        /// </summary>
        private string TipoArqueo
        {
            get
            {
                try
                {
                    return this.DrBase["ArqArTCode"].ToString();
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Parses strArqueo into ArLArqueo, with 0 as the fallback argument. Mismatch = count +
        /// expense - income - previous cash, recomputed only when it is not DBNull. For example,
        /// with previous 100, income 50 and expense 20, a count of 130 gives 0 and icon "1", while
        /// a count of 125 gives -5 and icon "2". Does nothing while the form is hidden.
        /// </summary>
        private void CalculaDataRow(DataRow dr)
        {
            if (!this.IsVisible)
            {
                return;
            }

            dr["ArLArqueo"] = Fun.ToDecimal(dr["strArqueo"], 0);

            if (dr.Table.Columns.Contains("ArLDescuadre") && dr["ArLDescuadre"] != DBNull.Value)
            {
                dr["ArLDescuadre"] = (decimal)dr["ArLArqueo"] + (decimal)dr["ArLGasto"] - (decimal)dr["ArLIngreso"] - (decimal)dr["ArLCajaAnterior"];
                dr["ImageFilePath"] = string.Format(FunImage.MascaraConTema(""), ((decimal)dr["ArLDescuadre"]) == 0 ? "1" : "2");
            }

            // Lines whose FPaAqueoCaja is false get 0 cash. Otherwise, and only if ArLCaja is not
            // DBNull: Z takes the count, X keeps the previous cash, "+" adds the count and "-"
            // subtracts it. With previous 200 and count 50, "+" gives 250 and "-" gives 150. Other
            // types leave it unchanged.
            if (dr.Table.Columns.Contains("ArLCaja"))
            {
                if ((bool)dr["FPaAqueoCaja"] == false)
                {
                    dr["ArLCaja"] = 0;
                    return;
                }
                else if (dr["ArLCaja"] != DBNull.Value)
                {
                    if (this.TipoArqueo == "Z")
                    {
                        dr["ArLCaja"] = (decimal)dr["ArLArqueo"];
                    }

                    if (this.TipoArqueo == "X")
                    {
                        dr["ArLCaja"] = (decimal)dr["ArLCajaAnterior"];
                    }

                    if (this.TipoArqueo == "+")
                    {
                        dr["ArLCaja"] = (decimal)dr["ArLCajaAnterior"] + (decimal)dr["ArLArqueo"];
                    }

                    if (this.TipoArqueo == "-")
                    {
                        dr["ArLCaja"] = (decimal)dr["ArLCajaAnterior"] - (decimal)dr["ArLArqueo"];
                    }
                }
            }
        }

        private void DtLineas_RowChanging(object sender, DataRowChangeEventArgs e)
        {
        }

        /// <summary>
        /// Adds the FechaAnterior column on first use and clears it, then asks DbCore for the
        /// previous count's date for this date, section and user. DrBase is checked again after the
        /// await. The label is only updated when a date comes back; otherwise it keeps its earlier
        /// text.
        /// </summary>
        private async void SetFechaAnterior()
        {
            if (this.DrBase != null)
            {
                if (!this.dsBase.Tables[0].Columns.Contains("FechaAnterior"))
                {
                    this.dsBase.Tables[0].Columns.Add("FechaAnterior", typeof(DateTime));
                }

                this.DrBase["FechaAnterior"] = DBNull.Value;

                var FechaAnterior = await DbCore.getArqueosFechaAntertior((DateTime)this.DrBase["ArqFecha"]
                                                    , this.DrBase["ArqSecId"]
                                                    , this.DrBase["ArqUsuId"]);

                if (this.DrBase != null)
                {
                    if (FechaAnterior != null && FechaAnterior.GetType() == typeof(DateTime))
                    {
                        this.DrBase["FechaAnterior"] = FechaAnterior;
                    }
                }

                if (this.DrBase != null && !Fun.IsNull(this.DrBase["FechaAnterior"]))
                {
                    this.FechaAnterior.Content = ((DateTime)this.DrBase["FechaAnterior"])
                                                    .ToString("dd/MM/yyyy HH:mm");
                }
            }
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();

            this.SetFechaAnterior();
            EstadoBotones();
        }

        /// <summary>
        /// Detaches the row and user handlers so that writes during the save neither recalculate
        /// nor reload; every path reattaches them. Returns true without saving when not in edit
        /// mode and the observation is locked. On the blind first save it records the row's first
        /// column as ArqueoC, saves as type "C" with a fixed observation and each line's cash set
        /// to its previous cash, and keeps the dataset. It then restores the real type and clears
        /// the observation, ready for the real save.
        /// </summary>
        protected override bool GrabaDatos()
        {
            if (this.DataGrid1.DataContext != null)
            {
                ((DataView)this.DataGrid1.DataContext).Table.RowChanged -= this.DtLineas_RowChanged;
            }

            this.ComboUsuario.SelectionChanged -= ComboUsuario_SelectionChanged;

            if (this.EsTodoValido())
            {
                try
                {
                    if (this.dsBase.Tables.Contains("Total"))
                    {
                        this.dsBase.Tables.Remove("Total");
                    }

                    if (this.EsNuevo && !this.SecArqueoPorUsuario)
                    {
                        this.DrBase["ArqUsuId"] = DBNull.Value;
                    }

                    if (!this.ModoEdicion && !TextBoxObs.IsEnabled)
                    {
                        return true;
                    }

                    // This local shadows the TipoArqueo property. It holds the real type only
                    // while the "C" save is in progress.
                    var TipoArqueo = string.Empty;
                    this.LimpiadsBaseAlGrabar = true;
                    if (this.EnInicioArqueoCiego && this.TipoArqueoZX && this.ModoEdicion)
                    {
                        this.ArqueoC = (Guid)this.DrBase[0];
                        TipoArqueo = this.DrBase["ArqArTCode"].ToString();
                        this.DrBase["ArqArTCode"] = "C";
                        this.DrBase["ArqObs"] = "El usuario ya conoce los datos económicos del arqueo";

                        // Desactivo el campo, para q no lo use en el siguiente paso.
                        this.LimpiadsBaseAlGrabar = false;

                        foreach (var dr in this.dsBase.Tables["ArqueoLineas"].Rows)
                        {
                            ((DataRow)dr)["ArLCaja"] = ((DataRow)dr)["ArLCajaAnterior"];
                        }
                    }

                    bool result = base.GrabaDatos();

                    if (TipoArqueo != string.Empty)
                    {
                        this.DrBase["ArqArTCode"] = TipoArqueo;
                        this.DrBase["ArqObs"] = string.Empty;
                    }

                    return result;
                }
                finally
                {
                    if (this.DataGrid1.DataContext != null)
                    {
                        ((DataView)this.DataGrid1.DataContext).Table.RowChanged += this.DtLineas_RowChanged;
                    }

                    this.ComboUsuario.SelectionChanged += ComboUsuario_SelectionChanged;
                }
            }
            else
            {
                if (this.DataGrid1.DataContext != null)
                {
                    ((DataView)this.DataGrid1.DataContext).Table.RowChanged += this.DtLineas_RowChanged;
                }

                this.ComboUsuario.SelectionChanged += ComboUsuario_SelectionChanged;
                return false;
            }
        }
         
        /// <summary>
        /// After a blind first save, every later save first deletes that record's lines by
        /// ArLArqId, so the lines saved again replace those written by the "C" save.
        /// </summary>
        protected override void PreGrabaDatos()
        {
            if (this.ArqueoC != Guid.Empty)
            {
                DbCore.delRowNoAsync("ArqueoLineas", this.ArqueoC, "ArLArqId");
            }
        }

        /// <summary>
        /// Only a new Z count runs setArqueoZ, using the stamped date, section and user.
        /// </summary>
        protected override void PosGrabaDatos()
        {
            if (this.EsNuevo && this.TipoArqueo == "Z")
            {
                DbCore.setArqueoZ(this.ArqFecha, this.DrBase["ArqSecId"], this.DrBase["ArqUsuId"]);
            }
        }

        /// <summary>
        /// During the blind start of a new X/Z, Accept saves and then refreshes the form in place,
        /// revealing the figures instead of closing. Every other case uses the base behaviour.
        /// </summary>
        protected override void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            if (this.EnInicioArqueoCiego && this.EsNuevo && this.EnArqueo)
            {
                if (this.GrabaDatos())
                {
                    this.ComboTipo_SelectionChanged(null, null);
                }
            }
            else
            {
                base.BtnAceptar_Click(sender, e);
            }
        }

        protected override void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // With dsBase null, EsTodoValido returns true at once and ArqueoLineas exits early.
            this.dsBase = null;
            base.BtnCancelar_Click(sender, e);
        }

        private int LastSelectedIndex = 0;
        /// <summary>
        /// Filled by TbLoaded. TextBox_KeyUp builds its own local list instead.
        /// </summary>
        private readonly List<TextBox> tbsArqueo = new List<TextBox>();
        private DateTime ArqFecha = Ahora.Now;

        /// <summary>
        /// Down moves one row forward and Up one row back. Focus goes into the target row, which is
        /// selected. Then the text boxes tagged "tbArqueo" are collected and the one at the same
        /// index is focused and selected. For example, pressing Down on row 2 lands on row 3 and
        /// the fourth such box. This relies on the box order matching the row order. Failures, such
        /// as moving before the first row or past the last, are swallowed.
        /// </summary>
        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            int Modificador = 0;
            if (e.Key == Key.Down)
            {
                Modificador = 1;
            }
            if (e.Key == Key.Up)
            {
                Modificador = -1;
            }

            if (Modificador != 0)
            {
                if (this.LastSelectedIndex >= 0)
                {
                    try
                    {
                        var Aux = this.LastSelectedIndex;
                        ((DataGridRow)this.DataGrid1.ItemContainerGenerator.ContainerFromIndex(this.LastSelectedIndex + Modificador)).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        this.DataGrid1.SelectedIndex = this.LastSelectedIndex + Modificador;

                        var tbsArqueo = new List<TextBox>();
                        foreach (var item in FindVisualChildren<TextBox>(this).Where(tb => tb.Tag != null && tb.Tag.ToString() == "tbArqueo"))
                        {
                            tbsArqueo.Add(item);
                        }

                        LanzaEnOtroHilo((object b, EventArgs c) =>
                        {
                            var i = Modificador + Aux;

                            tbsArqueo[i].Focus();
                            tbsArqueo[i].SelectAll();
                            FocusManager.SetFocusedElement(this, tbsArqueo[i]);
                        });
                    }
                    catch
                    {
                        // No pasa nada
                    }
                }
            }
        }

        private void TbLoaded(object sender, EventArgs e)
        {
            if (sender is TextBox tb)
            {
                if ((sender as TextBox).Tag?.ToString() == "tbArqueo")
                {
                    return;
                }

                this.tbsArqueo.Add(tb);
            }
        }

        /// <summary>
        /// Remembers the last non-negative selection and then clears the selection, so rows never
        /// stay highlighted. The resulting -1 event is ignored by the check.
        /// </summary>
        private void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int? SelectedIndex = ((DataGrid)sender)?.SelectedIndex;
            if (SelectedIndex != null)
            {
                if (SelectedIndex >= 0)
                {
                    this.LastSelectedIndex = (int)SelectedIndex;
                }
            }

            LanzaEnOtroHilo((object b, EventArgs c) =>
            {
                ((DataGrid)sender).SelectedIndex = -1;
            });
        }

        /// <summary>
        /// Returns true while the form is closing, loading or cancelled. For new or edited records,
        /// it fails while the lines are loading or missing. A blind X/Z start with a zero total is
        /// rejected. For "+" and "-", any negative count is rejected. For other types, a negative
        /// count is rejected only if it is also below income: a count of -5 passes when income is
        /// -10 but fails when income is 0. Finally, a non-matching X/Z outside the blind start
        /// needs an observation of at least 5 characters after trimming, so "ok" fails.
        /// </summary>
        public override bool EsTodoValido()
        {
            if (this.Cancelado || !this.IsVisible || !this.IsEnabled || this.dsBase == null || this.EnCargaDatos)
            {
                return true; // Cerrando ventana
            }

            if (this.EsNuevo || this.ModoEdicion)
            {
                if (this.EnArqueoLineas || this.dsBase == null || !this.dsBase.Tables.Contains("ArqueoLineas"))
                {
                    return false;
                }


                if (this.EnInicioArqueoCiego && this.TipoArqueoZX && Convert.ToInt32(this.TotalArqueo) == 0)
                {
                    Alertas.Toast("Un arqueo no puede ser cero", ToastTipos.Warning);
                    return false;
                }

                foreach (DataRow dr in this.dsBase.Tables["ArqueoLineas"].Rows)
                {
                    if (this.DrBase["ArqArTCode"].ToString() == "-" || this.DrBase["ArqArTCode"].ToString() == "+")
                    {
                        if ((decimal)dr["ArLArqueo"] < 0)
                        {
                            Alertas.Toast("No se permiten números negativos en un arqueo", ToastTipos.Warning);
                            return false;
                        }
                    }
                    else if ((decimal)dr["ArLArqueo"] < 0 && (decimal)dr["ArLArqueo"] < (decimal)dr["ArLIngreso"])
                    {
                        Alertas.Toast("No se permiten números negativos en un arqueo", ToastTipos.Warning);
                        return false;
                    }
                }
            }

            // Obligamos poner un comentario si no cuadra el arqueo
            if (!this.EnInicioArqueoCiego && this.TipoArqueoZX && !this.CuadraTodo && this.DrBase["ArqObs"].ToString().Trim().Length < 5)
            {
                Alertas.Toast("El arqueo no está cuadrado; es necesario realizar una breve observación del motivo.", ToastTipos.Warning);
                return false;
            }

            return base.EsTodoValido();
        }


    }

}
