using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Imagen corporativa de la sección: el fondo que carga MainWindow (Imagenes, tabla "SeccionesFondo").
    /// </summary>
    public partial class DetSeccionImagenes : BaseDetalle
    {
        public DetSeccionImagenes()
        {
            InitializeComponent();
            Tabla = "Secciones";
            conBtnImprimir = false;
            FotoFondo.ImaTabla = "SeccionesFondo";
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            FotoFondo.ModoEdicion = !SoloLectura;
            FotoFondo.ImaOrigenId = DbCore.IdSeleccionado;
        }
    }
}
