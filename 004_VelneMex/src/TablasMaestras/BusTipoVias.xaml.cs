/*
 * Sets up a list screen over the TipoVias table without search or order buttons, then on load
 * fills DataGrid1 from the database by the active-state combo's choice and shows that choice as
 * filter text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    public partial class BusTipoVias : Controles.BaseListado
    {
        public BusTipoVias()
        {
            InitializeComponent();

            Tabla = "TipoVias";
            conBtnBuscar = false;
            conBtnOrden = false;            
            
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            AsignarDataGrid(this.DataGrid1, await Controles.Base.DbCore.getBusTipoVias(ComboActivo.SelectedIndex),true,false);

            // With no selection (index -1) the filter text stays empty; otherwise it is "Activos:
            // " followed by the combo's shown text.
            FiltroTexto = (ComboActivo.SelectedIndex >= 0) ? "Activos: " + ComboActivo.Text : "";
        }
       
    }
}
