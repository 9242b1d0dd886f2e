/*
 * Lists news items ("Noticias") dated between the filter row's Desde and Hasta, optionally only
 * active ones. On load it binds the filter panel to the first filter row and sets SoloActivos.
 * After 200 ms it sets the date reference to today, re-enables auto-search and runs the first
 * search.
 */
using VelneMex.Controles;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Super
{
    public partial class BusNoticias : BaseListado
    {
        public BusNoticias()
        {
            InitializeComponent();
            Tabla = "Noticias";
            conBtnBuscar = false;
            conBtnBaja = false;
            conBtnImprimir = false;
            conBtnOrden = false;
            conBtnDefecto = false;
        }

        protected override async System.Threading.Tasks.Task OnLoaded()
        {
            await base.OnLoaded();
            ConAutoBusqueda = false;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
            Filtro.drFiltro["SoloActivos"] = true;
            Base.LanzaEnOtroHilo(200, (object b, System.EventArgs c) =>
            {
                GDesdeHasta1.FechaReferencia = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });
        }

        protected async override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null) return;
            bool conactivos = true;
            // A null SoloActivos counts as true, so only active items are requested.
            if (Filtro.drFiltro["SoloActivos"] != DBNull.Value) conactivos = (bool)Filtro.drFiltro["SoloActivos"];
            var dr = Filtro.drFiltro;

            // Desde and Hasta are cast straight from the filter row, so a null date there throws.
            var dt = await Base.DbCore.GetBusNoticias((DateTime)dr["Desde"], (DateTime)dr["Hasta"], conactivos);
            if (dt?.Rows?.Count > 0)
            {
                AsignarDataGrid(DataGrid1, dt);
            }
            else
            {
                AsignarDataGrid(DataGrid1, dt);
                // An empty or null result still reaches the grid, and the selected id is cleared
                // so no stale record stays selected.
                Base.DbCore.IdSeleccionado = Guid.Empty;
            }
        }
    }
}
