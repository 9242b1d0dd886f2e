/*
 * Lists driving schools ("Autoescuelas") for a super-user screen, filtered by combos, a name box
 * and an optional date column with a range. On the first load it fills the filter combos from one
 * dataset requested with the static AutId, locks the partner combo when a partner is preselected,
 * builds the date-filter choices and runs the first search 250 ms later. Later loads search
 * directly. Picking a grid row writes its id, database name and section id into shared Base.DbCore
 * state and forces the connection. LoginSuper then reads that state to switch into the selection
 * in invisible mode.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;
using System.Threading.Tasks;

namespace VelneMex.Super
{
    public partial class BusAutoescuelas : BaseListado
    {
        /// <summary>
        /// Set by the constructor to the most recently built instance, so other code can call
        /// Refresca without holding a reference.
        /// </summary>
        public static BusAutoescuelas Current;
        /// <summary>
        /// Static, so it outlives the screen: each row selection updates it, and the next first
        /// load passes it to getDTDetAutoescuelas (Guid.Empty if nothing was ever selected).
        /// </summary>
        public static Guid AutId = Guid.Empty;
        public override bool SinControlPrivilegios()
        {
            return true;
        }

        public BusAutoescuelas()
        {
            InitializeComponent();
            Tabla = "Autoescuelas";
            conBtnBuscar = false;
            conBtnOrden = false;
            conBtnBaja = false;
            conBtnDefecto = false;
            Current = this;
        }

        public void Refresca()
        {
            // The Task from OnLoaded is not awaited, so Refresca returns before the reload
            // finishes.
            OnLoaded();
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            FiltroTexto = "Activos: " + ComboActivo.Text;
            if (PrimerLoaded)
            {
                // Auto-search stays off until the deferred callback below turns it back on.
                ConAutoBusqueda = false;
                var ds = await Base.DbCore.getDTDetAutoescuelas(AutId);
                ComboUtils.CargaCombo(ComboProvincia, ds.Tables["Provincias"], true, true);
                ComboUtils.CargaCombo(ComboPartner, ds.Tables["Partners"], true, true);
                ComboUtils.CargaCombo(ComboTipo, ds.Tables["AutoescuelaTipos"], true, true);
                ComboUtils.CargaCombo(ComboEntorno, ds.Tables["Entornos"], true, true);
                ComboUtils.CargaCombo(ComboSuperUsuario, ds.Tables["SuperUsuarios"], true, true);

                // A preselected partner code above zero pins the partner combo to that value, so
                // every search is limited to it.
                if (Base.DbCore.SUsParCodeSeleccionada > 0)
                {
                    ComboPartner.IsEnabled = false;
                    ComboPartner.SelectedValue = Base.DbCore.SUsParCodeSeleccionada;
                }
                // Row 0 has an empty value meaning no date filter; the other rows carry the date
                // column name passed to LoadAutoschoolsAsync, so index 3 is the drop ("baja")
                // date.
                System.Data.DataTable dt = ComboUtils.DtVacio("Sin filtrar", "");
                dt.Rows.Add(new object[] { "Filtrar activada ", "LogFActividad" });
                dt.Rows.Add(new object[] { "Filtrar alta ", "AutFAlta" });
                dt.Rows.Add(new object[] { "Filtrar baja ", "AutFBaja" });
                ComboUtils.CargaCombo(ComboFiltroFecha, dt, true, true);
                ComboFiltroFecha.SelectedIndex = 0;
                // Attached only on the first load, so reloads never add it twice; SelectedIndex is
                // set just before, so that change runs no handler.
                ComboFiltroFecha.SelectionChanged += ComboFiltroFecha_SelectionChanged;
                GDesdeHasta1.Visibility = Visibility.Collapsed;

                Base.LanzaEnOtroHilo(250, (object b, System.EventArgs c) =>
                {
                    ConAutoBusqueda = true;
                    Buscar_Click(null, null);
                });
            }
            else
            {
                Buscar_Click(null, null);
            }
        }

        void ComboFiltroFecha_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GDesdeHasta1.Visibility = (ComboFiltroFecha.SelectedIndex == 0) ? Visibility.Collapsed : Visibility.Visible;
            // Index 3 uses today as the range reference; indexes 1 and 2 use one month back, e.g.
            // a 15th of March gives a 15th of February.
            GDesdeHasta1.FechaReferencia = (ComboFiltroFecha.SelectedIndex == 3) ? Ahora.Today : Ahora.Today.AddMonths(-1);
            // A null sender means the call came from code, so no search is started.
            if (sender != null) Buscar_Click(null, null);
        }

        protected async override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently until the filter row and a date choice exist, e.g. before the first
            // load has filled the combo.
            if (Filtro == null || Filtro.dtFiltro == null || ComboFiltroFecha.SelectedValue == null) return;
            try
            {
                // Paired with EndWait in the finally block, so the grid leaves its waiting state
                // even when the load throws.
                Wait(DataGrid1);
                var db = DataGrid1 as System.Windows.Controls.DataGrid;
                var dt = await Base.DbCore.LoadAutoschoolsAsync(
                    ComboActivo.SelectedIndex,
                    TextBoxNombre.Text,
                    ComboTipo.SelectedValue,
                    ComboPartner.SelectedValue,
                    ComboProvincia.SelectedValue,
                    ComboEntorno.SelectedValue,
                    ComboSuperUsuario.SelectedValue,
                    ComboFiltroFecha.SelectedValue.ToString(),
                    GDesdeHasta1.Desde,
                    GDesdeHasta1.Hasta);
                AsignarDataGrid(db, dt);
            }
            finally
            {
                EndWait(DataGrid1);
            }
        }


        protected override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var db = sender as DataGrid;
            // A change that only removes items puts the removed row back, so once a row is
            // selected the grid keeps one selected.
            if (db != null && e.AddedItems.Count == 0 && e.RemovedItems.Count > 0)
            {
                db.SelectedItem = e.RemovedItems[0];
            }
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                var dr = e.AddedItems[0] as System.Data.DataRowView;
                if (dr != null)
                {
                    // Column 0 holds the school id; a null there becomes Guid.Empty.
                    Base.DbCore.IdSeleccionado = (dr[0] != DBNull.Value) ? ((Guid)dr[0]) : Guid.Empty;
                    AutId = Base.DbCore.IdSeleccionado;
                    Base.DbCore.BBDD = dr["AutBBDD"].ToString();

                    // Overwritten only when the row has a section, otherwise the previous section
                    // id stays in place.
                    if (dr["SecId"] != DBNull.Value)
                    {
                        Base.DbCore.SecIdSeleccionada = ((Guid)dr["SecId"]);
                    }
                    // Each selection forces the connection to the admin URL's WSSqlDbAccess.asmx
                    // service.
                    Base.DbCore.ConexionForzada(ConfigLocal.AdminUrl + "/WSSqlDbAccess.asmx");
                }
            }
        }

        public static async void LoginSuper()
        {
            // Requires a section from an earlier row selection; without one it shows a toast and
            // changes nothing.
            if (Base.DbCore.SecIdSeleccionada == Guid.Empty)
            {
                Base.Alertas.Toast("Selecciona alguna sección y vuelve a usuarios", ToastTipos.Info);
                return;
            }
            Base.DbCore.CacheEnable = false;            // Obligamos a recaargar los datos de la web
            Base.DbCore.UsuIdSeleccionada = Base.DbCore.IdSeleccionado;     // Id del usuario seleccionado en super par apote
            Base.DbCore.ModoInvisible = true;        // Modo apote
            Base.DbCore.SUsIdSeleccionada = Guid.Empty;         // Salimos del ligin como super
            // The cache stays disabled while privileges are reloaded and navigation goes back, and
            // is re-enabled just before the main menu is pushed.
            await Base.DbCore.Privilegios.Inicia();
            MainWindow.Current.BackNavegacion(true);
            Base.DbCore.CacheEnable = true;
            MainWindow.Current.AddNavegacion(new Principal.MenuPrincipal());
        }

    }
}
