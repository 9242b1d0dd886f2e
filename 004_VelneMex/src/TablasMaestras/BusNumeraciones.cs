/*
 * Lists numberings filtered by the active combo, with the search and default buttons turned off.
 * Deletion is overridden so that one fixed numbering can't be removed.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System.Threading.Tasks;
using System.Windows;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Interaction logic for BusNumeraciones.xaml
    /// </summary>
    public partial class BusNumeraciones : BaseListado
    {
        public BusNumeraciones()
        {
            InitializeComponent();
            Tabla = "Numeraciones";
            conBtnBuscar = false;
            conBtnDefecto = false;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusNumeraciones(ComboActivo.SelectedIndex), true);
            // The filter text is empty when ComboActivo has no selection.
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text : "";

        }

        protected override async void Baja_Click(object sender, RoutedEventArgs e) // imposible eliminar la numeracion de vales de canje
        {
            // With no selection nothing happens; the id comparison then stops the base delete only
            // for ConstanteNumeracionValesId.
            if (!HaySeleccion) return;
            if (DbCore.IdSeleccionado == DbCore.ConstanteNumeracionValesId) return;
            base.Baja_Click(sender, e);
        }





    }


}
