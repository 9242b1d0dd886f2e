using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Detalle de un grupo de secciones.
    /// </summary>
    public partial class DetSeccionAgrupaciones : BaseDetalle
    {
        public DetSeccionAgrupaciones()
        {
            InitializeComponent();
            Tabla = "SeccionAgrupaciones";
            PanelCampos = MainPanel;
        }
    }
}
