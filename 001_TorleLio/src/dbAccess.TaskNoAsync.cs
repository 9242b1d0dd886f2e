/*
 * Exposes data-access queries of the partial dbAccess class as tasks, running each synchronous
 * query on the thread pool through Task.Run. Most methods hand off to an existing synchronous
 * method, while GetRelacionesSinEtiquetaTaskNoAsync, GetEmpleados_PosTaskNoAsync and
 * ExecuteSqlCommandTaskNoAsync build their SQL inline from catalog fragments. Methods marked async
 * await the task, so a query failure reaches their catch, is passed to ExcepcionesDespachador and
 * is replaced by an exception with an empty message. The other methods return the task without
 * awaiting it, so their catch only sees failures in starting the task, and query errors reach the
 * caller as a faulted task.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    /// <summary>
    /// Acceso a datos igual que el de mayor pero con las llamadas asíncronas
    /// </summary>
    public partial class dbAccess
    {
        //Tiendas

        public async Task<object> GetTiendaTaskNoAsync(string pcTienda)
        {
            // Because the task is awaited inside the try, an exception from GetTiendaNoAsync is
            // caught here rather than left in the returned task.
            try
            {
                return await Task.Run(() => GetTiendaNoAsync(pcTienda));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                // The caller receives a new exception with an empty message and no inner
                // exception, so the original details reach only ExcepcionesDespachador.
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Llamada a GetRelaciones sin await, con lo que no hay que hacer el metodo async, 
        /// </summary>
        public Task<DataTable> GetRelacionesTaskNoAsync(int poTio, object pcTienda, DateTime pdDesde, object pdHasta,
            int pcCliente)
        {
            try
            {
                // Returned without await, so an exception thrown by GetRelacionesNoAsync faults
                // the returned task and never enters the catch below.
                return Task.Run(() => GetRelacionesNoAsync(poTio, pcTienda, pdDesde, pdHasta, pcCliente));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// Lista de relaciones sin etiquetar
        /// </summary>
        public Task<System.Data.DataTable> GetRelacionesSinEtiquetaTaskNoAsync(Guid pgTienda, int piMostrar)
        {
            try
            {
                return Task.Run(() =>
                {
                    // This accessor receives the ten catalog fragments below in this order before
                    // being formatted and run.
                    IDbAccess loDb = CreateSqlAccess(false);
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486885680));
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486885702));
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486885843));
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486885436));
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486835155));
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486834945));
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486885477));
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486885462));
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486885513));
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486885622));
                    // The store id is rendered by sqlFormatter.ToSql while piMostrar is passed as
                    // is; the array order must match the placeholder order in the fragments.
                    loDb.FormatSql(new object[] { sqlFormatter.ToSql(pgTienda), piMostrar });
                    return loDb.SqlSelectDT();
                });
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// Configuraciones
        /// </summary>
        public Task<System.Data.DataTable> getConfigTaskNoAsync(string pcName)
        {
            try
            {
                // Same unawaited pattern: errors from getConfig arrive in the returned task, not
                // in this catch.
                return Task.Run(() => getConfig(pcName));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>Caducidades. Función que obtiene caducidades</summary>
        /// <param name="pdDesde">Desde</param>
        /// <param name="pdHasta">Hasta</param>
        /// <param name="poParam">Otros parámetros</param>
        /// <param name="pbMuestraDGT">Muestra también los productos de DGT</param>
        public Task<System.Data.DataTable> GetCaducidadesTaskNoAsync(System.DateTime pdDesde, System.DateTime pdHasta, ParamCaducidades poParam, bool pbMuestraDGT)
        {
            try
            {
                // Unawaited, so a failure in GetCaducidadesNoAsync faults the returned task.
                return Task.Run(() => GetCaducidadesNoAsync(pdDesde, pdHasta, poParam, pbMuestraDGT));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>Obtiene los parámetros de empresa.
        /// Entra la identificación de la empresa y sale los parámetros en una tabla</summary>
        public async Task<System.Data.DataTable> getParametrosTaskNoAsync(System.Guid pgID)
        {
            try
            {
                // Awaited, so errors from getParametrosNoAsync pass through this catch and the
                // dispatcher.
                return await Task.Run(() => getParametrosNoAsync(pgID));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// Lista de empleados de empleados de tienda, ya no
        /// de grupo				27/05/2010
        /// </summary>
        public Task<System.Data.DataTable> GetEmpleados_PosTaskNoAsync(System.Guid pCliente)
        {
            try
            {
                return Task.Run(() =>
                {
                    IDbAccess loDb = CreateSqlAccess(false);
                    // Default middle fragment of the employee query; it is swapped only when the
                    // client check below passes and the count query returns zero.
                    string lcParte = SqlTextCatalog.ResolveString(-486887334);
                    // The swap applies only to a client whose PTi code is 1 and whose first
                    // permissions row has the flag column set. An empty permissions table makes
                    // Rows[0] throw, and a non-boolean cell makes the cast fail, both surfacing as
                    // a faulted task.
                    if (GetPTiCodeClienteNoAsync(pCliente) == 1 &&
                        (bool)GetRelaciones_PermisosDGTNoAsync(pCliente).Rows[0][SqlTextCatalog.ResolveString(-486887353)])
                    {
                        loDb.AddSql(SqlTextCatalog.ResolveString(-486887307));
                        loDb.FormatSql(new object[] { sqlFormatter.ToSql(pCliente) });
                        // The scalar is cast to int, so the query must return an integer; any
                        // non-zero value keeps the default fragment.
                        if ((int)loDb.SqlOneField() == 0)
                        {
                            lcParte = SqlTextCatalog.ResolveString(-486824344);
                        }
                    }
                    // The final statement is prefix, chosen fragment and suffix, formatted with
                    // the same client id as the check above.
                    loDb.AddSql(SqlTextCatalog.ResolveString(-486887077) + lcParte + SqlTextCatalog.ResolveString(-486886850));
                    loDb.FormatSql(new object[] { sqlFormatter.ToSql(pCliente) });
                    return loDb.SqlSelectDT();
                });
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async Task<System.Data.DataTable> GetRelaciones_PermisosDGTTaskNoAsync(System.Guid pCliente)
        {
            try
            {
                // Awaited, so a failure reading the permissions goes through the dispatcher before
                // the empty-message exception is thrown.
                return await Task.Run(() => GetRelaciones_PermisosDGTNoAsync(pCliente));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

		 public Task<List<Exception>> ExecuteSqlCommandTaskNoAsync(string pEmpresaId, string pComando)
        {
            try
            {
                return Task.Run(() =>
                {
                    // The accessor returned here is discarded; the call is made before EsSqlLocal
                    // is read.
                    CreateSqlAccess(true);
                    // The connection string template takes the company id as its format argument,
                    // and the first character of the result is dropped before use.
                    string lcConexion = string.Format(connectionString, pEmpresaId).Substring(1);
                    // Non-local servers are refused. The exception is thrown inside the task, so
                    // it faults the task instead of reaching the outer catch.
                    if (!EsSqlLocal)
                    {
                        throw new Exception(SqlTextCatalog.ResolveString(-486919777));
                    }
                    Utils.ExecuteSqlCmdMode loEjecutor = new Utils.ExecuteSqlCmdMode(new SqlConnection(lcConexion));
                    try
                    {
                        // Two placeholder tokens in the script are replaced before running it: the
                        // first by the company id, the second by the company id plus a catalog
                        // suffix. Execute's own list of exceptions is returned unchanged.
                        return loEjecutor.Execute(pComando
                            .Replace(SqlTextCatalog.ResolveString(-486919767), pEmpresaId)
                            .Replace(SqlTextCatalog.ResolveString(-486919850), pEmpresaId + SqlTextCatalog.ResolveString(-486822853)));
                    }
                    catch (Exception ex)
                    {
                        // An exception thrown by Execute itself is returned as a one-item list, so
                        // the task completes normally instead of faulting.
                        return new List<Exception> { ex };
                    }
                });
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async Task<System.Data.DataTable> getLibrosTaskNoAsync()
        {
            try
            {
                // Awaited, so errors from getLibrosNoAsync are dispatched here.
                return await Task.Run(() => getLibrosNoAsync());
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

		 public Task<System.DateTime> getMaxFechaFacturaTaskNoAsync(Guid poCliente, bool pbConDigito, object txTpvConDigito)
        {
            try
            {
                // Unawaited wrapper: a failure in getMaxFechaFactura faults the returned task
                // rather than reaching the dispatcher.
                return Task.Run(() => getMaxFechaFactura(poCliente, pbConDigito, txTpvConDigito));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

    }
}
