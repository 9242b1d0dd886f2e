/*
 * A search list over the "Informes" table that queries only when at least one of four text boxes
 * holds three or more characters, and shows a chosen report's stored HTML in a web window. The
 * constructor hides the inherited list buttons and loading starts an automatic search on another
 * thread. A double-click writes the row's HTML to a temporary file, opens it, then tries to delete
 * it.
 */
using VelneMex.Controles;
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.IO;
using System.IO.Compression;

namespace VelneMex.Super
{
    /// <summary>
    /// Lógica de interacción para BusInformes
    /// </summary>
    public partial class BusInformes : BaseListado
    {
        public override bool SinControlPrivilegios()
        {
            return true;
        }

        public BusInformes()
        {
            InitializeComponent();
            Tabla = "Informes";
            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnOrden = false;
            conBtnImprimir = false;
            conBtnNuevo = false;
            conBtnBaja = false;
        }
        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            Base.LanzaEnOtroHilo((b, c) =>
                {
                    // Auto-search is switched on before the handler is called with null sender and
                    // arguments, which Buscar_Click does not read.
                    ConAutoBusqueda = true;
                    Buscar_Click(null, null);
                }
                );
        }
        private static bool VerificarLongitud(string texto)
        {
            // For example "Ana" passes with length 3, while "An" fails with length 2.
            return texto.Length >= 3;
        }
        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            // Until the filter table exists, a search leaves the grid as it is.
            if (Filtro == null || Filtro.dtFiltro == null)
                return;

            try
            {
                Wait(DataGrid1);

                // One long enough box is sufficient, and all four texts are then passed to the
                // query, short ones included.
                if (VerificarLongitud(TextBoxAutoescuela.Text) ||
                    VerificarLongitud(TextBoxBBDD.Text) ||
                    VerificarLongitud(TextBoxMaquina.Text) ||
                    VerificarLongitud(TextBoxInforme.Text))
                {
                    var r = Base.DbCore.getBusInformes(TextBoxAutoescuela.Text, TextBoxBBDD.Text, TextBoxMaquina.Text, TextBoxInforme.Text);
                    AsignarDataGrid(DataGrid1, await r, true, true);
                }
                else
                {

                    // With no criterion long enough, the grid is emptied rather than left showing
                    // the previous results.
                    DataGrid1.DataContext = null;
                }

            }
            finally
            {
                // Being in finally, the wait state ends even when the query throws.
                EndWait(DataGrid1);
            }



        }
        protected override void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView rowView = DataGrid1.SelectedItem as DataRowView;
            if (rowView != null)
            {
                string informeHtml = rowView["InfInformeHtml"].ToString();

                // Guardar el HTML en un archivo temporal
                string tempFilePath = Path.GetTempPath() + "Informe_" + rowView["InfIdEquipoMD5"].ToString() + "_" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".html";
                File.WriteAllText(tempFilePath, informeHtml);

                // Abrir el archivo temporal en la ventana web
                if (File.Exists(tempFilePath))
                    ModalWeb.Abre(rowView["InfMaquina"].ToString(), tempFilePath, "");

                try
                {
                    // The file is removed right after the window is opened, and any failure to
                    // delete is ignored.
                    File.Delete(tempFilePath);

                }
                catch { }
            }
            else
            {
                Alertas.Toast("Por favor seleccione un informe.", ToastTipos.Info);
            }

        }

    }
}
