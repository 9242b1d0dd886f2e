using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.Documentos
{
    /// <summary>Listado de seguimientos; abierto como avisos (TabSeguimientos.Avisos) solo muestra las alarmas vencidas.</summary>
    public partial class BusSeguimientos : BaseListado
    {
        public BusSeguimientos()
        {
            InitializeComponent();
            Tabla = "Seguimientos";
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.GetBusSeguimientos(TabSeguimientos.Avisos), true, true);
        }
    }
}
