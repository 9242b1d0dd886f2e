/*
 * Lists the ZonasEjercicios table with the search and default buttons turned off. Each load awaits
 * the base load first, then asks DbCore for rows filtered by the active combo's selected index and
 * binds them to DataGrid1.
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
    /// Lógica de interacción para BusZonasEjercicios.xaml
    /// </summary>
    public partial class BusZonasEjercicios : BaseListado
    {
        public BusZonasEjercicios()
        {
            InitializeComponent();
            Tabla = "ZonasEjercicios";
            conBtnBuscar = false;
            conBtnDefecto = false;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.getBusZonasEjercicios(ComboActivo.SelectedIndex), true);
            // The caption names the active filter only when the combo has a selection.
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text :  "";
        }
    }
}
