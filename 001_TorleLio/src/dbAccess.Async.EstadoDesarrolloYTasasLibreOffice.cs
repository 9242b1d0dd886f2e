/*
 * Runs database reads and writes for dbAccess off the calling thread. Most public async methods
 * either store their arguments in a small holder object or capture them in a lambda, then pass the
 * blocking call to Task.Run and await it. Where a catch block exists, failures go to
 * ExcepcionesDespachador.Despacha and are then replaced by a new Exception with an empty message.
 * Each private nested class carries an owner reference back to this dbAccess plus its query
 * inputs. Most of their methods open a connection with GetConexion(false), append SQL text from
 * SqlTextCatalog.ResolveString in a fixed order, add formatted values and run a select, delete or
 * scalar call.
 */
using Dal;
using System;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>
        /// Runs the GetDevelopStateData command on a thread-pool thread with four named parameters:
        /// the owner's BBDDAux and BBDDConta values and the date range. The dates are passed as
        /// given, with no check that fromDate comes before toDate.
        /// </summary>
        public async Task<DataSet> GetDevelopStateDataAsync(DateTime fromDate, DateTime toDate)
        {
            try
            {
                return await Task<DataSet>.Run(() =>
                {
                    IDbAccess dbAccess = GetConexion();

                    dbAccess.AddSqlParameter("BBDDAux", BBDDAux);
                    dbAccess.AddSqlParameter("BBDDConta", BBDDConta);
                    dbAccess.AddSqlParameter("fromDate", fromDate);
                    dbAccess.AddSqlParameter("toDate", toDate);

                    return dbAccess.SqlExecuteDS("GetDevelopStateData", true);

                });
            }
            catch (Exception ex)
            {
                // Awaiting the task rethrows any exception raised inside the Task.Run delegate, so
                // it is caught here. Despacha receives the original exception. If Despacha
                // returns, callers get a new Exception with an empty message instead, so the
                // original details are only available through Despacha. Every catch block below
                // repeats this pattern.
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Puts this instance and both flags into a RateArgs holder, runs its GetRates on the
        /// thread pool and returns that table unchanged.
        /// </summary>
        public async Task<DataTable> GetLibreOfficeRateTableAsync(bool flagA, bool flagB)
        {
            RateArgs args = new RateArgs { Owner = this, FlagA = flagA, FlagB = flagB };
            try
            {
                return await Task.Run(() => args.GetRates());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        public async Task<DataTable> GetGuidDataTableAsync(Guid userId)
        {
            // userId is stored on the holder as PersonId, and BuildTable runs on the thread pool.
            GuidArgs2 args = new GuidArgs2 { Owner = this, PersonId = userId };
            try
            {
                return await Task.Run(() => args.BuildTable());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        public async Task<DataTable> LoadDataTableByIdAsync(Guid documentId)
        {
            DocumentArgs args = new DocumentArgs { Owner = this, Id = documentId };
            try
            {
                return await Task.Run(() => args.SelectNamedById());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// The returned int is whatever AccountArgs.NextSequence produces, with accountId stored as
        /// RecordId.
        /// </summary>
        public async Task<int> CountByIdAsync(Guid accountId)
        {
            AccountArgs args = new AccountArgs { Owner = this, RecordId = accountId };
            try
            {
                return await Task.Run(() => args.NextSequence());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        public async Task<DataTable> LoadDataTableByIndexAsync(int rowIndex)
        {
            // rowIndex is passed to the holder as StartOffset.
            RowArgs args = new RowArgs { Owner = this, StartOffset = rowIndex };
            try
            {
                return await Task.Run(() => args.QueryRows());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Parameters map onto the query holder as startId to Id, endId to ParentId, limit to Level
        /// and ownerId to ChildId. A change on either side must keep this pairing.
        /// </summary>
        public async Task<DataTable> LoadFiveKeyDataTableAsync(Guid startId, Guid endId, int limit, Guid ownerId)
        {
            DistinctRowsQuery args = new DistinctRowsQuery { Owner = this, Id = startId, ParentId = endId, Level = limit, ChildId = ownerId };
            try
            {
                return await Task.Run(() => args.LoadDistinctRows());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Returns the int produced by UpdateNumeration for firstId and secondId, run on the thread
        /// pool.
        /// </summary>
        public async Task<int> CountByTwoIdsAsync(Guid firstId, Guid secondId)
        {
            NumerationUpdater args = new NumerationUpdater { Owner = this, FirstId = firstId, SecondId = secondId };
            try
            {
                return await Task.Run(() => args.UpdateNumeration());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        public async Task<DataTable> LoadMtDataTableAsync(Guid id1, Guid id2, Guid id3, bool includeInactive)
        {
            // id1, id2 and id3 become ClienteId, TarifaId and LineaId in that order. All three are
            // Guid, so swapping arguments at a call site changes the query without any compile
            // error.
            ClienteTarifaQuery args = new ClienteTarifaQuery { Owner = this, ClienteId = id1, TarifaId = id2, LineaId = id3, IncludeInactive = includeInactive };
            try
            {
                return await Task.Run(() => args.SelectTarifaLineas());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Reads the first row of the table from GetBBDDLocal and returns one column as a string.
        /// There is no catch here, so failures from GetBBDDLocal surface unchanged. An empty table
        /// makes Rows[0] throw IndexOutOfRangeException, and a DBNull in that column yields an
        /// empty string through ToString.
        /// </summary>
        public async Task<string> GetLocalDbNameAsync()
        {
            DataTable table = await GetBBDDLocal();
            return table.Rows[0][SqlTextCatalog.ResolveString(-486891664)].ToString();
        }

        /// <summary>
        /// Wraps the synchronous GetDataTableNoAsync in Task.Run with the same error handling as
        /// the other methods.
        /// </summary>
        public async Task<DataTable> GetDataTableAsync()
        {
            try
            {
                return await Task.Run(() => GetDataTableNoAsync());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        public async Task<DataTable> LoadRjDataTableAsync(Guid userId, int pageIndex)
        {
            // userId and pageIndex are copied into UserPageArgs, whose Execute does the work on
            // the thread pool.
            UserPageArgs args = new UserPageArgs { Owner = this, UserId = userId, PageIndex = pageIndex };
            try
            {
                return await Task.Run(() => args.Execute());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Holds a user id and an office code so GetTasaUsuLibreOfficeNoAsync can be called later
        /// with both. As in every holder here, owner must be set before use or the call throws
        /// NullReferenceException.
        /// </summary>
        private sealed class GuidStringArgs
        {
            public dbAccess owner;
            public Guid userId;
            public string officeCode;

            internal DataTable GetRate()
            {
                return owner.GetTasaUsuLibreOfficeNoAsync(userId, officeCode);
            }
        }

        /// <summary>
        /// Builds the select from catalog fragments in a fixed order: the base text, optional
        /// fragments for withFilter and withOrder, another fragment, the customer id, the page
        /// size, a clause around filterText when that text is not empty, and a closing fragment.
        /// The result comes from SqlSelectDTCache.
        /// </summary>
        private sealed class FilteredCustomerQuery
        {
            public dbAccess owner;
            public bool withFilter;
            public bool withOrder;
            public Guid customerId;
            public int pageSize;
            public string filterText;

            internal DataTable Execute()
            {
                IDbAccess dbAccess = owner.GetConexion(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486886201));
                if (withFilter)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486886224));
                }
                if (withOrder)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486886227));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486816169));
                // customerId goes through the object overload of sqlFormatter.ToSql, while
                // pageSize is appended as plain digits, so 25 becomes "25".
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486886327) + owner.sqlFormatter.ToSql((object)customerId));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486886388) + pageSize.ToString());
                // A null filterText is not equal to String.Empty, so it still enters this branch.
                // safeText then stays null, and the concatenation inserts nothing between the two
                // surrounding fragments.
                if (filterText != String.Empty)
                {
                    // Each single quote is doubled before the text joins the SQL, following the
                    // SQL convention for quotes inside a string literal. For example, O'Neil
                    // becomes O''Neil.
                    string safeText = filterText == null ? null : filterText.Replace("'", "''");
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486886358) + safeText + SqlTextCatalog.ResolveString(-486819453));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486836068));
                return dbAccess.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Runs a select built from three fixed fragments, an optional fragment followed by
        /// maxRows, and a closing fragment, using SqlSelectDT.
        /// </summary>
        private sealed class PagedListQuery2
        {
            public dbAccess owner;
            public int maxRows;

            internal DataTable Execute()
            {
                IDbAccess dbAccess = owner.GetConexion(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486816090));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486883310));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872734));
                // Any maxRows of zero or more is appended as digits. So 0 appends the fragment
                // followed by "0", while -1 leaves the fragment out entirely.
                if (maxRows >= 0)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486883317) + maxRows.ToString());
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486858805));
                return dbAccess.SqlSelectDT();
            }
        }

        /// <summary>
        /// Deletes rows from a target formed by appending a catalog string to owner.BBDDAux. The
        /// condition combines keyValue, formatted through the string overload of ToSql, and
        /// recordId, formatted through the object overload.
        /// </summary>
        private sealed class DeleteByIdAndKey
        {
            public dbAccess owner;
            public string keyValue;
            public Guid recordId;

            internal void Delete()
            {
                owner.GetConexion(false).SqlDelete(owner.BBDDAux + SqlTextCatalog.ResolveString(-486921682),
                    SqlTextCatalog.ResolveString(-486919605) + owner.sqlFormatter.ToSql(keyValue) + SqlTextCatalog.ResolveString(-486919934) + owner.sqlFormatter.ToSql((object)recordId));
            }
        }

        /// <summary>
        /// Runs two scalar queries in sequence on one IDbAccess. The second SQL text embeds the
        /// count returned by the first, so the two steps cannot be swapped.
        /// </summary>
        private sealed class PairCountClosure
        {
            public dbAccess owner;
            public Guid customerId;
            public Guid otherId;

            internal int Count()
            {
                IDbAccess dbAccess = owner.GetConexion(false);
                string sql = SqlTextCatalog.ResolveString(-486864703);
                dbAccess.AddSql(sql);
                dbAccess.FormatSql(new object[] { owner.sqlFormatter.ToSql((object)customerId) });
                // The scalar is cast directly to int, so a DBNull or a boxed value of another
                // numeric type, such as long, throws InvalidCastException instead of being
                // converted. The cast at the final return behaves the same way.
                int firstCount = (int)dbAccess.SqlOneField();
                // The first count is inserted as digits between the two fragments; a count of 3
                // becomes "3", and otherId is then formatted into that text.
                sql = SqlTextCatalog.ResolveString(-486864759) + firstCount.ToString() + SqlTextCatalog.ResolveString(-486864799);
                dbAccess.AddSql(sql);
                dbAccess.FormatSql(new object[] { owner.sqlFormatter.ToSql((object)otherId) });
                return (int)dbAccess.SqlOneField();
            }
        }

        /// <summary>
        /// Selects rows for a single ticketId, formatted with ToSql, after two fixed fragments.
        /// </summary>
        private sealed class DataTableByGuidQuery
        {
            public dbAccess owner;
            public Guid ticketId;

            internal DataTable Execute()
            {
                IDbAccess dbAccess = owner.GetConexion(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486896944));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486897083));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486896814) + owner.sqlFormatter.ToSql((object)ticketId));
                return dbAccess.SqlSelectDT();
            }
        }

        /// <summary>
        /// Same shape as PagedListQuery2: a limit of 0 or more appends a fragment plus its digits,
        /// and a negative limit leaves that fragment out.
        /// </summary>
        private sealed class CodeArgs
        {
            public dbAccess owner;
            public int limit;

            internal DataTable Execute()
            {
                IDbAccess dbAccess = owner.GetConexion(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486882343));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486882376));
                if (limit >= 0)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486882472) + limit.ToString());
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486882441));
                return dbAccess.SqlSelectDT();
            }
        }

        /// <summary>
        /// filterValue goes through the object overload of ToSql and becomes the single FormatSql
        /// argument for the catalog text.
        /// </summary>
        private sealed class DataTableByObjectQuery
        {
            public dbAccess owner;
            public object filterValue;

            internal DataTable Execute()
            {
                IDbAccess dbAccess = owner.GetConexion(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486918672));
                dbAccess.FormatSql(new object[] { owner.sqlFormatter.ToSql(filterValue) });
                return dbAccess.SqlSelectDT();
            }
        }

        /// <summary>
        /// The returned table comes from BaseWS.WS.getDetSmsRecargas for rechargeUserId rather than
        /// from SQL built here.
        /// </summary>
        private sealed class GuidQueryArgs
        {
            public dbAccess owner;
            public Guid rechargeUserId;

            internal DataTable Execute()
            {
                owner.GetConexion(false);
                return BaseWS.WS.getDetSmsRecargas(rechargeUserId);
            }
        }

        /// <summary>
        /// includeInactive adds one extra fragment between the third fragment and the closing one.
        /// Results come from SqlSelectDTCache, as in FilteredCustomerQuery.
        /// </summary>
        private sealed class CachedFlagQuery
        {
            public dbAccess owner;
            public bool includeInactive;

            internal DataTable Execute()
            {
                IDbAccess dbAccess = owner.GetConexion(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486898730));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486898810));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486898820));
                if (includeInactive)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486898917));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486896046));
                return dbAccess.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Formats the id with sqlFormatter.GuidToSql instead of the ToSql(object) overload used
        /// elsewhere. Any change to Guid formatting therefore needs checking against both paths.
        /// </summary>
        private sealed class GuidDataTableQuery
        {
            public dbAccess owner;
            public Guid guid;

            internal DataTable Execute()
            {
                IDbAccess dbAccess = owner.GetConexion(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486881933));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486881997) + owner.sqlFormatter.GuidToSql(guid));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486881569));
                return dbAccess.SqlSelectDT();
            }
        }

        /// <summary>
        /// Works like DataTableByObjectQuery, but with a Guid id boxed to object before ToSql.
        /// </summary>
        private sealed class ByIdDataTableQuery
        {
            public dbAccess owner;
            public Guid id;

            internal DataTable Execute()
            {
                IDbAccess dbAccess = owner.GetConexion(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486924717));
                dbAccess.FormatSql(new object[] { owner.sqlFormatter.ToSql((object)id) });
                return dbAccess.SqlSelectDT();
            }
        }
    }
}
