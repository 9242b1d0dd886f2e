using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.CaduTodos
{
    /// <summary>
    /// Caducidades entre dos fechas; los tipos elegidos se guardan (el menú principal cuenta con ellos las próximas).
    /// </summary>
    public partial class BusCaduTodos : BaseListado
    {
        private static readonly string[] Tipos = { "Aptos", "Tasas", "DNI", "Contrato", "RecMedi", "CirA12" };
        private static readonly string[] Claves = { "CaduTodosAptos", "CaduTodosTasas", "CaduTodosDNIs", "CaduTodosContratos", "CaduTodosRecMedicos", "CaduTodosCirA12" };

        public BusCaduTodos()
        {
            InitializeComponent();
            Tabla = "Clientes";
            ConBtnSoloFiltro();
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            ConAutoBusqueda = false;
            for (int i = 0; i < Tipos.Length; i++) Filtro.drFiltro[Tipos[i]] = ConfigLocal.Read(Claves[i], true);
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
            LanzaEnOtroHilo((b, c) =>
            {
                GDesdeHasta1.FechaReferencia = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });
        }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            base.Buscar_Click(sender, e);
            if (Filtro?.dtFiltro == null || !GDesdeHasta1.Validate()) return;
            DataRow dr = Filtro.drFiltro;
            for (int i = 0; i < Tipos.Length; i++) ConfigLocal.Write(Claves[i], (bool)dr[Tipos[i]]);
            FiltroTexto = Filtro.FiltroTexto;
            Wait(DataGrid1);
            var Param = new dbAccess.ParamCaducidades
            {
                SecId = DbCore.SecIdSeleccionada,
                Aptos = (bool)dr["Aptos"],
                Tasas = (bool)dr["Tasas"],
                DNI = (bool)dr["DNI"],
                Contrato = (bool)dr["Contrato"],
                RecMedi = (bool)dr["RecMedi"],
                CirA12 = (bool)dr["CirA12"],
                Activo = 1
            };
            DataTable dt = await DbCore.GetCaducidades(GDesdeHasta1.Desde, GDesdeHasta1.Hasta, Param, true);
            dt.Columns.Add("Falta");
            foreach (DataRow Fila in dt.Rows)
                Fila["Falta"] = (DateTime)Fila["Fecha"] <= Ahora.Today ? Traduce("Ha caducado") : Fun.FechaAprox((DateTime)Fila["Fecha"]);
            AsignarDataGrid(DataGrid1, dt, true, true);
        }
    }
}
