/*
 * Async members push blocking database loads onto the thread pool with Task.Run and await them. On
 * failure they pass the exception to ExcepcionesDespachador.Despacha and then throw a new
 * Exception with an empty message; DePaginaSeleccionada can instead rethrow to its caller. The
 * private helpers build SQL from fragments resolved through SqlTextCatalog, add them in a fixed
 * order, pass values through sqlFormatter and run the result on an IDbAccess from
 * GetDbAccess(false). DetailTable and DateRangeRows switch whole fragments on or off, so the text
 * they produce depends on which arguments are set.
 */
using System;
using System.Data;
using System.Globalization;
using Dal;

using TorleLio.Utils;
using TorleLio.WS;

#pragma warning disable 1591

namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>
        /// Runs LoadSelectionDataSet on a pool thread so the caller is not blocked during the load.
        /// Most of the public wrappers below use the same try/catch shape.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Data.DataSet> GetSelectionDataSet(string pTableName)
        {
            try
            {
                System.Data.DataSet ds;
                ds = await System.Threading.Tasks.Task.Run(() =>
                {
                    return LoadSelectionDataSet(pTableName);
                });

                return ds;
            }
            catch (Exception e)
            {
                // The exception is reported through the dispatcher before anything is thrown. The
                // new Exception has an empty message, so callers see that the load failed but not
                // why.
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Returns the single value the query yields for pId, plus one. For example, a stored value
        /// of 4 gives 5. The unboxing cast requires that value to be a boxed int.
        /// </summary>
        private int NextSequence(System.Guid pId)
        {
            IDbAccess dba = GetDbAccess(false);

            dba.AddSql(SqlTextCatalog.ResolveString(-486857320));
            dba.AddSql(SqlTextCatalog.ResolveString(-486810049));
            dba.AddSql(SqlTextCatalog.ResolveString(-486857310));
            // pId is the only formatting argument, so the three fragments above must together take
            // exactly one value.
            dba.FormatSql(new object[] { sqlFormatter.ToSql((object)pId) });

            return (int)dba.SqlOneField() + 1;
        }

        /// <summary>
        /// Returns an empty string without touching the database if any argument equals
        /// string.Empty. A null argument is not equal to string.Empty, so it still reaches the
        /// query.
        /// </summary>
        private string JoinNotes(string pFirst, string pSecond, string pThird)
        {
            if (pFirst == string.Empty || pSecond == string.Empty || pThird == string.Empty)
            {
                return string.Empty;
            }

            IDbAccess dba = GetDbAccess(false);

            dba.AddSql(SqlTextCatalog.ResolveString(-486842524));
            dba.FormatSql(new object[] { sqlFormatter.ToSql(pFirst), sqlFormatter.ToSql(pSecond), sqlFormatter.ToSql(pThird) });
            System.Data.DataTable tb = dba.SqlSelectDT();

            string resultado = string.Empty;
            // Each row's field is appended to resultado through Concatena, with
            // Environment.NewLine as the separator argument. If there are no rows, the method
            // returns an empty string.
            foreach (System.Data.DataRow row in tb.Rows)
            {
                sqlFormatter.Concatena(ref resultado, row[SqlTextCatalog.ResolveString(-486842548)].ToString(), Environment.NewLine, true, string.Empty);
            }

            return resultado;
        }

        private System.Data.DataTable SelectionTable(System.Guid pId)
        {
            IDbAccess dba = GetDbAccess(false);

            dba.AddSql(SqlTextCatalog.ResolveString(-486870324));
            dba.AddSql(SqlTextCatalog.ResolveString(-486870348));
            dba.AddSql(SqlTextCatalog.ResolveString(-486816351));
            dba.AddSql(SqlTextCatalog.ResolveString(-486870406));
            dba.AddSql(SqlTextCatalog.ResolveString(-486870492));
            dba.AddSql(SqlTextCatalog.ResolveString(-486870030));
            dba.AddSql(SqlTextCatalog.ResolveString(-486870142));
            dba.AddSql(SqlTextCatalog.ResolveString(-486870145));
            dba.AddSql(SqlTextCatalog.ResolveString(-486816103));
            // The second formatting value comes from the instance's IdSeleccionado rather than a
            // parameter, so the result also depends on the current selection.
            dba.FormatSql(new object[] { sqlFormatter.ToSql((object)pId), sqlFormatter.ToSql((object)IdSeleccionado) });

            System.Data.DataTable tb = dba.SqlSelectDT();
            // The table is renamed after loading, so code that looks the table up by name gets the
            // catalog name rather than whatever the query produced.
            tb.TableName = SqlTextCatalog.ResolveString(-486870259);
            return tb;
        }

        private System.Data.DataRow FirstRow(string pKey)
        {
            IDbAccess dba = GetDbAccess(false);

            // Any failure returns null, including an empty result, where Rows[0] throws
            // IndexOutOfRangeException. Callers must check for null.
            try
            {
                return dba.SqlSelectDT(SqlTextCatalog.ResolveString(-486916650) + sqlFormatter.ToSql(pKey)).Rows[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The background load is wrapped with TimeoutAfter(10000). pConTimeOut chooses who handles
        /// a failure.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Data.DataTable> DePaginaSeleccionada(DateTime pFecha1, DateTime pFecha2, ParamCaducidades pParams, bool pConTimeOut = false)
        {
            try
            {
                System.Data.DataTable tb;
                tb = await System.Threading.Tasks.Task.Run(() =>
                {
                    return DePaginaSeleccionada_1Vez(pFecha1, pFecha2, pParams);
                }).TimeoutAfter(10000);

                return tb;
            }
            catch (Exception e)
            {
                // When pConTimeOut is true, the caught exception is rethrown to the caller and is
                // not dispatched. When it is false, the usual dispatch-then-empty-exception path
                // runs.
                if (pConTimeOut)
                {
                    throw e;
                }
                else
                {
                    ExcepcionesDespachador.Despacha(e);
                    throw new Exception(string.Empty);
                }

            }
        }

        /// <summary>
        /// Forwards the six filter arguments unchanged to DePaginaSeleccionadaTodos_1Vez on a pool
        /// thread. Unlike DePaginaSeleccionada, no timeout is applied.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Data.DataTable> DePaginaSeleccionadaTodos(DateTime pFecha1, DateTime pFecha2, object pBuscarRango, object pBuscarEmpleado, object pIdEmpresaVisor, object pIdCentro)
        {
            try
            {
                System.Data.DataTable tb;
                tb = await System.Threading.Tasks.Task.Run(() =>
                {
                    return DePaginaSeleccionadaTodos_1Vez(pFecha1, pFecha2, pBuscarRango, pBuscarEmpleado, pIdEmpresaVisor, pIdCentro);
                });

                return tb;
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async System.Threading.Tasks.Task<System.Data.DataTable> GetPagedList(int pMaxRows)
        {
            try
            {
                System.Data.DataTable tb;
                tb = await System.Threading.Tasks.Task.Run(() =>
                {
                    return Execute(pMaxRows);
                });

                return tb;
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async System.Threading.Tasks.Task<System.Data.DataTable> getfichajesSeleccionado(bool trabajador, bool incidencia, bool huella, System.Guid pIdEmpresaVisor, System.Guid pIdCentro, bool pConVacio)
        {
            try
            {
                System.Data.DataTable tb;
                tb = await System.Threading.Tasks.Task.Run(() =>
                {
                    return getfichajesSeleccionado_1Vez(trabajador, incidencia, huella, pIdEmpresaVisor, pIdCentro, pConVacio);
                });

                return tb;
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Passes the instance's IdSeleccionado to getTelefonosSeleccionado. There is no try/catch
        /// here, so any exception from that call reaches this method's caller.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Data.DataTable> getTelefonosSeleccionado_Old()
        {
            System.Data.DataTable tb;
            tb = await getTelefonosSeleccionado(IdSeleccionado);

            return tb;
        }

        private System.Data.DataTable DateRangeRows(DateTime pFecha, System.Guid pId, System.Guid pOtroId)
        {
            IDbAccess dba = GetDbAccess(false);

            dba.AddSql(SqlTextCatalog.ResolveString(-486852459));
            dba.AddSql(SqlTextCatalog.ResolveString(-486852201));
            dba.AddSql(SqlTextCatalog.ResolveString(-486810049));
            dba.AddSql(SqlTextCatalog.ResolveString(-486852285));
            dba.AddSql(SqlTextCatalog.ResolveString(-486852327));
            dba.AddSql(SqlTextCatalog.ResolveString(-486852311));
            dba.AddSql(SqlTextCatalog.ResolveString(-486851871));
            dba.AddSql(SqlTextCatalog.ResolveString(-486852012));
            dba.AddSql(SqlTextCatalog.ResolveString(-486852047));
            dba.AddSql(SqlTextCatalog.ResolveString(-486851618));
            dba.AddSql(SqlTextCatalog.ResolveString(-486851689));
            dba.AddSql(SqlTextCatalog.ResolveString(-486851667));
            dba.AddSql(SqlTextCatalog.ResolveString(-486851715));
            dba.AddSql(SqlTextCatalog.ResolveString(-486851788));
            dba.AddSql(SqlTextCatalog.ResolveString(-486851335));
            // When pOtroId is Guid.Empty, the third formatting value is an empty string, so the
            // BuildInClause filter is left out of the query. Any other id is turned into an IN
            // clause.
            dba.FormatSql(new object[] { sqlFormatter.ToSql((object)pFecha), sqlFormatter.ToSql((object)pId), pOtroId != System.Guid.Empty ? BuildInClause(SqlTextCatalog.ResolveString(-486858155), (object)pOtroId) : string.Empty });

            return dba.SqlSelectDT();
        }

        /// <summary>
        /// Builds one query from three parts: a head chosen by pModo, a fixed middle with optional
        /// filters, and a tail chosen by pModo. A pModo outside 0–3 adds neither head nor tail
        /// fragments.
        /// </summary>
        private System.Data.DataTable DetailTable(int pModo, object pCodigo, DateTime pDesde, DateTime pHasta, object pEstado, object pTipo, object pCategoria, object pRelacionado, object pRegion, object pZona, object pSucursal, string pTexto)
        {
            IDbAccess dba = GetDbAccess(false);

            if (pModo == 0)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486890351));
                dba.AddSql(SqlTextCatalog.ResolveString(-486890104));
            }
            if (pModo == 1)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486889774));
            }
            if (pModo == 2)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486889520));
            }
            if (pModo == 3)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486885133));
            }

            dba.AddSql(SqlTextCatalog.ResolveString(-486884980));
            dba.AddSql(SqlTextCatalog.ResolveString(-486884959));
            dba.AddSql(SqlTextCatalog.ResolveString(-486848562));
            dba.AddSql(SqlTextCatalog.ResolveString(-486885002));
            dba.AddSql(SqlTextCatalog.ResolveString(-486885068));
            dba.AddSql(SqlTextCatalog.ResolveString(-486884668));
            dba.AddSql(SqlTextCatalog.ResolveString(-486884686));

            // Each optional filter is added only when its argument is not DBNull.Value. A plain
            // null counts as set, so it is still passed to sqlFormatter.ToSql.
            if (pCodigo != DBNull.Value)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486890897) + sqlFormatter.ToSql(pCodigo));
            }

            dba.AddSql(SqlTextCatalog.ResolveString(-486845085));
            // Both dates are formatted with the same catalog format string and the invariant
            // culture, so the text does not depend on the thread's regional settings.
            dba.AddSql(SqlTextCatalog.ResolveString(-486884738) + pDesde.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802665) + pHasta.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486814447));

            if (pEstado != DBNull.Value)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486890652) + sqlFormatter.ToSql(pEstado));
            }
            if (pTipo != DBNull.Value)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486844101) + sqlFormatter.ToSql(pTipo));
            }
            if (pCategoria != DBNull.Value)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486884834) + sqlFormatter.ToSql(pCategoria));
            }
            // One related value fills four fragments, two of which have a closing fragment
            // appended after the value.
            if (pRelacionado != DBNull.Value)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486884809) + sqlFormatter.ToSql(pRelacionado));
                dba.AddSql(SqlTextCatalog.ResolveString(-486843987) + sqlFormatter.ToSql(pRelacionado) + SqlTextCatalog.ResolveString(-486814078));
                dba.AddSql(SqlTextCatalog.ResolveString(-486884388) + sqlFormatter.ToSql(pRelacionado));
                dba.AddSql(SqlTextCatalog.ResolveString(-486884454) + sqlFormatter.ToSql(pRelacionado) + SqlTextCatalog.ResolveString(-486814078));
            }
            if (pRegion != DBNull.Value)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486844029) + sqlFormatter.ToSql(pRegion));
            }
            if (pZona != DBNull.Value)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486844116) + sqlFormatter.ToSql(pZona));
            }
            if (pSucursal != DBNull.Value)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486884499) + sqlFormatter.ToSql(pSucursal));
            }
            // pTexto must not be null, because its Length is read directly. Single quotes are
            // doubled before the text is placed between the two catalog fragments; for example,
            // O'Neil becomes O''Neil.
            if (pTexto.Length > 0)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486884598) + pTexto.Replace("'", "''") + SqlTextCatalog.ResolveString(-486819453));
            }

            dba.AddSql(SqlTextCatalog.ResolveString(-486884576));

            // The tail must match the head chosen at the start for the same pModo, so both
            // if-chains have to change together.
            if (pModo == 0)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486884286));
                dba.AddSql(SqlTextCatalog.ResolveString(-486883968));
            }
            if (pModo == 1)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486884075));
                dba.AddSql(SqlTextCatalog.ResolveString(-486884044));
            }
            if (pModo == 2)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486883702));
                dba.AddSql(SqlTextCatalog.ResolveString(-486883725));
            }
            if (pModo == 3)
            {
                dba.AddSql(SqlTextCatalog.ResolveString(-486883385));
                dba.AddSql(SqlTextCatalog.ResolveString(-486883489));
            }

            // After loading, the table is passed to DtCampoSoloUnaLinea with a catalog column name
            // and 1.
            System.Data.DataTable tb = dba.SqlSelectDT();
            DtCampoSoloUnaLinea(tb, SqlTextCatalog.ResolveString(-486811170), 1);
            return tb;
        }

        private System.Data.DataTable CachedTable(System.Guid pId)
        {
            IDbAccess dba = GetDbAccess(false);

            dba.AddSql(SqlTextCatalog.ResolveString(-486880910));
            dba.AddSql(SqlTextCatalog.ResolveString(-486881023));
            dba.AddSql(SqlTextCatalog.ResolveString(-486869514));
            dba.AddSql(SqlTextCatalog.ResolveString(-486880569));
            dba.AddSql(SqlTextCatalog.ResolveString(-486869695));
            dba.AddSql(SqlTextCatalog.ResolveString(-486813529));
            dba.FormatSql(new object[] { sqlFormatter.ToSql((object)pId) });

            // This query runs through SqlSelectDTCache rather than SqlSelectDT, unlike the other
            // helpers here.
            System.Data.DataTable tb = dba.SqlSelectDTCache();
            tb.TableName = SqlTextCatalog.ResolveString(-486880625);
            return tb;
        }

        private System.Data.DataTable NamedTable(string pNombre)
        {
            IDbAccess dba = GetDbAccess(false);

            dba.AddSql(SqlTextCatalog.ResolveString(-486916550));
            dba.AddSql(SqlTextCatalog.ResolveString(-486916157));
            dba.AddSql(SqlTextCatalog.ResolveString(-486916098));
            // The first value is the instance's BBDDAux and the second is pNombre with single
            // quotes doubled. Because of the null-conditional call, a null name is passed on as
            // null rather than throwing.
            dba.FormatSql(new object[] { BBDDAux, pNombre?.Replace("'", "''") });

            return dba.SqlSelectDT();
        }

        /// <summary>
        /// Runs LoadNamedTable for pNombre on a pool thread, with the same dispatch-and-throw
        /// handling.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Data.DataTable> GetNamedTable(string pNombre)
        {
            try
            {
                System.Data.DataTable tb;
                tb = await System.Threading.Tasks.Task.Run(() =>
                {
                    return LoadNamedTable(pNombre);
                });

                return tb;
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// The Guid is created before the background work starts, and the same value is passed to
        /// AddRequestParameters and returned. If AddRequestParameters throws, the Guid is never
        /// returned.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Guid> NuevoTicket(System.Guid pId, SolicitudPruebaAptitudRequest xmlDoc, bool pOpcion1, bool pOpcion2, object pIdProfesor, object pValor, System.Guid pIdCentro)
        {
            try
            {
                System.Guid ticket = System.Guid.NewGuid();

                await System.Threading.Tasks.Task.Run(() =>
                {
                    AddRequestParameters(ticket, pId, xmlDoc, pOpcion1, pOpcion2, pIdProfesor, pValor, pIdCentro);
                });

                return ticket;
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Runs Load with pIndice on a pool thread, with the same dispatch-and-throw handling as
        /// the other wrappers.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Data.DataTable> GetIndexedTable(int pIndice)
        {
            try
            {
                System.Data.DataTable tb;
                tb = await System.Threading.Tasks.Task.Run(() =>
                {
                    return Load(pIndice);
                });

                return tb;
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }
    }
}
