using System.Threading.Tasks;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Conexión en uso de la instalación: base de datos, equipo, modo y servidor. Solo muestra, no graba.
    /// </summary>
    public partial class DetConexion : BaseDetalle
    {
        public DetConexion()
        {
            InitializeComponent();
            Tabla = string.Empty;
            DbCore.IdSeleccionado = DbCore.ConstanteNuevoId;
            conBtnAceptar = false;
            conBtnCancelar = false;
            conBtnImprimir = false;
        }

        // No hay registro: con la selección "nuevo" se muestra igual que al cargar.
        protected override async Task<bool> NuevosDatos()
        {
            await CargaDatos();
            return true;
        }

        protected override Task CargaDatos()
        {
            TextBBDD.Text = DbCore.BBDD;
            TextMaquina.Text = DbCore.Maquina;
            TextModo.Text = DbCore.EsSqlLocal ? "SQL local" : DbCore.EsSqlWS ? "Servicio web SQL" : "SQL Server";
            TextServidor.Text = ConfigLocal.AdminUrl;
            return Task.CompletedTask;
        }
    }
}
