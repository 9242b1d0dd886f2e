/*
 * Lists the history of consulted clients for a date range, section and user in DataGrid1. OnLoaded
 * seeds the filter row with the currently selected section and user, binds the filter panel,
 * starts loading the user and section combos, and passes Base.LanzaEnOtroHilo a callback that sets
 * today as the date reference, turns automatic search back on and runs the first search.
 * Buscar_Click validates the date range, queries DbCore.HisClienteConsultado with the filter row
 * values and fills the grid.
 */
using TorleLio;
using VelneMex.Controles;
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

#pragma warning disable 1591

namespace VelneMex.Historiales
{
    /// <summary>
    /// Interaction logic for HisClienteConsultado.xaml
    /// </summary>
    public partial class HisClienteConsultado :  BaseListado, IComponentConnector
    {


        public HisClienteConsultado()
        {
            InitializeComponent();
            Tabla = "Historico";
            ConBtnSoloFiltro(); //La busqueda se realiza sólo con el botón de Buscar. Si estuviese a true, al cambiar los filtros se dispara una busqueda 
            IrAlumnosTabNombre = "Ficha económica";
        }


      

        protected override async Task OnLoaded()
        {

            await base.OnLoaded();
            ConAutoBusqueda = false;//La busqueda es a través de eventos. Si estuviese a true al cambiar los filtros se dispara una busqueda
                      
            // These filter values are written while automatic search is off, so the writes do not
            // start a search before the date reference is set.
            Filtro.drFiltro["SecId"] = Controles.Base.DbCore.SecIdSeleccionada;
            Filtro.drFiltro["UsuId"] = Controles.Base.DbCore.UsuIdSeleccionada;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
            ComboUtils.CargaComboAsync(ComboUsuario, Controles.Base.DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboSeccion, Controles.Base.DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);
         

            Controles.Base.LanzaEnOtroHilo((b, c) => {
                GDesdeHasta1.FechaReferencia = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });

        }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
          
            if (this.Filtro == null || this.Filtro.dtFiltro == null)
            {
                EndWait(DataGrid1);
                return;
            }

            DataRow drFiltro = this.Filtro.drFiltro;

            Wait(DataGrid1);
            FiltroTexto = Filtro.FiltroTexto;
            if (!GDesdeHasta1.Validate())
            {
                EndWait(DataGrid1);
                return;
            }

            // Desde and Hasta are unboxed as DateTime and must hold dates here, while SecId and
            // UsuId are passed as object, so an empty selection is forwarded as DBNull.
            DataTable dt = await Controles.Base.DbCore.HisClienteConsultado((DateTime)drFiltro["Desde"], (DateTime)drFiltro["Hasta"], drFiltro["SecId"], drFiltro["UsuId"],null);
            AsignarDataGrid(DataGrid1, dt, false, true, -1);
            DataGridIr(DataGrid1, -1);
           
        }
        
    }
}
#pragma warning restore 1591
