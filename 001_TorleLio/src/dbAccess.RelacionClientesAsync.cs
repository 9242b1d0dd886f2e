/*
 * Exposes an awaitable form of GetRelacionClientesNoAsync that runs the synchronous
 * client-relation query on a thread-pool thread and returns its DataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Métodos (bbm)

        public async Task<DataTable> GetRelacionClientesAsync(Guid codAlumno, Guid codCliente, List<string> codClientes)
        {
            return await Task.Run(() => GetRelacionClientesNoAsync(codAlumno, codCliente, codClientes));
        }

        #endregion
    }
}
