/*
 * Lists permissions for one permission type, also filtered by the active combo. OnLoaded binds the
 * grid for the static PTiCode and passes Rb_Click to ComboUtils.ComboToRadio for the type list.
 * Each click stores the new code and name, rebuilds FiltroOrden and reloads the grid. Because the
 * fields are static, the last type chosen is kept between openings.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Interaction logic for BusPermisos.xaml
    /// </summary>
    public partial class BusPermisos : BaseListado
    {

        public static int PTiCode = 1;
        public static string PTiNombre = String.Empty;

        public BusPermisos()
        {
            InitializeComponent();
            Tabla = "Permisos";
            conBtnBuscar = false;
            // For the default code 1 this is "PerPTiCode = 1".
            FiltroOrden = "PerPTiCode = " + PTiCode;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusPermisos(PTiCode, ComboActivo.SelectedIndex), true);
            PTiNombre = ComboUtils.ComboToRadio(await DbCore.getComboPermisoTipos(), PanelFiltro,
                PTiCode, Rb_Click).Nombre;

            FiltroTexto = "Tipo de permiso: " + PTiNombre +
                (ComboActivo.SelectedIndex >= 0 ? ", Activos: " + ComboActivo.Text : "");
        }

        private async void Rb_Click(object sender, EventArgs e)
        {
            // Cleared before reloading, because the old selection belongs to another permission
            // type.
            DbCore.IdSeleccionado = Guid.Empty;

            var rb = (System.Windows.Controls.RadioButton)sender;
            PTiCode = Convert.ToInt32(rb.Tag);
            PTiNombre = rb.Content.ToString();
            FiltroOrden = "PerPTiCode = " + PTiCode;
            AsignarDataGrid(DataGrid1, await DbCore.getBusPermisos(PTiCode, ComboActivo.SelectedIndex), true);
        }
    }

}
