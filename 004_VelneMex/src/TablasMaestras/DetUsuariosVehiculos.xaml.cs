/*
 * Shows and edits, in an editable grid, the vehicle and permission assignments of the user in
 * DbCore.IdSeleccionado. CargaDatos builds a fresh DataSet holding one table from the database,
 * binds the grid to it and takes a hash. The add, delete and move buttons then work directly on
 * that table. Rows are kept grouped by permission, with UsVOrden giving their order within a
 * group. New rows go after their group, moves only swap neighbours of the same permission, and
 * deletions reach the database at once.
 */
using VelneMex.Controles;
using System.Data;
using System;
using System.Threading.Tasks;
using static VelneMex.Controles.Base;
using System.Collections.Generic;
using System.Windows;
using MahApps.Metro.IconPacks;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    public partial class DetUsuariosVehiculos : BaseDetalle
    {

        public DetUsuariosVehiculos() {
            InitializeComponent();
            Tabla = "UsuarioVehiculos";
            if (TabUsuarios.SoloProfesores) {
                PrivilegiosTabla = "Profesores";
            }
            // No field panel: all editing happens in the grid, bound to the table in CargaDatos.
            PanelCampos = null;

            DataGrid1.IsReadOnly = false;
        }

        protected override async Task OnLoaded() {
            // The title shows the name chosen in the user search, set before the base load.
            TituloSel1.Nombre = BusUsuarios.NombreSel;
            await base.OnLoaded();
        }

        protected override async Task CargaDatos() {
            // After the vehicle list loads, a "Sin asignar" entry with a DBNull value is added so
            // a row can have no vehicle.
            ComboUtils.CargaItemsSourceAsync(ComboVehiculo, DbCore.getComboVehiculos(true, true), delegate (object b, EventArgs c) {
                ComboUtils.AddComboTodas(((DataView)ComboVehiculo.ItemsSource).Table, Traduce("Sin asignar"), DBNull.Value);
            });
            ComboUtils.CargaItemsSourceAsync(ComboPermiso, DbCore.getComboPermisos(true, false));

            // Each load replaces dsBase with a new DataSet, dropping the previous table.
            dsBase = new DataSet();
            DataTable data = await DbCore.getDetUsuarioVehiculos(DbCore.IdSeleccionado);
            data.TableName = "UsuarioVehiculos";
            // Any row change, including edits made in the grid, enables the cancel button.
            data.RowChanged += delegate (object b, DataRowChangeEventArgs c) { BtnCancelar.IsEnabled = true; };
            DataGrid1.DataContext = data.DefaultView;

            dsBase.Tables.Add(data);
            // The hash is taken only after the table is in dsBase, so it covers the rows as
            // loaded.
            CalculaHash();
        }

        protected override bool GrabaDatos() {
            // With no data loaded there is nothing to save, and true is returned.
            return dsBase == null || dsBase.Tables.Count == 0 || base.GrabaDatos();
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e) {
            object obj;
            obj = ModalCombo.Abre("Permiso", DbCore.getComboPermisos(false), null);
            // A null result means the picker was closed without a choice.
            if (obj == null) {
                return;
            }
            var idPermisoNuevo = (Guid)obj;
            // The insert position defaults to the end; the loop moves it to just after the last
            // row with the same permission. With permissions A, A, B and a new A, the last A is at
            // 1, so the row goes to 2, before B.
            int nuevaPosicion = dsBase.Tables[0].Rows.Count;
            for (int i = 0; i < dsBase.Tables[0].Rows.Count; i++) {
                if ((Guid)dsBase.Tables[0].Rows[i]["UsVPerId"] == idPermisoNuevo) {
                    nuevaPosicion = i + 1;
                }
            }

            var newObj = dsBase.Tables[0].NewRow();
            newObj["UsVId"] = Guid.NewGuid();
            newObj["UsVUsuId"] = DbCore.IdSeleccionado;
            newObj["UsVPerId"] = idPermisoNuevo;
            // Its order value comes from the database for this user and permission, not from the
            // rows in the grid.
            newObj["UsVOrden"] = DbCore.MaxOrdenUsuarioVehiculos(DbCore.IdSeleccionado, idPermisoNuevo);
            dsBase.Tables[0].Rows.InsertAt(newObj, nuevaPosicion);
            // The grid item is picked with the table index, which matches while the view shows
            // rows in table order.
            DataGrid1.SelectedItem = DataGrid1.Items[nuevaPosicion];
            DataGrid1.BeginEdit();
        }

        private async void ButtonDel_Click(object sender, RoutedEventArgs e) {
            object selectedObj = DataGrid1.SelectedItem;
            if (selectedObj is DataRowView dr) {
                if (await Alertas.Pregunta($"¿Está seguro de eliminar?", Alertas.TiposPregunta.AceptarCancelar, null, Alertas.Animaciones.Si, true, true) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative) {
                    // The row is removed from the database first; dr[0] is the UsVId, since the
                    // Select below matches on that value.
                    await DbCore.delRow(Tabla, (Guid)dr[0]);
                    dsBase.Tables[0].Rows.Remove(dsBase.Tables[0].Select($"UsVId = '{(dr[0])?.ToString()}'")[0]);
                    // AcceptChanges here also clears the row state of every other row in the
                    // table.
                    dsBase.Tables[0].AcceptChanges();

                    Alertas.Toast("Eliminado con éxito", ToastTipos.Success);
                    NotificarDatosGuardados(1,"UsuarioVehiculos");
                 }
            }
        }

        private void ButtonArriba_Click(object sender, RoutedEventArgs e) {
            if (DataGrid1.SelectedItem == null) {
                return;
            }
            if (DataGrid1.SelectedItem.GetType() != typeof(DataRowView)) {
                return;
            }
            var dt = dsBase.Tables[0];
            if (dt.Rows.Count == 0) {
                return;
            }
            DataGrid1.Focus();
            try {
                // Swaps the selected row with the one above it, and only when both share a
                // permission. At the top the index is -1, which throws, and the empty catch leaves
                // the grid unchanged.
                var r1 = dt.Rows[DataGrid1.SelectedIndex];
                var r2 = dt.Rows[(DataGrid1.SelectedIndex) - 1];
                if ((Guid)r1["UsVPerId"] == (Guid)r2["UsVPerId"]) {
                    // Trace: the selected row has order 3 and the one above has 2. The order
                    // values are exchanged first, then the whole rows, so the upper position holds
                    // the selected record with order 2 and the lower one holds the other record
                    // with order 3.
                    var aux = (int)r1["UsVOrden"];
                    r1["UsVOrden"] = r2["UsVOrden"];
                    r2["UsVOrden"] = aux;
                    var itemArray = r1.ItemArray;
                    r1.ItemArray = r2.ItemArray;
                    r2.ItemArray = itemArray;
                    // Accepting here clears only the row states; the save compares each row with
                    // its hash taken at load, so the swapped order values are still written.
                    dt.AcceptChanges();
                    DataGrid1.Items.Refresh();
                    // The selection follows the moved record to its new position.
                    DataGrid1.SelectedIndex -= 1;
                }
                else {
                    Alertas.Toast("Nada que ordenar, el permiso anterior es el mismo.",ToastTipos.Info);
                }
            }
            catch { }
        }

        private void ButtonAbajo_Click(object sender, RoutedEventArgs e) {
            if (DataGrid1.SelectedItem == null) {
                return;
            }
            if (DataGrid1.SelectedItem.GetType() != typeof(DataRowView)) {
                return;
            }
            var dt = dsBase.Tables[0];
            if (dt.Rows.Count == 0) {
                return;
            }
            DataGrid1.Focus();
            try {
                var r1 = dt.Rows[DataGrid1.SelectedIndex];
                // Mirror of ButtonArriba_Click using the row below; past the last row the index
                // throws and is swallowed.
                var r2 = dt.Rows[(DataGrid1.SelectedIndex) + 1];
                if ((Guid)r1["UsVPerId"] == (Guid)r2["UsVPerId"]) {
                    var aux = (int)r1["UsVOrden"];
                    r1["UsVOrden"] = r2["UsVOrden"];
                    r2["UsVOrden"] = aux;
                    var itemArray = r1.ItemArray;
                    r1.ItemArray = r2.ItemArray;
                    r2.ItemArray = itemArray;
                    dt.AcceptChanges();
                    DataGrid1.Items.Refresh();
                    // The selection moves down with the record.
                    DataGrid1.SelectedIndex += 1;
                }
                else {
                    Alertas.Toast("Nada que ordenar, el permiso siguiente es el mismo.", ToastTipos.Info);
                }
            }
            catch { }
        }
    }
}
