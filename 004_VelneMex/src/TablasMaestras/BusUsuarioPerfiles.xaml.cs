/*
 * Lists user profiles in a grid, filled on each OnLoaded with ComboActivo's selected index passed
 * as the active filter, and shown without a search button.
 */
using Dal;
using VelneMex.Controles;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
	public partial class BusUsuarioPerfiles : BaseListado
    {
		public BusUsuarioPerfiles()
        {
			this.InitializeComponent();

            this.Tabla = "UsuarioPerfiles"; 
            this.conBtnBuscar = false;
		}

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.UsuarioPerfiles(ComboActivo.SelectedIndex));

            // A negative index means nothing is picked, so no filter text is shown.
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text : "";
        }

    }
}
