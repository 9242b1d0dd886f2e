using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Listado de conceptos del tipo de permiso elegido; DetConceptos lee el tipo elegido.
    /// </summary>
    public partial class BusConceptos : BaseListado
    {
        public static int PTiCode = 1;
        public static string PTiNombre = String.Empty;

        public BusConceptos()
        {
            InitializeComponent();
            Tabla = "Conceptos";
            conBtnBuscar = false;
            FiltroOrden = "ConPTiCode = " + PTiCode;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusConceptos(PTiCode, ComboActivo.SelectedIndex), true);
            PTiNombre = ComboUtils.ComboToRadio(await DbCore.getComboPermisoTipos(), PanelFiltro, PTiCode, Rb_Click).Nombre;
            FiltroTexto = "Tipo de permiso: " + PTiNombre + (ComboActivo.SelectedIndex >= 0 ? ", Activos: " + ComboActivo.Text : "");
        }

        private async void Rb_Click(object sender, EventArgs e)
        {
            DbCore.IdSeleccionado = Guid.Empty;
            var rb = (System.Windows.Controls.RadioButton)sender;
            PTiCode = Convert.ToInt32(rb.Tag);
            PTiNombre = rb.Content.ToString();
            FiltroOrden = "ConPTiCode = " + PTiCode;
            AsignarDataGrid(DataGrid1, await DbCore.getBusConceptos(PTiCode, ComboActivo.SelectedIndex), true);
        }
    }
}
