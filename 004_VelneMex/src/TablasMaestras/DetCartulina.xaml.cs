/*
 * Edit screen for a record of the "Secciones" table, extended with two editable child grids (users
 * and vehicles) and a print path. CargaDatos fills the combos, lets the base class load the main
 * record, then puts both child tables into the shared dsBase and records a hash. The add, delete
 * and reorder handlers all work on those dsBase tables by name. Printing saves first, reloads, and
 * then DatosImprimir builds a separate DataSet with derived tables for the report.
 */
using Dal;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Impresion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras {
    /// <summary>
    /// Lógica de interacción para DetCartulina.xaml
    /// </summary>
    public partial class DetCartulina : BaseDetalle {
        /// <summary>
        /// Sets Tabla and PanelCampos for the base class, and unlocks both grids so their cells can
        /// be edited in place.
        /// </summary>
        public DetCartulina() {
            InitializeComponent();
            Tabla = "Secciones";
            PanelCampos = MainPanel;
            DataGridUsuarios.IsReadOnly = false;
            DataGridVehiculos.IsReadOnly = false;
        }


        /// <summary>
        /// Puts the name selected in BusSecciones into the title before the base class loads the
        /// data.
        /// </summary>
        protected override async Task OnLoaded() {
            TituloSel1.Nombre = BusSecciones.NombreSel;
            await base.OnLoaded();
        }

        protected override async Task CargaDatos() {
            ComboUtils.CargaItemsSourceAsync(ComboVehiculo, DbCore.getComboVehiculos(activos: true), null, null);
            ComboUtils.CargaItemsSourceAsync(ComboUsuario, DbCore.getComboUsuariosAsync(
                previo: false, activos: true, profesores: true, licencia: false, instructores: false
                ), null, null);

            // Each row pairs a display text with a one-letter code (V, N, R). The same table feeds
            // both state combos.
            DataTable dtUsuarioEstado = ComboUtils.DtVacio("Alta", "V");
            dtUsuarioEstado.Rows.Add("Normal", "N");
            dtUsuarioEstado.Rows.Add("Baja", "R");

            DataTable dtAcomp = ComboUtils.DtVacio("Sí", "S");
            dtAcomp.Rows.Add("No", "N");

            ComboUtils.CargaItemsSource(ComboEstadoUsu, dtUsuarioEstado, null, null);
            ComboUtils.CargaItemsSource(ComboEstadoVeh, dtUsuarioEstado, null, null);
            ComboUtils.CargaItemsSource(ComboAcompVeh, dtAcomp, null, null);
            // The child tables are added only after the base load, and CalculaHash runs only once
            // both of them are in dsBase.
            await base.CargaDatos();


            DataTable dtUsuarios = await DbCore.getDetSeccionUsuarios(DbCore.IdSeleccionado);
            // Any edit to a user row enables the cancel button.
            dtUsuarios.RowChanged += (s, r) => BtnCancelar.IsEnabled = true;
            DataGridUsuarios.DataContext = dtUsuarios.DefaultView;
            // The handlers below look this table up as dsBase.Tables["SeccionUsuarios"], so it
            // must carry that name.
            dsBase.Tables.Add(dtUsuarios);

            DataTable dtVehiculos = await DbCore.getDetSeccionVehiculos(DbCore.IdSeleccionado);
            dtVehiculos.RowChanged += (s, r) => BtnCancelar.IsEnabled = true;
            DataGridVehiculos.DataContext = dtVehiculos.DefaultView;
            dsBase.Tables.Add(dtVehiculos);

            CalculaHash();
        }

        /// <summary>
        /// Copies dt, pads it with empty rows up to a multiple of Columnas, then reverses the row
        /// order inside each group of Columnas. With rows A,B,C,D and 3 columns, the padding gives
        /// A,B,C,D,_,_ and the result is C,B,A,_,_,D. An empty table comes back as an empty copy
        /// named with the suffix "Reverso".
        /// </summary>
        private DataTable dtReverso(DataTable dt, int Columnas = 3) {
            DataTable dtN = dt.Copy();
            dtN.TableName = dt.TableName + "Reverso";
            while (dtN.Rows.Count % Columnas != 0)
                dtN.Rows.Add(dtN.NewRow());
            for (int i = 0; i < dtN.Rows.Count / Columnas; i++) {
                List<object[]> l = new List<object[]>();
                for (int j = 0; j < Columnas; j++)
                    l.Add(dtN.Rows[i * Columnas + j].ItemArray);
                for (int j = 0; j < Columnas; j++)
                    for (int k = 0; k < dtN.Columns.Count; k++)
                        dtN.Rows[i * Columnas + (Columnas - 1 - j)][k] = l[j][k];
            }
            return dtN;
        }

        /// <summary>
        /// Works on a copy of dsBase so printing leaves the edited data untouched. It refetches
        /// both child tables with the extra true argument and adds per-row permission strings and
        /// permission flag columns.
        /// </summary>
        private async Task<DataSet> DatosImprimir() {
            DataSet dsT = dsBase.Copy();
            if (dsT.Tables.Contains("SeccionUsuarios"))
                dsT.Tables.Remove("SeccionUsuarios");
            if (dsT.Tables.Contains("SeccionVehiculos"))
                dsT.Tables.Remove("SeccionVehiculos");

            DataTable dtUsu = await DbCore.getDetSeccionUsuarios(DbCore.IdSeleccionado, true);
            dsT.Tables.Add(dtUsu);
            // Keeps only state V rows and names the result "SeccionUsuarios", which dtReverso
            // turns into "SeccionUsuariosReverso".
            dsT.Tables.Add(dtReverso(new DataView(dtUsu, "SeUEstado = 'V'", "", DataViewRowState.CurrentRows).ToTable("SeccionUsuarios")));
            // Rows in state V or R, sorted by SeUOrden. The first two become the one-row tables
            // TramintesUsuario1 and TramintesUsuario2.
            DataRow[] drs = dtUsu.Select("SeUEstado = 'V' or SeUEstado='R'", "SeUOrden ASC");
            dtUsu = dtUsu.Clone();
            dtUsu.Columns.Add("_Permisos");
            dtUsu.TableName = "TramintesUsuario1";
            if (drs.Length > 0) {
                dtUsu.Rows.Add(drs[0].ItemArray);
                dtUsu.Rows[0]["_Permisos"] = await DbCore.getStringUsuarioPermisos((Guid)dtUsu.Rows[0]["UsuId"], 1);
            }
            dsT.Tables.Add(dtUsu);
            // This clone is taken after _Permisos was added, so the second table also has that
            // column. When there are fewer than two rows, the tables are still added, just empty.
            dtUsu = dtUsu.Clone();
            dtUsu.TableName = "TramintesUsuario2";
            if (drs.Length > 1) {
                dtUsu.Rows.Add(drs[1].ItemArray);
                dtUsu.Rows[0]["_Permisos"] = await DbCore.getStringUsuarioPermisos((Guid)dtUsu.Rows[0]["UsuId"], 1);
            }
            dsT.Tables.Add(dtUsu);


            DataTable dtVeh = await DbCore.getDetSeccionVehiculos(DbCore.IdSeleccionado, true);
            dsT.Tables.Add(dtVeh);
            // Same two-table selection as for users, ordered by SeVOrden and filled with vehicle
            // permission strings.
            drs = dtVeh.Select("SeVEstado = 'V' or SeVEstado='R'", "SeVOrden ASC");
            dtVeh = dtVeh.Clone();
            dtVeh.Columns.Add("_Permisos");
            dtVeh.TableName = "TramintesVehiculo1";
            if (drs.Length > 0) {
                dtVeh.Rows.Add(drs[0].ItemArray);
                dtVeh.Rows[0]["_Permisos"] = await DbCore.getStringVehiculoPermisos((Guid)dtVeh.Rows[0]["VehId"], 1);
            }
            dsT.Tables.Add(dtVeh);
            dtVeh = dtVeh.Clone();
            dtVeh.TableName = "TramintesVehiculo2";
            if (drs.Length > 1) {
                dtVeh.Rows.Add(drs[1].ItemArray);
                dtVeh.Rows[0]["_Permisos"] = await DbCore.getStringVehiculoPermisos((Guid)dtVeh.Rows[0]["VehId"], 1);
            }
            dsT.Tables.Add(dtVeh);

            // Loads the director's row joined to Imagenes by UsuId. If no row comes back, the
            // table is added without a _Permisos value.
            DataTable dt = await DbCore.getTable("vistaUsuarios", Fun.GuidorEmpty(DrBase["SecUsuIdDirector"]), "left join {0}.dbo.Imagenes on ImaOrigenId = UsuId");
            dt.Columns.Add("_Permisos");
            if (dt.Rows.Count > 0) {
                dt.Rows[0]["_Permisos"] = await DbCore.getStringUsuarioPermisos((Guid)dt.Rows[0]["UsuId"], 1);
            }
            dt.TableName = "UsuDirector";
            dsT.Tables.Add(dt);

            dt = await DbCore.getTable("vistaUsuarios", Fun.GuidorEmpty(DrBase["SecUsuIdTitular"]), "left join {0}.dbo.Imagenes on ImaOrigenId = UsuId");
            dt.Columns.Add("_Permisos");
            if (dt.Rows.Count > 0) {
                dt.Rows[0]["_Permisos"] = await DbCore.getStringUsuarioPermisos((Guid)dt.Rows[0]["UsuId"], 1);
            }
            dt.TableName = "UsuTitular";
            dsT.Tables.Add(dt);

            DataColumn dtC1 = new DataColumn("_Permisos");
            // Refers to the refetched user table added above, not the reversed copy.
            dsT.Tables["SeccionUsuarios"].Columns.Add(dtC1);


            // Makes one permission query per user row.
            foreach (DataRow dr in dsT.Tables["SeccionUsuarios"].Rows) {
                dr["_Permisos"] = await DbCore.getStringUsuarioPermisos((Guid)dr["SeUUsuId"], 1);
            }

            // The fixed list of codes that get their own flag column, named with a leading
            // underscore (for example _B or _C1).
            string sPermisosDisponibles = "LVA,LCM,AM,A1,A2,A,B,B96,BTP,C1,C,D1,D,E";
            List<string> lPermisosDisponibles = new List<string>(sPermisosDisponibles.Split(','));
            bool Extra = false;

            // Codes are upper-cased and trimmed. For " b, c1 ,X" this gives B and C1 as flags, and
            // X goes to _OtrosPermisos.
            List<string> lPermisosDGT = new List<string>(DrBase["SecPermisosDGT"].ToString().Split(','));
            string sOtrosPermisos = string.Empty;
            for (int i = 0; i < lPermisosDGT.Count; i++) {
                lPermisosDGT[i] = lPermisosDGT[i].ToUpper().Trim();
                // This is a substring test on the joined string, not a list lookup. An empty entry
                // (from an empty SecPermisosDGT) counts as found and is never added to the other
                // codes.
                if (!sPermisosDisponibles.Contains(lPermisosDGT[i])) {
                    Fun.Concatena(ref sOtrosPermisos, lPermisosDGT[i]);
                }
                // Any code starting with E, not only E itself, sets Extra.
                if (lPermisosDGT[i].StartsWith("E")) {
                    Extra = true;
                }
            }
            for (int i = 0; i < lPermisosDisponibles.Count; i++) {
                dtC1 = new DataColumn("_" + lPermisosDisponibles[i], typeof(bool));
                // The flags go on the first table of the copy, which must have at least one row.
                dsT.Tables[0].Columns.Add(dtC1);
                dsT.Tables[0].Rows[0]["_" + lPermisosDisponibles[i]] = lPermisosDGT.Contains(lPermisosDisponibles[i]);
            }
            // Overwrites the plain membership result for _E with Extra.
            dsT.Tables[0].Rows[0]["_E"] = Extra;
            dtC1 = new DataColumn("_OtrosPermisos");
            dsT.Tables[0].Columns.Add(dtC1);
            dsT.Tables[0].Rows[0]["_OtrosPermisos"] = sOtrosPermisos;


            return dsT;
        }

        /// <summary>
        /// Printing runs only if saving succeeds. It reloads so the printout matches the saved
        /// data.
        /// </summary>
        protected override async void Imprimir_Click(object sender, RoutedEventArgs e) {

            if (!GrabaDatos())
                return;
            await CargaDatos();

            string NombreV = NombreTab;
            string TablaV = Tabla;
            DataSet dt = await DatosImprimir();

            // When the print preview reports true, today's date is written to SecFCartulina in
            // DrBase. This method does not save it.
            if (PreImpresion.Abre(NombreV, TablaV, dt)) {
                DrBase["SecFCartulina"] = Ahora.Today;
            }
        }

        /// <summary>
        /// Commits pending cell edits in both grids so they reach the DataTables before the base
        /// class saves.
        /// </summary>
        protected override bool GrabaDatos() {
            DataGridUsuarios.CommitEdit();
            DataGridVehiculos.CommitEdit();
            return base.GrabaDatos();
        }


        #region USUARIOS

        private void ButtonAddUsu_Click(object sender, RoutedEventArgs e) {
            // A null result means the dialog was cancelled.
            object oRes = ModalCombo.Abre("Profesores", DbCore.getComboUsuariosAsync(activos: true, profesores: true, licencia: true));
            if (oRes == null)
                return;
            Guid idNuevo = (Guid)oRes;
            DataTable dt = dsBase.Tables["SeccionUsuarios"];
            int orden = 1;
            // The order comes from the last row, not the largest value. If the last row has order
            // 4, the new row gets 5. An empty table starts at 1.
            if (dt.Rows.Count > 0)
                orden = (Int32)dt.Rows[dt.Rows.Count - 1]["SeUOrden"] + 1;
            DataRow dr = dt.NewRow();
            dr["SeUId"] = Guid.NewGuid();
            dr["SeUSecId"] = DbCore.IdSeleccionado;
            dr["SeUUsuId"] = idNuevo;
            // New users start in state V (Alta).
            dr["SeUEstado"] = "V";
            dr["SeUOrden"] = orden;
            dt.Rows.Add(dr);

            // Selects the last grid item as the new row and opens it for editing.
            DataGridUsuarios.SelectedItem = DataGridUsuarios.Items[DataGridUsuarios.Items.Count - 1];
            DataGridUsuarios.BeginEdit();
        }

        private async void ButtonDelUsu_Click(object sender, RoutedEventArgs e) {
            object oRes = DataGridUsuarios.SelectedItem;
            if (!(oRes is DataRowView dr))
                return;
            if (await Alertas.Pregunta("¿Está seguro de eliminar?") != MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                return;
            // The first column is used as the row id. The row is deleted in the database
            // immediately, without waiting for a save, and then removed locally.
            await DbCore.delRow("SeccionUsuarios", (Guid)dr[0]);
            dsBase.Tables["SeccionUsuarios"].Rows.Remove(dsBase.Tables["SeccionUsuarios"].Select("SeUId = '" + dr[0] + "'")[0]);
            Alertas.Toast("Eliminado con éxito");
        }

        private void ButtonArribaUsu_Click(object sender, RoutedEventArgs e) {
            if (DataGridUsuarios.SelectedItem == null)
                return;
            DataTable dt = dsBase.Tables["SeccionUsuarios"];
            if (dt.Rows.Count == 0)
                return;
            DataGridUsuarios.Focus();
            try {
                // Assumes the grid index matches the table row index. On the top row, index minus
                // one throws and the empty catch turns the click into a no-op.
                DataRow dr1 = dt.Rows[DataGridUsuarios.SelectedIndex];
                DataRow dr2 = dt.Rows[DataGridUsuarios.SelectedIndex - 1];
                Int32 iOrden = (Int32)dr1["SeUOrden"];
                // The orders are swapped first, then the whole rows. With dr1 at order 3 and dr2
                // at order 2, the moved record ends up one position higher with order 2, and the
                // other record takes order 3.
                dr1["SeUOrden"] = dr2["SeUOrden"];
                dr2["SeUOrden"] = iOrden;
                object[] o1 = dr1.ItemArray;
                dr1.ItemArray = dr2.ItemArray;
                dr2.ItemArray = o1;
                // Marks the swapped rows as unchanged, then refreshes the grid and moves the
                // selection along with the record.
                dt.AcceptChanges();
                DataGridUsuarios.Items.Refresh();
                DataGridUsuarios.SelectedIndex--;
            }
            catch { }
        }

        private void ButtonAbajoUsu_Click(object sender, RoutedEventArgs e) {
            if (DataGridUsuarios.SelectedItem == null)
                return;
            DataTable dt = dsBase.Tables["SeccionUsuarios"];
            if (dt.Rows.Count == 0)
                return;
            DataGridUsuarios.Focus();
            try {
                DataRow dr1 = dt.Rows[DataGridUsuarios.SelectedIndex];
                // On the last row, index plus one throws and the empty catch ignores it.
                DataRow dr2 = dt.Rows[DataGridUsuarios.SelectedIndex + 1];
                Int32 iOrden = (Int32)dr1["SeUOrden"];
                dr1["SeUOrden"] = dr2["SeUOrden"];
                dr2["SeUOrden"] = iOrden;
                object[] o1 = dr1.ItemArray;
                dr1.ItemArray = dr2.ItemArray;
                dr2.ItemArray = o1;
                dt.AcceptChanges();
                DataGridUsuarios.Items.Refresh();
                DataGridUsuarios.SelectedIndex++;
            }
            catch { }
        }

        #endregion


        #region VEHICULOS

        /// <summary>
        /// Same flow as adding a user, using SeVOrden.
        /// </summary>
        private void ButtonAddVeh_Click(object sender, RoutedEventArgs e) {
            object oRes = ModalCombo.Abre("Vehículos", DbCore.getComboVehiculos(activos: true));
            if (oRes == null)
                return;
            Guid idNuevo = (Guid)oRes;
            DataTable dt = dsBase.Tables["SeccionVehiculos"];
            int orden = 1;
            if (dt.Rows.Count > 0)
                orden = (Int32)dt.Rows[dt.Rows.Count - 1]["SeVOrden"] + 1;
            DataRow dr = dt.NewRow();
            dr["SeVId"] = Guid.NewGuid();
            dr["SeVSecId"] = DbCore.IdSeleccionado;
            dr["SeVVehId"] = idNuevo;
            // New vehicles start in state N (Normal) with the Acomp flag set to N.
            dr["SeVEstado"] = "N";
            dr["SeVAcomp"] = "N";
            dr["SeVOrden"] = orden;
            dt.Rows.Add(dr);

            DataGridVehiculos.SelectedItem = DataGridVehiculos.Items[DataGridVehiculos.Items.Count - 1];
            DataGridVehiculos.BeginEdit();
        }

        private async void ButtonDelVeh_Click(object sender, RoutedEventArgs e) {
            object oRes = DataGridVehiculos.SelectedItem;
            if (!(oRes is DataRowView dr))
                return;
            if (await Alertas.Pregunta("¿Está seguro de eliminar?") != MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                return;
            // As with users, the row is deleted in the database at once and then removed from the
            // local table by its id.
            await DbCore.delRow("SeccionVehiculos", (Guid)dr[0]);
            dsBase.Tables["SeccionVehiculos"].Rows.Remove(dsBase.Tables["SeccionVehiculos"].Select("SeVId = '" + dr[0] + "'")[0]);
            Alertas.Toast("Eliminado con éxito");
        }

        private void ButtonArribaVeh_Click(object sender, RoutedEventArgs e) {
            if (DataGridVehiculos.SelectedItem == null)
                return;
            DataTable dt = dsBase.Tables["SeccionVehiculos"];
            if (dt.Rows.Count == 0)
                return;
            DataGridVehiculos.Focus();
            try {
                // Same swap as for users, using SeVOrden. The top row is left unchanged through
                // the empty catch.
                DataRow dr1 = dt.Rows[DataGridVehiculos.SelectedIndex];
                DataRow dr2 = dt.Rows[DataGridVehiculos.SelectedIndex - 1];
                Int32 iOrden = (Int32)dr1["SeVOrden"];
                dr1["SeVOrden"] = dr2["SeVOrden"];
                dr2["SeVOrden"] = iOrden;
                object[] o1 = dr1.ItemArray;
                dr1.ItemArray = dr2.ItemArray;
                dr2.ItemArray = o1;
                dt.AcceptChanges();
                DataGridVehiculos.Items.Refresh();
                DataGridVehiculos.SelectedIndex--;
            }
            catch { }
        }

        private void ButtonAbajoVeh_Click(object sender, RoutedEventArgs e) {
            if (DataGridVehiculos.SelectedItem == null)
                return;
            DataTable dt = dsBase.Tables["SeccionVehiculos"];
            if (dt.Rows.Count == 0)
                return;
            DataGridVehiculos.Focus();
            try {
                DataRow dr1 = dt.Rows[DataGridVehiculos.SelectedIndex];
                // Mirrors ButtonAbajoUsu_Click. On the last row, the exception is swallowed.
                DataRow dr2 = dt.Rows[DataGridVehiculos.SelectedIndex + 1];
                Int32 iOrden = (Int32)dr1["SeVOrden"];
                dr1["SeVOrden"] = dr2["SeVOrden"];
                dr2["SeVOrden"] = iOrden;
                object[] o1 = dr1.ItemArray;
                dr1.ItemArray = dr2.ItemArray;
                dr2.ItemArray = o1;
                dt.AcceptChanges();
                DataGridVehiculos.Items.Refresh();
                DataGridVehiculos.SelectedIndex++;
            }
            catch { }
        }
        #endregion


    }
}
