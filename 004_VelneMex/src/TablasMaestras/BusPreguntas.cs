/*
 * Lists questions filtered by the active combo, with the search and default buttons off. OnLoaded
 * binds DbCore.getBusPreguntas to DataGrid1 after the base load.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Interaction logic for BusPreguntas.xaml
    /// </summary>
    public partial class BusPreguntas : BaseListado
    {


        public BusPreguntas()
        {
            InitializeComponent();
            Tabla = "Preguntas";
            conBtnBuscar = false;
            conBtnDefecto = false;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusPreguntas(ComboActivo.SelectedIndex), true);
            // The filter text stays empty while ComboActivo has no selection.
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text : "";
        }



    }


}
