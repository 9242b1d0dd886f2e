using static TorleLio.BaseWS;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    public partial class BusNoticias : BaseListado
    {
        public override bool SinControlPrivilegios()
        {
            return true;
        }
        public BusNoticias()
        {
            InitializeComponent();

            Tabla = "Noticias";
            conBtnOrden = false;
            conBtnImprimir = false;

            ConBtnSoloFiltro();


        }

        /// <summary>
        /// Auto-search stays off until the filter row is bound and the start date moved back a
        /// year, so the first search runs once with those values.
        /// </summary>
        protected override async Task OnLoaded()
        {
            await base.OnLoaded();

            ConAutoBusqueda = false;
            // Binds the filter panel to the first row of the filter table, which Buscar_Click
            // reads as drFiltro.
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            // Deferred by 100 ms on another thread so the date control exists before its reference
            // date is set.
            LanzaEnOtroHilo(100, delegate
            {
                GDesdeHasta1.FechaReferencia = Ahora.Today.AddYears(-1);
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });

        }
        bool PrimeraEntrada = true;
        /// <summary>
        /// Returns quietly if the filter is not ready yet.
        /// </summary>
        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null)
                return;

            DataRow dr = Filtro.drFiltro;
            var dt = await WS.getDataTableBusNoticiasAsync((DateTime)dr["Desde"], (DateTime)dr["Hasta"], true);
            AsignarDataGrid(DataGrid1, dt, true, true);
            // Only on the first search: opens the detail of the row whose NotId matches
            // IdSeleccionado, then stops at the first match.
            if (PrimeraEntrada)
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if ((Guid)dt.Rows[i]["NotId"] == DbCore.IdSeleccionado)
                    {
                        DataGrid1.SelectedIndex = i;
                        DataGrid1_MouseDoubleClick(this, null);
                        break;
                    }
                }
            // Cleared even when no row matched, so later searches never auto-open a row.
            PrimeraEntrada = false;
        }

    }
}
