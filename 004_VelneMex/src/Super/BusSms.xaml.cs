/*
 * Lists SMS top-ups ("SmsRecargas") between the filter row's Desde and Hasta and shows the current
 * database name and SMS balance. On load it binds the filter panel to the first filter row. After
 * 200 ms it sets the date reference to one year back and runs the first search.
 */
using VelneMex.Controles;
using System;
using System.Windows;
using System.Windows.Controls;


namespace VelneMex.Super
{
    public partial class BusSms : BaseListado
    {
        public BusSms()
        {
            InitializeComponent();
            Tabla = "SmsRecargas";
            conBtnBuscar = false;
            conBtnImprimir = false;
            conBtnOrden = false;
            conBtnDefecto = false;
        }

        protected override async System.Threading.Tasks.Task OnLoaded()
        {
            await base.OnLoaded();
            ConAutoBusqueda = false;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
            Base.LanzaEnOtroHilo(200, (object b, System.EventArgs c) =>
            {
                GDesdeHasta1.FechaReferencia = Ahora.Today.AddYears(-1);
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });
        }

        protected async override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null) return;

            var dr = Filtro.drFiltro;
            var dt = await Base.DbCore.GetBusSuperSMS((DateTime)dr["Desde"], (DateTime)dr["Hasta"]);
            // Rebuilt on every search from the shared BBDD value, which a school row selection can
            // change, and a fresh balance lookup.
            LabelTotal.Content = Base.DbCore.BBDD + "\tSaldo actual: " + await Base.DbCore.GetSaldoSMS("") + " Sms";
            if (dt?.Rows?.Count > 0)
            {
                AsignarDataGrid(DataGrid1, dt);
            }
            else
            {
                AsignarDataGrid(DataGrid1, dt);
                // An empty or null result still reaches the grid, and the selected id is cleared.
                Base.DbCore.IdSeleccionado = Guid.Empty;
            }
        }

    }
}
