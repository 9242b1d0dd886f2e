/*
 * Lists the document folders that belong to the table chosen in ComboDocTabla. On load it fills
 * that combo, then scans DbCore.DirDocs for subfolders named as a table name and a Guid separated
 * by a space, counting the visible files in each. The matches go to DbCore.BusDocumentos, filtered
 * by the ComboActivo index, and the result is bound to DataGrid1. Changing either combo runs the
 * scan again, and selecting a row hands its Tabla value to DetDocumentos.DocTabla.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using MahApps.Metro.IconPacks;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Data;

namespace VelneMex.Documentos
{
    public partial class BusDocumentos : BaseListado
    {
        public BusDocumentos()
        {
            InitializeComponent();
            Tabla = "Documentos";

            if (!DesignerProperties.GetIsInDesignMode(this))
                ConBtnSoloFiltro();
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();

            // The table combo is filled only on the first Loaded, so later Loaded events do not
            // refill its items.
            if (PrimerLoaded)
                ComboUtils.CargaComboAsync(ComboDocTabla, DbCore.getComboDocTablas());

            FiltroTexto = "Activos: " + ComboActivo.Text;
            await CargaDirectorios();
        }

        private async Task CargaDirectorios()
        {
            // The grid is cleared before the early return, so a missing folder or an empty
            // selection never leaves the previous table's folders on screen.
            DataGrid1.DataContext = null;
            if (!Directory.Exists(DbCore.DirDocs) || ComboDocTabla.SelectedValue == null)
                return;

            DataTable tsource = new DataTable("Dirs");

            tsource.Columns.Add("Id", typeof(Guid));
            // With Id as the primary key, a second folder with the same Guid makes Rows.Add throw;
            // the empty catch below skips that folder.
            tsource.PrimaryKey = new DataColumn[] { tsource.Columns["Id"] }; ;
            tsource.Columns.Add("Tabla", typeof(string));
            tsource.Columns.Add("Nombre", typeof(string));
            tsource.Columns.Add("Num", typeof(int));
            foreach (string dir in Directory.GetDirectories(DbCore.DirDocs))
                try
                {
                    // For example, "Clientes 3f2504e0-4f89-11d3-9a0c-0305e82c3301" splits into
                    // exactly two parts. A name with more spaces is ignored, and a bad Guid makes
                    // Guid.Parse throw, so that folder is skipped.
                    string[] parts = Path.GetFileName(dir).Split(' ');
                    if (parts.Length == 2 && ComboDocTabla.SelectedValue.ToString() == parts[0])
                    {
                        DataRow r = tsource.NewRow();
                        r["Id"] = Guid.Parse(parts[1]);
                        r["Tabla"] = parts[0];
                        r["Num"] = NumFicheros(dir);
                        tsource.Rows.Add(r);
                    }
                }
                catch { }

            // The database is queried only when at least one folder matched; otherwise the grid
            // stays cleared.
            if (tsource.Rows.Count > 0)
            {
                tsource = await DbCore.BusDocumentos(tsource, ComboActivo.SelectedIndex, ComboDocTabla.SelectedValue.ToString());
                AsignarDataGrid(DataGrid1, tsource, true);
            }
        }

        /// <summary>
        /// Counts only the files directly in the folder, not in its subfolders, and leaves out
        /// those with the Hidden attribute.
        /// </summary>
        int NumFicheros(string dir)
        {
            string[] files = Directory.GetFiles(dir);
            int num = 0;
            foreach (string file in files)
                if (!IsHidden(file))
                    num++;
            return num;
               
        }

        private bool IsHidden(string filePath)
            {
                return (File.GetAttributes(filePath) & FileAttributes.Hidden) == FileAttributes.Hidden;
            }


        private void ComboDocTabla_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The call is not awaited, so the handler returns while the scan and the database
            // query are still running.
            CargaDirectorios();
        }

        private void ComboActivo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CargaDirectorios();
        }
        protected override void DataGrid1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            base.DataGrid1_SelectionChanged(sender, e);

            // Clearing the selection, or selecting an item that is not a DataRowView, leaves
            // DetDocumentos.DocTabla as it was.
            if (e.AddedItems.Count == 0 || e.AddedItems[0].GetType() != typeof(DataRowView))
                return;
            DetDocumentos.DocTabla = ((DataRowView)e.AddedItems[0])["Tabla"].ToString();
        }

    }
}
