/*
 * Async wrappers that run synchronous data lookups on a worker thread. On error each one passes
 * the exception to ExcepcionesDespachador and throws a new exception with an empty message, so
 * callers do not see the original error text.
 */
using System;
using System.Data;
using Dal;
using System.Security.Cryptography;
using System.Threading.Tasks;


namespace TorleLio
{
    public partial class dbAccess
    {

        /// <summary>
        /// Returns the table built by GetperfilesMensajesFiltrosPorMensaje for the given message
        /// id.
        /// </summary>
        public async Task<DataTable> GetperfilesMensajesFiltrosPorMensajeAsync(Guid MensajesId)
        {
            try
            {
                return await Task.Run(() => GetperfilesMensajesFiltrosPorMensaje(MensajesId));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        #region ficfichProyectos

        /// <summary>
        /// Returns the table built by GetficfichProyectosPorfichProyectosImSinBorrar for the given
        /// project record id.
        /// </summary>
        public async Task<DataTable> GetficfichProyectosPorfichProyectosImSinBorrarAsync(Guid fichaProyectoId)
        {
            try
            {
                return await Task.Run(() => GetficfichProyectosPorfichProyectosImSinBorrar(fichaProyectoId));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }
        #endregion

    }
}
