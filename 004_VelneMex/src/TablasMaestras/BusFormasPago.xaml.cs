using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Listado de formas de pago (tabla PagoFormas).
    /// </summary>
    public partial class BusFormasPago : BaseListado
    {
        public BusFormasPago()
        {
            InitializeComponent();
            Tabla = "PagoFormas";
            conBtnBuscar = false;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusPagoFormas(ComboActivo.SelectedIndex), true);
            FiltroTexto = (ComboActivo.SelectedIndex >= 0) ? "Activos: " + ComboActivo.Text : "";
        }
    }
}
