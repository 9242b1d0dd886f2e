/*
 * Reads the Tablas table on a worker thread through the cached select. By default it reads only
 * the rows marked ConVieneDeServidor=1. Any error goes to the dispatcher and is rethrown as an
 * empty-message exception.
 */
using System;
using System.Data;
using System.Linq;
using Dal;
using System.Web;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Security.Cryptography;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region tablas

        public async Task<DataTable> GetTablasAsync(bool ConsoleLog, bool soloquevan = true)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess bd = this.CreateDbAccess(false);
                    bd.AddSql("select * from Tablas");
                    // When soloquevan is false, no where clause is added and every row of Tablas
                    // is returned.
                    if (soloquevan)
                        bd.AddSql(" where ConVieneDeServidor=1");
                    return bd.SqlSelectDTCache();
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
