using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.Super
{
    /// <summary>
    /// Conexiones abiertas de la base de datos, según el servicio (getInicioConexiones).
    /// </summary>
    public partial class Conexiones : BaseListado
    {
        /// <summary>Número de conexiones de la última carga; BaseTab lo muestra en la cabecera de la pestaña.</summary>
        public static int numConexiones;

        public override bool SinControlPrivilegios()
        {
            return true;
        }

        public Conexiones()
        {
            InitializeComponent();
            Tabla = "Conexiones";
            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnOrden = false;
            conBtnImprimir = false;
            conBtnNuevo = false;
            conBtnBaja = false;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            var dt = await Base.DbCore.getInicioConexiones();
            numConexiones = dt.Rows.Count;
            AsignarDataGrid(DataGrid1, dt, false, true);
        }
    }
}
