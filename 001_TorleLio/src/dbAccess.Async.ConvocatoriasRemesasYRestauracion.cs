/*
 * Runs data-access work for the partial dbAccess class. The public async methods each copy their
 * arguments into a small private helper object. They run that helper's synchronous method on the
 * thread pool with Task.Run, and route any failure through ExcepcionesDespachador. Each helper
 * borrows the owning dbAccess for a fresh IDbAccess and its sqlFormatter. It builds SQL text from
 * SqlTextCatalog entries in a fixed order, fills positional placeholders with FormatSql, and
 * returns a DataTable, a DataSet, a count or a flag. The other helpers restore a local SQL Server
 * database from backup files, number a new attempt row from the latest stored one, and retry a
 * scalar query after deadlocks.
 */
using Dal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>
        /// Probes the service with BaseWS.WS.Alive() first; if that call throws, the method returns
        /// null without querying, so callers must handle a null table as well as a loaded one.
        /// </summary>
        public async Task<DataTable> GetConvocatoriaTrazabilidadAsync()
        {
            try
            {
                BaseWS.WS.Alive();
            }
            catch
            {
                return null;
            }

            // Only reached after a successful probe; the synchronous GetConvocatoriaTrazabilidad
            // runs on a thread-pool thread so the caller's thread is not blocked.
            return await Task.Run(() => GetConvocatoriaTrazabilidad());
        }
        public async Task<DataTable> GetTiposDocumentoIdentificacionAsync(bool triple)
        {
            // The triple flag is passed to the helper as IncludeEmptyRow; all the query logic
            // lives in FlaggedQuery.LoadSettings.
            FlaggedQuery query = new FlaggedQuery { Owner = this, IncludeEmptyRow = triple };
            try
            {
                return await Task.Run(() => query.LoadSettings());
            }
            catch (Exception x)
            {
                // Every wrapper in this group reports the error to ExcepcionesDespachador first
                // and then throws a new Exception with an empty message and no inner exception, so
                // callers only learn that the call failed, not why.
                ExcepcionesDespachador.Despacha(x);
                throw new Exception(string.Empty);
            }
        }
        public async Task<DataTable> GetRemesasTitularesPendientesWebAsync(bool bCass, bool bSolsweb, DateTime desde, DateTime hasta, bool bDGT, bool bVISACAR, object estado)
        {
            // The web-facing parameter names map one to one onto the filter's neutral properties
            // (bCass to FilterByStart, bSolsweb to FilterByEnd, bDGT to IncludeStart, bVISACAR to
            // IncludeEnd, estado to FilterValue); keep this mapping when adding arguments.
            DateRangeFilter filter = new DateRangeFilter
            {
                Owner = this,
                FilterByStart = bCass,
                FilterByEnd = bSolsweb,
                StartDate = desde,
                EndDate = hasta,
                IncludeStart = bDGT,
                IncludeEnd = bVISACAR,
                FilterValue = estado
            };
            try
            {
                return await Task.Run(() => filter.BuildDateRangeTable());
            }
            catch (Exception x)
            {
                ExcepcionesDespachador.Despacha(x);
                throw new Exception(string.Empty);
            }
        }
        public async Task<DataTable> GetTablaPorIdAsync(int id)
        {
            // The id is captured in the helper before Task.Run, so the background work uses the
            // value from the time of the call.
            ItemLookup lookup = new ItemLookup { Owner = this, Id = id };
            try
            {
                return await Task.Run(() => lookup.SelectTable());
            }
            catch (Exception x)
            {
                ExcepcionesDespachador.Despacha(x);
                throw new Exception(string.Empty);
            }
        }
        public async Task<DataTable> GetTrasladosAsync(Guid identity)
        {
            // Same wrapper shape as the others: capture the Guid, run GuidQuery2.GetTransfers
            // off-thread, dispatch and rethrow an empty exception on failure.
            GuidQuery2 query = new GuidQuery2 { Owner = this, Identifier = identity };
            try
            {
                return await Task.Run(() => query.GetTransfers());
            }
            catch (Exception x)
            {
                ExcepcionesDespachador.Despacha(x);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Appends the catalog text for each id to the command, in argument order; the SQL is built
        /// by concatenation, so reordering ids changes the statement, and an empty id list adds
        /// nothing.
        /// </summary>
        private static void AddSqlLines(IDbAccess db, params int[] textIds)
        {
            foreach (int textId in textIds)
            {
                db.AddSql(SqlTextCatalog.ResolveString(textId));
            }
        }

        private sealed partial class QueryParameters
        {
            /// <summary>
            /// Builds one large query from catalog fragments in four similar blocks. Each block
            /// gets extra lines when Forced is set or FilterKey is non-null, and takes alternative
            /// lines when IsExtended is set. Enabled and Locked decide whether a block's header
            /// line gets an extra suffix. The rows are then trimmed, and the method returns a
            /// four-table DataSet.
            /// </summary>
            internal DataSet BuildReportDataSet()
            {
                DataSet dataSet = new DataSet();
                IDbAccess db = Database.CreateDbAccess(false);
                // Computed once because the same FilterKey test adds a line in all four blocks and
                // must give the same answer each time.
                bool hasFilterKey = !Database.sqlFormatter.IsNull(FilterKey);

                AddSqlLines(db, -486813601, -486813281, -486813335, -486812934, -486813007, -486813100, -486813073,
                    -486813136, -486813144, -486812706, -486812681, -486812739, -486812842);
                // When Enabled is false a second fragment is appended to this line; when true the
                // line stands alone.
                db.AddSql(SqlTextCatalog.ResolveString(-486812849) + (Enabled ? string.Empty : SqlTextCatalog.ResolveString(-486812889)));
                if (Forced)
                {
                    AddSqlLines(db, -486812477);
                }
                if (hasFilterKey)
                {
                    AddSqlLines(db, -486812424);
                }
                AddSqlLines(db, -486812522, -486812578, -486812672, -486812215, -486812234, -486812347, -486812400,
                    -486812382, -486811941, -486811957, -486812075, -486812142, -486813007, -486812118, -486811650);
                AddSqlLines(db, IsExtended ? -486811750 : -486811723);
                AddSqlLines(db, -486811740, -486811834, -486811791, -486811808);
                AddSqlLines(db, IsExtended ? -486811882 : -486811852);
                AddSqlLines(db, -486856489, -486856464, -486812842);
                // Same pattern as the Enabled line above, but driven by Locked for the second
                // block.
                db.AddSql(SqlTextCatalog.ResolveString(-486856557) + (Locked ? string.Empty : SqlTextCatalog.ResolveString(-486856587)));
                if (Forced)
                {
                    AddSqlLines(db, -486856677);
                }
                if (hasFilterKey)
                {
                    AddSqlLines(db, -486856646);
                }
                AddSqlLines(db, -486856230, -486856313, -486856371, -486812672, -486812215, -486812234, -486812347,
                    -486812400, -486856395);
                if (IsExtended)
                {
                    AddSqlLines(db, -486856408);
                }
                AddSqlLines(db, -486811941, -486856183, -486855766, -486855886, -486855451, -486855210, -486855248,
                    -486855311, -486855328, -486855392, -486854954, -486854927, -486854934, -486854978, -486855053,
                    -486855165, -486855125);
                if (Forced)
                {
                    AddSqlLines(db, -486854672);
                }
                if (hasFilterKey)
                {
                    AddSqlLines(db, -486854675);
                }
                AddSqlLines(db, -486811941, -486856183, -486854773, -486855886, -486855451, -486855210, -486811808,
                    -486854893, -486858499, -486858606, -486854954, -486854927, -486858653, -486858693, -486858292,
                    -486855165, -486858365);
                if (Forced)
                {
                    AddSqlLines(db, -486854672);
                }
                if (hasFilterKey)
                {
                    AddSqlLines(db, -486854675);
                }
                AddSqlLines(db, -486858328, -486858404);

                string dateFormat = SqlTextCatalog.ResolveString(-486824852);
                // The values are positional: their order must match the placeholders in the
                // catalog text, so inserting or moving one entry shifts every later placeholder.
                // Param1 feeds three IN clauses and Param3 three WHERE fragments. Param4 feeds one
                // WHERE fragment, plus a wrapped literal that becomes an empty string when Param4
                // is null.
                db.FormatSql(new object[]
                {
                    FromDate.ToString(dateFormat, CultureInfo.InvariantCulture),
                    EndDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486858375),
                    Database.BuildInClause(SqlTextCatalog.ResolveString(-486858391), Param1),
                    Database.BuildInClause(SqlTextCatalog.ResolveString(-486858470), Param1),
                    Database.BuildInClause(SqlTextCatalog.ResolveString(-486858483), Param1),
                    Database.sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486858439), Param2),
                    Database.sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486858454), Param3),
                    Database.sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486858021), Param3),
                    Database.sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486858034), Param3),
                    Database.sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486857990), Param4),
                    !Database.sqlFormatter.IsNull(Param4)
                        ? SqlTextCatalog.ResolveString(-486858003) + Database.sqlFormatter.ToSql(Param4) + SqlTextCatalog.ResolveString(-486819453)
                        : string.Empty,
                    Database.sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486858053), ClassFilter),
                    Database.sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486858076), CategoryFilter),
                    Database.sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486808664), Param7),
                    Database.BuildInClause(SqlTextCatalog.ResolveString(-486858155), DepartmentFilter),
                    Database.sqlFormatter.ToSql(FilterKey),
                    Database.sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486807471), Param9)
                });

                // After the query, each row has up to four columns blanked, one for each flag that
                // is off, so switched-off data never reaches the report.
                DataTable table = db.SqlSelectDT();
                table.TableName = SqlTextCatalog.ResolveString(-486858170);
                foreach (DataRow row in table.Rows)
                {
                    if (!Enabled)
                    {
                        row[SqlTextCatalog.ResolveString(-486858124)] = DBNull.Value;
                    }
                    if (!Locked)
                    {
                        row[SqlTextCatalog.ResolveString(-486858144)] = DBNull.Value;
                    }
                    if (!Inactive)
                    {
                        row[SqlTextCatalog.ResolveString(-486858131)] = DBNull.Value;
                    }
                    if (!Recursive)
                    {
                        row[SqlTextCatalog.ResolveString(-486858216)] = DBNull.Value;
                    }
                }

                // The filter is built only from the flags that are on. When all four are off it
                // stays empty and no rows are removed; otherwise every row matching the combined
                // expression is deleted.
                string filter = string.Empty;
                string separator = SqlTextCatalog.ResolveString(-486824558);
                if (Enabled)
                {
                    Database.sqlFormatter.Concatena(ref filter, SqlTextCatalog.ResolveString(-486858236), separator, true, string.Empty);
                }
                if (Locked)
                {
                    Database.sqlFormatter.Concatena(ref filter, SqlTextCatalog.ResolveString(-486858184), separator, true, string.Empty);
                }
                if (Inactive)
                {
                    Database.sqlFormatter.Concatena(ref filter, SqlTextCatalog.ResolveString(-486858195), separator, true, string.Empty);
                }
                if (Recursive)
                {
                    Database.sqlFormatter.Concatena(ref filter, SqlTextCatalog.ResolveString(-486857792), separator, true, string.Empty);
                }

                // table.Select returns a separate array, so removing rows while iterating it does
                // not disturb the enumeration the way looping over table.Rows would.
                foreach (DataRow row in filter.Length == 0 ? new DataRow[0] : table.Select(filter))
                {
                    table.Rows.Remove(row);
                }
                // Accepts the column blanking done above so the rows are left as unchanged rather
                // than modified before the summaries are built.
                table.AcceptChanges();

                // The detail table goes in first, and the three summary tables are derived from it
                // (and from Result), so they reflect the filtered rows only.
                dataSet.Tables.Add(table);
                dataSet.Tables.Add(Database.BuildCajaSummary(table, Result));
                dataSet.Tables.Add(Database.BuildTotalsRow(Result));
                dataSet.Tables.Add(Database.BuildArqueoTotals(table));
                return dataSet;
            }
        }

        /// <summary>
        /// Loads the record for one Guid and, when exactly one row comes back, keeps only the first
        /// line of one text column.
        /// </summary>
        private sealed class GuidRecordLoader
        {
            public dbAccess Database;
            public Guid Identifier;

            internal DataTable LoadSingleRecord()
            {
                DataTable table = Database.CreateDbAccess(false).SqlSelectDT(SqlTextCatalog.ResolveString(-486842805) + Database.sqlFormatter.ToSql(Identifier));
                if (table.Rows.Count == 1)
                {
                    string column = SqlTextCatalog.ResolveString(-486842382);
                    // For example "line one\nline two" becomes "line one"; with zero or several
                    // rows the table is returned untouched.
                    table.Rows[0][column] = table.Rows[0][column].ToString().Split('\n')[0];
                }
                return table;
            }
        }

        /// <summary>
        /// Loads a table for a Guid with a version number built into the SQL, using the cached
        /// select path.
        /// </summary>
        private sealed class CachedTableLoader2
        {
            public dbAccess Database;
            public int Version;
            public Guid Identifier;

            internal DataTable LoadCachedTable()
            {
                IDbAccess db = Database.CreateDbAccess(false);
                AddSqlLines(db, -486870876, -486871010, -486870572, -486870541);
                // Version is appended as its plain integer text, while the Guid is inserted later
                // through FormatSql and sqlFormatter.ToSql.
                db.AddSql(SqlTextCatalog.ResolveString(-486870599) + Version.ToString());
                AddSqlLines(db, -486870715);
                db.FormatSql(new object[] { Database.sqlFormatter.ToSql(Identifier) });
                DataTable table = db.SqlSelectDTCache();
                table.TableName = SqlTextCatalog.ResolveString(-486870659);
                return table;
            }
        }

        /// <summary>
        /// Each optional filter is skipped when it holds DBNull.Value; any other value, including a
        /// C# null, is passed to sqlFormatter.ToSql and added as a condition.
        /// </summary>
        private sealed class FilteredTableLoader
        {
            public dbAccess Database;
            public DateTime FromDate;
            public DateTime ToDate;
            public object FilterA;
            public object FilterB;
            public object FilterC;
            public object FilterD;
            public object FilterE;

            internal DataTable LoadFilteredTable()
            {
                IDbAccess db = Database.CreateDbAccess(false);
                AddSqlLines(db, -486917539, -486917158, -486917126, -486917233, -486917284, -486917266, -486917313, -486916878);
                string dateFormat = SqlTextCatalog.ResolveString(-486824852);
                // Both dates use the catalog's format string with the invariant culture, so the
                // SQL literal does not depend on the machine's regional settings.
                db.AddSql(SqlTextCatalog.ResolveString(-486916986)
                    + FromDate.ToString(dateFormat, CultureInfo.InvariantCulture)
                    + SqlTextCatalog.ResolveString(-486802665)
                    + ToDate.ToString(dateFormat, CultureInfo.InvariantCulture)
                    + SqlTextCatalog.ResolveString(-486814447));
                if (FilterA != DBNull.Value)
                {
                    // FilterA is the only filter that contributes two conditions, and both lines
                    // are added together.
                    db.AddSql(SqlTextCatalog.ResolveString(-486811026) + Database.sqlFormatter.ToSql(FilterA));
                    db.AddSql(SqlTextCatalog.ResolveString(-486811134) + Database.sqlFormatter.ToSql(FilterA) + SqlTextCatalog.ResolveString(-486814078));
                }
                if (FilterB != DBNull.Value)
                {
                    db.AddSql(SqlTextCatalog.ResolveString(-486810645) + Database.sqlFormatter.ToSql(FilterB));
                }
                if (FilterC != DBNull.Value)
                {
                    db.AddSql(SqlTextCatalog.ResolveString(-486916954) + Database.sqlFormatter.ToSql(FilterC));
                }
                if (FilterD != DBNull.Value)
                {
                    db.AddSql(SqlTextCatalog.ResolveString(-486917030) + Database.sqlFormatter.ToSql(FilterD));
                }
                if (FilterE != DBNull.Value)
                {
                    db.AddSql(SqlTextCatalog.ResolveString(-486845139) + Database.sqlFormatter.ToSql(FilterE));
                }
                AddSqlLines(db, -486917042);
                DataTable table = db.SqlSelectDT();
                // The returned table is first passed, with a catalog column name and 1, to
                // DtCampoSoloUnaLinea.
                DtCampoSoloUnaLinea(table, SqlTextCatalog.ResolveString(-486811170), 1);
                return table;
            }
        }

        /// <summary>
        /// Works out the numbering for a new attempt by writing into the caller's ResultRow from
        /// the most recent stored row for Identifier; the returned object carries only a message.
        /// </summary>
        private sealed class ConvocatoriaRelationResolver
        {
            public dbAccess Database;
            public Guid Identifier;
            public DataRow ResultRow;
            public Guid UserIdentifier;

            internal ResultadoRelaciones_ConvocatoriasDGT ResolveRelations()
            {
                ResultadoRelaciones_ConvocatoriasDGT result = new ResultadoRelaciones_ConvocatoriasDGT();
                IDbAccess db = Database.CreateDbAccess(false);
                AddSqlLines(db, -486857083, -486810049, -486857143, -486857209, -486856742, -486856713, -486856825);
                db.FormatSql(new object[] { Database.sqlFormatter.ToSql(Identifier) });
                DataTable table = db.SqlSelectDT();

                string typeColumn = SqlTextCatalog.ResolveString(-486856880);
                string callColumn = SqlTextCatalog.ResolveString(-486856881);
                string attemptColumn = SqlTextCatalog.ResolveString(-486856839);
                string firstCounterColumn = SqlTextCatalog.ResolveString(-486856853);
                string secondCounterColumn = SqlTextCatalog.ResolveString(-486856940);

                // Defaults for a first attempt: the first type text and 1 in the call, attempt and
                // both counter columns; these stand when the query returns no rows.
                ResultRow[typeColumn] = SqlTextCatalog.ResolveString(-486856889);
                ResultRow[callColumn] = 1;
                ResultRow[attemptColumn] = 1;
                ResultRow[firstCounterColumn] = 1;
                ResultRow[secondCounterColumn] = 1;
                if (table.Rows.Count == 0)
                {
                    return result;
                }

                // Only the first row is read. Null call or attempt values on it are patched to 1
                // in the loaded table (not in the database), so the integer casts below do not
                // fail.
                DataRow previous = table.Rows[0];
                if (previous[callColumn] == DBNull.Value)
                {
                    previous[callColumn] = 1;
                }
                if (previous[attemptColumn] == DBNull.Value)
                {
                    previous[attemptColumn] = 1;
                }

                // The stored user column is cast straight to Guid, so it must hold a Guid for this
                // comparison.
                bool sameUser = UserIdentifier == (Guid)previous[SqlTextCatalog.ResolveString(-486856950)];
                ResultRow[typeColumn] = sameUser ? SqlTextCatalog.ResolveString(-486856898) : SqlTextCatalog.ResolveString(-486856906);
                ResultRow[callColumn] = previous[callColumn];
                // The same user bumps the attempt; a different user keeps it. For example, the
                // same user after call 2, attempt 2 gives attempt 3. That is over 2, so the block
                // below turns it into call 3, attempt 1 with the first type text again. A
                // different user after attempt 2 keeps call 2, attempt 2.
                ResultRow[attemptColumn] = sameUser ? (int)previous[attemptColumn] + 1 : (int)previous[attemptColumn];
                if ((int)ResultRow[attemptColumn] > 2)
                {
                    ResultRow[callColumn] = (int)previous[callColumn] + 1;
                    ResultRow[attemptColumn] = 1;
                    ResultRow[typeColumn] = SqlTextCatalog.ResolveString(-486856889);
                }
                // The counters only advance for the same user and only when the stored value is
                // non-null; otherwise they keep the default 1.
                if (sameUser)
                {
                    if (previous[firstCounterColumn] != DBNull.Value)
                    {
                        ResultRow[firstCounterColumn] = (int)previous[firstCounterColumn] + 1;
                    }
                    if (previous[secondCounterColumn] != DBNull.Value)
                    {
                        ResultRow[secondCounterColumn] = (int)previous[secondCounterColumn] + 1;
                    }
                }

                string firstResultColumn = SqlTextCatalog.ResolveString(-486857377);
                string secondResultColumn = SqlTextCatalog.ResolveString(-486857394);
                // When both stored result values are null or 3, all numbering computed above is
                // discarded. ResultRow copies the previous row as is, including nulls in the
                // counters. The message gains a catalog line.
                if ((previous[firstResultColumn] == DBNull.Value || (int)previous[firstResultColumn] == 3)
                    && (previous[secondResultColumn] == DBNull.Value || (int)previous[secondResultColumn] == 3))
                {
                    ResultRow[typeColumn] = SqlTextCatalog.ResolveString(-486856906);
                    ResultRow[callColumn] = previous[callColumn];
                    ResultRow[attemptColumn] = previous[attemptColumn];
                    ResultRow[firstCounterColumn] = previous[firstCounterColumn];
                    ResultRow[secondCounterColumn] = previous[secondCounterColumn];
                    result.Mensaje = result.Mensaje + SqlTextCatalog.ResolveString(-486856922) + Environment.NewLine;
                }
                return result;
            }
        }

        /// <summary>
        /// Runs one scalar count query and retries it when SQL Server picks it as a deadlock
        /// victim.
        /// </summary>
        private sealed class DeadlockRetryReader
        {
            public dbAccess Owner;
            public bool IncludeFilter;
            public Guid Identifier;

            internal int ExecuteWithDeadlockRetry()
            {
                int retries = 0;
                while (true)
                {
                    try
                    {
                        IDbAccess db = Owner.CreateDbAccess(false);
                        string sql = SqlTextCatalog.ResolveString(-486888760);
                        // When IncludeFilter is false, two fragments are added: one before the
                        // middle text and one restricting to Identifier; when true, the statement
                        // has neither.
                        if (!IncludeFilter)
                        {
                            sql += SqlTextCatalog.ResolveString(-486888473);
                        }
                        sql += SqlTextCatalog.ResolveString(-486888631);
                        if (!IncludeFilter)
                        {
                            sql = sql + SqlTextCatalog.ResolveString(-486888684) + Owner.sqlFormatter.ToSql(Identifier);
                        }
                        sql += SqlTextCatalog.ResolveString(-486888300);
                        db.AddSql(sql);
                        // The scalar is cast to int, so the query must return an integer value.
                        return (int)db.SqlOneField();
                    }
                    catch (Exception x)
                    {
                        // The SqlException is looked for two levels down, so it is only detected
                        // when the data layer wraps it exactly twice; 1205 is SQL Server's
                        // deadlock-victim error.
                        SqlException sqlException = x.InnerException?.InnerException as SqlException;
                        if (sqlException != null && sqlException.Number == 1205)
                        {
                            retries++;
                            // Allows three retries after the first failure (four attempts in all),
                            // sleeping one second between them; the fourth deadlock is dispatched
                            // and rethrown like any other error.
                            if (retries > 3)
                            {
                                ExcepcionesDespachador.Despacha(x);
                                throw new Exception(string.Empty);
                            }
                            Thread.Sleep(1000);
                            continue;
                        }
                        ExcepcionesDespachador.Despacha(x);
                        throw new Exception(string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Loads a table for one Guid through the cached select path and names it from the catalog.
        /// </summary>
        private sealed class ByIdArgs
        {
            public dbAccess Database;
            public Guid Identifier;

            internal DataTable LoadCachedTableByGuid()
            {
                IDbAccess db = Database.CreateDbAccess(false);
                AddSqlLines(db, -486869165, -486869221, -486816351, -486881063, -486881149, -486816103);
                db.FormatSql(new object[] { Database.sqlFormatter.ToSql(Identifier) });
                DataTable table = db.SqlSelectDTCache();
                table.TableName = SqlTextCatalog.ResolveString(-486881095);
                return table;
            }
        }

        /// <summary>
        /// Restores two local databases from files in DirAppData, then creates a SQL Server user
        /// for the database. It then runs the owner's cleanup SQL and updates its sync dates to
        /// PointInTime.
        /// </summary>
        private sealed class DatabaseRestorer
        {
            public string DatabaseName;
            public string BackupFilePath;
            public string LogFilePath;
            public dbAccess Owner;
            public DateTime PointInTime;

            internal bool RestoreDatabase()
            {
                string backupExtension = SqlTextCatalog.ResolveString(-486916500);
                // Only the file name of BackupFilePath is kept: its directory and extension are
                // replaced by DirAppData and the catalog extension.
                SqlServerLocal.Restore(DatabaseName, Path.Combine(DirAppData, Path.GetFileNameWithoutExtension(BackupFilePath) + backupExtension));
                // The second restore targets the database name plus a catalog suffix, and builds
                // its file name from LogFilePath the same way.
                SqlServerLocal.Restore(DatabaseName + SqlTextCatalog.ResolveString(-486822853), Path.Combine(DirAppData, Path.GetFileNameWithoutExtension(LogFilePath) + backupExtension));
                SqlServerLocal.CrearUsuarioSqlServer(DatabaseName, SqlTextCatalog.ResolveString(-486916583), SqlTextCatalog.ResolveString(-486916594));
                Owner.ExecuteCleanupSql();
                Owner.UpdateSyncDates(DatabaseName, PointInTime);
                // Returns true whenever no step throws; any failure propagates to the caller as an
                // exception rather than a false result.
                return true;
            }
        }
    }
}
