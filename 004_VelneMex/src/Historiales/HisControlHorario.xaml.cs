/*
 * Lists time-clock records for a date range, filtered by section, entry and exit events, and
 * whether students and users are included. OnLoaded ticks all four flags, selects the current
 * section and loads the section combo. It then sets the date reference on another thread and runs
 * the first search, which reads the same filter row.
 */
using System.Windows;
using VelneMex.Controles;
using System.Data;

namespace VelneMex.Historiales
{
    public partial class HisControlHorario : VelneMex.Controles.BaseListado
    {
        public HisControlHorario()
        {
            InitializeComponent();
            Tabla = "Historico";
            ConBtnSoloFiltro();
        }

        protected override async System.Threading.Tasks.Task OnLoaded()
        {
            await base.OnLoaded();

            // Kept false while the defaults are written, and set true only just before the first
            // search.
            ConAutoBusqueda = false;
            Filtro.drFiltro["SecId"] = DbCore.SecIdSeleccionada;
            Filtro.drFiltro["Entrada"] = true;
            Filtro.drFiltro["Salida"] = true;
            Filtro.drFiltro["Alumno"] = true;
            Filtro.drFiltro["Usuario"] = true;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);

            LanzaEnOtroHilo((b, c) =>
            {
                GDesdeHasta1.FechaReferencia = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });
        }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro is null || Filtro.dtFiltro is null)
            {
                Wait(DataGrid1);
                return;
            }

            var dr = Filtro.drFiltro;

            Wait(DataGrid1);

            FiltroTexto = Filtro.FiltroTexto;

            // A failed date-range check ends the wait indicator and skips the query.
            if (!GDesdeHasta1.Validate(false))
            {
                EndWait(DataGrid1);
                return;
            }

            // The section id and all four flags from the filter row are passed to the query
            // unchanged.
            DataTable dt = await DbCore.HisControlHorario((System.DateTime)dr["Desde"], (System.DateTime)dr["Hasta"], (bool)dr["Entrada"], (bool)dr["Salida"], dr["SecId"], (bool)dr["Alumno"], (bool)dr["Usuario"]);
            AsignarDataGrid(DataGrid1, dt, false, true);
            DataGridIr(DataGrid1);
        }
    }
}
