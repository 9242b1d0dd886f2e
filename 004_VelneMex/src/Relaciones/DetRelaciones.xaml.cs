/*
 * Edits one relation record and its child tables in a form whose loading, hashing and saving come
 * from the base detail class. Picking a type in ComboTipo reads that type's row, sets DepenPrf,
 * the date watermarks and the "Curso A"/"PxP" flags, and then loads the groups for that type into
 * ComboGrupo. Picking a group loads the RelacionAgrupaciones rows into ListBox1 and into dsBase,
 * where the user toggles their Activo flags. RelacionesClases puts the class rows into dsBase and
 * binds them to DataTableClases. EsTodoValido checks required fields and date clashes before
 * saving, and PreGrabaDatos then drops inactive groupings, renumbers the rest and may assign a
 * course code.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.Controls;
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Relaciones
{
    public partial class DetRelaciones
    {
        #region VMClases
        /// <summary>
        /// View model set as the DataContext of DataTableClases: the class rows sorted by
        /// ReClOrden, a two-entry type list, and the users list from getComboUsuariosAsync.
        /// </summary>
        public class VMClases
        {
            public DataView Clases { get; set; }
            public DataView PxPTipos { get; set; }
            public DataView PxPFormadores { get; set; }
        }
        #endregion

        /// <summary>
        /// Replaced with a new instance on each RelacionesClases call.
        /// </summary>
        private VMClases mVMClases;
        /// <summary>
        /// Makes SetNHumeracion request a code at most once per form instance, even if
        /// PreGrabaDatos runs more than once.
        /// </summary>
        private bool NumeracionAsignada;

        /// <summary>
        /// Set from DbCore.EsReTNombre for the chosen type, both in ComboTipo_SelectionChanged and
        /// in CargaDatos; they drive SetUiVisibility and pick which blocks of EsTodoValido run.
        /// </summary>
        public bool EsCursoA { get; set; }
        public bool EsPxP { get; set; }

        /// <summary>
        /// Copied from the type's ReTDepenPrf column; it picks the list label and is passed to
        /// GetRelacionAgrupaciones.
        /// </summary>
        public bool DepenPrf { get; set; }

        /// <summary>
        /// Tabla and PanelCampos tell the base class which table and panel to work on; the combo
        /// handlers are attached in code rather than in markup.
        /// </summary>
        public DetRelaciones()
        {
            InitializeComponent();
            Tabla = "Relaciones";
            PanelCampos = MainPanel;
            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            ComboGrupo.SelectionChanged += ComboGrupo_SelectionChanged;
        }

        private async Task SetUiVisibility()
        {
            // The flags go into DataTableClases before its own SetUiVisibility call, so that call
            // sees the current type.
            DataTableClases.EsCursoA = EsCursoA;
            DataTableClases.EsPxP = EsPxP;
            DataTableClases.SetUiVisibility();

            DataTableClases.Visibility = EsCursoA || EsPxP ? Visibility.Visible : Visibility.Collapsed;
            TextBoxRelItiCurso.Visibility = EsCursoA ? Visibility.Visible : Visibility.Collapsed;

            if (EsCursoA)
            {
                // The code box is editable only when a code already exists; an empty code is
                // filled in at save time by SetNHumeracion, and the watermark says so.
                TextBoxRelCodigo.IsEnabled = !string.IsNullOrEmpty(TextBoxRelCodigo.Text);
                TextBoxRelCodigo.SetValue(TextBoxHelper.WatermarkProperty, string.IsNullOrEmpty(TextBoxRelCodigo.Text) ? "Curso nº: Numeración automática por sección." : "Curso nº:");
            }
            else if (EsPxP)
            {
                TextBoxRelCodigo.IsEnabled = true;
                TextBoxRelCodigo.SetValue(TextBoxHelper.WatermarkProperty, "Código del curso:");
            }
        }

        private async void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The type combo is disabled first, before any lookup runs.
            ComboTipo.IsEnabled = false;

            if (e.AddedItems.Count > 0)
            {
                if (e.AddedItems[0] is DataRowView dr)
                {
                    // The type row is read by the selected Value, and the code expects at least
                    // one row back (Rows[0]).
                    DataTable dt = await DbCore.getTable("RelacionTipos", (Guid)dr["Value"]);
                    DepenPrf = (bool)dt.Rows[0]["ReTDepenPrf"];
                    FechaIni.SetValue(TextBoxHelper.WatermarkProperty, dt.Rows[0]["ReTLitFechaIni"].ToString());
                    FechaFin.SetValue(TextBoxHelper.WatermarkProperty, dt.Rows[0]["ReTLitFechaFin"].ToString());

                    // Both flags are fetched before SetUiVisibility runs, because that method
                    // reads both of them.
                    EsCursoA = await DbCore.EsReTNombre((Guid)dt.Rows[0]["ReTId"], "Curso A");
                    EsPxP = await DbCore.EsReTNombre((Guid)dt.Rows[0]["ReTId"], "PxP");
                    await SetUiVisibility();

                    // Loads the groups for this type. The callback selects the first group only
                    // when the record has no group yet, and that selection then fires
                    // ComboGrupo_SelectionChanged.
                    ComboUtils.CargaComboAsync(ComboGrupo, DbCore.GetComboRelacionGrupos(true, (Guid)dr["Value"], !EsNuevo), (b, c) =>
                    {
                        if (DrBase == null || DrBase["RelReGId"] == DBNull.Value)
                        {
                            if (ComboGrupo.Items.Count > 0)
                            {
                                ComboGrupo.SelectedIndex = 0;
                            }
                        }
                    }, true, null, true);
                    // An existing record keeps the group it was saved with.
                    if (!EsNuevo)
                    {
                        ComboGrupo.IsEnabled = false;
                    }
                }
            }
        }

        private async void ComboGrupo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is DataRowView d)
            {
                // For the three AUES group constants, the dates and list are locked. In the SqlWS
                // state without ModoSqlWS, only a warning is shown and the controls keep their
                // current enabled state.
                if (DbCore.ConstanteRelacionGruposAUESTeorico == (Guid)d["Value"] ||
                    DbCore.ConstanteRelacionGruposAUESCirculacion == (Guid)d["Value"] ||
                    DbCore.ConstanteRelacionGruposAUESDestreza == (Guid)d["Value"])
                {
                    if (DbCore.EsSqlWS && !DbCore.ModoSqlWS)
                    {
                        Alertas.Toast("Edición solo permitida desde MODO SERVICIO WEB", ToastTipos.Warning, true, false);
                    }
                    else
                    {
                        FechaIni.IsEnabled = false;
                        FechaFin.IsEnabled = false;
                        ListBox1.IsEnabled = false;
                    }
                }
                else
                {
                    FechaIni.IsEnabled = true;
                    FechaFin.IsEnabled = true;
                    ListBox1.IsEnabled = true;
                }
                LabelList.Content = DepenPrf ? "Profesores" : "Secciones";
                // The table is renamed so that any earlier copy in dsBase can be found and
                // replaced; DataSet.Tables.Add throws on a duplicate name.
                DataTable f = await DbCore.GetRelacionAgrupaciones(DepenPrf, DbCore.IdSeleccionado);
                f.TableName = "RelacionAgrupaciones";
                ComboUtils.CargaItemsSource(ListBox1, f);
                if (dsBase.Tables.Contains(f.TableName))
                {
                    dsBase.Tables.Remove(f.TableName);
                }
                dsBase.Tables.Add(f);
                // Any edit to a grouping row enables BtnCancelar.
                f.RowChanged += (b, c) => { BtnCancelar.IsEnabled = true; };
                // On a new record every grouping starts active and is linked to IdSeleccionado. On
                // an existing record the hash is recalculated after the table has been replaced.
                if (EsNuevo)
                {
                    foreach (DataRow x in f.Rows)
                    {
                        x["Activo"] = true;
                        x["ReARelId"] = DbCore.IdSeleccionado;
                    }
                }
                else
                {
                    CalculaHash(false);
                }
            }
        }

        protected override void ContentRendered()
        {
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            // A PTiCode of 1 also adds the Jefatura name on a second line.
            TituloSel1.Nombre = Traduce("Tipo de permiso: ") + BusRelaciones.PTiNombre;
            if (BusRelaciones.PTiCode == 1)
            {
                TituloSel1.Nombre += Environment.NewLine + Traduce("Jefatura: ") + BusRelaciones.JptNombre;
            }
        }

        protected override async Task CargaCombos()
        {
            // Only the types for the current PTiCode are offered.
            ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboRelacionTipos(true, BusRelaciones.PTiCode, false), null, true, null, true);
        }

        /// <summary>
        /// Flips every column whose name ends in "Activo", so each such column must hold a bool.
        /// For example, a row with Activo true becomes false.
        /// </summary>
        private void ToggleActiveStatus(DataRowView dr)
        {
            foreach (DataColumn c in dr.DataView.Table.Columns)
            {
                if (c.ColumnName.EndsWith("Activo"))
                {
                    dr[c.Ordinal] = !(bool)dr[c.Ordinal];
                }
            }
        }

        /// <summary>
        /// Selecting an item toggles it, and the selection is cleared so a second click on the same
        /// item toggles it back.
        /// </summary>
        private void ListSecciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                DataRowView dr = (DataRowView)e.AddedItems[0];
                ToggleActiveStatus(dr);
            }
            ((ListBox)sender).SelectedItem = null;
        }

        /// <summary>
        /// Runs only after the base has created the new row. It loads the class table, sets JptId
        /// only for PTiCode 1, sets the start date to today, and opens the type dropdown after a
        /// delayed call.
        /// </summary>
        protected override async Task<bool> NuevosDatos()
        {
            if (!await base.NuevosDatos())
            {
                return false;
            }

            await RelacionesClases(this);

            if (BusRelaciones.PTiCode == 1)
            {
                DrBase["RelJptId"] = BusRelaciones.JptId;
            }
            DrBase["RelFechaIni"] = Ahora.Today;
            Controles.Base.LanzaEnOtroHilo(500, (b, c) => { ComboTipo.IsDropDownOpen = true; });
            return true;
        }

        /// <summary>
        /// RelReGId must hold a Guid here. The group row gives the type, and setting
        /// ComboTipo.SelectedValue fires ComboTipo_SelectionChanged for that type.
        /// </summary>
        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            await RelacionesClases(this);

            DataTable dt = await DbCore.getTable("RelacionGrupos", (Guid)DrBase["RelReGId"]);

            if (dsBase != null && dsBase.Tables.Contains(Tabla))
            {
                dsBase.Tables[Tabla].Columns.Add("_ReTId", typeof(Guid));
                if (dt.Rows.Count > 0)
                {
                    ComboTipo.SelectedValue = dt.Rows[0]["ReGRetId"];
                    CalculaHash(false);

                    // The flags are worked out again from ReGRetId so the UI matches the loaded
                    // type.
                    EsCursoA = await DbCore.EsReTNombre((Guid)dt.Rows[0]["ReGRetId"], "Curso A");
                    EsPxP = await DbCore.EsReTNombre((Guid)dt.Rows[0]["ReGRetId"], "PxP");
                    await SetUiVisibility();
                }
            }
        }

        #region Clases
        /// <summary>
        /// Each new class row gets a fresh ReClId and the parent's RelId through TableNewRow. The
        /// table joins mBaseDetalle.dsBase before the hash is recalculated. Any exception is shown
        /// as a toast and not rethrown.
        /// </summary>
        public async Task RelacionesClases(BaseDetalle mBaseDetalle)
        {
            try
            {
                DataTable dt = await DbCore.GetRelacionesClasesSeleccionadoAsync();
                dt.DefaultView.Sort = "ReClOrden";
                dt.TableNewRow += (b, c) => { c.Row["ReClId"] = Guid.NewGuid(); c.Row["ReClRelId"] = mBaseDetalle.DrBase["RelId"]; };

                DataTable dtComboFormadores = await DbCore.getComboUsuariosAsync(false, true, true, true); // PxP 
                // A two-entry list in which each value equals its label.
                DataTable dtPxPTipos = ComboUtils.DtVacio(string.Empty, string.Empty);
                ComboUtils.AddTodt("Profesor", "Profesor", dtPxPTipos);
                ComboUtils.AddTodt("Víctima", "Víctima", dtPxPTipos);

                mVMClases = new VMClases
                {
                    Clases = dt.DefaultView,
                    PxPTipos = dtPxPTipos.DefaultView,
                    PxPFormadores = dtComboFormadores.DefaultView
                };
                DataTableClases.DataContext = mVMClases;

                mBaseDetalle.dsBase.Tables.Add(dt);
                mBaseDetalle.CalculaHash(false);
            }
            catch (Exception e)
            {
                Alertas.Toast(e);
            }
        }
        #endregion

        public override bool EsTodoValido()
        {
            // Validation is skipped (the method returns true) while the form is hidden, cancelled,
            // disabled, loading, or when the first table is not "Relaciones".
            if (!IsVisible || Cancelado || !IsEnabled || dsBase == null || PanelCampos == null || EnCargaDatos || dsBase.Tables[0].TableName != "Relaciones")
            {
                return true;
            }

            // A group is required, and so is at least one grouping row.
            if (dsBase.Tables["RelacionAgrupaciones"] == null || dsBase.Tables["RelacionAgrupaciones"].Rows.Count == 0 || DrBase["RelReGId"] == DBNull.Value || string.IsNullOrEmpty(DrBase["RelReGId"].ToString()))
            {
                Alertas.Toast("El tipo de relación es obligatorio", ToastTipos.Warning, true, false);
                return false;
            }

            if (EsPxP)
            {
                if (!dsBase.Tables.Contains("RelacionesClases") || dsBase.Tables["RelacionesClases"] == null ||
                    dsBase.Tables["RelacionesClases"].Rows.Count == 0)
                {
                    Alertas.Toast("El listado de clases no puede ser vacío", ToastTipos.Warning, true, false);
                    return false;
                }

                // Returns false without a toast from this method when ValidaPxP fails.
                if (!DataTableClases.ValidaPxP(dsBase.Tables["RelacionesClases"]))
                {
                    return false;
                }

                if (DrBase["RelCodigo"].IsNullOrDbNull() || string.IsNullOrEmpty(DrBase["RelCodigo"].ToString()))
                {
                    Alertas.Toast("El Código del curso PxP es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }

                if (DrBase["RelFechaIni"].IsNullOrDbNull() || string.IsNullOrEmpty(DrBase["RelFechaIni"].ToString()))
                {
                    Alertas.Toast("Fecha de inicio del PxP es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }

                if (DrBase["RelFechaFin"].IsNullOrDbNull() || string.IsNullOrEmpty(DrBase["RelFechaFin"].ToString()))
                {
                    Alertas.Toast("Fecha de fin del PxP es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }
            }

            if (EsCursoA)
            {
                if (!dsBase.Tables.Contains("RelacionesClases") || dsBase.Tables["RelacionesClases"] == null ||
                    dsBase.Tables["RelacionesClases"].Rows.Count == 0)
                {
                    Alertas.Toast("El listado de clases no puede ser vacío", ToastTipos.Warning, true, false);
                    return false;
                }

                // ComboTipo.SelectedValue must hold a Guid, which is the type used by
                // ValidaCursoA.
                if (!DataTableClases.ValidaCursoA(dsBase.Tables["RelacionesClases"], (Guid)ComboTipo.SelectedValue))
                {
                    return false;
                }

                if (DrBase["RelFechaIni"].IsNullOrDbNull() || string.IsNullOrEmpty(DrBase["RelFechaIni"].ToString()))
                {
                    Alertas.Toast("Fecha de inicio del curso es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }

                if (DrBase["RelFechaFin"].IsNullOrDbNull() || string.IsNullOrEmpty(DrBase["RelFechaFin"].ToString()))
                {
                    Alertas.Toast("Fecha de fin del curso es obligatorio", ToastTipos.Warning, true, false);
                    return false;
                }
            }
            // Every type needs a start date, whatever the flags.
            if (DrBase["RelFechaIni"].IsNullOrDbNull() || string.IsNullOrEmpty(DrBase["RelFechaIni"].ToString()))
            {
                Alertas.Toast("Fecha de presentación es obligatorio", ToastTipos.Warning, true, false);
                return false;
            }

            // Looks for relations with the same PTiCode, the same JptId (DBNull unless PTiCode is
            // 1), the same group and the same start date, with dates written as dd/MM/yyyy in the
            // invariant culture.
            DataTable dt = DbCore.BusRelacionesNoAsync(BusRelaciones.PTiCode, BusRelaciones.PTiCode == 1 ? BusRelaciones.JptId : (object)DBNull.Value, DBNull.Value, (Guid)DrBase["RelReGId"], ((DateTime)DrBase["RelFechaIni"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ((DateTime)DrBase["RelFechaIni"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            // Every returned row is compared; finding the record being edited itself is
            // not a clash.
            if (HayOtraRelacion(dt, (Guid)DrBase["RelId"]))
            {
                // When another relation shares the start date, an end date becomes required and a
                // second search adds it. A match there blocks saving; otherwise an info toast is
                // shown and validation goes on.
                if (DrBase["RelFechaFin"].IsNullOrDbNull() || string.IsNullOrEmpty(DrBase["RelFechaFin"].ToString()))
                {
                    Alertas.Toast("Fecha de examen es obligatorio (Existen exámenes con la misma fecha de presentación)", ToastTipos.Warning, true, false);
                    return false;
                }
                DataTable dt3 = DbCore.BusRelacionesNoAsync(BusRelaciones.PTiCode, BusRelaciones.PTiCode == 1 ? BusRelaciones.JptId : (object)DBNull.Value, DBNull.Value, (Guid)DrBase["RelReGId"], ((DateTime)DrBase["RelFechaIni"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ((DateTime)DrBase["RelFechaIni"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ((DateTime)DrBase["RelFechaFin"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ((DateTime)DrBase["RelFechaFin"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                if (HayOtraRelacion(dt3, (Guid)DrBase["RelId"]))
                {
                    Alertas.Toast("Revise la fecha de presentación y examen, ya existe examen en esas fechas", ToastTipos.Warning, true, false);
                    return false;
                }
                Alertas.Toast("Existen varios exámenes con la fecha de presentación " + ((DateTime)DrBase["RelFechaIni"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ToastTipos.Info, true, false);
            }
            return base.EsTodoValido();
        }

        /// <summary>
        /// Returns true at the first row whose RelId differs from relId. For example, rows {own}
        /// give false, {own, other} give true, and an empty table gives false.
        /// </summary>
        private static bool HayOtraRelacion(DataTable dt, Guid relId)
        {
            foreach (DataRow r in dt.Rows)
            {
                if ((Guid)r["RelId"] != relId)
                {
                    return true;
                }
            }
            return false;
        }

        protected override void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            base.BtnAceptar_Click(sender, e);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift rows not yet visited. For rows [A
        /// active, B inactive, C inactive], i=2 removes C and i=1 removes B. Inactive rows with a
        /// Guid ReAId are also deleted in the database; those with DBNull are only dropped.
        /// </summary>
        private void RemoveInactiveRowsAsync(DataTable dtAgru)
        {
            // Eliminar registros inactivos
            for (int i = dtAgru.Rows.Count - 1; i >= 0; i--)
            {
                DataRow dr = dtAgru.Rows[i];
                bool isActive = (bool)dr["Activo"];

                if (!isActive)
                {
                    if (dr["ReAId"] != DBNull.Value)
                    {
                        if (dr["ReAId"] is Guid id)
                        {
                            _ = DbCore.delRowNoAsync("RelacionAgrupaciones", id);
                        }
                    }
                    dtAgru.Rows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Gives the active rows consecutive ReAOrden values in row order and gives new ones a
        /// Guid. Three active rows get 1, 2 and 3.
        /// </summary>
        private void UpdateOrdenForActiveRows(DataTable dtAgru)
        {
            // Actualizar ReAOrden solo para los registros activos
            int nuevoOrden = 1;

            for (int i = 0; i < dtAgru.Rows.Count; i++)
            {
                DataRow dr = dtAgru.Rows[i];
                bool isActivo = (bool)dr["Activo"];
                object reaId = dr["ReAId"];

                if (isActivo)
                {
                    if (reaId == DBNull.Value)
                    {
                        dr["ReAId"] = Guid.NewGuid();
                    }

                    dr["ReAOrden"] = nuevoOrden;
                    nuevoOrden++;
                }
            }
        }

        private void SetNumeracionIfCursoVisible(DataTable dtRelaciones)
        {
            // Applies only to "Curso A" with the course field visible, and uses the first
            // Relaciones row.
            if (EsCursoA && TextBoxRelItiCurso.Visibility == Visibility.Visible)
            {
                SetNHumeracion(dtRelaciones.Rows[0]);
            }
        }

        protected override void PreGrabaDatos()
        {
            DataTable dtAgru = dsBase.Tables["RelacionAgrupaciones"];
            // Inactive rows are removed before renumbering so that ReAOrden has no gaps.
            RemoveInactiveRowsAsync(dtAgru);

            UpdateOrdenForActiveRows(dtAgru);

            SetNumeracionIfCursoVisible(dsBase.Tables["Relaciones"]);
        }

        private void SetNHumeracion(DataRow dr)
        {
            // A code is requested only for a new record whose RelCodigo reads as 0 and only once,
            // using the Curso A numbering constant, the selected section and 1.
            if (EsNuevo && Fun.ToInt(dr["RelCodigo"]) == 0 && !NumeracionAsignada)
            {
                NumeracionAsignada = true;
                dr["RelCodigo"] = DbCore.setNumeraciones(DbCore.ConstanteNumeracionCursoAId, DbCore.SecIdSeleccionada, 1);
            }
        }

        protected override void PosGrabaDatos()
        {
        }

        // Usamos [SuppressMessage] para silenciar SONARQUBE
        [SuppressMessage("Sonarqube", "microsoft:s3195", Justification = "Atributo desconocido reconocido por SONARQUBE/DevSkim")]
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // The row behind the unchecked box comes from its DataContext. If clients are linked
            // to it through ReAId, it is re-checked.
            DataRowView dr = (DataRowView)((FrameworkElement)sender).DataContext;
            if (dr["ReAId"] != DBNull.Value && DbCore.HayRelacionClientes((Guid)dr["ReAId"]))
            {
                Alertas.Toast("No se puede desmarcar, hay alumnos con este profesor/sección", ToastTipos.Warning, true, false);
                ((CheckBox)sender).IsChecked = true;
            }
            // Returns as soon as any row is still active; when none is, the box is checked again
            // so that at least one grouping stays active.
            foreach (DataRow rx in ((DataView)ListBox1.ItemsSource).Table.Rows)
            {
                if ((bool)rx["Activo"])
                {
                    return;
                }
            }
            Alertas.Toast("No se puede desmarcar, es necesario marcar alguno", ToastTipos.Info, true, false);
            ((CheckBox)sender).IsChecked = true;
        }
    }
}
