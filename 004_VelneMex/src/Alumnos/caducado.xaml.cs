/*
 * Lists the expiry records of the currently selected client and section over a date range wide
 * enough to take in any stored date, and marks each one as expired or not. On load, the send
 * action hands the shared static table to PreEmisor.Abre. Automatic search is switched off and the
 * search runs once through LanzaEnOtroHilo. Buscar_Click fills the table, adds two computed
 * columns and binds it to the grid.
 */
using TorleLio;
using VelneMex.Controles;
using VelneMex.Enviar;
using MahApps.Metro.IconPacks;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static VelneMex.Controles.Base;
using static VelneMex.Controles.Base.Fun;

namespace VelneMex.Alumnos {
    public partial class Caducado : BaseListado {
        public static DataTable dtListado;

        public Caducado() {
            InitializeComponent();
            Tabla = "Clientes";

            ConBtnSoloFiltro();

            conBtnSalir = true;
        }

        protected override async Task OnLoaded() {
            await base.OnLoaded();

            SetEventoEnviar(new EventHandler((b, c) => { PreEmisor.Abre("Cli", dtListado); }));

            ConAutoBusqueda = false;
            LanzaEnOtroHilo(new EventHandler((b, c) => { Buscar_Click(null, null); }));

            ComprobarSeleccion();
        }
        protected async override void Buscar_Click(object sender, RoutedEventArgs e) {
            dtListado = await DbCore.GetCaducidades(new DateTime(1900, 01, 01), new DateTime(2999, 01, 01), new() { CliId= DbCore.IdSeleccionado, SecId=DbCore.SecIdSeleccionada } );
            dtListado.Columns.Add("Falta");
            dtListado.Columns.Add("Caducado", typeof(bool));

            foreach(DataRow dr in dtListado.Rows) {
                // A record dated today already counts as expired because the comparison is
                // less-than-or-equal. Later dates get an approximate remaining time from
                // FechaAprox instead.
                dr["Caducado"] = (DateTime)dr["Fecha"] <= Ahora.Today;
                if((DateTime)dr["Fecha"] <= Ahora.Today) dr["Falta"] = Traduce("Ha caducado");
                else dr["Falta"] = Fun.FechaAprox((DateTime)dr["Fecha"]);
            }

            FunImage.ColImagenesBoolean(dtListado, nameof(Caducado), "EEs5", "", "ImageFilePath", "/Assets/Iconos/{0}{1}_16.png");
            DataGrid1.DataContext = dtListado.DefaultView;
        }
    }
}
