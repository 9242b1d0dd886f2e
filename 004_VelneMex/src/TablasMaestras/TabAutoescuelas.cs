/*
 * Builds the installation tab with connection, utilities and database pages, plus an SQL page only
 * when DbCore reports local SQL. On unload it restores the selection and EspecialClientes state
 * captured at construction and clears Abierto.
 */
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    internal class TabAutoescuelas : BaseTab
    {
        public static bool Abierto;
        /// <summary>
        /// Field initializers run before the constructor body, so these keep the values from before
        /// the tab opened.
        /// </summary>
        private readonly System.Guid TempIdSeleccionado = Controles.Base.DbCore.IdSeleccionado;
        private readonly System.Guid TempIdSeleccionado_aux = Controles.Base.DbCore.IdSeleccionado_aux;
        private readonly bool TempEspecialClientes = EspecialClientes;

        public TabAutoescuelas()
        {
            Abierto = true;
            Unloaded += delegate { Controles.Base.DbCore.IdSeleccionado = TempIdSeleccionado; Controles.Base.DbCore.IdSeleccionado_aux = TempIdSeleccionado_aux; EspecialClientes = TempEspecialClientes; Abierto = false; };
            ConFoto = false;
            Titulo = "Instalación";
            AddBase("Conexión", typeof(DetConexion), true);
            AddBase("Utilidades", typeof(UtilAutoescuelas), false);
            AddBase("Bases de datos", typeof(BusAutoescuelas), false);

            if (Controles.Base.DbCore.EsSqlLocal)
            {
                AddBase("SQL", typeof(Super.SqlRemoto), false);
            }
        }
    }
}
