/*
 * Provides asynchronous database and web-service reads for the dbAccess partial class, returning
 * tables, strings or single values without blocking the caller. Most public methods copy their
 * arguments into a small private holder object, set its Owner to the current instance and pass one
 * of its methods to Task.Run, so each call carries its own state and the worker only reads fields
 * already filled in. In the methods that wrap Task.Run, a failure inside the work is caught after
 * the await, handed to ExcepcionesDespachador.Despacha and replaced by a new Exception with an
 * empty message. The private holder classes build SQL by appending SqlTextCatalog fragments to a
 * fresh Dal.IDbAccess in a fixed order, add optional clauses only for the inputs that are set, and
 * then run the text as a select, update or non-query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Consultas asíncronas

        /// <summary>
        /// Loads the autoschool table on a thread-pool thread: all ten arguments are stored on an
        /// AutoschoolTableQuery, and its LoadAutoschools method does the actual work.
        /// </summary>
        public async Task<DataTable> LoadAutoschoolsAsync(
            int code, string name,
            object category, object region, object level, object group, object extra,
            string title, DateTime fromDate, DateTime toDate)
        {
            // Every field is assigned before Task.Run starts, so the worker never sees a
            // half-filled query; a new object per call keeps concurrent calls from sharing
            // filters.
            AutoschoolTableQuery query = new AutoschoolTableQuery();
            query.Owner = this;
            query.Code = code;
            query.Name = name;
            query.Category = category;
            query.Region = region;
            query.Level = level;
            query.Group = group;
            query.Extra = extra;
            query.Title = title;
            query.FromDate = fromDate;
            query.ToDate = toDate;
            try
            {
                // Awaiting the task rethrows the exception raised inside LoadAutoschools itself
                // rather than an AggregateException, so the catch below receives that original
                // exception.
                return await Task.Run<DataTable>(() => query.LoadAutoschools());
            }
            catch (Exception ex)
            {
                // The dispatcher gets the real exception first; the caller then receives a faulted
                // task whose exception message is empty, so the details reach only the dispatcher.
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Same pattern as LoadAutoschoolsAsync, with the two flags passed through unchanged to
        /// ListQuery.Load.
        /// </summary>
        public async Task<DataTable> LoadListAsync(bool includeAll, bool includeFilter)
        {
            ListQuery query = new ListQuery();
            query.Owner = this;
            query.IncludeAll = includeAll;
            query.IncludeFilter = includeFilter;
            try
            {
                return await Task.Run<DataTable>(() => query.Load());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Reads the social-network rows for one client id on a worker thread through
        /// SocialNetworksQuery.Get.
        /// </summary>
        public async Task<DataTable> GetSocialNetworksAsync(Guid clientId)
        {
            SocialNetworksQuery query = new SocialNetworksQuery();
            query.Owner = this;
            query.ClientId = clientId;
            try
            {
                return await Task.Run<DataTable>(() => query.Get());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Forwards straight to BaseWS.WS with no try/catch, so unlike its neighbours any failure
        /// reaches the caller as the web service raised it; b1año defaults to true when omitted.
        /// </summary>
        public async Task<DataTable> getDataTableBusNoticiasAsync(DateTime dtFrom, DateTime dtTo, bool b1año = true)
        {
            return await BaseWS.WS.getDataTableBusNoticiasAsync(dtFrom, dtTo, b1año);
        }

        /// <summary>
        /// True when GetBBDDLocal returns at least one row, false for an empty table; a failure
        /// surfaces as the empty-message exception thrown by GetBBDDLocal.
        /// </summary>
        public async Task<bool> HasBBDDLocal()
        {
            return (await GetBBDDLocal()).Rows.Count > 0;
        }

        /// <summary>
        /// Runs the synchronous GetBBDDLocalSync on a worker thread, with the same
        /// dispatch-and-rethrow handling as the query wrappers.
        /// </summary>
        public async Task<DataTable> GetBBDDLocal()
        {
            try
            {
                return await Task.Run<DataTable>(() => GetBBDDLocalSync());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Thread-pool wrapper around LoadDatabases with the same error handling.
        /// </summary>
        public async Task<DataTable> LoadDatabasesAsync()
        {
            try
            {
                return await Task.Run<DataTable>(() => LoadDatabases());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Builds a single string for one record on a worker thread; the record id and mode travel
        /// on a ConcatenatedTextContext so the lambda only captures that object.
        /// </summary>
        public async Task<string> GetConcatenatedTextAsync(Guid recordId, int mode)
        {
            ConcatenatedTextContext context = new ConcatenatedTextContext();
            context.Owner = this;
            context.RecordId = recordId;
            context.Mode = mode;
            try
            {
                return await Task.Run<string>(() => context.BuildConcatenatedText());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Returns whatever CampoQuery.Load produces as a plain object, so the caller must cast it
        /// to the expected type.
        /// </summary>
        public async Task<object> GetCampoAsync(string name, string category, Guid id)
        {
            CampoQuery query = new CampoQuery();
            query.Owner = this;
            query.Name = name;
            query.Category = category;
            query.Id = id;
            try
            {
                return await Task.Run<object>(() => query.Load());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Carries the date range, eight untyped filters, the reference and the mode into a
        /// FilteredQueryClosure and runs its Query method on a worker thread.
        /// </summary>
        public async Task<DataTable> QueryFilteredAsync(
            DateTime startDate, DateTime endDate,
            object filterA, object filterB, object filterC, object filterD,
            object filterE, object filterF, object filterG, object filterH,
            string reference, int mode)
        {
            FilteredQueryClosure query = new FilteredQueryClosure();
            query.Owner = this;
            query.StartDate = startDate;
            query.EndDate = endDate;
            query.FilterA = filterA;
            query.FilterB = filterB;
            query.FilterC = filterC;
            query.FilterD = filterD;
            query.FilterE = filterE;
            query.FilterF = filterF;
            query.FilterG = filterG;
            query.FilterH = filterH;
            query.Reference = reference;
            query.Mode = mode;
            try
            {
                return await Task.Run<DataTable>(() => query.Query());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        #endregion

        #region Consultas

        /// <summary>
        /// Holds a date range so the holiday lookup can run as a parameterless call; LoadFiestas
        /// passes both bounds to GetFiestasSync unchanged.
        /// </summary>
        private sealed class DateRangeRequest
        {
            public dbAccess Owner;
            public DateTime StartDate;
            public DateTime EndDate;

            internal List<DateTime> LoadFiestas()
            {
                return Owner.GetFiestasSync(StartDate, EndDate);
            }
        }

        /// <summary>
        /// Builds a filtered select from the catalog fragments; string filters count as set when
        /// they differ from string.Empty, and object parameters count as set when not null.
        /// </summary>
        private sealed class ParameterizedQueryClosure
        {
            public dbAccess Owner;
            public bool UseAltSource;
            public int TopCount;
            public string NameFilter;
            public string CodeFilter;
            public string DescFilter;
            public string TitleFilter;
            public object Param1;
            public object Param2;
            public object Param3;
            public object Param4;
            public object Param5;
            public int Mode;
            public int Kind;

            internal DataTable BuildTable()
            {
                Dal.IDbAccess dbAccess = Owner.CreateNewDbAccess(false);

                // The first fragment depends on UseAltSource; the eight fragments that follow are
                // fixed and must stay in this order, since every later clause is appended after
                // them.
                if (UseAltSource)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849118));
                }
                else
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849194));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849215));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486848556));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486848562));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486848616));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486848594));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486848647));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486848758));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844174));
                // A negative TopCount adds no limit clause, while zero or more appends the count
                // as text; for example TopCount 50 appends the fragment followed by "50".
                if (TopCount >= 0)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844185) + TopCount.ToString());
                }

                // Each non-empty text filter below overwrites orderColumn, so the last one set
                // wins: with NameFilter "ab" and TitleFilter "x" both given, the result is ordered
                // by the title filter's column.
                string orderColumn = SqlTextCatalog.ResolveString(-486844258);
                if (NameFilter != string.Empty)
                {
                    // Each text filter is joined with the same catalog suffix before being
                    // formatted by sqlFormatter.ToSql, so the suffix becomes part of the formatted
                    // value.
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844238) + Owner.sqlFormatter.ToSql(string.Concat(NameFilter, SqlTextCatalog.ResolveString(-486819341))));
                    orderColumn = SqlTextCatalog.ResolveString(-486844241);
                }
                if (CodeFilter != string.Empty)
                {
                    // A code that EsNumero accepts, such as "123", is converted to an integer and
                    // appended as a bare number; anything else, such as "A12", goes through the
                    // text branch with the suffix.
                    if (Owner.sqlFormatter.EsNumero((object)CodeFilter))
                    {
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844293) + Convert.ToInt32(CodeFilter).ToString());
                        orderColumn = SqlTextCatalog.ResolveString(-486844399);
                    }
                    else
                    {
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844411) + Owner.sqlFormatter.ToSql(string.Concat(CodeFilter, SqlTextCatalog.ResolveString(-486819341))));
                        orderColumn = SqlTextCatalog.ResolveString(-486844377);
                    }
                }
                if (DescFilter != string.Empty)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843948) + Owner.sqlFormatter.ToSql(string.Concat(DescFilter, SqlTextCatalog.ResolveString(-486819341))));
                    orderColumn = SqlTextCatalog.ResolveString(-486843914);
                }
                if (TitleFilter != string.Empty)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843925) + Owner.sqlFormatter.ToSql(string.Concat(TitleFilter, SqlTextCatalog.ResolveString(-486819341))));
                    orderColumn = SqlTextCatalog.ResolveString(-486805956);
                }
                if (Param1 != null)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844029) + Owner.sqlFormatter.ToSql(Param1));
                }
                // Param2 feeds two clauses: one with the formatted value alone and one with the
                // same value followed by a closing fragment.
                if (Param2 != null)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843980) + Owner.sqlFormatter.ToSql(Param2));
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843987) + Owner.sqlFormatter.ToSql(Param2) + SqlTextCatalog.ResolveString(-486814078));
                }
                if (Param3 != null)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844101) + Owner.sqlFormatter.ToSql(Param3));
                }
                if (Param4 != null)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844116) + Owner.sqlFormatter.ToSql(Param4));
                }
                if (Param5 != null)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843707) + Owner.sqlFormatter.ToSql(Param5));
                }
                // Mode below zero adds nothing; Mode 1 picks one fragment and any other value of
                // zero or more picks the other.
                if (Mode >= 0)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843650) + ((Mode == 1) ? SqlTextCatalog.ResolveString(-486824912) : SqlTextCatalog.ResolveString(-486824952)));
                }

                // Kind values 0 to 4 each add their own fragment; any other value adds no clause.
                switch (Kind)
                {
                    case 0:
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843754));
                        break;
                    case 1:
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843718));
                        break;
                    case 2:
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843838));
                        break;
                    case 3:
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843867));
                        break;
                    case 4:
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843505));
                        break;
                }

                // The ordering fragment is appended last, after all filters, using whichever
                // column the text filters chose.
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843570) + orderColumn);

                DataTable ds = dbAccess.SqlSelectDT();
                ds.TableName = SqlTextCatalog.ResolveString(-486817026);
                return ds;
            }
        }

        /// <summary>
        /// Runs a fixed three-part select, or four parts when IncludeExtra is true, through
        /// SqlSelectDTCache instead of SqlSelectDT.
        /// </summary>
        private sealed class CachedQueryClosure
        {
            public dbAccess Owner;
            public bool IncludeExtra;

            internal DataTable LoadCached()
            {
                Dal.IDbAccess dbAccess = Owner.CreateNewDbAccess(false);

                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486867679));

                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486867214));
                // The optional fragment sits between the second and third fixed fragments; moving
                // it would change the statement text.
                if (IncludeExtra)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486867312));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486867315));
                return dbAccess.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Runs arbitrary SQL text as a non-query on a fresh accessor and returns the integer
        /// SqlExecNonQuery gives back.
        /// </summary>
        private sealed class CountByTextArgs
        {
            public dbAccess Owner;
            public string Sql;

            internal int Execute()
            {
                Dal.IDbAccess dbAccess = Owner.CreateNewDbAccess(false);
                try
                {
                    // SystemAccess is turned on only for this call; the finally block turns it off
                    // even when SqlExecNonQuery throws.
                    dbAccess.SystemAccess = true;
                    return dbAccess.SqlExecNonQuery(Sql);
                }
                finally
                {
                    dbAccess.SystemAccess = false;
                }
            }
        }

        /// <summary>
        /// Sets one or two columns to Value on the row matching Id, together with a parameter fixed
        /// to false.
        /// </summary>
        private sealed class CountParams
        {
            public dbAccess Owner;
            public bool HasStart;
            public bool HasEnd;
            public int Value;
            public Guid Id;

            internal int Update()
            {
                Dal.IDbAccess dbAccess = Owner.CreateNewDbAccess(false);
                // With neither flag set nothing is executed and 0 is returned; the accessor
                // created above is simply left unused.
                if (!HasStart && !HasEnd)
                {
                    return 0;
                }
                // Both flags bind the same Value, so with both set the two parameters receive
                // identical numbers.
                if (HasStart)
                {
                    dbAccess.AddParam(SqlTextCatalog.ResolveString(-486857377), (object)Value);
                }
                if (HasEnd)
                {
                    dbAccess.AddParam(SqlTextCatalog.ResolveString(-486857394), (object)Value);
                }
                dbAccess.AddParam(SqlTextCatalog.ResolveString(-486857374), (object)false);
                // The row is chosen by appending the formatted Id to the catalog condition
                // fragment; the return value is whatever SqlUpdate reports.
                return dbAccess.SqlUpdate(SqlTextCatalog.ResolveString(-486857443), SqlTextCatalog.ResolveString(-486857418) + Owner.sqlFormatter.ToSql((object)Id));
            }
        }

        /// <summary>
        /// Loads rows within a date range, with up to three optional filters, and post-processes
        /// one column of the result before returning it.
        /// </summary>
        private sealed class DateRangeQueryClosure
        {
            public dbAccess Owner;
            public DateTime From;
            public DateTime To;
            public object Filter1;
            public object Filter2;
            public object Filter3;

            internal DataTable Load()
            {
                Dal.IDbAccess dbAccess = Owner.CreateNewDbAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486846317));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486846351));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486846445));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486846425));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845958));
                // Both dates are written with the same catalog format string under the invariant
                // culture, so the SQL text does not depend on the thread's regional settings.
                dbAccess.AddSql(string.Concat(new string[]
                {
                    SqlTextCatalog.ResolveString(-486846066),
                    From.ToString(SqlTextCatalog.ResolveString(-486824852), (IFormatProvider)CultureInfo.InvariantCulture),
                    SqlTextCatalog.ResolveString(-486802665),
                    To.ToString(SqlTextCatalog.ResolveString(-486824852), (IFormatProvider)CultureInfo.InvariantCulture),
                    SqlTextCatalog.ResolveString(-486814447)
                }));
                // Filter1 and Filter2 are skipped only when they are DBNull.Value; Filter3 is
                // skipped for either null or DBNull.Value.
                if (Filter1 != (object)DBNull.Value)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486811026) + Owner.sqlFormatter.ToSql(Filter1));
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486811134) + Owner.sqlFormatter.ToSql(Filter1) + SqlTextCatalog.ResolveString(-486814078));
                }
                if (Filter2 != (object)DBNull.Value)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486810645) + Owner.sqlFormatter.ToSql(Filter2));
                }
                if (Filter3 != null && Filter3 != (object)DBNull.Value)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486846034) + Owner.sqlFormatter.ToSql(Filter3));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486846142));
                DataTable dataTable = dbAccess.SqlSelectDT();
                // The loaded table is passed to DtCampoSoloUnaLinea with a catalog column name and
                // 1 before being returned.
                TorleLio.dbAccess.DtCampoSoloUnaLinea(dataTable, SqlTextCatalog.ResolveString(-486811170), 1);
                return dataTable;
            }
        }

        /// <summary>
        /// Builds a select whose text contains placeholders, fills them with the formatted Id
        /// through FormatSql, and runs it through SqlSelectDTCache.
        /// </summary>
        private sealed class GuidCachedQueryClosure
        {
            public dbAccess Owner;
            public Guid Id;

            internal DataTable Load()
            {
                Dal.IDbAccess dbAccess = Owner.CreateNewDbAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486870232));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869761));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486816351));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869827));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486816462));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486816103));
                // FormatSql must come after all AddSql calls, because it fills the placeholders in
                // the text built so far.
                dbAccess.FormatSql(new object[]
                {
                    Owner.sqlFormatter.ToSql((object)Id)
                });
                DataTable dataTable = dbAccess.SqlSelectDTCache();
                dataTable.TableName = SqlTextCatalog.ResolveString(-486816079);
                return dataTable;
            }
        }

        /// <summary>
        /// Reads one field for Key and returns it as a string, falling back to a fixed catalog
        /// string on any failure.
        /// </summary>
        private sealed class SingleFieldClosure
        {
            public dbAccess Owner;
            public string Key;

            internal string Lookup()
            {
                Dal.IDbAccess dbAccess = Owner.CreateNewDbAccess(false);
                try
                {
                    // When SqlOneField returns null, calling ToString throws a
                    // NullReferenceException, which the catch below also turns into the fallback
                    // string.
                    return ((object)dbAccess.SqlOneField(SqlTextCatalog.ResolveString(-486916632) + Owner.sqlFormatter.ToSql(Key))).ToString();
                }
                catch
                {
                    return SqlTextCatalog.ResolveString(-486916694);
                }
            }
        }

        #endregion
    }
}
