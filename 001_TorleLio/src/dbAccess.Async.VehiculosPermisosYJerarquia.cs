/*
 * Async wrappers on dbAccess move synchronous database work onto the thread pool with Task.Run,
 * and those that take arguments first copy them into a small context object whose method does the
 * work. Every wrapper catches whatever the awaited work throws, passes it to
 * ExcepcionesDespachador.Despacha and then throws a new Exception with an empty message;
 * GetPermisosCachedAsync is the one exception, letting messages that contain one catalog text
 * reach the caller unchanged. The private nested classes share one shape: an Owner plus argument
 * fields, and one method that gets a Dal.IDbAccess from Owner.GetDbAccess(false), builds SQL text
 * from SqlTextCatalog fragments and the field values, and runs it. Owner and the argument fields
 * must be set before that method is called.
 */
using Dal;
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorleLio {
    public partial class dbAccess {
        public async Task<int> CountClientVehiclesAsync(Guid vehicleId, Guid clientId) {
            // The context object carries this instance and both ids into the thread-pool lambda,
            // so the counting runs with the same dbAccess that the caller used.
            RunContext context = new RunContext();
            context.Db = this;
            context.VehicleId = vehicleId;
            context.ClientId = clientId;
            try {
                // Awaiting the task rethrows the work's original exception rather than an
                // AggregateException, so the catch below sees the real failure type and message.
                return await Task.Run(() => context.CountClientVehicles());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                // Once the dispatcher has handled the failure, callers only ever see a plain
                // Exception with an empty message, so they cannot branch on the original exception
                // type.
                throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Name and script are only stored on the context here; the list of exceptions returned is
        /// whatever ExceptionListContext.Execute builds from them.
        /// </summary>
        public async Task<List<Exception>> ExecuteExceptionListAsync(string name, string script) {
            ExceptionListContext context = new ExceptionListContext();
            context.Db = this;
            context.Name = name;
            context.Script = script;
            try {
                return await Task.Run(() => context.Execute());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// All five arguments are copied onto LineasQuery unchanged, and limit is passed as given
        /// with no range check at this level.
        /// </summary>
        public async Task<DataTable> SelectLineasAsync(bool isEnabled, string mode, bool isFiltered, bool isExtended, int limit) {
            LineasQuery context = new LineasQuery();
            context.Owner = this;
            context.IsEnabled = isEnabled;
            context.Mode = mode;
            context.IsFiltered = isFiltered;
            context.IsExtended = isExtended;
            context.Limit = limit;
            try {
                return await Task.Run(() => context.SelectLineas());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Static because the work reads only DelegateCache.DefaultTableSource, so it can be
        /// awaited without a dbAccess instance.
        /// </summary>
        public static async Task<DataTable> LoadSharedTableAsync() {
            try {
                return await Task.Run(() => DelegateCache.DefaultTableSource.LoadSharedTable());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        public async Task<DataTable> LoadDefaultTableAsync() {
            try {
                return await Task.Run(() => LoadDefaultTable());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// The clientNames list reference itself is stored on the context, not a copy, so the
        /// thread-pool work reads the same list object the caller passed in.
        /// </summary>
        public async Task<DataTable> GetRelacionClientesAsync_Old(Guid firstClientId, Guid secondClientId, List<string> clientNames) {
            RelacionClientesQuery context = new RelacionClientesQuery();
            context.Database = this;
            context.FirstClientId = firstClientId;
            context.SecondClientId = secondClientId;
            context.ClientNames = clientNames;
            try {
                return await Task.Run(() => context.Execute());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Has no arguments, so no context object is needed; the lambda calls the instance method
        /// GetIntValue directly.
        /// </summary>
        public async Task<int> GetIntValueAsync() {
            try {
                return await Task.Run(() => GetIntValue());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        public async Task<DataTable> ReloadTableAsync() {
            try {
                return await Task.Run(() => ReloadTable());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Unlike the other wrappers, this one decides per failure whether to dispatch it or pass
        /// it through.
        /// </summary>
        public async Task<DataTable> GetPermisosCachedAsync(Guid clientId) {
            NestedTableContext context = new NestedTableContext();
            context.Owner = this;
            context.ClientId = clientId;
            try {
                return await Task.Run(() => context.GetPermisosCached());
            }
            catch (Exception ObjException) {
                // If the exception message contains the resolved catalog text, the original
                // exception is rethrown as is and the dispatcher is skipped; any other message,
                // including one without that text, goes through Despacha and the empty-message
                // Exception.
                if (ObjException.Message.IndexOf(SqlTextCatalog.ResolveString(-486833492)) >= 0) {
                    throw ObjException;
                }

                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// The ids list reference is stored on the context as is; the result table comes from
        /// GuidListContext.BuildIdTable.
        /// </summary>
        public async Task<DataTable> GetDailyTeachersAsync(List<Guid> ids) {
            GuidListContext context = new GuidListContext();
            context.Owner = this;
            context.Ids = ids;
            try {
                return await Task.Run(() => context.BuildIdTable());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        public async Task<DataTable> LoadGuidTableAsync(Guid id) {
            GuidTableContext context = new GuidTableContext();
            context.Owner = this;
            context.Id = id;
            try {
                return await Task.Run(() => context.Load());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// The boolean answer comes from BoolContext.Check, which gets all three of name, id and
        /// code.
        /// </summary>
        public async Task<bool> CheckNamedAsync(string name, Guid id, string code) {
            BoolContext context = new BoolContext();
            context.Owner = this;
            context.Name = name;
            context.Id = id;
            context.Code = code;
            try {
                return await Task.Run(() => context.Check());
            }
            catch (Exception ObjException) {
                ExcepcionesDespachador.Despacha(ObjException);
                throw new Exception(String.Empty);
            }
        }

        /// <summary>
        /// Builds its query by putting the date between two catalog fragments, with the date
        /// rendered by a format string that is also taken from the catalog.
        /// </summary>
        private sealed class DateTableQuery {
            public dbAccess Owner;
            public DateTime Date;

            internal DataTable SelectByDate() {
                // GetDbAccess is called again on each query, so every nested query works on its
                // own Dal.IDbAccess object.
                Dal.IDbAccess oDbAccess = Owner.GetDbAccess(false);
                oDbAccess.AddSql(string.Concat(
                    SqlTextCatalog.ResolveString(-486804005),
                    Date.ToString(SqlTextCatalog.ResolveString(-486808393)),
                    SqlTextCatalog.ResolveString(-486804158)));
                return oDbAccess.SqlSelectDT();
            }
        }

        private sealed class DocumentArgs {
            public dbAccess Owner;
            public Guid Id;

            /// <summary>
            /// The four fragments are added in order and then FormatSql substitutes the Id, passed
            /// through Owner.sqlFormatter.ToSql, into the accumulated text, so all fragments must
            /// be added before FormatSql is called.
            /// </summary>
            internal DataTable SelectNamedById() {
                Dal.IDbAccess oDbAccess = Owner.GetDbAccess(false);
                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486840560));
                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486816169));
                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486840516));
                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486836068));
                oDbAccess.FormatSql(new object[] {Owner.sqlFormatter.ToSql((object) Id)});
                DataTable dt = oDbAccess.SqlSelectDT();
                // The result table is given a name from the catalog before it is returned.
                dt.TableName = SqlTextCatalog.ResolveString(-486854277);
                return dt;
            }
        }

        private sealed class CachedTableQuery3 {
            public dbAccess Owner;
            public bool IncludeInactive;

            /// <summary>
            /// The middle fragment is added only when IncludeInactive is true, so the statement is
            /// built from either two or three fragments, always in the same order.
            /// </summary>
            internal DataTable SelectCached() {
                Dal.IDbAccess oDbAccess = Owner.GetDbAccess(false);
                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486893914));
                if (IncludeInactive) {
                    oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486893968));
                }

                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486893971));
                return oDbAccess.SqlSelectDTCache();
            }
        }

        private sealed class GuidArgs {
            public dbAccess Owner;
            public Guid Id;

            /// <summary>
            /// The Id goes into the text through Guid.ToString() between two catalog fragments, not
            /// through Owner.sqlFormatter as in the other id-based queries.
            /// </summary>
            internal DataTable SelectById() {
                Dal.IDbAccess oDbAccess = Owner.GetDbAccess(false);
                return oDbAccess.SqlSelectDT(string.Concat(
                    SqlTextCatalog.ResolveString(-486921736),
                    Id.ToString(),
                    SqlTextCatalog.ResolveString(-486921890)));
            }
        }

        /// <summary>
        /// Runs a lookup query and a main query, matches each main row against the lookup rows, and
        /// builds one combined statement from the matches.
        /// </summary>
        private sealed class HierarchyReportQuery {
            public dbAccess Owner;
            public Guid Id;

            internal DataTable BuildHierarchyReport() {
                Dal.IDbAccess oDbAccess = Owner.GetDbAccess(false);
                // This lookup table is loaded once before the main query so that each main row can
                // be matched in memory with DataTable.Select instead of another round trip.
                DataTable dtPlantillas = oDbAccess.SqlSelectDT(SqlTextCatalog.ResolveString(-486814223));
                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486817630));
                // A Guid.Empty Id leaves the filter fragment off, so the main query runs over all
                // rows it selects instead of one id.
                if (Id != Guid.Empty) {
                    oDbAccess.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486817727), Owner.sqlFormatter.ToSql((object) Id)));
                }

                DataTable dt = oDbAccess.SqlSelectDT();
                StringBuilder ObjStringBuilder = new StringBuilder();
                foreach (DataRow drSelect in dt.Rows) {
                    // The filter expression is built from a column of the current main row; the ?.
                    // operator turns a null cell into an empty string inside the expression.
                    DataRow[] drPlantillas = dtPlantillas.Select(string.Concat(
                        SqlTextCatalog.ResolveString(-486814108),
                        drSelect[SqlTextCatalog.ResolveString(-486814181)]?.ToString(),
                        SqlTextCatalog.ResolveString(-486824904)));
                    // Rows with no matching lookup row add nothing, and when several lookup rows
                    // match only the first is used.
                    if (drPlantillas.Length != 0) {
                        DataRow drPlantilla = drPlantillas[0];
                        Guid gSelect = (Guid) drSelect[SqlTextCatalog.ResolveString(-486814204)];
                        // A separator line is written before every fragment except the first; for
                        // example with rows A (match), B (no match) and C (match) the text holds
                        // A's fragment, one separator, then C's fragment.
                        if (ObjStringBuilder.ToString() != string.Empty) {
                            ObjStringBuilder.AppendLine(SqlTextCatalog.ResolveString(-486808233));
                        }

                        ObjStringBuilder.Append(SqlTextCatalog.ResolveString(-486817672));
                        ObjStringBuilder.Append(SqlTextCatalog.ResolveString(-486813803));
                        ObjStringBuilder.Append(string.Concat(
                            drPlantilla[SqlTextCatalog.ResolveString(-486814665)]?.ToString(),
                            SqlTextCatalog.ResolveString(-486825110),
                            drPlantilla[SqlTextCatalog.ResolveString(-486814693)]?.ToString(),
                            SqlTextCatalog.ResolveString(-486813763)));
                        ObjStringBuilder.Append(string.Concat(new string[] {
                            SqlTextCatalog.ResolveString(-486813845),
                            drPlantilla[SqlTextCatalog.ResolveString(-486814665)]?.ToString(),
                            SqlTextCatalog.ResolveString(-486813927),
                            drPlantilla[SqlTextCatalog.ResolveString(-486814254)]?.ToString(),
                            SqlTextCatalog.ResolveString(-486813946)
                        }));
                        ObjStringBuilder.Append(SqlTextCatalog.ResolveString(-486813894));
                        // Each fragment ends with the main row's Guid, formatted through
                        // Owner.sqlFormatter, followed by a line break.
                        ObjStringBuilder.AppendLine(string.Concat(SqlTextCatalog.ResolveString(-486817552), Owner.sqlFormatter.ToSql((object) gSelect)));
                    }
                }

                // When no main row found a lookup match the builder is still empty, and the method
                // returns null instead of running an empty statement, so callers must handle a
                // null table.
                if (ObjStringBuilder.ToString() == String.Empty) {
                    return null;
                }

                return oDbAccess.SqlSelectDT(ObjStringBuilder.ToString());
            }
        }

        private sealed class ClientTableArgs {
            public dbAccess Owner;
            public Guid Id;

            internal DataTable LoadById() {
                Dal.IDbAccess oDbAccess = Owner.GetDbAccess(false);
                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486837351));
                // FormatSql puts the formatted Id into the single fragment added just before it,
                // and the table is then renamed from the catalog.
                oDbAccess.FormatSql(new object[] {Owner.sqlFormatter.ToSql((object) Id)});
                DataTable dt = oDbAccess.SqlSelectDT();
                dt.TableName = SqlTextCatalog.ResolveString(-486837448);
                return dt;
            }
        }

        private sealed class CachedListQuery {
            public dbAccess Owner;
            public bool IncludeA;
            public bool IncludeB;
            public int Limit;

            /// <summary>
            /// Fragments are added in a fixed order: the opening text, the optional IncludeA text,
            /// the optional IncludeB text, a closing text, Limit written as a decimal number, then
            /// a final fragment.
            /// </summary>
            internal DataTable SelectCachedList() {
                Dal.IDbAccess oDbAccess = Owner.GetDbAccess(false);
                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486872152));
                if (IncludeA) {
                    oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486872204));
                }

                if (IncludeB) {
                    oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486872303));
                }

                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486872291));
                // Limit is turned into text directly, so a value such as 50 becomes the characters
                // 50 in the statement, and zero or negative values are not checked here.
                oDbAccess.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486872261), Limit.ToString()));
                oDbAccess.AddSql(SqlTextCatalog.ResolveString(-486871856));
                return oDbAccess.SqlSelectDTCache();
            }
        }

        private sealed class CountArgs3 {
            public dbAccess Owner;
            public Guid Id;

            /// <summary>
            /// Returns the count reported by SqlExecNonQuery for the statement built around
            /// Id.ToString().
            /// </summary>
            internal int ExecuteDelete() {
                Dal.IDbAccess oDbAccess = Owner.GetDbAccess(false);
                return oDbAccess.SqlExecNonQuery(string.Concat(
                    SqlTextCatalog.ResolveString(-486921971),
                    Id.ToString(),
                    SqlTextCatalog.ResolveString(-486921978)));
            }
        }
    }
}
