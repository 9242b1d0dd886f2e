/*
 * Lists chat history for a date range, filtered by common chat, per-user chat and a chosen user.
 * OnLoaded writes defaults into the shared filter row and loads the user combo, then on another
 * thread sets the date reference and runs the first search. Buscar_Click reads that same row to
 * query the database and fill the grid.
 */
using System.Windows;
using VelneMex.Controles;
using System.Data;

namespace VelneMex.Historiales
{
    public partial class HisChat : VelneMex.Controles.BaseListado
    {
        public HisChat()
        {
            InitializeComponent();
            Tabla = "Historico";
            ConBtnSoloFiltro();
        }

        protected override async System.Threading.Tasks.Task OnLoaded()
        {
            await base.OnLoaded();

            // Held false while the filter row is filled, and set back to true only just before the
            // first search below.
            ConAutoBusqueda = false;
            Filtro.drFiltro["ChatComun"] = true;
            Filtro.drFiltro["Chatusuario"] = false;
            Filtro.drFiltro["UsuId"] = DbCore.UsuIdSeleccionada;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true, null, true);

            // The user combo can be changed only with read privilege on HisChatUsuarios; otherwise
            // it stays on the preselected user.
            ComboUsuario.IsEnabled = GetPrivilegio("HisChatUsuarios", TorleLio.TiposPrivilegio.Lectura);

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
                return;
            var dr = Filtro.drFiltro;

            Wait(DataGrid1);

            FiltroTexto = Filtro.FiltroTexto;

            // An invalid date range ends the wait state and leaves the grid as it was.
            if (!GDesdeHasta1.Validate(false))
            {
                EndWait(DataGrid1);
                return;
            }

            // With both chat kinds unticked there is nothing to query, so the grid is cleared
            // without calling the database.
            if (!(bool)dr["ChatComun"] && !(bool)dr["ChatUsuario"])
            {
                DataGrid1.DataContext = null;
                EndWait(DataGrid1);
                return;
            }

            DataTable dt = await DbCore.HisChat((System.DateTime)dr["Desde"], (System.DateTime)dr["Hasta"], dr["UsuId"], (bool)dr["ChatComun"], (bool)dr["ChatUsuario"]);
            AsignarDataGrid(DataGrid1, dt, false, true);
            DataGridIr(DataGrid1);
        }
    }
}
