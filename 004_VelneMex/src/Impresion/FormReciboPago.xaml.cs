/*
 * Shows the receipt-payment students in an editable grid, adds an Imprimir flag to each row, and
 * hands that same table to the shared print dataset. Carga runs inside BaseLoaded before the base
 * load. After that, every row change, including a double-click toggle on the last selected row,
 * republishes the table through CargaDatos.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.Impresion
{
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormReciboPago
    {
        public DataTable dt;
        private DataRowView drGrid;

        public FormReciboPago() {
            InitializeComponent();
        }

        protected override async Task BaseLoaded() {
            await Carga();
            await base.BaseLoaded();
        }

        /// <summary>
        /// Carga datos
        /// </summary>
        private async Task Carga() {
            DataGrid2.IsReadOnly = false;
            DataGrid2.CanUserDeleteRows = false;
            DataGrid2.CanUserAddRows = false;
            DataGrid2.CanUserSortColumns = false;

            dt = await DbCore.GetAlumnosReciboPago();
            dt.Columns.Add(new DataColumn("Imprimir", typeof(bool)));

            foreach (DataRow dataRow in dt.Rows) {
                // Ticks rows dated within the last five minutes: at 10:00, a row from 9:57 is true
                // and one from 9:54 is false.
                dataRow["Imprimir"] = (DateTime) dataRow["Fecha"] > Ahora.Now.AddMinutes(-5);
            }

            // Makes sure at least one row is ticked: if no row is recent, the last row is ticked.
            if (dt.Rows.Count > 0 && dt.Select("Imprimir=True").Length == 0) dt.Rows[dt.Rows.Count - 1]["Imprimir"] = true;

            DataGrid2.DataContext = dt.DefaultView;
            DataGridIr(DataGrid2);

            // The handler is subscribed only after the flags are filled, so the loop above does
            // not republish on every row; the task CargaDatos returns is not awaited.
            dt.RowChanging += Dt_RowChanging;
        }

        private void Dt_RowChanging(object sender, DataRowChangeEventArgs e) {
            CargaDatos();
        }

        private void DataGrid2_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Guardanos el ultimo registro que se ha seleccionado
            if (e.AddedItems.Count == 0 || e.AddedItems[0].GetType() != typeof(DataRowView)) return;
            drGrid = (DataRowView) e.AddedItems[0];
        }

        private void DataGrid2_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // Cuando haga dobleclick cambiaremos el checked de imprimir
            if (drGrid != null) drGrid["Imprimir"] = !(bool) drGrid["Imprimir"];
        }

        public override async Task CargaDatos() {
            // En esta funcion cogemos directamente la tabla del datagrid
            // y la pasamos al dataset
            if (dt != null) {
                if (mPreImpresion.ds.Tables.Contains(dt.TableName)) mPreImpresion.ds.Tables.Remove(dt.TableName);
                mPreImpresion.ds.Tables.Add(dt);
            }
        }
    }
}
