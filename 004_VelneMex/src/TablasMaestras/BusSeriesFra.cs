/*
 * Lists FraSeries rows split by the static IngresoGasto flag and by the active combo. The flag is
 * mirrored in the first cell of Filtro.dtFiltro. OnLoaded seeds that cell from the flag, and
 * RadioButton_Checked reads it back, toggles the ColFrSRectificada column and reloads the grid.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Interaction logic for BusSeriesFra.xaml
    /// </summary>
    public partial class BusSeriesFra : BaseListado
    {
        public static Boolean IngresoGasto = true;

        public BusSeriesFra()
        {
            InitializeComponent();
            Tabla = "FraSeries";
            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnOrden = false;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            // Only an empty cell is seeded, so a value already in the filter row is kept.
            if (Filtro.dtFiltro.Rows[0][0] is DBNull)
                Filtro.dtFiltro.Rows[0][0] = IngresoGasto;
            // The column is visible only while IngresoGasto is true.
            ColFrSRectificada.Visibility = Fun.BoolToVisibility(IngresoGasto);
            Filtro.DataContext = Filtro.dtFiltro.DefaultView; // para que se mueva en el filtro
            AsignarDataGrid(DataGrid1, await DbCore.getBusFraSeries(IngresoGasto, ComboActivo.SelectedIndex), true);
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text : "";
        }

        private async void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            DbCore.IdSeleccionado = Guid.Empty;
            // The cast relies on OnLoaded having filled the cell; a DBNull there would make it
            // throw.
            IngresoGasto = (Boolean)Filtro.dtFiltro.Rows[0][0];
            ColFrSRectificada.Visibility = Fun.BoolToVisibility(IngresoGasto);
            AsignarDataGrid(DataGrid1, await DbCore.getBusFraSeries(IngresoGasto, ComboActivo.SelectedIndex), true);
        }
    }


}
