/*
 * Shows a filtered history listing in three grids: the detail rows returned by DbCore.HisDiario, a
 * summary per state, permit and concept, and per-state totals with a running sum. OnLoaded
 * restores the six state checkboxes from local config, resets grouping to ungrouped and fills the
 * combos, while the zone, type and permit combos reload their dependent combos whenever their
 * selection changes. PostCarga re-enables automatic searching and runs the first search.
 * Buscar_Click reads every filter value from Filtro.drFiltro, skips the query when nothing has
 * changed, and derives both summary tables from the detail table. Dispose writes the checkbox
 * states back to local config.
 */
using TorleLio;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Controls;


namespace VelneMex.Historiales
{
    /// <summary>
    /// Lógica de interacción para HisDiario.xaml
    /// </summary>
    public partial class HisDiario : Controles.BaseListado
    {
        /// <summary>
        /// Grouping used the last time the columns were laid out. It starts as SinAgrupar, so a
        /// first layout with the ungrouped filter keeps the grid's DataContext.
        /// </summary>
        private TiposAgrupados LastAgrupado;

        // Fecha inicial.
        public static DateTime FechaInicial = Ahora.Today;
        /// <summary>
        /// Static, like FechaInicial above, so it is shared by every instance; Guid.Empty means
        /// OnLoaded leaves the PrfUsuId filter untouched.
        /// </summary>
        public static Guid PrfUsuIdInicial = Guid.Empty;
        
        /// <summary>
        /// Values match the integer passed to DbCore.HisDiario as (int)TipoAgrupado and follow the
        /// filter flags: Agrupa1 gives 1, Agrupa2 gives 2 and Agrupa3 gives 3.
        /// </summary>
        public enum TiposAgrupados
        {
            SinAgrupar = 0,
            AgrupadoAlumno = 1,
            AgrupadoProfesor = 2,
            AgrupadoDiasProfesor = 3
        }

        public HisDiario()
        {
            InitializeComponent();

            Tabla = "Historico";

            ConBtnSoloFiltro();
            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            ComboPermiso.SelectionChanged += ComboPermiso_SelectionChanged;
            ComboZona.SelectionChanged += ComboZona_SelectionChanged;

            IrAlumnosTabNombre = "Clases";
        }

        /// <summary>
        /// Saves only when the filter table exists. It writes the same HisDiarioEEs keys that
        /// OnLoaded reads, so the checked states are restored on a later load.
        /// </summary>
        public override void Dispose()
        {
            if (Filtro != null && Filtro.dtFiltro != null)
            {
                foreach (string NumeroCampo in NumerosCampos)
                {
                    ConfigLocal.Write("HisDiarioEEs" + NumeroCampo, (bool)Filtro.drFiltro["EEs" + NumeroCampo]);
                }
            }

            base.Dispose();
        }

        /// <summary>
        /// State numbers that each have a checkbox. Every number n maps to the filter column EEs+n
        /// and the config key HisDiarioEEs+n, and Buscar_Click builds its state list from the same
        /// six numbers.
        /// </summary>
        private readonly string[] NumerosCampos = { "0", "1", "3", "4", "10", "11" };

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            // Automatic searching stays off while the filter row and combos are filled; PostCarga
            // turns it back on just before the first search.
            ConAutoBusqueda = false;
            CheckBoxFaltaVale.Visibility = (!DbCore.IsSinVales).BoolToVisibility();

            FunImage.dtAddIconoSource(Filtro.dtFiltro, NumerosCampos);
            foreach (string NumeroCampo in NumerosCampos)
            {
                // A missing config entry defaults to true, so every state is shown the first time.
                Filtro.drFiltro["EEs" + NumeroCampo] = ConfigLocal.Read("HisDiarioEEs" + NumeroCampo, true);
            }
            // Grouping is not persisted, so each load starts ungrouped, which is what TipoAgrupado
            // returns when Agrupa1 to Agrupa3 are all false.
            Filtro.drFiltro["Agrupa0"] = true;
            Filtro.drFiltro["Agrupa1"] = false;
            Filtro.drFiltro["Agrupa2"] = false;
            Filtro.drFiltro["Agrupa3"] = false;

