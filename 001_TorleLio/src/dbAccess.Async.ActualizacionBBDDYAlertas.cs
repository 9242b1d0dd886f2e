/*
 * Exposes the data-access class's synchronous loaders as awaitable methods and builds SQL for
 * several lookups and updates. Most public async methods run a private synchronous loader on the
 * thread pool with Task.Run. If the loader fails, they pass the exception to
 * ExcepcionesDespachador.Despacha and throw a new exception with an empty message. Each query gets
 * its connection from Access2(false), assembles text from SqlTextCatalog fragments, and renders
 * values through sqlFormatter.ToSql. HayActualizacionBBDD checks a database's GalConfig row before
 * asking the web service whether an update exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using TorleLio.WS;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        public async Task<DataTable> GetCachedTableAsync(bool includeHistory)
        {
            // The loader runs on a pool thread, so any exception it throws surfaces at this await
            // and is caught below. The caller never sees the original exception, only a new one
            // with an empty message.
            try
            {
                return await Task.Run(() => LoadCachedTable(includeHistory));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DateTime> GetFechaAsync(Guid id, bool flag, object parameter)
        {
            try
            {
                return await Task.Run(() => Execute(id, flag, parameter));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// A null or DBNull filter leaves its clause out of the query entirely. keyValue always
        /// fills the placeholder in the assembled text through FormatSql.
        /// </summary>
        private DataTable LoadTable(object firstFilter, object secondFilter, object keyValue)
        {
            IDbAccess db = Access2(false);
            string sql = SqlTextCatalog.ResolveString(-486810836);
            if (firstFilter != DBNull.Value && firstFilter != null)
            {
                sql = string.Concat(sql, SqlTextCatalog.ResolveString(-486810779), sqlFormatter.ToSql(firstFilter));
            }
            if (secondFilter != DBNull.Value && secondFilter != null)
            {
                sql = string.Concat(sql, SqlTextCatalog.ResolveString(-486810849), sqlFormatter.ToSql(secondFilter));
            }
            sql += SqlTextCatalog.ResolveString(-486810581);
            db.AddSql(sql);
            db.FormatSql(new object[] { sqlFormatter.ToSql(keyValue) });
            return db.SqlSelectDT();
        }

        /// <summary>
        /// The handle returned by Access2 is discarded; the answer comes only from ExisteId.
        /// </summary>
        private bool Exists(Guid id)
        {
            Access2(false);
            return ExisteId(id);
        }

        /// <summary>
        /// Both comparisons take parentId. The extra clauses for childId are added only when level
        /// equals 2.
        /// </summary>
        private DataTable LoadDistinctRows(Guid id, Guid parentId, int level, Guid childId)
        {
            IDbAccess db = Access2(false);
            string sql = string.Concat(new string[]
            {
                SqlTextCatalog.ResolveString(-486874467), sqlFormatter.ToSql(id),
                SqlTextCatalog.ResolveString(-486874205), sqlFormatter.ToSql(parentId),
                SqlTextCatalog.ResolveString(-486874302), sqlFormatter.ToSql(parentId)
            });
            if (level == 2)
            {
                sql = string.Concat(new string[]
                {
                    sql, SqlTextCatalog.ResolveString(-486873985), sqlFormatter.ToSql(parentId),
                    SqlTextCatalog.ResolveString(-486873754), sqlFormatter.ToSql(childId)
                });
            }
            sql += SqlTextCatalog.ResolveString(-486873851);
            db.AddSql(sql);
            DataTable dt = db.SqlSelectDT();
            // Keeps the first row seen for each Guid in column 0 and marks later rows with the
            // same Guid as deleted. For example, Guids A, B, A keep rows one and two. This runs
            // before the columns are removed, because row[0] must still be the key column.
            List<Guid> vistos = new List<Guid>();
            foreach (DataRow row in dt.Rows)
            {
                if (vistos.Contains((Guid)row[0]))
                {
                    row.Delete();
                }
                else
                {
                    vistos.Add((Guid)row[0]);
                }
            }
            dt.Columns.Remove(SqlTextCatalog.ResolveString(-486873811));
            dt.Columns.Remove(SqlTextCatalog.ResolveString(-486873378));
            // Commits the deletions so the rows marked above drop out of the returned table.
            dt.AcceptChanges();
            return dt;
        }

        /// <summary>
        /// Does nothing when the lookup finds no row. Otherwise it updates the row whose key column
        /// matches the first Guid returned.
        /// </summary>
        private void UpdateRecord(string tableName)
        {
            IDbAccess db = Access2(false);
            // Needs at least one row describing tableName in the system table. The field name read
            // here must be at least three characters long, because Substring(0, 3) throws
            // otherwise.
            string campo = SelectSystemTable(tableName).Rows[0][SqlTextCatalog.ResolveString(-486921577)].ToString();
            // The parameter name and the relation column share the field's first three characters.
            // For example, a field "CodX" gives the prefix "Cod" to both.
            string paramName = string.Concat(campo.Substring(0, 3), SqlTextCatalog.ResolveString(-486807085));
            string campoRelacion = string.Concat(campo.Substring(0, 3), SqlTextCatalog.ResolveString(-486921633));
            DataTable dt = db.SqlSelectDT(string.Concat(new string[]
            {
                SqlTextCatalog.ResolveString(-486921408), campo,
                SqlTextCatalog.ResolveString(-486921356), tableName,
                SqlTextCatalog.ResolveString(-486817060), campo,
                SqlTextCatalog.ResolveString(-486921369), IdSeleccionado.ToString(),
                SqlTextCatalog.ResolveString(-486921364), campoRelacion,
                SqlTextCatalog.ResolveString(-486921471)
            }));
            if (dt.Rows.Count < 1)
            {
                return;
            }
            Guid id = (Guid)dt.Rows[0][0];
            // The parameter is registered on the same handle before SqlUpdate runs, so the update
            // carries the value true.
            db.AddParam(paramName, true);
            db.SqlUpdate(tableName, string.Concat(campo, SqlTextCatalog.ResolveString(-486921382), id.ToString(), SqlTextCatalog.ResolveString(-486921978)));
        }

        public async Task<int> RunReportAsync(bool includeAll, object filter, DateTime startDate, DateTime endDate, object clientFilter, object vehicleFilter, object invoiceFilter, object paymentFilter, bool isDetailed, EventHandler completed, object tag)
        {
            try
            {
                return await Task.Run(() => RunAsync(includeAll, filter, startDate, endDate, clientFilter, vehicleFilter, invoiceFilter, paymentFilter, isDetailed, completed, tag));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetByIdAsync(Guid id)
        {
            try
            {
                return await Task.Run(() => Load(id));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetAutoescuelaAsync()
        {
            try
            {
                return await Task.Run(() => LoadAutoescuela());
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetActiveTableAsync(bool includeExtra)
        {
            try
            {
                return await Task.Run(() => SelectCached(includeExtra));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Delegates to the per-record overload, using whichever record IdSeleccionado currently
        /// points at.
        /// </summary>
        public async Task<DataTable> getRedesSociales()
        {
            return await getRedesSocialesSeleccionado(IdSeleccionado);
        }

        /// <summary>
        /// Wraps a name in square brackets and doubles any closing bracket inside it, so the name
        /// stays one identifier. For example, "a]b" becomes "[a]]b]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// campo[0] holds the column name. The value counts as empty when it is DBNull or its
        /// string form is empty.
        /// </summary>
        private static bool IsEmptyValue(DataRow row, object[] campo)
        {
            return row[campo[0].ToString()] == DBNull.Value || string.IsNullOrEmpty(row[campo[0].ToString()].ToString());
        }

        /// <summary>
        /// campo[1] fills the message format, and campo[2] must be a boxed bool or the cast throws.
        /// The alert blocks only when both blocking and campo[2] are true.
        /// </summary>
        private static AlertaRelacion CreateAlert(bool blocking, string messageFormat, object[] campo)
        {
            return new AlertaRelacion()
            {
                Bloquea = blocking && (bool)campo[2],
                FaltanDetalleAlumno = true,
                Mensaje = string.Format(messageFormat, campo[1])
            };
        }

        private DataTable LoadDetails(Guid id)
        {
            IDbAccess db = Access2(false);
            db.AddSql(SqlTextCatalog.ResolveString(-486849470));
            db.AddSql(SqlTextCatalog.ResolveString(-486849488));
            db.AddSql(SqlTextCatalog.ResolveString(-486849493));
            db.AddSql(SqlTextCatalog.ResolveString(-486849133));
            // The four fragments above form one statement, whose placeholder receives the
            // formatted id.
            db.FormatSql(new object[] { sqlFormatter.ToSql(id) });
            DataTable dt = db.SqlSelectDT();
            // Gives the result a fixed table name, so it can be found by name if it is placed in a
            // DataSet.
            dt.TableName = SqlTextCatalog.ResolveString(-486849143);
            return dt;
        }

        private DataTable LoadByKey(bool includeInactive, Guid id, string code)
        {
            IDbAccess db = Access2(false);
            string sql = SqlTextCatalog.ResolveString(-486867839);
            // When includeInactive is set, an extra fragment is inserted before the closing
            // fragment. Both forms then take id and code as their two format arguments, in that
            // order.
            if (includeInactive)
            {
                sql += SqlTextCatalog.ResolveString(-486867757);
            }
            sql += SqlTextCatalog.ResolveString(-486867470);
            db.AddSql(sql);
            db.FormatSql(new object[] { sqlFormatter.ToSql(id), sqlFormatter.ToSql(code) });
            return db.SqlSelectDT();
        }

        private DataTable RunSystemQuery(string query)
        {
            IDbAccess db = Access2(false);
            try
            {
                // System access stays enabled only for this one select. The finally block switches
                // it off again even when the query throws.
                db.SystemAccess = true;
                return db.SqlSelectDT(query);
            }
            finally
            {
                db.SystemAccess = false;
            }
        }

        public async Task<DataTable> GetDefaultTableAsync()
        {
            try
            {
                return await Task.Run(() => LoadDefaultTable());
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async Task<HayActualizacionBBDDRespuesta> HayActualizacionBBDD(string BBDD)
        {
            IDbAccess db = Access2(false);
            string baseDatos = BBDD;
            // Strips a trailing "256" before the name is used in SQL. For example, "Base256"
            // queries "Base", while GetInfoVersionBBDD still receives the full "Base256".
            if (BBDD.EndsWith("256"))
            {
                baseDatos = BBDD.Substring(0, BBDD.Length - 3);
            }
            // The database name is bracket-quoted by QuoteIdentifier, because it is placed
            // directly into the three-part table name.
            string sql = string.Format("Select Id, LastSync, fechamodi from {0}.dbo.GalConfig where GLOBAL = 'E' and cenex='N'", QuoteIdentifier(baseDatos));
            DataTable galconfig = db.SqlSelectDT(sql);
            // Assumes the filtered GalConfig query returns at least one row. With none, Rows[0]
            // throws.
            DataRow DrGalConfig = galconfig.Rows[0];

            // The web service is consulted only when both columns hold values. If either is
            // DBNull, the method answers RestaurarBBDD without calling out.
            if (DrGalConfig[SqlTextCatalog.ResolveString(-486926798)] != DBNull.Value && DrGalConfig[SqlTextCatalog.ResolveString(-486808403)] != DBNull.Value)
            {
                InfoVersionBBDD infoVersionBbdd = GetInfoVersionBBDD(BBDD);
                // Unlike the other async methods, a failure here is not sent to the dispatcher.
                // The exception reaches the caller unchanged.
                return await BaseWS.WS.HayActualizacionBBDDAsync(infoVersionBbdd);
            }
            else
            {
                return WS.HayActualizacionBBDDRespuesta.RestaurarBBDD;
            }
        }

        public async Task<DataSet> GetReportDataSetAsync(bool includeDeleted, object filterA, bool includeAll, object filterB, DateTime fromDate, DateTime toDate, object filterC, object filterD, object filterE, object filterF, object filterG, object filterH, object filterI, object filterJ, object filterK, object filterL, bool flagA, bool flagB, object filterM, object filterN)
        {
            try
            {
                // All twenty arguments are passed positionally to BuildReport, so their order here
                // must match that method's signature.
                return await Task.Run(() => BuildReport(includeDeleted, filterA, includeAll, filterB, fromDate, toDate, filterC, filterD, filterE, filterF, filterG, filterH, filterI, filterJ, filterK, filterL, flagA, flagB, filterM, filterN));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetCachedResultsAsync(bool includeExtra)
        {
            try
            {
                return await Task.Run(() => LoadCachedResults(includeExtra));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }
    }
}
