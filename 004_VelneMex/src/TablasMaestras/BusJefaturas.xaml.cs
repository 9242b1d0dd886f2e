using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using static TorleLio.BaseWS;

namespace VelneMex.TablasMaestras
{
    public partial class BusJefaturas : BaseListado
    {
        public BusJefaturas()
        {
            InitializeComponent();

            Tabla = "Jefaturas";
            conBtnBuscar = false;
            conBtnDefecto = false;

        }


        protected override async Task OnLoaded()
        {

            await base.OnLoaded();

            // The index of ComboActivo is passed as is; -1 when nothing is chosen.
            AsignarDataGrid(DataGrid1, await DbCore.getBusJefaturas(ComboActivo.SelectedIndex), true, false);
            // Filter caption gets the active-state text only when an option is selected.
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text : "";
        }





    }
}
