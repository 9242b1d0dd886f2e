/*
 * A list screen that, after the base load, fills its grid from DbCore.getTablePruebas. The
 * constructor sets the table name to "Horarios" and turns off the search, default and order
 * buttons.
 */
using Dal;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;

namespace VelneMex.Principal
{
    /// <summary>
    /// Lógica de interacción para BusVacio.xaml
    /// </summary>
    public partial class BusVacio : BaseListado
    {
        public BusVacio()
        {
            InitializeComponent();
            Tabla = "Horarios";
            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnOrden = false;
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            var dt = await DbCore.getTablePruebas();
            // The grid binds to the table's default view, so it shows the rows as the view
            // presents them.
            DataGrid1.DataContext = dt.DefaultView;
        }

        public override void Dispose()
        {
            // The grid's binding is cleared before the base cleanup runs.
            DataGrid1.DataContext = null;
            base.Dispose();
        }
    }
}
