/*
 * Lists client types filtered by a permission type code and by the active combo. The constructor
 * and Rb_Click set FiltroOrden, and OnLoaded and Rb_Click reload DataGrid1 through
 * DbCore.getBusClienteTipos. Selection changes record the chosen row's name. PTiCode, PTiNombre
 * and NombreSel are static, so every instance shares them and they keep their values after the
 * window closes.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Interaction logic for BusClienteTipos.xaml
    /// </summary>
    public partial class BusClienteTipos : BaseListado
    {

        public static int PTiCode = 1;
        public static string PTiNombre = String.Empty;

        public BusClienteTipos()
        {
            InitializeComponent();
            Tabla = "ClienteTipos";
            conBtnBuscar = false;
            // With the default PTiCode of 1 this gives "TipPTiCode = 1".
            FiltroOrden = "TipPTiCode = " + PTiCode;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusClienteTipos(PTiCode, ComboActivo.SelectedIndex), true);
            PTiNombre = ComboUtils.ComboToRadio(await DbCore.getComboPermisoTipos(), PanelFiltro,
                PTiCode, Rb_Click).Nombre;

            // When ComboActivo has no selection (index -1), the ", Activos: ..." part is left out.
            FiltroTexto = "Tipo de permiso: " + PTiNombre +
                (ComboActivo.SelectedIndex >= 0 ? ", Activos: " + ComboActivo.Text : "");


        }

        private async void Rb_Click(object sender, EventArgs e)
        {
            // The grid is about to hold rows of another type, so the shared selected id is
            // cleared.
            DbCore.IdSeleccionado = Guid.Empty;

            var rb = (System.Windows.Controls.RadioButton)sender;
            // Tag must hold a value that Convert.ToInt32 accepts.
            PTiCode = Convert.ToInt32(rb.Tag);
            PTiNombre = rb.Content.ToString();
            FiltroOrden = "TipPTiCode = " + PTiCode;
            AsignarDataGrid(DataGrid1, await DbCore.getBusClienteTipos(PTiCode, ComboActivo.SelectedIndex), true);

        }

        public static string NombreSel = String.Empty;

        protected override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            base.DataGrid1_SelectionChanged(sender, e);
            // An empty AddedItems, as on a deselection, leaves NombreSel at its previous value.
            if (e.AddedItems.Count == 0) return;
            if (e.AddedItems[0].GetType() != typeof(DataRowView)) return;
            DataRowView dr = (DataRowView)e.AddedItems[0];
            NombreSel = dr["TipNombre"].ToString();
        }

    }
}
