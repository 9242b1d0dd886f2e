using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Listado de los grupos de secciones.
    /// </summary>
    public partial class BusSeccionAgrupaciones : BaseListado
    {
        public BusSeccionAgrupaciones()
        {
            InitializeComponent();
            Tabla = "SeccionAgrupaciones";
            conBtnBuscar = false;
            conBtnDefecto = false;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusSeccionAgrupaciones(ComboActivo.SelectedIndex), true, false);
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text : "";
        }
    }
}
