/*
 * Shows the Vehiculos listing without search or default buttons. After the base load, rows fetched
 * for the active combo's selected index fill DataGrid1.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;



namespace VelneMex.TablasMaestras 
{
    /// <summary>
    /// Lógica de interacción para BusVehiculos.xaml
    /// </summary>
    public partial class BusVehiculos : BaseListado
    {
        public BusVehiculos()
        {
            InitializeComponent();
            Tabla = "Vehiculos";
            conBtnBuscar = false;
            conBtnDefecto = false;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusVehiculos(ComboActivo.SelectedIndex), true);
            // A SelectedIndex of -1 means nothing is chosen, so the filter caption stays empty;
            // otherwise it reads "Activos: " plus the combo text.
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text :  "";
        }
    }
}
