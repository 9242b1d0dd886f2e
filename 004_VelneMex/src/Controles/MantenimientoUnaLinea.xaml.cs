/*
 * Edits a short list bound to a DataView. Each row holds a Guid key in column 0, a parent id in
 * column 1, the text shown in column 2 and an int order in column 3. Adding a row creates it in
 * the local table only. Deleting asks for confirmation, deletes from the database and then removes
 * the row locally. The up and down buttons swap order values with the neighbouring row, and an
 * optional per-row button raises EventoBtnClick.
 */
using Dal;
using FastReport;
using VelneMex.Controles;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para MantenimientoUnaLinea.xaml
    /// </summary>
    public partial class MantenimientoUnaLinea : Base
    {
        /// <summary>
        /// A delete is refused while the table has this many rows or fewer, for example 1 with one
        /// row left.
        /// </summary>
        public int MinRowCount;
        /// <summary>
        /// Raised with the selected DataRowView as the sender.
        /// </summary>
        public EventHandler EventoBtnClick;

        public MantenimientoUnaLinea()
        {
            InitializeComponent();
            Loaded += MantenimientoUnaLinea_Loaded;
            DataGrid1.IsReadOnly = false;
            DataGrid1.MargenScroll = 0;
            DataContextChanged += MantenimientoUnaLinea_DataContextChanged;
        }

        /// <summary>
        /// Read only when the control loads, to show or hide the button column.
        /// </summary>
        public bool ConBoton { get; set; }

        /// <summary>
        /// The single text column binds to whatever column 2 is named, so any table with this
        /// layout works. A DataContext that is not a DataView leaves the binding untouched.
        /// </summary>
        private void MantenimientoUnaLinea_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is DataView)
            {
                var dt = ((DataView)DataContext).Table;
                DataGridTextColumn1.Binding = new Binding(dt.Columns[2].ColumnName);
            }
        }

        public string Titulo
        {
            get
            {
                // Returns the translated text, not the value that was set.
                return LabelTitulo.Content.ToString();
            }
            set
            {
                LabelTitulo.Content = Traduce(value);
            }
        }

        private void MantenimientoUnaLinea_Loaded(object sender, RoutedEventArgs e)
        {
            DataGrid1.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.None;
            ColumnaBoton.Visibility = ConBoton ? Visibility.Visible : Visibility.Collapsed;
        }




        /// <summary>
        /// The new row gets a fresh Guid, the currently selected parent id from DbCore and empty
        /// text. Nothing is saved here.
        /// </summary>
        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            DataTable dt = ((DataView)DataContext).Table;

            DataRow dr = dt.NewRow();
            dr[0] = Guid.NewGuid();
            dr[1] = DbCore.IdSeleccionado;
            dr[2] = string.Empty;


            // The order is the highest order in the table plus one, e.g. 4 gives 5. An empty table or
            // a non-int value throws and falls back to 1.
            try
            {
                dr[3] = dt.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Max(r => (int)r[3]) + 1;
            }
            catch (Exception)
            {
                dr[3] = 1;
            }


            dt.Rows.Add(dr);
            DataGrid1.Focus();
            // Selects the last row and starts editing its first column so the user can type
            // straight away.
            DataGrid1.SelectedIndex = dt.Rows.Count - 1;


            DataGrid1.CurrentCell = new DataGridCellInfo(DataGrid1.Items[DataGrid1.SelectedIndex],
                                       DataGrid1.Columns[0]);
            DataGrid1.BeginEdit();
        }


        private async void ButtonDel_Click(object sender, RoutedEventArgs e)
        {
            // The prompt is awaited, so nothing changes unless the user confirms.
            if (await Alertas.Pregunta("¿Está seguro de eliminar?", Alertas.TiposPregunta.AceptarCancelar) ==
                            MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
            {
                var c = DataGrid1.SelectedItem;
                DataRowView dr = c as DataRowView;
                if (dr != null)
                {
                    DataTable dt = ((DataView)DataContext).Table;
                    if (dt.Rows.Count <= MinRowCount)
                    {
                        Alertas.Toast("No puede haber menos de " + MinRowCount + " filas.", ToastTipos.Warning);
                        return;
                    }
                    // The database delete is awaited before the local removal, so a failure there
                    // leaves the row in the grid.
                    await DbCore.delRow(dt.TableName, (Guid)dr[0]);

                    // The local row is located again by its Guid through a filter on column 0.
                    dt.Rows.Remove(dt.Select(dt.Columns[0].ColumnName + " = '" + dr[0] + "'")[0]);
                    Alertas.Toast("Eliminado con éxito", ToastTipos.Success);

                }
            }
        }



        /// <summary>
        /// Only the order values in column 3 are swapped, not the rows. On the first row the index
        /// -1 throws, and so does a non-int order; the catch leaves both rows unchanged.
        /// </summary>
        private void ButtonArriba_Click(object sender, RoutedEventArgs e)
        {
            var c = DataGrid1.SelectedItem;
            DataRowView dr = c as DataRowView;
            if (dr != null)
            {
                var dv = (DataView)DataContext;
                if (dv.Table.Rows.Count == 0) return;

                DataGrid1.Focus();

                try
                {
                    var dr1 = dv[DataGrid1.SelectedIndex - 1];


                    var precio = (int)dr[3];
                    dr[3] = dr1[3];
                    dr1[3] = precio;

                }
                catch (Exception)
                {

                }


            }
        }


        /// <summary>
        /// This mirrors the up button with the row below. On the last row the out-of-range index
        /// throws, and the catch leaves both rows unchanged.
        /// </summary>
        private void ButtonAbajo_Click(object sender, RoutedEventArgs e)
        {
            var c = DataGrid1.SelectedItem;
            DataRowView dr = c as DataRowView;
            if (dr != null)
            {
                var dv = (DataView)DataContext;
                if (dv.Table.Rows.Count == 0) return;

                DataGrid1.Focus();

                try
                {
                    var dr1 = dv[DataGrid1.SelectedIndex + 1];


                    var precio = (int)dr[3];
                    dr[3] = dr1[3];
                    dr1[3] = precio;

                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Does nothing unless a row is selected.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var c = DataGrid1.SelectedItem;
            DataRowView dr = c as DataRowView;
            if (dr != null)
            {
                EventoBtnClick?.Invoke(dr, new EventArgs());
            }
        }
    }
}
