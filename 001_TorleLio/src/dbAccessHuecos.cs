/*
 * Runs delRowNo on a worker thread with its own new connection and returns its result.
 */
using System;
using Dal;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Mensajes internos


        /// <summary>
        /// Errors from delRowNo are dispatched and then replaced by an exception with an empty
        /// message.
        /// </summary>
        public async Task<bool> delRowNoAsync_Old(string Tabla, Guid id, string Columna)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess bd = this.CreateDbAccess(false);
                    return this.delRowNo(Tabla, id, Columna, bd);
                });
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
