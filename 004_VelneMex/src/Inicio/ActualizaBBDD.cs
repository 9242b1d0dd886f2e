using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.Inicio
{
    /// <summary>
    /// Comprobación de la base de datos de la autoescuela en el servidor (modo SQL por servicio web).
    /// </summary>
    public static class ActualizaBBDD
    {
        /// <summary>
        /// Repara en el servidor las tablas con errores de sincronizado. Devuelve true si hubo que
        /// reparar alguna, y entonces conviene sincronizar de nuevo.
        /// </summary>
        public static async Task<bool> ComprobacionExterna(string BBDD)
        {
            if (!Base.DbCore.EsSqlWS || string.IsNullOrEmpty(BBDD)) return false;
            string Reparadas = await Base.DbCore.ReparaSincronizadoTablas(true);
            return !string.IsNullOrEmpty(Reparadas);
        }
    }
}
