/*
 * Runs dbAccess queries and a row replay as async state machines that share one protocol: state 0
 * means suspended on a stored awaiter, -2 means finished, and any other value takes the start
 * path. Most machines copy their fields into a small input object, run one of its methods through
 * Task.Run, and hand the result to their builder. Those same machines pass a failure to
 * ExcepcionesDespachador.Despacha and then fault the task with a new exception. The query classes
 * take a Dal.IDbAccess from owner.GetDbAccess(false), append SQL fragments resolved from
 * SqlTextCatalog in a fixed order, and read back a DataTable or DataSet. RowSyncStateMachine
 * either deletes one record or writes a compressed table into the database, updating first,
 * inserting when nothing matched, and retrying a few failures.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.ServiceModel.Security;
using System.Threading.Tasks;
using Dal;
using System.IO;
using System.Collections.Generic;

namespace TorleLio
{
    public partial class dbAccess
    {
        private partial struct BoolStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Runs in up to two passes. On the start pass it builds a BoolTaskInput from the
            /// machine's fields and starts IsUpdateNeeded through Task.Run; if that task is still
            /// running it stores the awaiter, sets State to 0 and returns, and the builder calls
            /// MoveNext again when the task completes. The resumed pass takes the stored awaiter,
            /// resets State to -1 and reads the bool.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                BoolTaskInput input = null;
                int currentState = this.State;
                bool result;
                try
                {
                    // The input object is built only on the start pass; on the resumed pass it
                    // stays null and is not needed, because the running task already holds its own
                    // reference to it.
                    if (currentState != 0)
                    {
                        input = new BoolTaskInput();
                        input.Owner = this.Owner;
                        input.TariffId = this.FirstId;
                        input.ZoneId = this.SecondId;
                        input.ProductId = this.ThirdId;
                    }
                    try
                    {
                        System.Runtime.CompilerServices.TaskAwaiter<bool> taskAwaiter;
                        if (currentState != 0)
                        {
                            // IsUpdateNeeded runs on a thread pool thread, so the caller's thread
                            // is not held while it works.
                            taskAwaiter = System.Threading.Tasks.Task.Run<bool>(new Func<bool>(input.IsUpdateNeeded)).GetAwaiter();
                            // If the task has already finished, suspension is skipped and the
                            // result is read in this same call.
                            if (!taskAwaiter.IsCompleted)
                            {
                                currentState = 0;
                                this.State = 0;
                                this.awaiter = taskAwaiter;
                                // The builder is given ref this so it can copy the struct to the
                                // heap and resume it; State and awaiter must be written before
                                // this call, because the copy it keeps is the one that resumes.
                                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<bool>, BoolStateMachine>(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            taskAwaiter = this.awaiter;
                            // Clearing the stored awaiter drops the machine's reference to the
                            // finished task.
                            this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<bool>);
                            currentState = -1;
                            this.State = -1;
                        }
                        // If the task faulted, GetResult throws here; the inner catch then hands
                        // the error to ExcepcionesDespachador.Despacha and throws a new Exception,
                        // so the returned task faults with that new exception, not with the
                        // original one.
                        result = taskAwaiter.GetResult();
                    }
                    catch (Exception error) { ExcepcionesDespachador.Despacha(error); throw new Exception(string.Empty); }
                }
                catch (Exception ex)
                {
                    // State -2 marks the machine as finished before the builder publishes the
                    // fault to anyone awaiting the task.
                    this.State = -2;
                    this.Builder.SetException(ex);
                    return;
                }
                this.State = -2;
                // Completes the caller's task with the bool that IsUpdateNeeded returned.
                this.Builder.SetResult(result);
            }

            /// <summary>
            /// The builder calls this when it moves the struct to the heap, so it can keep the
            /// boxed machine.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) { this.Builder.SetStateMachine(stateMachine); }
        }

        /// <summary>
        /// Uses the same two-pass protocol as BoolStateMachine, but runs
        /// DataTableInput.SelectLimited and completes with the DataTable it returns.
        /// </summary>
        private struct DataTableStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// 0 while suspended on awaiter, -2 once the builder has a result or exception; any
            /// other value makes MoveNext take the start path.
            /// </summary>
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<DataTable> builder;
            public dbAccess owner;
            /// <summary>
            /// Copied into DataTableInput.Limit on the start pass.
            /// </summary>
            public int count;
            private System.Runtime.CompilerServices.TaskAwaiter<DataTable> awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                DataTableInput input = null;
                int currentState = this.state;
                DataTable result;
                try
                {
                    if (currentState != 0)
                    {
                        input = new DataTableInput();
                        input.Db = this.owner;
                        input.Limit = this.count;
                    }
                    try
                    {
                        System.Runtime.CompilerServices.TaskAwaiter<DataTable> taskAwaiter;
                        if (currentState != 0)
                        {
                            // SelectLimited runs on the thread pool; a failure there is rethrown
                            // by GetResult below and routed through ExcepcionesDespachador.
                            taskAwaiter = System.Threading.Tasks.Task.Run<DataTable>(new Func<DataTable>(input.SelectLimited)).GetAwaiter();
                            if (!taskAwaiter.IsCompleted)
                            {
                                currentState = 0;
                                this.state = 0;
                                this.awaiter = taskAwaiter;
                                this.builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<DataTable>, DataTableStateMachine>(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            taskAwaiter = this.awaiter;
                            this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<DataTable>);
                            currentState = -1;
                            this.state = -1;
                        }
                        result = taskAwaiter.GetResult();
                    }
                    catch (Exception error) { ExcepcionesDespachador.Despacha(error); throw new Exception(string.Empty); }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                // Completes the caller's task with the table from SelectLimited.
                this.builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) { this.builder.SetStateMachine(stateMachine); }
        }

        /// <summary>
        /// Two-pass machine around CachedRecordsLoader.GetCachedRecords for one id; a failure goes
        /// through ExcepcionesDespachador before the task faults.
        /// </summary>
        private struct DataTableByIdStateMachine2 : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<DataTable> builder;
            public dbAccess owner;
            public Guid id;
            private System.Runtime.CompilerServices.TaskAwaiter<DataTable> awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                CachedRecordsLoader input = null;
                int currentState = this.state;
                DataTable result;
                try
                {
                    if (currentState != 0)
                    {
                        input = new CachedRecordsLoader();
                        input.Owner = this.owner;
                        // The id is copied once on the start pass; the resumed pass reads only the
                        // stored awaiter.
                        input.Id = this.id;
                    }
                    try
                    {
                        System.Runtime.CompilerServices.TaskAwaiter<DataTable> taskAwaiter;
                        if (currentState != 0)
                        {
                            taskAwaiter = System.Threading.Tasks.Task.Run<DataTable>(new Func<DataTable>(input.GetCachedRecords)).GetAwaiter();
                            if (!taskAwaiter.IsCompleted)
                            {
                                currentState = 0;
                                this.state = 0;
                                this.awaiter = taskAwaiter;
                                this.builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<DataTable>, DataTableByIdStateMachine2>(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            taskAwaiter = this.awaiter;
                            this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<DataTable>);
                            currentState = -1;
                            this.state = -1;
                        }
                        result = taskAwaiter.GetResult();
                    }
                    catch (Exception error) { ExcepcionesDespachador.Despacha(error); throw new Exception(string.Empty); }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) { this.builder.SetStateMachine(stateMachine); }
        }

        /// <summary>
        /// A DataColumn that also carries a char code, a size and a scale; since it derives from
        /// DataColumn it can be added to a DataTable's Columns like any other column.
        /// </summary>
        private sealed class ColumnDescriptor : DataColumn
        {
            public char code;
            public int size;
            public int scale;
        }

        /// <summary>
        /// Holds the arguments of one list query; BuildSql reads them to assemble the SQL and run
        /// it.
        /// </summary>
        private sealed class ListQuery2
        {
            public dbAccess owner;
            /// <summary>
            /// Picks the opening and closing SQL. Values 0 to 4 each have their own pair, and any
            /// other value adds neither, leaving only the shared middle part.
            /// </summary>
            public int mode;
            /// <summary>
            /// Concatenated directly into the SQL text in modes 0, 2 and 4 and in the date clause,
            /// without going through sqlFormatter, unlike the filters.
            /// </summary>
            public string name;
            public DateTime dateFrom;
            public DateTime dateTo;
            /// <summary>
            /// filter1 to filter13 are left out only when they are DBNull.Value; a null reference
            /// is not DBNull.Value, so it is passed to sqlFormatter.ToSql and its clause is added.
            /// </summary>
            public object filter1;
            public object filter2;
            public object filter3;
            public object filter4;
            public object filter5;
            public object filter6;
            public object filter7;
            public object filter8;
            public object filter9;
            public object filter10;
            public object filter11;
            public object filter12;
            public object filter13;
            /// <summary>
            /// Must not be null, because BuildSql reads its Length; an empty string adds no search
            /// clause.
            /// </summary>
            public string searchText;
            /// <summary>
            /// limit, offset and page each pair with a format string. A clause is written only when
            /// both are non-DBNull, both print as non-empty text, and the value converts to
            /// something other than -1.
            /// </summary>
            public object limit;
            public object limitFormat;
            public object offset;
            public object offsetFormat;
            public object page;
            public object pageFormat;

            /// <summary>
            /// Appends fragments to a fresh IDbAccess in this order: mode prefix, shared select,
            /// date range, filters, search, limit, offset, page, mode suffix. It then runs the
            /// query and passes the table, a catalogue column name and 1 to DtCampoSoloUnaLinea
            /// before returning the table.
            /// </summary>
            internal System.Data.DataTable BuildSql()
            {
                Dal.IDbAccess e = this.owner.GetDbAccess(false);
                if (this.mode == 0) { e.AddSql(SqlTextCatalog.ResolveString(-486864483) + this.name + SqlTextCatalog.ResolveString(-486864555)); }
                if (this.mode == 1) { e.AddSql(SqlTextCatalog.ResolveString(-486863918)); }
                if (this.mode == 2) { e.AddSql(SqlTextCatalog.ResolveString(-486863721) + this.name + SqlTextCatalog.ResolveString(-486863709)); }
                if (this.mode == 3) { e.AddSql(SqlTextCatalog.ResolveString(-486863543)); }
                if (this.mode == 4) { e.AddSql(SqlTextCatalog.ResolveString(-486863329) + this.name + SqlTextCatalog.ResolveString(-486863328)); }
                e.AddSql(SqlTextCatalog.ResolveString(-486866733));
                // Both dates use the same format string under InvariantCulture, so day and month
                // order and the separators do not follow the current culture of the machine
                // running the query.
                e.AddSql(SqlTextCatalog.ResolveString(-486866522) + this.name + SqlTextCatalog.ResolveString(-486866595) + this.dateFrom.ToString(SqlTextCatalog.ResolveString(-486824852), System.Globalization.CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802665) + this.dateTo.ToString(SqlTextCatalog.ResolveString(-486824852), System.Globalization.CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486814447));
                if (this.filter1 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866612) + this.owner.sqlFormatter.ToSql(this.filter1)); }
                if (this.filter2 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866665) + this.owner.sqlFormatter.ToSql(this.filter2)); }
                if (this.filter3 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866630) + this.owner.sqlFormatter.ToSql(this.filter3)); }
                // filter4 is the only filter whose clause is also closed with a suffix fragment,
                // the same one used after the search text.
                if (this.filter4 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866221) + this.owner.sqlFormatter.ToSql(this.filter4) + SqlTextCatalog.ResolveString(-486819453)); }
                if (this.filter5 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866271) + this.owner.sqlFormatter.ToSql(this.filter5)); }
                if (this.filter6 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866318) + this.owner.sqlFormatter.ToSql(this.filter6)); }
                if (this.filter7 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866411) + this.owner.sqlFormatter.ToSql(this.filter7)); }
                if (this.filter8 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866376) + this.owner.sqlFormatter.ToSql(this.filter8)); }
                if (this.filter9 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486865954) + this.owner.sqlFormatter.ToSql(this.filter9)); }
                if (this.filter10 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486865951) + this.owner.sqlFormatter.ToSql(this.filter10)); }
                if (this.filter11 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866038) + this.owner.sqlFormatter.ToSql(this.filter11)); }
                if (this.filter12 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866008) + this.owner.sqlFormatter.ToSql(this.filter12)); }
                if (this.filter13 != System.DBNull.Value) { e.AddSql(SqlTextCatalog.ResolveString(-486866060) + this.owner.sqlFormatter.ToSql(this.filter13)); }
                if (this.searchText.Length > 0)
                {
                    // When the text contains the marker string, both marker strings are stripped
                    // first. An escaped clause is added only if text remains, but the extra
                    // fragment after it is added in every case, even when nothing remains.
                    if (this.searchText.Contains(SqlTextCatalog.ResolveString(-486856898)))
                    {
                        this.searchText = this.searchText.Replace(SqlTextCatalog.ResolveString(-486866174), string.Empty).Replace(SqlTextCatalog.ResolveString(-486856898), string.Empty);
                        // The inner Replace calls run on text that has already been stripped, so
                        // they change nothing more here.
                        if (this.searchText.Length > 0) { e.AddSql(SqlTextCatalog.ResolveString(-486866167) + EscapeLiteral(this.searchText.Replace(SqlTextCatalog.ResolveString(-486866174), string.Empty).Replace(SqlTextCatalog.ResolveString(-486856898), string.Empty)) + SqlTextCatalog.ResolveString(-486819453)); }
                        e.AddSql(SqlTextCatalog.ResolveString(-486865706));
                    }
                    else { e.AddSql(SqlTextCatalog.ResolveString(-486866167) + EscapeLiteral(this.searchText) + SqlTextCatalog.ResolveString(-486819453)); }
                }
                // ToInt is given -1 as its default, and -1 is then treated as absent, so a limit
                // of -1 cannot be requested. Example: limit 20 with limitFormat "{0}" appends the
                // resolved fragment followed by "20".
                int o = this.owner.sqlFormatter.ToInt(this.limit, -1);
                if (this.limitFormat != System.DBNull.Value && this.limit != System.DBNull.Value && this.limitFormat.ToString().Length > 0 && this.limit.ToString().Length > 0 && o != -1)
                {
                    // Only one value is passed to string.Format, so a format string that refers to
                    // index 1 or higher throws FormatException.
                    e.AddSql(SqlTextCatalog.ResolveString(-486865667) + string.Format(this.limitFormat.ToString(), o));
                }
                o = this.owner.sqlFormatter.ToInt(this.offset, -1);
                if (this.offsetFormat != System.DBNull.Value && this.offset != System.DBNull.Value && this.offsetFormat.ToString().Length > 0 && this.offset.ToString().Length > 0 && o != -1)
                {
                    e.AddSql(SqlTextCatalog.ResolveString(-486865775) + string.Format(this.offsetFormat.ToString(), o));
                }
                // o is reused for the page value; each block reads it right after its own ToInt
                // call, so the reuse does not mix the three values.
                o= this.owner.sqlFormatter.ToInt( this.page, -1);
                if (this.pageFormat != System.DBNull.Value && this.page != System.DBNull.Value && this.pageFormat.ToString().Length > 0&& this.page.ToString().Length > 0 && o != -1)
                {
                    e.AddSql(SqlTextCatalog.ResolveString(-486865787) + string.Format(this.pageFormat.ToString(), o));
                }
                // The closing fragments mirror the opening ones chosen by mode: modes 0, 2 and 4
                // include name again, and modes 1 and 3 use fixed text.
                if (this.mode == 0)
                {
                    e.AddSql(SqlTextCatalog.ResolveString(-486865736) + this.name + SqlTextCatalog.ResolveString(-486865803));
                    e.AddSql(SqlTextCatalog.ResolveString(-486865273) + this.name + SqlTextCatalog.ResolveString(-486865245));
                }
                if (this.mode == 1) { e.AddSql(SqlTextCatalog.ResolveString(-486865376)); e.AddSql(SqlTextCatalog.ResolveString(-486865049)); }
                if (this.mode == 2) { e.AddSql(SqlTextCatalog.ResolveString(-486860608) + this.name + SqlTextCatalog.ResolveString(-486860553)); e.AddSql(SqlTextCatalog.ResolveString(-486865273) + this.name + SqlTextCatalog.ResolveString(-486860761)); }
                if (this.mode == 3) { e.AddSql(SqlTextCatalog.ResolveString(-486860392)); e.AddSql(SqlTextCatalog.ResolveString(-486860497)); }
                if (this.mode == 4) { e.AddSql(SqlTextCatalog.ResolveString(-486860049) + this.name + SqlTextCatalog.ResolveString(-486860149)); e.AddSql(SqlTextCatalog.ResolveString(-486865273) + this.name + SqlTextCatalog.ResolveString(-486859821)); }
                // Runs the accumulated text with SqlSelectDT; unlike CachedQuery and ByIdQuery,
                // this path does not use SqlSelectDTCache.
                DataTable v = e.SqlSelectDT();
                dbAccess.DtCampoSoloUnaLinea(v, SqlTextCatalog.ResolveString(-486811170), 1);
                return v;
            }

            /// <summary>
            /// Doubles each single quote so the text can sit inside a quoted SQL literal; for
            /// example, it's becomes it''s. Null yields an empty string.
            /// </summary>
            private static string EscapeLiteral(string text)
            {
                return text == null ? string.Empty : text.Replace("'", "''");
            }
        }

        /// <summary>
        /// Builds a query whose result is read through SqlSelectDTCache rather than SqlSelectDT.
        /// </summary>
        private sealed class CachedQuery
        {
            public dbAccess owner;
            /// <summary>
            /// Adds one extra fragment between the opening fragment and the fixed body.
            /// </summary>
            public bool includeArchived;
            /// <summary>
            /// Adds a limiting fragment only when above 0, so 0 or a negative value means no limit.
            /// Example: top 25 appends the resolved fragment followed by "25".
            /// </summary>
            public int top;

            internal DataTable Load()
            {
                Dal.IDbAccess e = this.owner.GetDbAccess(false);
                e.AddSql(SqlTextCatalog.ResolveString(-486896825));
                if (this.includeArchived) { e.AddSql(SqlTextCatalog.ResolveString(-486896552)); }
                e.AddSql(SqlTextCatalog.ResolveString(-486896523));
                e.AddSql(SqlTextCatalog.ResolveString(-486854238));
                if (this.top > 0) { e.AddSql(SqlTextCatalog.ResolveString(-486896173) + this.top.ToString()); }
                e.AddSql(SqlTextCatalog.ResolveString(-486896178));
                return e.SqlSelectDTCache();
            }
        }

        private sealed class IdParams
        {
            public dbAccess owner;
            /// <summary>
            /// Adds its fragment when 0 or above, so 0 is written into the SQL and only a negative
            /// value means no limit, unlike CachedQuery.top, where 0 means no limit.
            /// </summary>
            public int limit;

            internal DataTable Load()
            {
                Dal.IDbAccess e = this.owner.GetDbAccess(false);
                e.AddSql(SqlTextCatalog.ResolveString(-486882343));
                e.AddSql(SqlTextCatalog.ResolveString(-486882449));
                if (this.limit >= 0) { e.AddSql(SqlTextCatalog.ResolveString(-486882555) + this.limit.ToString()); }
                e.AddSql(SqlTextCatalog.ResolveString(-486882500));
                return e.SqlSelectDT();
            }
        }

        private sealed class BusinessInvoicesQuery
        {
            public dbAccess owner;
            public object filter;

            /// <summary>
            /// Creates the machine, sets state to -1 so its first MoveNext takes the start path,
            /// and starts it synchronously through the builder. The caller gets the builder's Task,
            /// which completes when getBusFacturas does.
            /// </summary>
            [System.Runtime.CompilerServices.AsyncStateMachine(typeof(BusinessInvoicesStateMachine))]
            internal System.Threading.Tasks.Task<DataSet> LoadAsync()
            {
                BusinessInvoicesStateMachine e = new BusinessInvoicesStateMachine();
                e.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<DataSet>.Create();
                // The machine keeps this query object and reads filter when MoveNext runs; for the
                // start pass that happens inside Start.
                e.owner = this;
                e.state = -1;
                e.builder.Start<BusinessInvoicesStateMachine>(ref e);
                return e.builder.Task;
            }

            internal struct BusinessInvoicesStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
            {
                public int state;
                public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<DataSet> builder;
                public BusinessInvoicesQuery owner;
                private System.Runtime.CompilerServices.TaskAwaiter<DataSet> awaiter;

                void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
                {
                    int currentState = this.state;
                    BusinessInvoicesQuery query = this.owner;
                    DataSet result;
                    try
                    {
                        System.Runtime.CompilerServices.TaskAwaiter<DataSet> taskAwaiter;
                        if (currentState != 0)
                        {
                            // Calls getBusFacturas with today's date as both ends of the range and
                            // filter as the twelfth argument. Every other argument is fixed, so
                            // only filter varies between calls.
                            taskAwaiter = query.owner.getBusFacturas(
                                true,
                                true,
                                null,
                                DateTime.Today,
                                DateTime.Today,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                query.filter,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                true,
                                true).GetAwaiter();
                            // getBusFacturas already returns a task, so this machine awaits it
                            // directly instead of wrapping work in Task.Run.
                            if (!taskAwaiter.IsCompleted)
                            {
                                currentState = 0;
                                this.state = 0;
                                this.awaiter = taskAwaiter;
                                this.builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<DataSet>, BusinessInvoicesStateMachine>(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            taskAwaiter = this.awaiter;
                            this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<DataSet>);
                            currentState = -1;
                            this.state = -1;
                        }
                        // A failure here goes straight to SetException without
                        // ExcepcionesDespachador, so the caller sees the original exception,
                        // unlike the Task.Run machines.
                        result = taskAwaiter.GetResult();
                    }
                    catch (Exception ex) { this.state = -2; this.builder.SetException(ex); return; }
                    this.state = -2;
                    this.builder.SetResult(result);
                }

                [System.Diagnostics.DebuggerHidden()]
                void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) { this.builder.SetStateMachine(stateMachine); }
            }
        }

        /// <summary>
        /// Runs DataTableRangeInput.Execute on the thread pool with the date range and three
        /// filters. filter1, filter2 and filter3 become ClientFilter, ProjectFilter and
        /// StatusFilter.
        /// </summary>
        private struct DateRangeTableStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<DataTable> builder;
            public dbAccess owner;
            public DateTime dateFrom;
            public DateTime dateTo;
            public object filter1;
            public object filter2;
            public object filter3;
            private System.Runtime.CompilerServices.TaskAwaiter<DataTable> awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                DataTableRangeInput input = null;
                int currentState = this.state;
                DataTable result;
                try
                {
                    if (currentState != 0)
                    {
                        input = new DataTableRangeInput();
                        input.Owner = this.owner;
                        input.FromDate = this.dateFrom;
                        input.ToDate = this.dateTo;
                        input.ClientFilter = this.filter1;
                        input.ProjectFilter = this.filter2;
                        input.StatusFilter = this.filter3;
                    }
                    try
                    {
                        System.Runtime.CompilerServices.TaskAwaiter<DataTable> taskAwaiter;
                        if (currentState != 0)
                        {
                            // Execute runs on the thread pool; the dates and filters were copied
                            // into the input object just above, so later changes to this struct do
                            // not reach it.
                            taskAwaiter = System.Threading.Tasks.Task.Run<DataTable>(new Func<DataTable>(input.Execute)).GetAwaiter();
                            if (!taskAwaiter.IsCompleted)
                            {
                                currentState = 0;
                                this.state = 0;
                                this.awaiter = taskAwaiter;
                                this.builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<DataTable>, DateRangeTableStateMachine>(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            taskAwaiter = this.awaiter;
                            this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<DataTable>);
                            currentState = -1;
                            this.state = -1;
                        }
                        result = taskAwaiter.GetResult();
                    }
                    catch (Exception error) { ExcepcionesDespachador.Despacha(error); throw new Exception(string.Empty); }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) { this.builder.SetStateMachine(stateMachine); }
        }

        /// <summary>
        /// Writes one stored change. The state row names a target table and a key column; if its
        /// flag column is true, the matching record is deleted. Otherwise a gzip-serialized
        /// DataTable is read from the row, and each of its rows is written with an update that
        /// falls back to an insert. A retry budget of 3 and a 3000 ms delay are set once per call.
        /// </summary>
        private struct RowSyncStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public DataRow row;
            public IDbAccess db;
            public dbAccess owner;
            public Guid id;
            /// <summary>
            /// Shared across all source rows; once it is spent, the next retryable failure on any
            /// later row is thrown.
            /// </summary>
            private int retriesLeft;
            private int retryDelayMs;
            private DataTable table;
            private System.Collections.IEnumerator rowEnumerator;
            private List<string> columnNames;
            private List<object> columnValues;
            private string whereClause;
            /// <summary>
            /// updated ends the retry loop for the current row, and firstAttempt makes the key
            /// column and id get appended only once, even if the insert fails and the row is
            /// retried.
            /// </summary>
            private bool updated;
            private bool firstAttempt;
            private System.Runtime.CompilerServices.TaskAwaiter awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = this.state;
                IDisposable disposable;
                try
                {
                    // Set after the delete so the whole replay branch is skipped.
                    bool deleted = false;
                    if (currentState != 0)
                    {
                        this.retriesLeft = 3;
                        this.retryDelayMs = 3000;
                        // The flag column is cast to bool, so a DBNull value there throws
                        // InvalidCastException and the task faults.
                        if ((bool)this.row[SqlTextCatalog.ResolveString(-486809620)])
                        {
                            // The where clause is the key column name, a fixed operator fragment,
                            // and the key value formatted by sqlFormatter.ToSql.
                            this.db.SqlDelete(this.row[SqlTextCatalog.ResolveString(-486809696)].ToString(), this.row[SqlTextCatalog.ResolveString(-486926366)]?.ToString() + SqlTextCatalog.ResolveString(-486824546) + this.owner.sqlFormatter.ToSql(this.row[SqlTextCatalog.ResolveString(-486808422)]));
                            deleted = true;
                        }
                        else
                        {
                            // Dal.Utilidades.Gzip decompresses and deserializes the stored bytes;
                            // the casts throw if the column does not hold a byte array or the
                            // result is not a DataTable.
                            this.table = (DataTable)Dal.Utilidades.Gzip.DesserielizeObject((byte[])this.row[SqlTextCatalog.ResolveString(-486926448)]);
                            this.rowEnumerator = this.table.Rows.GetEnumerator();
                        }
                    }
                    if (!deleted)
                    {
                        try
                        {
                            // True only when MoveNext is re-entered after a delay; it bypasses
                            // rowEnumerator.MoveNext, so the same source row is retried instead of
                            // moving on.
                            bool resuming = currentState == 0;
                            while (resuming || this.rowEnumerator.MoveNext())
                            {
                                System.Runtime.CompilerServices.TaskAwaiter delayAwaiter;
                                if (resuming)
                                {
                                    resuming = false;
                                    delayAwaiter = this.awaiter;
                                    this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                                    currentState = -1;
                                    this.state = -1;
                                    // Completes the awaited delay; the retry loop below then
                                    // repeats the write with the lists that were built before
                                    // suspension.
                                    delayAwaiter.GetResult();
                                }
                                else
                                {
                                    DataRow sourceRow = (DataRow)this.rowEnumerator.Current;
                                    this.db.ClearParam();
                                    this.columnNames = new List<string>();
                                    this.columnValues = new List<object>();
                                    System.Collections.IEnumerator columnEnumerator = this.table.Columns.GetEnumerator();
                                    try
                                    {
                                        while (columnEnumerator.MoveNext())
                                        {
                                            DataColumn column = (DataColumn)columnEnumerator.Current;
                                            // Skips the key column by a case-insensitive name
                                            // match, so the key is never in the update's set list.
                                            // Example: key column ID also skips a column named Id.
                                            if (column.ColumnName.ToLower() != this.row[SqlTextCatalog.ResolveString(-486926366)].ToString().ToLower())
                                            {
                                                this.columnNames.Add(column.ColumnName);
                                                this.columnValues.Add(sourceRow[column]);
                                            }
                                        }
                                    }
                                    finally { if (currentState < 0) { disposable = columnEnumerator as IDisposable; if (disposable != null) { disposable.Dispose(); } } }
                                    string keyColumn = this.row[SqlTextCatalog.ResolveString(-486926366)]?.ToString();
                                    // Matches the key column against this.id, not against a value
                                    // from the source row, so every source row of the table
                                    // targets the same record.
                                    this.whereClause = keyColumn + SqlTextCatalog.ResolveString(-486824546) + this.owner.sqlFormatter.ToSql(this.id);
                                    this.updated = false;
                                    this.firstAttempt = true;
                                }
                                while (this.retriesLeft >= 0 && !this.updated)
                                {
                                    Exception error = null;
                                    try
                                    {
                                        // SqlUpdate returning 0 is taken to mean nothing matched;
                                        // the key column and id are then added to the lists and
                                        // the same values are inserted. On a retry after that, the
                                        // key stays in the lists, so the update also sets the key.
                                        if (this.db.SqlUpdate(this.row[SqlTextCatalog.ResolveString(-486809696)].ToString(), this.columnNames, this.columnValues, this.whereClause) == 0)
                                        {
                                            if (this.firstAttempt)
                                            {
                                                this.firstAttempt = false;
                                                this.columnNames.Add(this.row[SqlTextCatalog.ResolveString(-486926366)].ToString());
                                                this.columnValues.Add(this.id);
                                            }
                                            this.db.SqlInsert(this.row[SqlTextCatalog.ResolveString(-486809696)].ToString(), this.columnNames, this.columnValues);
                                            this.updated = true;
                                        }
                                        else { this.updated = true; }
                                    }
                                    catch (Exception ex) { error = ex; }
                                    // No error means updated is now true, so continue leaves the
                                    // retry loop.
                                    if (error == null) { continue; }
                                    // Only errors whose message contains one of three catalogue
                                    // strings are retried, and only while retriesLeft is above 0;
                                    // anything else is rethrown at once. With a budget of 3, one
                                    // row can make 4 attempts with 3 waits of 3000 ms, 9 seconds
                                    // in all.
                                    if ((!error.Message.Contains(SqlTextCatalog.ResolveString(-486926372)) && !error.Message.Contains(SqlTextCatalog.ResolveString(-486926436)) && !error.Message.Contains(SqlTextCatalog.ResolveString(-486926414))) || this.retriesLeft <= 0)
                                    {
                                        throw error;
                                    }
                                    this.retriesLeft = this.retriesLeft - 1;
                                    // Task.Delay frees the thread during the wait; on resume,
                                    // MoveNext enters with state 0 and takes the resuming path.
                                    delayAwaiter = System.Threading.Tasks.Task.Delay(this.retryDelayMs).GetAwaiter();
                                    if (!delayAwaiter.IsCompleted)
                                    {
                                        currentState = 0;
                                        this.state = 0;
                                        this.awaiter = delayAwaiter;
                                        // state and awaiter are stored first so the resumed copy
                                        // knows where to continue. The finally blocks check
                                        // currentState, so the enumerators are not disposed while
                                        // the machine is suspended.
                                        this.builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, RowSyncStateMachine>(ref delayAwaiter, ref this);
                                        return;
                                    }
                                    delayAwaiter.GetResult();
                                }
                                // Releases the per-row lists before moving to the next source row.
                                this.columnNames = null;
                                this.columnValues = null;
                                this.whereClause = null;
                            }
                        }
                        finally { if (currentState < 0) { disposable = this.rowEnumerator as IDisposable; if (disposable != null) { disposable.Dispose(); } } }
                        // Drops the table and enumerator so the finished machine holds no
                        // reference to them.
                        this.rowEnumerator = null;
                        this.table = null;
                    }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                // Completes the plain Task once the delete has run or every source row has been
                // written.
                this.builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden()]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) { this.builder.SetStateMachine(stateMachine); }
        }

        /// <summary>
        /// Runs ChatPrincipalInput.Execute on the thread pool; id is copied into MessageCount and
        /// date into StartDate, and the task completes with a getChatPrincipalRespuesta.
        /// </summary>
        private struct ChatPrincipalStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<getChatPrincipalRespuesta> builder;
            public dbAccess owner;
            public int id;
            public DateTime date;
            private System.Runtime.CompilerServices.TaskAwaiter<getChatPrincipalRespuesta> awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                ChatPrincipalInput input = null;
                int currentState = this.state;
                getChatPrincipalRespuesta result;
                try
                {
                    if (currentState != 0)
                    {
                        input = new ChatPrincipalInput();
                        input.Owner = this.owner;
                        input.MessageCount = this.id;
                        input.StartDate = this.date;
                    }
                    try
                    {
                        System.Runtime.CompilerServices.TaskAwaiter<getChatPrincipalRespuesta> taskAwaiter;
                        if (currentState != 0)
                        {
                            taskAwaiter = System.Threading.Tasks.Task.Run<getChatPrincipalRespuesta>(new Func<getChatPrincipalRespuesta>(input.Execute)).GetAwaiter();
                            if (!taskAwaiter.IsCompleted)
                            {
                                currentState = 0;
                                this.state = 0;
                                this.awaiter = taskAwaiter;
                                this.builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<getChatPrincipalRespuesta>, ChatPrincipalStateMachine>(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            taskAwaiter = this.awaiter;
                            this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<getChatPrincipalRespuesta>);
                            currentState = -1;
                            this.state = -1;
                        }
                        result = taskAwaiter.GetResult();
                    }
                    catch (Exception error) { ExcepcionesDespachador.Despacha(error); throw new Exception(string.Empty); }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) { this.builder.SetStateMachine(stateMachine); }
        }

        /// <summary>
        /// includeA, includeB, key, count and text map in order to FilteredCustomerQuery's
        /// withFilter, withOrder, customerId, pageSize and filterText.
        /// </summary>
        private struct FilteredTableStateMachine2 : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<DataTable> builder;
            public dbAccess owner;
            public bool includeA;
            public bool includeB;
            public Guid key;
            public int count;
            public string text;
            private System.Runtime.CompilerServices.TaskAwaiter<DataTable> awaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                FilteredCustomerQuery input = null;
                int currentState = this.state;
                System.Data.DataTable result;
                try
                {
                    if (currentState != 0)
                    {
                        input = new FilteredCustomerQuery();
                        input.owner = this.owner;
                        input.withFilter = this.includeA;
                        input.withOrder = this.includeB;
                        input.customerId = this.key;
                        input.pageSize = this.count;
                        input.filterText = this.text;
                    }
                    try
                    {
                        System.Runtime.CompilerServices.TaskAwaiter<DataTable> taskAwaiter;
                        if (currentState != 0)
                        {
                            // Execute runs on the thread pool with the values copied above; a
                            // failure is rethrown by GetResult and routed through
                            // ExcepcionesDespachador.
                            taskAwaiter = System.Threading.Tasks.Task.Run<DataTable>(new Func<DataTable>(input.Execute)).GetAwaiter();
                            if (!taskAwaiter.IsCompleted)
                            {
                                currentState = 0;
                                this.state = 0;
                                this.awaiter = taskAwaiter;
                                this.builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<DataTable>, FilteredTableStateMachine2>(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            taskAwaiter = this.awaiter;
                            this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<DataTable>);
                            currentState = -1;
                            this.state = -1;
                        }
                        result = taskAwaiter.GetResult();
                    }
                    catch (Exception error) { ExcepcionesDespachador.Despacha(error); throw new Exception(string.Empty); }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) { this.builder.SetStateMachine(stateMachine); }
        }

        /// <summary>
        /// Loads a DataSet for one id through BaseWS.WS.getDetAutoescuelas, after calling
        /// owner.GetDbAccess(false).
        /// </summary>
        private sealed class AutoschoolDetailsQuery
        {
            public dbAccess owner;
            public Guid id;

            internal DataSet Load()
            {
                this.owner.GetDbAccess(false);
                return BaseWS.WS.getDetAutoescuelas(this.id);
            }
        }

        private sealed class ByIdQuery
        {
            public dbAccess owner;
            public bool includeA;
            public bool includeB;
            public Guid id;

            /// <summary>
            /// includeA and includeB each add one optional fragment after the first; the result is
            /// read through SqlSelectDTCache.
            /// </summary>
            internal DataTable Load()
            {
                Dal.IDbAccess e = this.owner.GetDbAccess(false);
                e.AddSql(SqlTextCatalog.ResolveString(-486898931));
                if (this.includeA) { e.AddSql(SqlTextCatalog.ResolveString(-486886224)); }
                if (this.includeB) { e.AddSql(SqlTextCatalog.ResolveString(-486896350)); }
                e.AddSql(SqlTextCatalog.ResolveString(-486898490));
                e.AddSql(SqlTextCatalog.ResolveString(-486898433));
                e.AddSql(SqlTextCatalog.ResolveString(-486898555));
                e.AddSql(SqlTextCatalog.ResolveString(-486896011));
                // Called once every fragment is in place, with the id already formatted by
                // sqlFormatter.ToSql.
                e.FormatSql(this.owner.sqlFormatter.ToSql(this.id));
                return e.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Builds a fixed query for one id and reads it with SqlSelectDT.
        /// </summary>
        private sealed class DataTableIdArgs
        {
            public dbAccess owner;
            public Guid id;

            internal DataTable Load()
            {
                Dal.IDbAccess e = this.owner.GetDbAccess(false);
                e.AddSql(SqlTextCatalog.ResolveString(-486881545));
                e.AddSql(SqlTextCatalog.ResolveString(-486848237));
                e.AddSql(SqlTextCatalog.ResolveString(-486847748));
                e.AddSql(SqlTextCatalog.ResolveString(-486847815));
                e.AddSql(SqlTextCatalog.ResolveString(-486883174));
                // The id is converted with sqlFormatter.GuidToSql rather than ToSql and appended
                // after five fixed fragments; one more fixed fragment follows.
                e.AddSql(SqlTextCatalog.ResolveString(-486881408) + this.owner.sqlFormatter.GuidToSql(this.id));
                e.AddSql(SqlTextCatalog.ResolveString(-486881352));
                return e.SqlSelectDT();
            }
        }

        private sealed partial class ParamHolder
        {
            public dbAccess owner;
            public Guid id;
        }
    }
}
