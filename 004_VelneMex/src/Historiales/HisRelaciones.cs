/*
 * Queries a relations history and shows it in four grids: the detail, a summary per state, period
 * and relation type, totals per state, and one row on reservations. OnLoaded reshapes the filter
 * row, restores the state checkboxes from local config and loads the combos; PostCarga then sets
 * the date reference and runs the first search. Cascading combo handlers refill dependent lists
 * and show or hide filters as selections change. Buscar_Click skips a search whose filter key
 * matches the last one, queries DbCore.HisRelacion twice and derives the summary tables from the
 * results. Dispose writes the state checkboxes back to config.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;
using TorleLio;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;

namespace VelneMex.Historiales
{
    /// <summary>
    /// Lógica de interacción para HisRelaciones.xaml
    /// </summary>
    public partial class HisRelaciones : BaseListado
    {
        /// <summary>
        /// Grouping mode used by the last column-visibility pass; comparing against it lets
        /// DataGrid1 be emptied before its columns change shape for a different grouping.
        /// </summary>
        TiposAgrupados LastAgrupado;

        public HisRelaciones()
        {
            InitializeComponent();

            Tabla = "Historico";

            ConBtnSoloFiltro();
            
            // Handlers are attached after InitializeComponent so the named combos exist; each one
            // refills the list of a dependent combo.
            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            ComboPermiso.SelectionChanged += ComboPermiso_SelectionChanged;

            ComboZona.SelectionChanged += ComboZona_SelectionChanged;
            ComboPTi.SelectionChanged += ComboPTi_SelectionChanged;
            ComboTipoRel.SelectionChanged += ComboTipoRel_SelectionChanged;

            IrAlumnosTabNombre = "Exámenes y cursos";
        }

        bool EsPxP { get; set; }
        bool EsDGT { get; set; }
        bool EsManiobra { get; set; }
        bool EsTeorica { get; set; }
        bool EsCirculacion { get; set; }
        /// <summary>
        /// Static, so it is evaluated once when the type is first used and is shared by every
        /// instance; PostCarga hands it to the date range control as its reference date.
        /// </summary>
        public static DateTime FechaInicial = Ahora.Today;

        /// <summary>
        /// Saves each state checkbox under "HisRelacionesEEs" plus its suffix, the same keys
        /// OnLoaded reads, before the base disposes the filter.
        /// </summary>
        public override void Dispose()
        {
            // Without a filter table there are no EEs values to save, so nothing is written.
            if (Filtro != null && Filtro.dtFiltro != null)
            {
                foreach (var i in NumerosCampos)
                {
                    ConfigLocal.Write("HisRelacionesEEs" + i, (bool)Filtro.drFiltro["EEs" + i]);
                }
            }
            base.Dispose();
        }

        /// <summary>
        /// Order matters: the base load creates Filtro, the filter row is reshaped before it is
        /// bound, and the combos are filled after binding.
        /// </summary>
        protected override async System.Threading.Tasks.Task OnLoaded()
        {
            await base.OnLoaded();

            // Auto-search stays off while the defaults and combos are set, so those changes start
            // no search; PostCarga turns it back on.
            ConAutoBusqueda = false;

            FunImage.dtAddIconoSource(Filtro.dtFiltro, NumerosCampos, string.Empty);

            // Missing config keys default to true, so on a first run every state is checked.
            foreach (var i in NumerosCampos) Filtro.drFiltro["EEs" + i] = ConfigLocal.Read("HisRelacionesEEs" + i, true);
            // Only Agrupa0 is set, and TipoAgrupado ignores Agrupa0, so the screen starts
            // ungrouped (SinAgrupar).
            Filtro.drFiltro["Agrupa0"] = true; Filtro.drFiltro["Agrupa1"] = false; Filtro.drFiltro["Agrupa2"] = false;
            Filtro.drFiltro["Agrupa3"] = false; Filtro.drFiltro["Agrupa4"] = false; 

            // A DataColumn cannot change type once the table holds data, so each column is removed
            // and re-added with the needed type. The re-added columns start as DBNull in the
            // existing filter row. Oper1 to Oper3 receive the operator fragments from
            // DtComboOperadores.
            Filtro.dtFiltro.Columns.Remove("PTiCode"); Filtro.dtFiltro.Columns.Add("PTiCode", typeof(int));
            Filtro.dtFiltro.Columns.Remove("Oper1"); Filtro.dtFiltro.Columns.Add("Oper1", typeof(string));
            Filtro.dtFiltro.Columns.Remove("Oper2"); Filtro.dtFiltro.Columns.Add("Oper2", typeof(string));
            Filtro.dtFiltro.Columns.Remove("Oper3"); Filtro.dtFiltro.Columns.Add("Oper3", typeof(string));
            Filtro.dtFiltro.Columns.Remove("ReCRTECode"); Filtro.dtFiltro.Columns.Add("ReCRTECode", typeof(string));
            Filtro.dtFiltro.Columns.Remove("TipFec"); Filtro.dtFiltro.Columns.Add("TipFec", typeof(string));

            await VisibilidadColumnasAsync();

            // Binding happens after the columns are rebuilt so the bindings resolve against the
            // new columns.
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            SetPostCarga(11, 100);

            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboGrupo, DbCore.getComboGrupoClientes(true, false), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboZona, DbCore.getComboZonas(), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTiposPTi(true), null, true, null, true);
            // Selecting index 0 once the list arrives raises ComboPTi_SelectionChanged, which in
            // turn loads ComboTipoRel.
            ComboUtils.CargaComboAsync(ComboPTi, DbCore.getComboPermisoTipos(), delegate (object x, EventArgs y) { ComboPTi.SelectedIndex = 0; }, true, null, true);
            ComboUtils.CargaComboAsync(ComboJefatura, DbCore.getComboJefaturas(), null, true, null, true);

            // Each combo gets its own table from a new DtComboOperadores call, so the three combos
            // share no items source.
            ComboUtils.CargaCombo(ComboOperador1, DtComboOperadores());
            ComboUtils.CargaCombo(ComboOperador2, DtComboOperadores());
            ComboUtils.CargaCombo(ComboOperador3, DtComboOperadores());
            ComboUtils.CargaCombo(ComboTipoFecha, DtComboTipoFecha());

            // Called directly with nulls because the handler reads only ComboZona. With no zone
            // selected, it fills the professor list with the general user list.
            ComboZona_SelectionChanged(null, null);
        }

        /// <summary>
        /// Runs the first search once loading is done. Index 0 of the date type combo is the
        /// presentation date, and auto-search is enabled before the search starts.
        /// </summary>
        protected override void PostCarga()
        {
            GDesdeHasta1.FechaReferencia = FechaInicial;
            ComboTipoFecha.SelectedIndex = 0;
            ConAutoBusqueda = true;
            Buscar_Click(null, null);
        }

        /// <summary>
        /// Sets column visibility from the grouping mode and the selected relation type. It awaits
        /// a database check for the PxP name, so callers await it before filling the grid.
        /// </summary>
        async System.Threading.Tasks.Task VisibilidadColumnasAsync()
        {
            // The grid is emptied only when the grouping changes; within the same grouping it
            // keeps its data.
            if (TipoAgrupado != LastAgrupado)
            {
                DataGrid1.DataContext = null;
            }
            LastAgrupado = TipoAgrupado;
            ColUsuario.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
            ColFecha.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();

            if (ComboTipoRel.SelectedItem is DataRowView drvTipo)
            {
                // ReTReRCode 1 to 3 counts as DGT: 1 is theoretical, 2 is manoeuvre and 3 is
                // circulation. For example, code 2 while ungrouped shows exam hour, status,
                // circuit, examiner, professor, plate and the expedient columns, while classroom
                // and Rva stay hidden.
                EsDGT = (int)drvTipo["ReTReRCode"] >= 1 && (int)drvTipo["ReTReRCode"] <= 3;
                EsManiobra = (int)drvTipo["ReTReRCode"] == 2;
                EsTeorica = (int)drvTipo["ReTReRCode"] == 1;
                EsCirculacion = (int)drvTipo["ReTReRCode"] == 3;
                // PxP depends on the relation type's name as checked by the database, not on
                // ReTReRCode.
                EsPxP = await DbCore.EsReTNombre((Guid)drvTipo["ReTId"], "PxP");
                // (int)TipoAgrupado == 0 is the same test as SinAgrupar; every type-specific
                // column appears only in the ungrouped view.
                ColRva.Visibility = ((int)TipoAgrupado == 0 && EsCirculacion).BoolToVisibility();
                ColCitHoraExamen.Visibility = ((int)TipoAgrupado == 0 && EsDGT).BoolToVisibility();
                ColCitEstado.Visibility = ((int)TipoAgrupado == 0 && EsDGT).BoolToVisibility();
                ColCitAula.Visibility = ((int)TipoAgrupado == 0 && EsTeorica).BoolToVisibility();
                ColCitCircuito.Visibility = ((int)TipoAgrupado == 0 && (EsManiobra || EsCirculacion)).BoolToVisibility();
                ColCitExaminador.Visibility = ((int)TipoAgrupado == 0 && EsManiobra).BoolToVisibility();
                ColCitDoiProfesor.Visibility = ((int)TipoAgrupado == 0 && (EsManiobra || EsCirculacion)).BoolToVisibility();
                ColCitMatricula.Visibility = ((int)TipoAgrupado == 0 && (EsManiobra || EsCirculacion)).BoolToVisibility();
                // The reservations grid depends only on the circulation type, not on the grouping.
                DataGridRva.Visibility = EsCirculacion.BoolToVisibility();
                ColNCExa.Visibility = ((int)TipoAgrupado == 0 && EsDGT).BoolToVisibility();
                ColNExp.Visibility = ((int)TipoAgrupado == 0 && EsDGT).BoolToVisibility();
                ColCExp.Visibility = ((int)TipoAgrupado == 0 && EsDGT).BoolToVisibility();
                ColRTECode.Visibility = ((int)TipoAgrupado == 0 && EsDGT).BoolToVisibility();
                ColTasNumero.Visibility = ((int)TipoAgrupado == 0 && EsDGT).BoolToVisibility();
                ColPxPTip.Visibility = ((int)TipoAgrupado == 0 && EsPxP).BoolToVisibility();
                ColPxPPer.Visibility = ((int)TipoAgrupado == 0 && EsPxP).BoolToVisibility();
                ColPxPCod.Visibility = ((int)TipoAgrupado == 0 && EsPxP).BoolToVisibility();
            }
            else
            {
                // With no relation type chosen, every type-specific column is shown when ungrouped
                // and hidden when grouped. DataGridRva is left as it was.
                ColCitHoraExamen.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColCitEstado.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColCitAula.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColCitCircuito.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColCitExaminador.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColCitDoiProfesor.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColCitMatricula.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColRva.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColNCExa.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColNExp.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColCExp.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColRTECode.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColTasNumero.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColPxPTip.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColPxPPer.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
                ColPxPCod.Visibility = (TipoAgrupado == TiposAgrupados.SinAgrupar).BoolToVisibility();
            }

            // Numero holds the row count produced by grouping, so it appears only in grouped
            // views.
            ColNumero.Visibility = ((int)TipoAgrupado != 0).BoolToVisibility();

            ColProfesorSeccion.Visibility = (TipoAgrupado != TiposAgrupados.AgrupadoAlumnosPeriodo && TipoAgrupado != TiposAgrupados.AgrupadoDiasAlumnos).BoolToVisibility();
            ColCliente.Visibility = (TipoAgrupado != TiposAgrupados.AgrupadoDiasProfSecc && TipoAgrupado != TiposAgrupados.AgrupadoProfSeccPeriodo).BoolToVisibility();
            ColFechaFin.Visibility = (TipoAgrupado == TiposAgrupados.AgrupadoDiasProfSecc || TipoAgrupado == TiposAgrupados.AgrupadoDiasAlumnos).BoolToVisibility();
        }

        /// <summary>
        /// The Jefatura filter is visible when no permit type is selected or when the selected
        /// value is 1. Otherwise the relation type list is reloaded for the chosen permit type.
        /// </summary>
        void ComboPTi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboPTi.SelectedItem == null || ComboPTi.SelectedValue == null)
            {
                // Clearing ItemsSource empties ComboTipoRel, and its handler then takes the
                // no-selection branch.
                ComboTipoRel.ItemsSource = null;
                ComboJefatura.Visibility = Visibility.Visible;
            }
            else
            {
                //Comprobamos que el visible esté en el PTiCodigo
                ComboJefatura.Visibility = ((int)ComboPTi.SelectedValue == 1).BoolToVisibility();

                // Selecting index 0 after the load raises ComboTipoRel_SelectionChanged, which
                // sets the filters for the first relation type.
                ComboUtils.CargaComboAsync(ComboTipoRel, DbCore.getComboRelacionTipos(true, (int)ComboPTi.SelectedValue, true), delegate(object x, EventArgs y) { ComboTipoRel.SelectedIndex = 0; }, true, null, true);
            }
        }

        /// <summary>
        /// ReTDepenPrf decides whether the relation is filtered by professor (zone plus professor)
        /// or by section. Combos that become hidden get SelectedIndex -1 so they keep no selection.
        /// </summary>
        void ComboTipoRel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboTipoRel.SelectedItem is DataRowView drv)
            {
                if ((bool)drv["ReTDepenPrf"])
                {
                    ColProfesorSeccion.Header = Traduce("Profesor");
                    ComboZona.Visibility = Visibility.Visible;
                    ComboProfesorRel.Visibility = Visibility.Visible;
                    ComboSeccionRel.Visibility = Visibility.Collapsed;
                    ComboSeccionRel.SelectedIndex = -1;
                }
                else
                {
                    ColProfesorSeccion.Header = Traduce("Sección");
                    // The section list is reloaded each time a section-based type is chosen.
                    ComboUtils.CargaComboAsync(ComboSeccionRel, DbCore.getComboSeccionesAsync(), null, true, null, true);
                    ComboZona.Visibility = Visibility.Collapsed;
                    ComboProfesorRel.Visibility = Visibility.Collapsed;
                    ComboZona.SelectedIndex = -1;
                    ComboProfesorRel.SelectedIndex = -1;
                    ComboSeccionRel.Visibility = Visibility.Visible;
                }
                //Deternimos el tipo de reservas para habilitar o no filtro expediente
                if ((int)drv["ReTReRCode"] >= 1 && (int)drv["ReTReRCode"] <= 3)
                {
                    ComboUtils.CargaComboAsync(ComboExpediente, DbCore.getComboRelacionTExp(), null, true, null, true);
                    Filter1.Visibility = Visibility.Visible;
                    Filter2.Visibility = Visibility.Visible;
                }
                else
                {
                    Filter1.Visibility = Visibility.Collapsed;
                    Filter2.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // With no type, every relation-specific filter is hidden and its selection and
                // text are cleared, including the three operator and value pairs.
                ColProfesorSeccion.Header = "Profesor / Sección";
                ComboZona.Visibility = Visibility.Collapsed;
                ComboProfesorRel.Visibility = Visibility.Collapsed;
                ComboSeccionRel.Visibility = Visibility.Collapsed;
                Filter1.Visibility = Visibility.Collapsed;
                Filter2.Visibility = Visibility.Collapsed;
                ComboExpediente.SelectedIndex = -1;
                ComboSeccionRel.SelectedIndex = -1;
                ComboZona.SelectedIndex = -1;
                ComboProfesorRel.SelectedIndex = -1;
                ComboOperador1.SelectedIndex = -1;
                TextBoxReCNExp.Text = string.Empty;
                ComboOperador2.SelectedIndex = -1;
                TextBoxReCCExp.Text = string.Empty;
                ComboOperador3.SelectedIndex = -1;
                TextBoxReCNCExa.Text = string.Empty;
            }
        }

        void ComboZona_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboZona.SelectedItem == null || ComboZona.SelectedValue == null)
            {
                // With no zone selected, the professor list comes from the general user query with
                // the flags shown. With a zone, only that zone's users are listed.
                ComboUtils.CargaComboAsync(ComboProfesorRel, DbCore.getComboUsuariosAsync(false, true, true, true, false), null, true, null, true);
            }
            else
            {
                ComboUtils.CargaComboAsync(ComboProfesorRel, DbCore.getComboZonaUsuarios((Guid)ComboZona.SelectedValue), null, true, null, true);
            }
        }

        /// <summary>
        /// Chain of product type, then permission, then tariff: clearing the type empties the
        /// permission list, which in turn leaves the tariff list with no source.
        /// </summary>
        void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboTipo.SelectedItem == null || ComboTipo.SelectedValue == null)
            {
                ComboPermiso.ItemsSource = null;
            }
            else
            {
                ComboUtils.CargaComboAsync(ComboPermiso, DbCore.getComboPermisos(true, false, (Guid)ComboTipo.SelectedValue, null), null, true, null, true);
            }
        }

        void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A tariff list needs both a type and a permission, because getComboTarifas takes both
            // Guids.
            if (ComboTipo.SelectedItem == null || ComboPermiso.SelectedItem == null || ComboTipo.SelectedValue == null || ComboPermiso.SelectedValue == null)
            {
                ComboTarifa.ItemsSource = null;
            }
            else
            {
                ComboUtils.CargaComboAsync(ComboTarifa, DbCore.getComboTarifas(true, false, (Guid)ComboPermiso.SelectedValue, (Guid)ComboTipo.SelectedValue, false, true), null, true, null, true);
            }
        }

        /// <summary>
        /// The member order is part of the contract: TipoAgrupado casts an int from 0 to 4 to this
        /// enum, and the same int is passed to DbCore.HisRelacion.
        /// </summary>
        public enum TiposAgrupados
        {
            SinAgrupar,
            AgrupadoProfSeccPeriodo,
            AgrupadoDiasProfSecc,
            AgrupadoAlumnosPeriodo,
            AgrupadoDiasAlumnos
        }

        /// <summary>
        /// Agrupa1 to Agrupa4 are checked in order, so the highest true flag wins. For example,
        /// Agrupa2 and Agrupa4 both true gives 4, AgrupadoDiasAlumnos; none true gives SinAgrupar.
        /// </summary>
        TiposAgrupados TipoAgrupado
        {
            get
            {
                int Agrupar = 0;
                if ((bool)Filtro.drFiltro["Agrupa1"]) Agrupar = 1;
                if ((bool)Filtro.drFiltro["Agrupa2"]) Agrupar = 2;
                if ((bool)Filtro.drFiltro["Agrupa3"]) Agrupar = 3;
                if ((bool)Filtro.drFiltro["Agrupa4"]) Agrupar = 4;

                return (TiposAgrupados)Agrupar;
            }
        }

        /// <summary>
        /// Key of the last search that ran; the empty string makes the next search run whatever its
        /// filters.
        /// </summary>
        string LastBuscar_Click = string.Empty;
        /// <summary>
        /// Suffixes of the EEs state columns, shared by Dispose, OnLoaded and the icon setup so all
        /// three use the same set.
        /// </summary>
        readonly string[] NumerosCampos = { "0", "1", "2", "3", "4", "5", "R" };

        /// <summary>
        /// Builds the state list, skips a repeated search, checks the date range, runs the grouped
        /// main query and an ungrouped query with reservations, then fills all four grids.
        /// </summary>
        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null) return;
            DataRow dr = Filtro.drFiltro;

            // With EEs0, EEs2 and EEsR checked this yields "0,2,R,", and the trailing comma is
            // removed next.
            string Estados =
            (((bool)dr["EEs0"]) ? "0," : "") +
            (((bool)dr["EEs1"]) ? "1," : "") +
            (((bool)dr["EEs2"]) ? "2," : "") +
            (((bool)dr["EEs3"]) ? "3," : "") +
            (((bool)dr["EEs4"]) ? "4," : "") +
            (((bool)dr["EEs5"]) ? "5," : "") +
            (((bool)dr["EEsR"]) ? "R," : "");

            // With no state checked nothing is queried. The grids are emptied and the key is reset
            // so the next search with states runs.
            if (Estados != string.Empty) Estados = Estados.Substring(0, Estados.Length - 1); else
            {
                DataGridRva.DataContext = null;
                DataGrid1.DataContext = null;
                DataGridResumen.DataContext = null;
                DataGridTotal.DataContext = null;
                LastBuscar_Click = string.Empty;
                await VisibilidadColumnasAsync();
                return;
            }              

            // Concatenates every filter value, the states and the grouping into one string. UsuId
            // appears twice, which does not change equality.
            string LoadBuscar_Click = dr["TipFec"].ToString() + dr["Desde"] + dr["Hasta"] +
                dr["SecId"] + dr["SecIdRel"] + dr["GruId"] + dr["UsuId"] + dr["ZonId"] + dr["PrfUsuId"] + dr["TarId"] + dr["TipId"] +
                dr["JptId"] + dr["PerId"] + dr["PTiCode"] + dr["ReTId"] + Estados + dr["UsuId"] + TipoAgrupado + dr["Oper1"] + dr["ReCNExp"] + dr["Oper2"] +
                dr["ReCCExp"] + dr["Oper3"] + dr["ReCNCExa"] + dr["ReCRTECode"];

            // si buscamos lo mismo que la última vez, no realizamos la búsqueda, para que sea más agilx
            if (LoadBuscar_Click == LastBuscar_Click)
            {
                // The same key means the grids already show this result, so only the wait state is
                // ended.
                EndWait(new[] { DataGrid1, DataGridResumen, DataGridTotal, DataGridRva });
                return;
            }

            LastBuscar_Click = LoadBuscar_Click;

            // Puts the four grids into their wait state before any await.
            Wait(new[] { DataGrid1, DataGridResumen, DataGridTotal, DataGridRva });

            //Visibilidad de columnas
            await VisibilidadColumnasAsync();

            //Seteamos el buscarTexto para que aplique el filtro del botón Buscar
            FiltroTexto = Filtro.FiltroTexto;

            //FechaFinal Validacion
            if (GDesdeHasta1.Validate(false) == false)
            {
                EndWait(new[] { DataGrid1, DataGridResumen, DataGridTotal, DataGridRva });
                return;
            }

            DataGrid1.AplicaTipoCampos();

            // The main query uses the chosen grouping; its Numero column drives every total below.
            DataTable dt = await DbCore.HisRelacion((string)dr["TipFec"], (DateTime)dr["Desde"], (DateTime)dr["Hasta"],
                dr["SecId"], dr["SecIdRel"], dr["GruId"], dr["UsuId"], dr["ZonId"], dr["PrfUsuId"], dr["TarId"], dr["TipId"],
                dr["JptId"], dr["PerId"], dr["PTiCode"], dr["ReTId"], Estados, (int)TipoAgrupado, dr["Oper1"], dr["ReCNExp"], dr["Oper2"],
                dr["ReCCExp"], dr["Oper3"], dr["ReCNCExa"], dr["ReCRTECode"]);

            //Cargamos os datos de reservas para mostrarlos en la grid resumen
            //Dejamos como está hasta que saquemos todos los estados en resumen, el problema afecta en el Total Diferentes Estados
            //Es necesario porque si no mostramos siempre reservas estaría mostrando en el resumen de porcentaje porcentajes sobre el total
            //y da algunos problemas.
            // por ejemplo en reservas buscamos un % pero buscamos 2 resultados, en si mostrariamos un resultado con 50% en significado sería 4%
            // porque en si en total tenemos 50 resultados
            if (!(bool)dr["EEsR"] && Estados.Length > 0) Estados += ",R";
            // The second query is always ungrouped (0). If Estados was "0,2" with EEsR unchecked,
            // it becomes "0,2,R"; if R is already included, it is left as is.
            DataTable dtRva = await DbCore.HisRelacion((string)dr["TipFec"], (DateTime)dr["Desde"], (DateTime)dr["Hasta"],
                dr["SecId"], dr["SecIdRel"], dr["GruId"], dr["UsuId"], dr["ZonId"], dr["PrfUsuId"], dr["TarId"], dr["TipId"],
                dr["JptId"], dr["PerId"], dr["PTiCode"], dr["ReTId"], Estados, 0, dr["Oper1"], dr["ReCNExp"], dr["Oper2"],
                dr["ReCCExp"], dr["Oper3"], dr["ReCNCExa"], dr["ReCRTECode"]);

            // An empty reservation result clears its grid, but the method continues, and GetdtRva
            // later shows zero reservations if the main table has rows.
            if (dtRva.Rows.Count == 0) DataGridRva.DataContext = null;
          
            // With no main rows there is nothing to summarise, so the three derived grids are
            // emptied.
            if (dt.Rows.Count == 0)
            {
                DataGrid1.DataContext = null;
                DataGridResumen.DataContext = null;
                DataGridTotal.DataContext = null;
                EndWait(new[] { DataGrid1, DataGridResumen, DataGridTotal, DataGridRva });
                return;
            }

            //Resumen de los datos generales de relaciones, ej: Ok, Rechazada es5,tarifa1
            DataTable dtResumen = GetdtResumen(dt);

            //Total de relaciones en el periodo establecido con el filtro, ej: Ok, Rechazada, Pendiente...
            DataTable dtTotal = await GetdtTotal(dt);

            //Filtramos que solo nos muestre aquellos en los que tenemos tipo de relación con reservas
            DataTable dtRvaTotal = GetdtRva(dtRva, Fun.ToInt(dt.Compute("SUM(Numero)", string.Empty), 0));

            //Image principalHistorico , Historico
            FunImage.ColImagenesBoolean(dtRvaTotal, "EsRva", "EEsR", "", @"ImageFilePathRva", "/Assets/Iconos/{0}{1}_16.png");
            // Each derived table gets its icon column before it is assigned to its grid.
            AsignarDataGrid(DataGridRva, dtRvaTotal, false, false, -1);
            FunImage.ColImagenesEstados(dt, "ReCReECode", "ImageFilePath", "");
            FunImage.ColImagenesBoolean(dt, "ReCEsRva", "EEsR", "", @"ImageFilePathRva", "/Assets/Iconos/{0}{1}_16.png");
            AsignarDataGrid(DataGrid1, dt, false, true, -1);

            //Image resumne y total
            FunImage.ColImagenesEstados(dtResumen, "ReCReECode", "ImageFilePath", "");
            AsignarDataGrid(DataGridResumen, dtResumen, false, false, -1);
            // The sort is applied to the view after assignment, ordering by state, then period
            // order, then type order.
            dtResumen.DefaultView.Sort = "ReCReECode, PerOrden, ReTOrden";
            FunImage.ColImagenesEstados(dtTotal, "Value", "ImageFilePath", "");
            AsignarDataGrid(DataGridTotal, dtTotal, false, false, -1);
        }

        /// <summary>
        /// Builds a single row in which Si is the number of ungrouped reservation rows and Total is
        /// the SUM(Numero) of the main result. For example, Si 2 and Total 50 give No 48 and 4%.
        /// </summary>
        DataTable GetdtRva(DataTable dt, int Total)
        {
            DataTable dtTotal = new DataTable { TableName = "Reservas" };
            dtTotal.Columns.Add("EsRva", typeof(bool));
            dtTotal.Columns.Add("Estado", typeof(string));
            dtTotal.Columns.Add("Si", typeof(int));
            dtTotal.Columns.Add("No", typeof(int));
            dtTotal.Columns.Add("Total", typeof(int));
            dtTotal.Columns.Add("Porciento", typeof(string));

            int Si = Fun.ToInt(dt.Rows.Count, 0);
            int No = Total - Si;
            // Rounds to the nearest whole percent, and a negative result is shown as 0.
            int Porciento = (int)Math.Round((double)(Si * 100) / Total) < 0 ? 0 : (int)Math.Round((double)(Si * 100) / Total);

            dtTotal.Rows.Add(true, "Reservas", Si, No, Total, Porciento + "%");
            return dtTotal;
        }

        /// <summary>
        /// Starts from the list of relation states (the Value column) and, for each state, sums
        /// Numero over the main rows that have that ReCReECode.
        /// </summary>
        async System.Threading.Tasks.Task<DataTable> GetdtTotal(DataTable dt)
        {
            // este crea y carga la tabla de las reservas
            DataTable dtTotal = await DbCore.getComboRelacionEstados();
            dtTotal.TableName = "Total";
            dtTotal.Columns.Add("Numero", typeof(int));
            dtTotal.Columns.Add("Sumatorio", typeof(int));
            dtTotal.Columns.Add("Porciento", typeof(string));

            int Sumatorio = 0;
            // The grand total is the basis of each percentage; Compute returns DBNull on an empty
            // table, which Fun.ToInt turns into 0.
            int Total = Fun.ToInt(dt.Compute("SUM(Numero)", string.Empty), 0);

            foreach (DataRow dr in dtTotal.Rows)
            {
                DataRow[] dy = dt.Select(@"ReCReECode='" + dr["Value"] + @"'");

                int Numero = 0;
                foreach (DataRow d in dy) Numero += (int)d["Numero"];
                Sumatorio += Numero;
                dr["Numero"] = Numero;
                // Sumatorio is a running total in state list order. For counts 30 and 20 out of 50
                // it gives 30 and 50, with 60% and 40%.
                dr["Sumatorio"] = Sumatorio;

                int Porciento = (int)Math.Round((double)(Numero * 100) / Total) < 0 ? 0 : (int)Math.Round((double)(Numero * 100) / Total);
                dr["Porciento"] = Porciento + "%";
            }
            return dtTotal;
        }

        /// <summary>
        /// Merges the main rows by state, period (CliPerId) and relation type, adding up their
        /// Numero. Each percentage is taken over all states of the same period and type.
        /// </summary>
        DataTable GetdtResumen(DataTable dt)
        {
            DataTable dtResumen = dt.Clone();
            dtResumen.TableName = "Resumen";
            dtResumen.Columns.Add("Porciento", typeof(string));
            // This primary key lets Rows.Find locate an earlier row with the same state, period
            // and type.
            dtResumen.PrimaryKey = new DataColumn[] { dtResumen.Columns["ReCReECode"], dtResumen.Columns["CliPerId"], dtResumen.Columns["ReTId"] };

            foreach (DataRow drOrigen in dt.Rows)
            {
                DataRow drDestino = dtResumen.Rows.Find(new object[] { drOrigen["ReCReECode"], drOrigen["CliPerId"], drOrigen["ReTId"] });

                // Recomputed for every source row, this is the total over all states for this
                // period and type. For example, Numero 3 in state 1 and 1 in state 2 give 4, so
                // 75% and 25%.
                int Total = Fun.ToInt(dt.Compute("SUM(Numero)", @"CliPerId='" + drOrigen["CliPerId"] + @"' and ReTId='" + drOrigen["ReTId"] + @"'"), 0);
                if (drDestino != null)
                {
                    // A duplicate key adds its count to the existing row, and the percentage is
                    // recalculated from the new sum.
                    drDestino["Numero"] = (int)drDestino["Numero"] + (int)drOrigen["Numero"];
                    drDestino["Porciento"] = (int)Math.Round((double)((int)drDestino["Numero"] * 100) / Total) + "%";
                }
                else
                {
                    drDestino = dtResumen.NewRow();
                    // The clone has one more column (Porciento) than the source, so the copied
                    // ItemArray fills the shared columns and Porciento is set next.
                    drDestino.ItemArray = drOrigen.ItemArray;
                    drDestino["Porciento"] = (int)Math.Round((double)((int)drDestino["Numero"] * 100) / Total) + "%";
                    dtResumen.Rows.Add(drDestino);
                }
            }
            return dtResumen;
        }

        /// <summary>
        /// Each entry's value is a comparison fragment with a {0} placeholder; the chosen fragment
        /// goes to Oper1, Oper2 or Oper3 and reaches HisRelacion next to its value.
        /// </summary>
        DataTable DtComboOperadores()
        {
            DataTable dt = ComboUtils.DtVacio(string.Empty, string.Empty);
            ComboUtils.AddTodt("Igual a", @" = '{0}'", dt, false);
            ComboUtils.AddTodt("Distinto a", @" <> '{0}'", dt, false);
            ComboUtils.AddTodt("Mayor que", @" > '{0}'", dt, false);
            ComboUtils.AddTodt("Mayor o igual que", @" >= '{0}'", dt, false);
            ComboUtils.AddTodt("Menor que", @" < '{0}'", dt, false);
            ComboUtils.AddTodt("Menor o igual que", @" <= '{0}'", dt, false);
            return dt;
        }

        /// <summary>
        /// The values are the names of the date fields that TipFec sends to HisRelacion; PostCarga
        /// selects index 0, the presentation date.
        /// </summary>
        DataTable DtComboTipoFecha()
        {
            DataTable dt = ComboUtils.DtVacio("Fecha presentación", "RelFechaIni");
            ComboUtils.AddTodt("Fecha Examen", "RelFechaFin", dt, true);
            return dt;
        }
    }
}
