/*
 * Lists client groups filtered only by the active combo: OnLoaded waits for the base load, binds
 * DbCore.getBusGrupoClientes for the combo's index to DataGrid1, and shows the combo text as the
 * filter.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Interaction logic for BusGrupoClientes.xaml
    /// </summary>
    public partial class BusGrupoClientes : BaseListado
    {
        public BusGrupoClientes()
        {
            InitializeComponent();
            Tabla = "GrupoClientes";
            conBtnBuscar = false;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusGrupoClientes(ComboActivo.SelectedIndex), true);
            FiltroTexto =  "Activos: " + ComboActivo.Text;
        }


    }


}
