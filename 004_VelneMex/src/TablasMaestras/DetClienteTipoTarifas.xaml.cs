using System.Data;
using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Tarifas permitidas al tipo de alumno seleccionado (tabla TarifaClienteTipos).
    /// </summary>
    public partial class DetClienteTipoTarifas : BaseDetalle
    {
        public DetClienteTipoTarifas()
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
            DataTable dt = await DbCore.getListBoxClienteTipoTarifas(DbCore.IdSeleccionado);
            dsBase.Tables.Add(dt);
            ListTarifas.ItemsSource = dt.DefaultView;
            CalculaHash(false);
        }
    }
}
