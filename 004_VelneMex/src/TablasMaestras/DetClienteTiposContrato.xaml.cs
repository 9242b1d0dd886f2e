using System.Data;
using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Variables de contrato del tipo de alumno seleccionado (tabla VarContrato).
    /// </summary>
    public partial class DetClienteTiposContrato : BaseDetalle
    {
        public DetClienteTiposContrato()
        {
            InitializeComponent();
            Tabla = "ClienteTipos";
            dsBaseCargaLibre = true;
        }

        protected override async Task OnLoaded()
        {
            TituloSel1.Nombre = Traduce("Tipo de alumno: ") + BusClienteTipos.NombreSel;
            await base.OnLoaded();
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            if (dsBase == null)
                return;
            DataTable dt = await DbCore.getDetUsuarioVarContrato(DbCore.IdSeleccionado);
            dsBase.Tables.Add(dt);
            DataGrid1.DataContext = dt.DefaultView;
            CalculaHash(false);
        }
    }
}
