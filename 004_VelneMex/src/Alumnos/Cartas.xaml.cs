/*
 * Detail screen built on BaseDetalle that only configures its print-preview control on load;
 * loading, new-record, combo and save steps add nothing of their own.
 */
using System.Threading.Tasks;
using VelneMex.Controles;
namespace VelneMex.Alumnos
{
    /// <summary>
    /// Lógica de interacción para Cartas.xaml
    /// </summary>
    public partial class Cartas : BaseDetalle
    {
        public Cartas()
        {
            this.InitializeComponent();
            this.Tabla = string.Empty;
            this.conBtnImprimir = false;
        }

        protected override async Task OnLoaded()
        {
            // The preview's table and tab names are assigned before the base load is awaited.
            this.PreImpresion1.Tabla = "Clientes";
            this.PreImpresion1.NombreTab = "Cartas";
            // Reads PrimerLoaded and discards the value.
            _ = this.PrimerLoaded;
            await base.OnLoaded();
        }

        protected override async Task CargaDatos()
        {

        }

        protected override async Task<bool> NuevosDatos()
        {
            return await base.NuevosDatos();
        }

        protected override async Task CargaCombos()
        {

        }

        protected override bool GrabaDatos()
        {
            // Nothing is written, yet the save always reports success.
            return true;
        }
    }
}
