using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Core: estado de la sesión

        private string bbdd = string.Empty;

        /// <summary>
        /// Base de datos (autoescuela) seleccionada. Al elegir una base local se toman su LdbId y su nombre
        /// como alias, que el sincronizado envía al servicio.
        /// </summary>
        public string BBDD
        {
            get { return bbdd; }
            set
            {
                bbdd = value;
                aux_BBDDAlias = bbdd;
                aux_LdbId = !string.IsNullOrEmpty(bbdd) && EsSqlLocal && SqlServerLocal.ExisteBBDDLocal(bbdd) ? GetInfoVersionBBDD(bbdd).LdbId : Guid.Empty;
            }
        }

        public bool HayBBDD => !string.IsNullOrEmpty(BBDD);

        public System.Guid UsuIdSeleccionada = System.Guid.Empty;

        /// <summary>Sesión de un superusuario (hay superusuario seleccionado).</summary>
        public bool EsSuper => SUsIdSeleccionada != System.Guid.Empty;

        public string Maquina => Environment.MachineName;

        public Version AppVersion => installedAppVersion;

        /// <summary>Versión del núcleo de datos (este ensamblado).</summary>
        public Version DbVersion => typeof(dbAccess).Assembly.GetName().Version;

        /// <summary>Carpeta de datos de la aplicación en el equipo (bases locales, binarios, informes).</summary>
        public static string DirAppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelneMex");

        /// <summary>Carpeta de datos del usuario (configuración local).</summary>
        public static string DirUserData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VelneMex");

        #endregion

        #region Core: hilos, caché y servicio

        private readonly Dictionary<EventHandler, Timer> lanzamientosUnicos = new Dictionary<EventHandler, Timer>();

        /// <summary>
        /// Lanza el manejador en otro hilo pasado el tiempo; con Unico, un lanzamiento pendiente del
        /// mismo manejador se sustituye por este.
        /// </summary>
        public void LanzaEnOtroHilo(TimeSpan Espera, bool Unico, EventHandler Manejador)
        {
            Timer t = null;
            t = new Timer(_ =>
            {
                lock (lanzamientosUnicos)
                {
                    if (Unico && lanzamientosUnicos.TryGetValue(Manejador, out Timer actual) && actual == t) lanzamientosUnicos.Remove(Manejador);
                }
                t.Dispose();
                // Con Unico (los llamadores de la interfaz pasan true) el manejador corre en el hilo de la interfaz, si la hay.
                var ui = Unico ? System.Windows.Application.Current?.Dispatcher : null;
                if (ui != null) ui.BeginInvoke(Manejador, this, EventArgs.Empty);
                else Manejador(this, EventArgs.Empty);
            }, null, Timeout.Infinite, Timeout.Infinite);
            if (Unico)
            {
                lock (lanzamientosUnicos)
                {
                    if (lanzamientosUnicos.TryGetValue(Manejador, out Timer anterior)) anterior.Dispose();
                    lanzamientosUnicos[Manejador] = t;
                }
            }
            t.Change(Espera, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Descarta las tablas en caché tras cambios en otras máquinas.</summary>
        public void ComprobacionCacheDataTables(List<string> Tablas)
        {
            if (Tablas.Count == 0) return;
            Dal.DbBase.ClearCacheDataTables();
            if (Tablas.Contains(Tb.Alumnos))
            {
                lock (cacheLock) dtCacheCliente = null;
            }
        }

        /// <summary>Pregunta al servicio si la autoescuela seleccionada está de alta.</summary>
        public async Task<bool> AutoescuelaDeAlta()
        {
            return await BaseWS.WS.AutoescuelaDeAltaAsync(BBDD);
        }

        /// <summary>Si existe la base local de la autoescuela seleccionada o, sin selección, alguna base local (en modo servicio web, apuntada en configBBDD).</summary>
        public Task<bool> HayBBDDLocal()
        {
            return Task.Run(() => EsSqlWS ? GetBBDDLocalNoAsync().Rows.Cast<System.Data.DataRow>().Any(r => !HayBBDD || r["Value"].ToString() == BBDD)
                : HayBBDD ? SqlServerLocal.ExisteBBDDLocal(BBDD)
                : Directory.Exists(DirAppData) && Directory.GetFiles(DirAppData, "*.mdf").Length > 0);
        }

        /// <summary>
        /// Ejecuta en la base de datos las sentencias que el servicio tiene pendientes para esta
        /// conexión (columna Sql, como en setPedirSql).
        /// </summary>
        public void SqlPendiente()
        {
            try
            {
                System.Data.DataTable dt = BaseWS.WS.getSqlPendientes(LogIdSeleccionada);
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    CreateDbAccess(false).SqlExecNonQuery(dr["Sql"].ToString());
                }
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
            }
        }

        #endregion
    }
}
