/*
 * Builds and runs read queries for the partial dbAccess class, each inside Task.Run on a fresh
 * IDbAccess from CreateDbAccess(false). The SQL text is assembled by appending fragments resolved
 * from SqlTextCatalog, with values formatted through sqlFormatter, and optional fragments are
 * added only when their argument passes a check. Permisos differs: it keeps its source table in
 * the db cache and returns a copy made for each call, with a boolean column marking the
 * permissions named in a comma-separated list. Every method sends a failure to
 * ExcepcionesDespachador.Despacha and then throws a new Exception with an empty message, so the
 * caller's await still fails.
 */
using Dal;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region DAL

        #region Consultas

        /// <summary>
        /// The first call reads through TuAutoescuelaReader and caches a copy, and later calls copy
        /// the cached table, so the returned table can be changed freely. Each row's catalog-named
        /// column, trimmed, is looked up in the comma-split login. The list entries are not
        /// trimmed, so "A,B" matches rows "A" and "B" but "A, B" matches only "A".
        /// </summary>
        public async Task<DataTable> Permisos(string login)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    IDbAccess db = CreateDbAccess(false);
                    DataTable dt = db.GetCacheDataTable(SqlTextCatalog.ResolveString(-486880608));

                    if (dt == null)
                    {
                        dt = await new TuAutoescuelaReader(this).Permisos();
                        // Copying in both branches keeps the cached instance unchanged; without
                        // the copy, a second call's Columns.Add below would find the column name
                        // already present and throw.
                        db.AddCacheDataTable(SqlTextCatalog.ResolveString(-486880608), dt.Copy(), false);
                    }
                    else
                    {
                        dt = dt.Copy();
                    }

                    // Assigning the primary key fails if the first column holds duplicate or null
                    // values.
                    dt.PrimaryKey = new DataColumn[] { dt.Columns[0] };
                    DtCampoSoloUnaLinea(dt, SqlTextCatalog.ResolveString(-486829578), 1);
                    dt.Columns.Add(SqlTextCatalog.ResolveString(-486891760), typeof(bool));

                    var perms = login.Split(',').ToList();

                    foreach (DataRow row in dt.Rows)
                    {
                        row[SqlTextCatalog.ResolveString(-486891760)] = perms.Contains(row[SqlTextCatalog.ResolveString(-486880701)].ToString().Trim());
                    }

                    return dt;
                });
            }
            catch (Exception ex)
            {
                // Despacha receives the original exception, and the rethrow keeps the awaiting
                // caller from getting a result.
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// The tipo filter is always appended. filtroTipo is added only when it is zero or
        /// positive, busqueda only from three characters on, and fechaContrato only when it is not
        /// null, where it feeds two fragments. For example, filtroTipo -1 with busqueda "ab" leaves
        /// only the tipo filter.
        /// </summary>
        public async Task<DataTable> Clientes(int tipo, int filtroTipo, string busqueda, object fechaContrato = null)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);

                    db.AddSql(SqlTextCatalog.ResolveString(-486882343));

                    db.AddSql(SqlTextCatalog.ResolveString(-486916178));
                    db.AddSql(SqlTextCatalog.ResolveString(-486916279) + tipo.ToString());

                    if (filtroTipo >= 0)
                        db.AddSql(SqlTextCatalog.ResolveString(-486916249) + filtroTipo.ToString());

                    if (busqueda.ToString().Length >= 3)
                    {
                        // Normalization happens after the length check, so the three-character
                        // threshold applies to the raw text.
                        busqueda = sqlFormatter.NombreNormalizado(busqueda, true);
                        db.AddSql(SqlTextCatalog.ResolveString(-486916328) + busqueda
                            + SqlTextCatalog.ResolveString(-486916311) + busqueda + SqlTextCatalog.ResolveString(-486919947));
                    }

                    if (fechaContrato != null)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486919965) + sqlFormatter.ToSql(fechaContrato));
                        db.AddSql(SqlTextCatalog.ResolveString(-486920044) + sqlFormatter.ToSql(fechaContrato) + SqlTextCatalog.ResolveString(-486814078));
                    }

                    db.AddSql(SqlTextCatalog.ResolveString(-486920094));

                    DataTable dt = db.SqlSelectDT();
                    DtCampoSoloUnaLinea(dt, SqlTextCatalog.ResolveString(-486920167), 1);

                    return dt;
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> DatosEntreFechas(DateTime fechaHasta, DateTime fechaDesde)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);

                    // Moves the upper bound to 23:59:59 so rows from the whole last day fall in
                    // range. This expects fechaHasta at midnight, because any existing time part
                    // is added onto, so 12:00 becomes 11:59:59 the next day.
                    fechaHasta = fechaHasta.AddHours(23).AddMinutes(59).AddSeconds(59);

                    db.AddSql(SqlTextCatalog.ResolveString(-486887179) + sqlFormatter.ToSql(fechaDesde)
                        + SqlTextCatalog.ResolveString(-486824558) + sqlFormatter.ToSql(fechaHasta)
                        + SqlTextCatalog.ResolveString(-486819453));

                    return db.SqlSelectDTCache();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> ConsultaCacheada(bool primerFiltro, bool segundoFiltro)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);

                    db.AddSql(SqlTextCatalog.ResolveString(-486885952));

                    // Both optional fragments go in a fixed order between the leading fragment and
                    // the two trailing ones, which gives four possible SQL texts.
                    if (primerFiltro)
                        db.AddSql(SqlTextCatalog.ResolveString(-486886010));

                    if (segundoFiltro)
                        db.AddSql(SqlTextCatalog.ResolveString(-486885981));

                    db.AddSql(SqlTextCatalog.ResolveString(-486886050));
                    db.AddSql(SqlTextCatalog.ResolveString(-486886025));

                    return db.SqlSelectDTCache();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> DatosDesdeCodigo(int codigoMinimo)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);

                    db.AddSql(SqlTextCatalog.ResolveString(-486816090));
                    db.AddSql(SqlTextCatalog.ResolveString(-486883268));

                    // A negative codigoMinimo drops the condition entirely, while zero still adds
                    // it.
                    if (codigoMinimo >= 0)
                        db.AddSql(SqlTextCatalog.ResolveString(-486882866) + codigoMinimo.ToString());

                    db.AddSql(SqlTextCatalog.ResolveString(-486882842));

                    return db.SqlSelectDT();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Returns the single field as text formatted with the invariant culture, so the output
        /// does not depend on the thread's culture. When the result is null or DBNull, it returns a
        /// fixed catalog string instead.
        /// </summary>
        public async Task<string> UltimaFecha(Guid codigo, bool filtrar, object codFiltro)
        {
            try
            {
                return await Task.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);
                    object retorno = null;

                    db.AddSql(SqlTextCatalog.ResolveString(-486919559));
                    db.AddSql(SqlTextCatalog.ResolveString(-486808774));
                    db.AddSql(SqlTextCatalog.ResolveString(-486919656) + sqlFormatter.ToSql(codigo));

                    if (filtrar)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486919196));

                        // When codFiltro is not null it must hold a boxed Guid, or the cast
                        // throws. An empty Guid adds no condition.
                        if (codFiltro != null && (Guid)codFiltro != Guid.Empty)
                            db.AddSql(SqlTextCatalog.ResolveString(-486919293) + sqlFormatter.ToSql(codFiltro));
                    }

                    retorno = db.SqlOneField();

                    if (sqlFormatter.IsNullOrDbNull(retorno))
                        return SqlTextCatalog.ResolveString(-486859597);

                    // A non-null result is expected to be a DateTime; any other type makes the
                    // cast throw.
                    return ((DateTime)retorno).ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture);
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        #endregion

        #endregion
    }
}
