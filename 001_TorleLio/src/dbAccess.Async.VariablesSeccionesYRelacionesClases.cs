/*
 * Adds asynchronous data-access methods to the partial dbAccess class, each running synchronous
 * database work on a thread-pool task through Task.Run. Several build SQL through an IDbAccess
 * from CreateSqlAccess(false). They append text fragments that SqlTextCatalog resolves by number,
 * plus values rendered by sqlFormatter, then run the text as a DataTable select or a non-query.
 * Others only wrap synchronous members of the same class. Most catch any failure, pass it to
 * ExcepcionesDespachador.Despacha and then throw a new Exception with an empty message, so callers
 * get that replacement instead of the original exception.
 */
using Dal;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        public async Task<DataTable> GetVariablesAsync()
        {
            // The await sits inside the try, so an exception thrown by GetVariables on the worker
            // thread is rethrown at the await and caught below.
            try
            {
                return await Task.Run(() => this.GetVariables());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                // Reached only if Despacha returns; the replacement carries no message and no
                // inner exception, so details of the failure are only available through the
                // dispatcher.
                throw new Exception(string.Empty);
            }

        }

        public async Task<object> getSeccionAgrupacionesAsync(bool usa_id_agrupacion)
        {
            try
            {
                return await Task.Run<object>(() =>
                {
                    // The value returned by CreateSqlAccess is not kept here; the call completes
                    // on the worker thread before delegating to getSeccionAgrupacionesNoAsync.
                    this.CreateSqlAccess(false);
                    return this.getSeccionAgrupacionesNoAsync(usa_id_agrupacion);
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetListadoFechasAsync(DateTime dDesde, DateTime dHasta, object pFiltro1, object pFiltro2, object pFiltro3)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = this.CreateSqlAccess(false);
                    // One catalog format string is used for both bounds, and InvariantCulture
                    // keeps the rendered dates independent of the thread's culture settings.
                    string formatoFecha = SqlTextCatalog.ResolveString(-486824852);
                    db.AddSql(SqlTextCatalog.ResolveString(-486840945));
                    db.AddSql(SqlTextCatalog.ResolveString(-486840430)
                        + dDesde.ToString(formatoFecha, CultureInfo.InvariantCulture)
                        + SqlTextCatalog.ResolveString(-486810757)
                        + dHasta.ToString(formatoFecha, CultureInfo.InvariantCulture)
                        + SqlTextCatalog.ResolveString(-486814447));
                    // Only DBNull.Value skips this filter; a null pFiltro1 is not DBNull, so it
                    // still reaches sqlFormatter.ToSql. The same check applies to pFiltro2.
                    if (pFiltro1 != DBNull.Value)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486860983) + this.sqlFormatter.ToSql(pFiltro1));
                        // pFiltro1 is formatted twice, once into each of two separate fragments,
                        // so both clauses receive the same value.
                        db.AddSql(SqlTextCatalog.ResolveString(-486860931) + this.sqlFormatter.ToSql(pFiltro1) + SqlTextCatalog.ResolveString(-486814078));
                    }
                    if (pFiltro2 != DBNull.Value)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486840412) + this.sqlFormatter.ToSql(pFiltro2));
                    }
                    // Unlike the first two filters, pFiltro3 is skipped for both null and
                    // DBNull.Value.
                    if (pFiltro3 != null && pFiltro3 != DBNull.Value)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486840483) + this.sqlFormatter.ToSql(pFiltro3));
                    }
                    db.AddSql(SqlTextCatalog.ResolveString(-486840458));
                    DataTable dt = db.SqlSelectDT();
                    // The table passes through TrataDNIs before it is returned, so callers receive
                    // it after that processing.
                    this.TrataDNIs(dt);
                    return dt;
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetTablaCacheAsync(bool incluirBajas)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = this.CreateSqlAccess(false);
                    db.AddSql(SqlTextCatalog.ResolveString(-486893870));
                    // The optional fragment sits between the fixed head and tail, so incluirBajas
                    // only changes the middle of the statement.
                    if (incluirBajas)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486893828));
                    }
                    db.AddSql(SqlTextCatalog.ResolveString(-486893927));
                    return db.SqlSelectDTCache();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<int> setNumeracionesAsync(Guid id_clase_registro, Guid idDpto)
        {
            try
            {
                return await Task.Run(() => this.setNumeraciones(id_clase_registro, idDpto));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }

        }

        public async Task<DataTable> GetRegistrosRelacionadosAsync(DateTime dDesde, DateTime dHasta, object pFiltro1, object pFiltro2, object pFiltro3, object pFiltro4)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = this.CreateSqlAccess(false);
                    string formatoFecha = SqlTextCatalog.ResolveString(-486824852);
                    // The lookup table is loaded first, with its own query, and is used below to
                    // map each record to the table details for its per-record subquery.
                    DataTable dtTablas = db.SqlSelectDT(SqlTextCatalog.ResolveString(-486814223));
                    db.AddSql(SqlTextCatalog.ResolveString(-486814315));
                    db.AddSql(SqlTextCatalog.ResolveString(-486814297));
                    db.AddSql(SqlTextCatalog.ResolveString(-486814351)
                        + dDesde.ToString(formatoFecha, CultureInfo.InvariantCulture)
                        + SqlTextCatalog.ResolveString(-486802665)
                        + dHasta.ToString(formatoFecha, CultureInfo.InvariantCulture)
                        + SqlTextCatalog.ResolveString(-486814447));
                    if (pFiltro1 != DBNull.Value)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486814461) + this.sqlFormatter.ToSql(pFiltro1));
                        db.AddSql(SqlTextCatalog.ResolveString(-486814412) + this.sqlFormatter.ToSql(pFiltro1) + SqlTextCatalog.ResolveString(-486814078));
                    }
                    if (pFiltro2 != DBNull.Value)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486814071) + this.sqlFormatter.ToSql(pFiltro2));
                    }
                    // Here pFiltro3 and pFiltro4 are tested only against null, so a DBNull.Value
                    // argument is still formatted and appended.
                    if (pFiltro3 != null)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486814045) + this.sqlFormatter.ToSql(pFiltro3));
                    }
                    if (pFiltro4 != null)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486814123) + this.sqlFormatter.ToSql(pFiltro4));
                    }
                    db.AddSql(SqlTextCatalog.ResolveString(-486814132));
                    DataTable dtRegistros = db.SqlSelectDT();

                    StringBuilder consulta = new StringBuilder();
                    foreach (DataRow registro in dtRegistros.Rows)
                    {
                        // DataTable.Select uses a filter expression built from a column of the
                        // current record; records with no matching lookup row add nothing to the
                        // query.
                        DataRow[] tablas = dtTablas.Select(SqlTextCatalog.ResolveString(-486814108) + registro[SqlTextCatalog.ResolveString(-486814181)]?.ToString() + SqlTextCatalog.ResolveString(-486824904));
                        if (tablas.Length == 0)
                        {
                            continue;
                        }
                        DataRow tabla = tablas[0];
                        // This cast throws if the id column holds DBNull or a value of another
                        // type; the exception ends in the catch block below.
                        Guid idRegistro = (Guid)registro[SqlTextCatalog.ResolveString(-486814204)];
                        // The separator goes in only once consulta already holds text, so for
                        // three matched records the query gets two separators, none before the
                        // first fragment.
                        if (consulta.ToString() != string.Empty)
                        {
                            consulta.AppendLine(SqlTextCatalog.ResolveString(-486808233));
                        }
                        consulta.Append(SqlTextCatalog.ResolveString(-486814160));
                        consulta.Append(SqlTextCatalog.ResolveString(-486813803));
                        // Table and column names come from the matched lookup row and are
                        // concatenated straight into the SQL text; only the record id on the last
                        // appended line goes through sqlFormatter.
                        consulta.Append(tabla[SqlTextCatalog.ResolveString(-486814665)]?.ToString() + SqlTextCatalog.ResolveString(-486825110) + tabla[SqlTextCatalog.ResolveString(-486814693)]?.ToString() + SqlTextCatalog.ResolveString(-486813763));
                        consulta.Append(SqlTextCatalog.ResolveString(-486813845) + tabla[SqlTextCatalog.ResolveString(-486814665)]?.ToString() + SqlTextCatalog.ResolveString(-486813927) + tabla[SqlTextCatalog.ResolveString(-486814254)]?.ToString() + SqlTextCatalog.ResolveString(-486813946));
                        consulta.Append(SqlTextCatalog.ResolveString(-486813894));
                        consulta.AppendLine(SqlTextCatalog.ResolveString(-486817552) + this.sqlFormatter.ToSql(idRegistro));
                    }

                    // When no record matched a lookup row, a fixed catalog query runs instead, so
                    // the caller still receives a DataTable.
                    if (consulta.ToString() == string.Empty)
                    {
                        return db.SqlSelectDT(SqlTextCatalog.ResolveString(-486817558));
                    }
                    consulta.AppendLine(SqlTextCatalog.ResolveString(-486814132));
                    return db.SqlSelectDT(consulta.ToString());
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetRelacionesClasesTipoDocAsync(Guid tipodoc)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = this.CreateSqlAccess(false);
                    db.AddSql(SqlTextCatalog.ResolveString(-486837600));
                    // The formatted Guid is the only argument given to FormatSql, which applies it
                    // to the text added just before.
                    db.FormatSql(new object[] { this.sqlFormatter.ToSql(tipodoc) });
                    DataTable dt = db.SqlSelectDT();
                    // The result gets a fixed name from the catalog before it is returned.
                    dt.TableName = SqlTextCatalog.ResolveString(-486837273);
                    return dt;
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }

        }

        public async Task<DataTable> GetTablaCacheLimiteAsync(int limite)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = this.CreateSqlAccess(false);
                    db.AddSql(SqlTextCatalog.ResolveString(-486872517));
                    db.AddSql(SqlTextCatalog.ResolveString(-486872123));
                    // The limit is written as its plain decimal digits; for limite 50 the fragment
                    // is followed by "50".
                    db.AddSql(SqlTextCatalog.ResolveString(-486872091) + limite.ToString());
                    db.AddSql(SqlTextCatalog.ResolveString(-486872137));
                    return db.SqlSelectDTCache();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<int> BorrarPorIdAsync(Guid id)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = this.CreateSqlAccess(false);
                    // The id is rendered with Guid.ToString() (the 8-4-4-4-12 hex form) between
                    // two catalog fragments rather than through sqlFormatter, and the method
                    // returns whatever SqlExecNonQuery reports.
                    return db.SqlExecNonQuery(SqlTextCatalog.ResolveString(-486921861) + id.ToString() + SqlTextCatalog.ResolveString(-486921978));
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetRelacionesClasesAsync()
        {
            try
            {
                return await Task.Run(() => this.GetRelacionesClases());
            }
            catch (Exception ex)
            {
                // Unlike most methods here, this one skips the dispatcher and throws the caught
                // exception object again.
                throw ex;
            }

        }

        public async Task<DataTable> GetRelacionesClasesSeleccionadoAsync()
        {
            // IdSeleccionado is read when this method is called, and there is no try block, so any
            // failure from GetRelacionesClasesSeleccionado reaches the caller unchanged.
            return await GetRelacionesClasesSeleccionado(this.IdSeleccionado);
        }

        public async Task<DataTable> getSeccionAgrupacionesNoAsync(bool usa_id_agrupacion)
        {
            try
            {
                // Same pattern as GetVariablesAsync: the synchronous getSeccionAgrupacionesNo runs
                // on a worker thread and its DataTable is returned once it completes.
                return await Task.Run(() => this.getSeccionAgrupacionesNo(usa_id_agrupacion));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }
    }
}
