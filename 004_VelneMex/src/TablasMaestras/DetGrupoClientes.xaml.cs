/*
 * Sets up a detail view for the GrupoClientes table with MainPanel as its field panel, and leaves
 * loading to the base class.
 */
using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    public partial class DetGrupoClientes
    {
        public DetGrupoClientes()
        {
            InitializeComponent();

            Tabla = "GrupoClientes";
            // MainPanel is only set by InitializeComponent, so this assignment must come after it.
            PanelCampos = MainPanel;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
        }
    }
}
