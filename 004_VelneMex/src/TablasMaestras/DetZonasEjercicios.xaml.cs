/*
 * Detail page for ZonasEjercicios that only sets the table name and field panel, leaving loading
 * and validation to BaseDetalle.
 */
using VelneMex.Controles;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    public partial class DetZonasEjercicios : BaseDetalle
    {
        public DetZonasEjercicios()
        {
            InitializeComponent();
            Tabla = "ZonasEjercicios";
            PanelCampos = MainPanel;
        }

        protected override async Task OnLoaded()
        {
            if (PrimerLoaded) { }

            await base.OnLoaded();
        }
    }
}
