using static TorleLio.BaseWS;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    public partial class BusFiestas : BaseListado
    {
        public BusFiestas()
        {
            InitializeComponent();

            // Holiday list backed by the "Horarios" table; the search, default and order buttons
            // are switched off, so the grid is loaded only once on load.
            Tabla = "Horarios";
            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnOrden = false;

        }


        protected override async Task OnLoaded()
        {
            await base.OnLoaded();


            // Loaded after the base OnLoaded has finished.
            AsignarDataGrid(DataGrid1, await DbCore.getBusFiestas(), true, false);
         }
    }
}
