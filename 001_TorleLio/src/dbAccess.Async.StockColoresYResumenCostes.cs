/*
 * Exposes database reads as awaitable tasks and defines small private query objects that build and
 * run the SQL. Each public async method wraps a synchronous call in Task.Run, so the query runs on
 * a thread-pool thread and its result is awaited. Any exception from that work reaches the catch
 * block, is passed to ExcepcionesDespachador.Despacha, and is replaced by a new Exception. Each
 * nested class holds a dbAccess reference in Db plus its parameters. It opens a fresh accessor
 * with CreateDbAccess(false) and appends fragments from SqlTextCatalog.ResolveString and values
 * rendered by sqlFormatter.ToSql. It then runs them with SqlSelectDT, SqlOneField or
 * SqlSelectDTCache.
 */
using Dal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>
        /// The stock update is delegated to AccountBalanceUpdater with Producto_ItemID as
        /// AccountKey. The awaited task yields the bool that ApplyAccountBalance returns.
        /// </summary>
        public async Task<bool> updateGetStockProductosAsync(Guid Producto_ItemID)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return new AccountBalanceUpdater { Owner = this, AccountKey = Producto_ItemID }.ApplyAccountBalance();
                });
            }
            catch (Exception er)
            {
                // Exceptions thrown inside Task.Run surface at the await, so they are caught here.
                // The dispatcher sees the original exception, while the caller only receives the
                // new Exception thrown next.
                ExcepcionesDespachador.Despacha(er);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// All six arguments are copied into a DateRangeQueryArgs, and its GetScheduleReport result
        /// is returned. The filter identifiers are untyped objects, so any value sqlFormatter
        /// accepts can be passed.
        /// </summary>
        public async Task<DataTable> GetScheduleReportAsync(object clientId, object categoryId, object typeId, object groupId, DateTime fromDate, DateTime toDate)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return new DateRangeQueryArgs
                    {
                        Owner = this,
                        ClientId = clientId,
                        CategoryId = categoryId,
                        TypeId = typeId,
                        GroupId = groupId,
                        FromDate = fromDate,
                        ToDate = toDate
                    }.GetScheduleReport();
                });
            }
            catch (Exception er)
            {
                ExcepcionesDespachador.Despacha(er);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Runs FlagQueryArgs.Load with the IncludeEmpty switch, off the calling thread.
        /// </summary>
        public async Task<DataTable> LoadFlaggedTableAsync(bool includeEmpty)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return new FlagQueryArgs { Owner = this, IncludeEmpty = includeEmpty }.Load();
                });
            }
            catch (Exception er)
            {
                ExcepcionesDespachador.Despacha(er);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Forwards the two flags and the Guid unchanged to GuidFlagQueryArgs.LoadRelations.
        /// </summary>
        public async Task<DataTable> LoadRelationsAsync(bool includeExtra, Guid id, bool skipTheoretical)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return new GuidFlagQueryArgs { Owner = this, IncludeExtra = includeExtra, Id = id, SkipTheoretical = skipTheoretical }.LoadRelations();
                });
            }
            catch (Exception er)
            {
                ExcepcionesDespachador.Despacha(er);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> LogQueryAsync(string tabla, string clave)
        {
            try
            {
                return await Task.Run(() =>
                {
                    // The tabla argument becomes UserFilter and clave becomes ExtraFilter.
                    return new StringPairQueryArgs { Owner = this, UserFilter = tabla, ExtraFilter = clave }.Load();
                });
            }
            catch (Exception er)
            {
                ExcepcionesDespachador.Despacha(er);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetConfigColores()
        {
            try
            {
                // Same wrapping as the other methods, but the work is the instance method
                // LoadConfigColores rather than a nested query object.
                return await Task.Run(() => LoadConfigColores());
            }
            catch (Exception er)
            {
                ExcepcionesDespachador.Despacha(er);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Pairs a vehicle Guid and a client Guid so the synchronous count can be called as a
        /// single parameterless method.
        /// </summary>
        private sealed class RunContext
        {
            public dbAccess Db;
            public Guid VehicleId;
            public Guid ClientId;

            internal int CountClientVehicles()
            {
                return Db.GetNumClientesVehiculoNoAsync(VehicleId, ClientId);
            }
        }

        /// <summary>
        /// Carries the filter, the flags, the ordering text, the page size and the direction for
        /// one filtered, paged select.
        /// </summary>
        private sealed class ClientSelectQuery
        {
            public dbAccess Db;
            public object FilterValue;
            public bool OnlyActive;
            public bool OnlyPending;
            public string OrderBy;
            public int PageSize;
            public bool Descending;

            internal DataTable SelectFiltered()
            {
                var D = Db.CreateDbAccess(false);
                bool Me = false;
                // With a null FilterValue, Me stays false and the code takes the Guid branch
                // below.
                if (FilterValue != null)
                {
                    // Both scalar lookups are sent straight to SqlOneField before any fragment is
                    // appended. The (int) cast needs the scalar to come back as a boxed int.
                    Me = (int)D.SqlOneField(string.Concat(SqlTextCatalog.ResolveString(-486896020), Db.sqlFormatter.ToSql(FilterValue))) > 0;
                }
                // Exactly one of the two opening clauses is added. The Guid clause is used when
                // the filter matched no rows or was absent, and the fixed clause when the count
                // was above zero.
                if (Me == false)
                {
                    Guid exteID = (Guid)D.SqlOneField(SqlTextCatalog.ResolveString(-486802341));
                    D.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486895724), Db.sqlFormatter.ToSql(exteID), SqlTextCatalog.ResolveString(-486895758)));
                }
                else
                {
                    D.AddSql(SqlTextCatalog.ResolveString(-486896260));
                }
                if (OnlyActive)
                {
                    D.AddSql(SqlTextCatalog.ResolveString(-486886224));
                }
                if (OnlyPending)
                {
                    D.AddSql(SqlTextCatalog.ResolveString(-486896350));
                }
                D.AddSql(SqlTextCatalog.ResolveString(-486895907));
                // The OrderBy text is spliced into the SQL as it is, not through sqlFormatter, so
                // it must already be valid SQL.
                if (OrderBy != string.Empty)
                {
                    D.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486895893), OrderBy, SqlTextCatalog.ResolveString(-486819453)));
                }
                // PageSize is written as its decimal text. The closing fragment depends on
                // Descending, as does the final fragment appended just below.
                D.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486895999), PageSize.ToString(), Descending ? SqlTextCatalog.ResolveString(-486895942) : SqlTextCatalog.ResolveString(-486819453)));
                if (Descending)
                {
                    D.AddSql(SqlTextCatalog.ResolveString(-486896046));
                }
                else
                {
                    D.AddSql(SqlTextCatalog.ResolveString(-486896011));
                }
                return D.SqlSelectDT();
            }
        }

        /// <summary>
        /// A negative Limit means the limit fragment is left out. Zero or more adds it, so Limit =
        /// 0 still appends "…0".
        /// </summary>
        private sealed class DataTableInput
        {
            public dbAccess Db;
            public int Limit;

            internal DataTable SelectLimited()
            {
                var D = Db.CreateDbAccess(false);
                D.AddSql(SqlTextCatalog.ResolveString(-486882343));
                D.AddSql(SqlTextCatalog.ResolveString(-486882223));
                if (Limit >= 0)
                {
                    D.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486882233), Limit.ToString()));
                }
                D.AddSql(SqlTextCatalog.ResolveString(-486882178));
                return D.SqlSelectDT();
            }
        }

        /// <summary>
        /// Builds three related tables for one Id: two query results and a one-row totals table
        /// derived from the second.
        /// </summary>
        private sealed class GuidArrayArgs
        {
            public dbAccess Db;
            public Guid Id;

            internal DataTable[] BuildSummaryTables()
            {
                var D = Db.CreateDbAccess(false);
                DataRow drList;
                DataTable dt = null;
                List<DataTable> tables = new List<DataTable>();
                D.AddSql(SqlTextCatalog.ResolveString(-486928597));
                D.AddSql(SqlTextCatalog.ResolveString(-486932392));
                D.AddSql(SqlTextCatalog.ResolveString(-486932367));
                D.AddSql(SqlTextCatalog.ResolveString(-486932451));
                D.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486932433), Db.sqlFormatter.ToSql(Id)));
                D.AddSql(SqlTextCatalog.ResolveString(-486932025));
                // The first result is named and stored before D is reused to assemble the second
                // statement.
                dt = D.SqlSelectDT();
                dt.TableName = SqlTextCatalog.ResolveString(-486818778);
                tables.Add(dt);

                D.AddSql(SqlTextCatalog.ResolveString(-486931969));
                D.AddSql(SqlTextCatalog.ResolveString(-486932096));
                D.AddSql(SqlTextCatalog.ResolveString(-486932043));
                D.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486932150), Db.sqlFormatter.ToSql(Id)));
                D.AddSql(SqlTextCatalog.ResolveString(-486932097));
                dt = D.SqlSelectDT();
                dt.TableName = SqlTextCatalog.ResolveString(-486918744);
                tables.Add(dt);

                // Clone copies only the schema of the second table, so the totals row has exactly
                // its columns.
                DataTable dtCostes = dt.Clone();
                dtCostes.TableName = SqlTextCatalog.ResolveString(-486808555);
                drList = dtCostes.NewRow();
                // The totals row carries the Id, a fixed label and five sums that start at 0. The
                // DataRow converts each 0 to the column's type.
                drList[SqlTextCatalog.ResolveString(-486818351)] = Id;
                drList[SqlTextCatalog.ResolveString(-486928857)] = SqlTextCatalog.ResolveString(-486805969);
                drList[SqlTextCatalog.ResolveString(-486808450)] = 0;
                drList[SqlTextCatalog.ResolveString(-486808470)] = 0;
                drList[SqlTextCatalog.ResolveString(-486808555)] = 0;
                drList[SqlTextCatalog.ResolveString(-486808576)] = 0;
                drList[SqlTextCatalog.ResolveString(-486876411)] = 0;
                // Null amounts in the second table are overwritten with 0 in place. That table is
                // already in the list, so the caller sees the zeros. A null in the fifth amount
                // also sets the flag column to false.
                foreach (DataRow dr in dt.Rows)
                {
                    if (dr[SqlTextCatalog.ResolveString(-486808450)] == DBNull.Value) dr[SqlTextCatalog.ResolveString(-486808450)] = 0;
                    if (dr[SqlTextCatalog.ResolveString(-486808470)] == DBNull.Value) dr[SqlTextCatalog.ResolveString(-486808470)] = 0;
                    if (dr[SqlTextCatalog.ResolveString(-486808555)] == DBNull.Value) dr[SqlTextCatalog.ResolveString(-486808555)] = 0;
                    if (dr[SqlTextCatalog.ResolveString(-486808576)] == DBNull.Value) dr[SqlTextCatalog.ResolveString(-486808576)] = 0;
                    if (dr[SqlTextCatalog.ResolveString(-486876411)] == DBNull.Value)
                    {
                        dr[SqlTextCatalog.ResolveString(-486876411)] = 0;
                        dr[SqlTextCatalog.ResolveString(-486891760)] = false;
                    }

                    // Each sum is read back as decimal, so these columns must be typed decimal.
                    // For example, amounts 10.5, null and 4 give a total of 14.5.
                    drList[SqlTextCatalog.ResolveString(-486808450)] = (decimal)drList[SqlTextCatalog.ResolveString(-486808450)] + (decimal)dr[SqlTextCatalog.ResolveString(-486808450)];
                    drList[SqlTextCatalog.ResolveString(-486808470)] = (decimal)drList[SqlTextCatalog.ResolveString(-486808470)] + (decimal)dr[SqlTextCatalog.ResolveString(-486808470)];
                    drList[SqlTextCatalog.ResolveString(-486808555)] = (decimal)drList[SqlTextCatalog.ResolveString(-486808555)] + (decimal)dr[SqlTextCatalog.ResolveString(-486808555)];
                    drList[SqlTextCatalog.ResolveString(-486808576)] = (decimal)drList[SqlTextCatalog.ResolveString(-486808576)] + (decimal)dr[SqlTextCatalog.ResolveString(-486808576)];
                    drList[SqlTextCatalog.ResolveString(-486876411)] = (decimal)drList[SqlTextCatalog.ResolveString(-486876411)] + (decimal)dr[SqlTextCatalog.ResolveString(-486876411)];
                }
                // Returns the tables in the order first query, second query, then totals. The
                // totals table's name comes from the same catalog entry as one of the summed
                // columns.
                dtCostes.Rows.Add(drList);
                tables.Add(dtCostes);
                return tables.ToArray();
            }
        }

        /// <summary>
        /// Returns one scalar for a date. The Date condition is always added, and each optional
        /// filter only when it is neither null nor DBNull.
        /// </summary>
        private sealed class DateValueQuery
        {
            public dbAccess Db;
            public DateTime Date;
            public object FirstFilter;
            public object SecondFilter;

            internal object GetSingleValue()
            {
                var D = Db.CreateDbAccess(false);
                D.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486862826), Db.sqlFormatter.ToSql(Date)));
                if (FirstFilter != null && FirstFilter != DBNull.Value)
                {
                    D.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486862346), Db.sqlFormatter.ToSql(FirstFilter)));
                }
                if (SecondFilter != null && SecondFilter != DBNull.Value)
                {
                    D.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486862358), Db.sqlFormatter.ToSql(SecondFilter)));
                }
                return D.SqlOneField();
            }
        }

        /// <summary>
        /// IncludeDetails adds two fragments at different points in the statement, and
        /// IncludeTotals adds one. The result comes from SqlSelectDTCache rather than SqlSelectDT.
        /// </summary>
        private sealed class CachedSelectQuery
        {
            public dbAccess Db;
            public bool IncludeDetails;
            public bool IncludeTotals;

            internal DataTable SelectCached()
            {
                var D = Db.CreateDbAccess(false);
                D.AddSql(SqlTextCatalog.ResolveString(-486898349));
                if (IncludeDetails)
                {
                    D.AddSql(SqlTextCatalog.ResolveString(-486898306));
                }
                D.AddSql(SqlTextCatalog.ResolveString(-486898405));
                if (IncludeDetails)
                {
                    D.AddSql(SqlTextCatalog.ResolveString(-486898381));
                }
                if (IncludeTotals)
                {
                    D.AddSql(SqlTextCatalog.ResolveString(-486898392));
                }
                D.AddSql(SqlTextCatalog.ResolveString(-486897974));
                return D.SqlSelectDTCache();
            }
        }

        private sealed partial class AsyncReportRequest
        {
            /// <summary>
            /// Bundles the settings for one report request: a StartDate to EndDate range, four
            /// object-typed filters, IncludeAll and IsDetailed flags, a Completed EventHandler and
            /// a Tag object.
            /// </summary>
            public dbAccess Db;
            public bool IncludeAll;
            public object Filter;
            public DateTime StartDate;
            public DateTime EndDate;
            public object ClientFilter;
            public object VehicleFilter;
            public object InvoiceFilter;
            public object PaymentFilter;
            public bool IsDetailed;
            public EventHandler Completed;
            public object Tag;
        }
    }
}
