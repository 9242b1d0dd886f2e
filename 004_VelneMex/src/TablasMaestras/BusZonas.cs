/*
 * Lists the Zonas table with the search and default buttons hidden. Once the base load finishes,
 * DbCore returns the rows matching the active combo's index and they are bound to DataGrid1.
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
    /// Lógica de interacción para BusZonas.xaml
    /// </summary>
    public partial class BusZonas : BaseListado
    {
        public BusZonas()
        {
            InitializeComponent();
            Tabla = "Zonas";
            conBtnBuscar = false;
            conBtnDefecto = false;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusZonas(ComboActivo.SelectedIndex), true);
            // With no combo selection (index -1) the caption is blank.
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text :  "";
        }
    }
}