            VisibilidadColumnas();

            if (PrfUsuIdInicial != Guid.Empty)
            {
                Filtro.drFiltro["PrfUsuId"] = PrfUsuIdInicial;
            }

            // Binding happens after the row values are set, so the controls show the restored
            // values.
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            SetPostCarga(seg: 100);

            ComboUtils.CargaComboAsync(ComboZona, DbCore.getComboZonas());
            ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync());
            ComboUtils.CargaComboAsync(ComboGrupo, DbCore.getComboGrupoClientes(true, false));
            ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTiposPTi(true));
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(SoloIndividuales:true));
            // Called directly with null arguments to fill ComboProfesor once; the handler ignores
            // sender and e.
            ComboZona_SelectionChanged(null, null);
        }

        // Buscar después de cargar
        protected override void PostCarga()
        {
            // FechaInicial is static, so this uses whatever value was last stored in it.
            this.GDesdeHasta1.FechaReferencia = FechaInicial;

            ConAutoBusqueda = true;
            Buscar_Click(null, null);
        }

        /// <summary>
        /// At 1300 pixels or wider the full columns are used; below that, the ungrouped layout
        /// swaps in the short date, client and permit/concept columns.
        /// </summary>
        bool ModoAncho => (DataGrid1.ActualWidth >= 1300);

        private void VisibilidadColumnas()
        {
            // Clearing DataContext when the grouping changes drops the current rows before the
            // column set changes. Example: switching from SinAgrupar to AgrupadoProfesor clears
            // the grid, shows ColNumero and ColProfesor, and hides ColFechaHora, ColObs,
            // ColUsuario and ColCliente.
            if (TipoAgrupado != LastAgrupado)
            {
                DataGrid1.DataContext = null; // Forzar cambio columnas
            }
            LastAgrupado = TipoAgrupado;

            System.Windows.Visibility SinSectEst = TipoAgrupado != TiposAgrupados.SinAgrupar ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            System.Windows.Visibility SinSectEstN = TipoAgrupado == TiposAgrupados.SinAgrupar ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

            ColNumero.Visibility = SinSectEst;

            ColFecha.Visibility = (TipoAgrupado == TiposAgrupados.AgrupadoDiasProfesor).BoolToVisibility();
            ColFechaHora.Visibility = SinSectEstN;
            ColFechaHoraCorta.Visibility = System.Windows.Visibility.Collapsed;

            ColProfesor.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar || TipoAgrupado == TiposAgrupados.AgrupadoProfesor || TipoAgrupado==  TiposAgrupados.AgrupadoDiasProfesor).BoolToVisibility();
            ColCliente.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar || TipoAgrupado == TiposAgrupados.AgrupadoAlumno).BoolToVisibility();
            ColClienteCorto.Visibility = System.Windows.Visibility.Collapsed;

            ColObs.Visibility = SinSectEstN;
            ColUsuario.Visibility = SinSectEstN;

            ColPerConCorto.Visibility = System.Windows.Visibility.Collapsed;
            ColPermiso.Visibility = System.Windows.Visibility.Visible;
            ColConcepto.Visibility = System.Windows.Visibility.Visible;

            // Example: ungrouped at width 1200 shows ColFechaHoraCorta, ColPerConCorto and
            // ColClienteCorto in place of ColFechaHora, ColPermiso with ColConcepto, and
            // ColCliente.
            if (TipoAgrupado == TiposAgrupados.SinAgrupar && !ModoAncho)
            {
                ColFechaHoraCorta.Visibility = System.Windows.Visibility.Visible;
                ColFechaHora.Visibility = System.Windows.Visibility.Collapsed;

                ColPerConCorto.Visibility = System.Windows.Visibility.Visible;
                ColPermiso.Visibility = System.Windows.Visibility.Collapsed;
                ColConcepto.Visibility = System.Windows.Visibility.Collapsed;

                ColClienteCorto.Visibility = System.Windows.Visibility.Visible;
                ColCliente.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void ComboZona_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no zone selected, ComboProfesor gets the general user list; a selected zone
            // restricts it to that zone's users, with SelectedValue cast to Guid.
            if (ComboZona.SelectedItem == null)
            {
                ComboUtils.CargaComboAsync(ComboProfesor, DbCore.getComboUsuariosAsync(false, true, true));
            }
            else
            {
                ComboUtils.CargaComboAsync(ComboProfesor, DbCore.getComboZonaUsuarios((Guid)ComboZona.SelectedValue));
            }
        }

        private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView drv = ComboTipo.SelectedItem as DataRowView;

            // Permits are loaded by the type's Guid and concepts by its TipPTiCode column. With no
            // type selected, both combos are emptied.
            if (drv != null && ComboTipo.SelectedValue != null)
            {
                int TipPTiCode = (int)drv["TipPTiCode"];
                ComboUtils.CargaComboAsync(ComboPermiso, DbCore.getComboPermisos(true, false, (Guid)ComboTipo.SelectedValue));
                ComboUtils.CargaComboAsync(ComboConcepto, DbCore.getComboConceptos(true, false, TipPTiCode, "1, 2, 3"));
            } else
            {
                ComboPermiso.ItemsSource = null;
                ComboConcepto.ItemsSource = null;
            }
        }

        private void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tariffs need both a permit and a type; if either one is missing, ComboTarifa is
            // emptied.
            if (ComboPermiso.SelectedValue != null && ComboTipo.SelectedValue != null)
            {
                ComboUtils.CargaComboAsync(ComboTarifa, DbCore.getComboTarifas(true, false, (Guid)ComboPermiso.SelectedValue, (Guid)ComboTipo.SelectedValue, false, true));
            } else
            {
                ComboTarifa.ItemsSource = null;
            }
        }

        TiposAgrupados TipoAgrupado
        {
            get
            {
                // Agrupa1 is checked first, then Agrupa2, then Agrupa3, and the first true flag
                // wins; Agrupa0 is never read. Example: Agrupa2 and Agrupa3 both true give
                // AgrupadoProfesor, and no true flag, or no filter table, gives SinAgrupar.
                int Agrupado = 0;
                if (Filtro != null && Filtro.dtFiltro != null)
                {
                    if ((bool)Filtro.drFiltro["Agrupa1"])
                    {
                        Agrupado = 1;
                    }
                    else
                    {
                        if ((bool)Filtro.drFiltro["Agrupa2"])
                        {
                            Agrupado = 2;
                        }
                        else
                        {
                            if ((bool)Filtro.drFiltro["Agrupa3"])
                            {
                                Agrupado = 3;
                            }
                        }
                    }
                }
                return (TiposAgrupados)Agrupado;
            }
        }

        /// <summary>
        /// Key of the last search run; Buscar_Click compares against it to skip a query whose
        /// filter values are unchanged.
        /// </summary>
        private string LastBuscar_Click = string.Empty;

        protected async override void Buscar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null)
            {
                return;
            }

            // Each checked state adds its number and a comma. Example: EEs0, EEs3 and EEs11
            // checked give "0,3,11,", which is trimmed to "0,3,11" below.
            var dr = Filtro.drFiltro;
            // Obtener que numeros de estado hay que mostrar
            string EEs = (((bool)dr["EEs0"]) ? "0," : "") + (((bool)dr["EEs1"]) ? "1," : "") + (((bool)dr["EEs3"]) ? "3," : "") + (((bool)dr["EEs4"]) ? "4," : "") + (((bool)dr["EEs10"]) ? "10," : "") + (((bool)dr["EEs11"]) ? "11," : "");

            if (EEs != string.Empty)
            {
                EEs = EEs.Substring(0, EEs.Length - 1);
            } else
            {
                // With no state checked nothing can match, so the grids are cleared without a
                // query. The key is reset so that re-checking a state runs a fresh search even
                // with the earlier filters.
                this.DataGrid1.DataContext = null;
                this.DataGridResumen.DataContext = null;
                this.DataGridTotal.DataContext = null;
                LastBuscar_Click = string.Empty;
                VisibilidadColumnas();
                return;
            }

            // Concatenates every filter value and the grouping into one key. A key equal to the
            // last run's means the grids already show this result, so only the wait state is
            // ended.
            string Buscar = dr["Desde"].ToString() + dr["Hasta"]?.ToString() + dr["PrfUsuId"]?.ToString() + dr["PerId"]?.ToString() + dr["ConId"]?.ToString() + dr["SecId"]?.ToString() + dr["TipId"]?.ToString() + dr["TarId"]?.ToString() + dr["GruId"]?.ToString() + dr["ZonId"]?.ToString() + EEs.ToString() + dr["UsuId"]?.ToString() + TipoAgrupado.ToString();
            if (Buscar== LastBuscar_Click)
            {
                EndWait(DataGrid1);
                return;
            }
            LastBuscar_Click = Buscar;

            Wait(DataGrid1, DataGridResumen, DataGridTotal);

            // Columns are laid out for the current grouping before the query, so the default-sort
            // choice below sees the final column visibilities.
            VisibilidadColumnas();
            this.FiltroTexto = Filtro.FiltroTexto;
            
            if (!GDesdeHasta1.Validate())
            {
                EndWait(DataGrid1);
                return;
            }

            this.DataGrid1.AplicaTipoCampos();

            // Desde and Hasta are cast directly, so they must hold DateTime values; the other
            // filters are passed as objects and the grouping as its integer value.
            DataTable dt = await DbCore.HisDiario((DateTime)dr["Desde"], (DateTime)dr["Hasta"], dr["PrfUsuId"], dr["PerId"], dr["ConId"], dr["SecId"], dr["TipId"], dr["TarId"], dr["GruId"], dr["ZonId"], EEs, dr["UsuId"], (int)TipoAgrupado);

            // Si no hay nada en la tabla, vaciar grid y no hacer mas.
            if (dt.Rows.Count == 0)
            {
                this.DataGrid1.DataContext = null;
                DataGridResumen.DataContext = null;
                DataGridTotal.DataContext = null;
                EndWait(DataGrid1, DataGridResumen, DataGridTotal);
                return;
            }

            // Marcar default por donde ordenar. Solo la primera vez que se esta buscando.
            if (TipoAgrupado == TiposAgrupados.SinAgrupar)
            {
                // A direction is set only when the column has none, so a sort already shown is
                // kept across searches. The ungrouped view sorts by whichever date-time column is
                // visible, and the grouped views by state or date, otherwise by the first visible
                // column.
                if (ColFechaHora.Visibility == System.Windows.Visibility.Visible)
                {
                    ColFechaHora.SortDirection = ColFechaHora.SortDirection == null ? System.ComponentModel.ListSortDirection.Ascending : ColFechaHora.SortDirection;
                } else if (ColFechaHoraCorta.Visibility == System.Windows.Visibility.Visible)
                {
                    ColFechaHoraCorta.SortDirection = ColFechaHoraCorta.SortDirection == null ? System.ComponentModel.ListSortDirection.Ascending : ColFechaHoraCorta.SortDirection;
                }
            }
            else
            {
                if ((TipoAgrupado == TiposAgrupados.AgrupadoAlumno || TipoAgrupado == TiposAgrupados.AgrupadoProfesor) && ColEstado.Visibility == System.Windows.Visibility.Visible)
                {
                    ColEstado.SortDirection = ColEstado.SortDirection == null ? System.ComponentModel.ListSortDirection.Ascending : ColEstado.SortDirection;
                }
                else
                {
                    if (TipoAgrupado == TiposAgrupados.AgrupadoDiasProfesor && ColFecha.Visibility == System.Windows.Visibility.Visible)
                    {
                        ColFecha.SortDirection = ColFecha.SortDirection == null ? System.ComponentModel.ListSortDirection.Ascending : ColFecha.SortDirection;
                    } else
                    {
                        // Establecemos la primera columna visible, como la ordenada.
                        foreach(DataGridColumn col in DataGrid1.Columns)
                        {
                            if (col.Visibility == System.Windows.Visibility.Visible)
                            {
                                col.SortDirection = col.SortDirection == null ? System.ComponentModel.ListSortDirection.Ascending : col.SortDirection;
                                break;
                            }
                        }
                    }

                }

                
            }
            
            // Convierte la datatable en un resumen para luego poder sacar la tabla de totales
            DataTable dtResumen = GetdtResumen(dt);

            // Both summary tables are built from dt before FunImage.ColImagenesEstados runs on it,
            // so that call is made on each table separately below. The totals table matches states
            // through its Value column instead of ClaCEsCode.
            var dtTotal = await GetdtTotal(dt);

            FunImage.ColImagenesEstados(dt, "ClaCEsCode", "ImageFilePath");
            AsignarDataGrid(DataGrid1, dt);

            FunImage.ColImagenesEstados(dtResumen, "ClaCEsCode", "ImageFilePath");
            AsignarDataGrid(this.DataGridResumen, dtResumen);

            // Sorts the summary by state, then by the PerOrden and ConOrden columns copied from
            // the detail rows.
            dtResumen.DefaultView.Sort = "ClaCEsCode, PerOrden, ConOrden";

            FunImage.ColImagenesEstados(dtTotal, "Value", "ImageFilePath");
            AsignarDataGrid(DataGridTotal, dtTotal);
            
        }

        /// <summary>
        /// The state list from DbCore.getComboClaseEstados supplies the rows, so a state with no
        /// detail rows still appears with Numero 0. Sumatorio is a running total in the list's
        /// order: counts of 4, 0 and 2 give Sumatorio values of 4, 4 and 6.
        /// </summary>
        private async Task<DataTable> GetdtTotal(DataTable dt)
        {
            DataTable dtEstados = await DbCore.getComboClaseEstados();
            dtEstados.TableName = "Total";
            dtEstados.Columns.Add("Numero", typeof(int));
            dtEstados.Columns.Add("Sumatorio", typeof(int));

            int sumatorio = 0;
            foreach (DataRow drEstado in dtEstados.Rows)
            {
                // Selects the detail rows whose ClaCEsCode equals the state's Value, compared as a
                // quoted string, and adds up their Numero values.
                DataRow[] drs = dt.Select("ClaCEsCode='" + drEstado["Value"]?.ToString() + "'");
                int Numero = 0;
                foreach (DataRow dr in drs)
                {
                    Numero = Numero + (int)dr["Numero"];
                }
                sumatorio = sumatorio + Numero;

                drEstado["Numero"] = Numero;
                drEstado["Sumatorio"] = sumatorio;
            }

            return dtEstados; ;
        }

        private DataTable GetdtResumen(DataTable dt)
        {
            // Clone copies the columns but no rows. The three-column key makes each combination of
            // state, PerId and ClaConId unique, and Find looks rows up by that key.
            DataTable dtResumen = dt.Clone();
            dtResumen.TableName = "Resumen";
            dtResumen.PrimaryKey = new DataColumn[] { dtResumen.Columns["ClaCEsCode"], dtResumen.Columns["PerId"], dtResumen.Columns["ClaConId"] };
            foreach (DataRow dr in dt.Rows)
            {
                // The first row of a combination is copied whole, so its other columns keep that
                // row's values, and later rows only add their Numero. Example: two rows with the
                // same key and Numero 3 and 5 become one row with Numero 8.
                DataRow drResumen = dtResumen.Rows.Find(new object[] { dr["ClaCEsCode"], dr["PerId"], dr["ClaConId"] });
                if (drResumen != null)
                {
                    drResumen["Numero"] = (int)drResumen["Numero"] + (int)dr["Numero"];
                } else
                {
                    drResumen = dtResumen.NewRow();
                    drResumen.ItemArray = dr.ItemArray;
                    dtResumen.Rows.Add(drResumen);
                }
            }

            return dtResumen;
        }
    }
}
