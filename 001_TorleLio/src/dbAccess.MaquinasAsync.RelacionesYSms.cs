/*
 * Runs database queries on the thread pool and hands their results back as tasks. Each async state
 * machine copies its arguments into a small job object and starts that job's synchronous method
 * with Task.Run. It then suspends until the job finishes and completes its builder with the
 * DataTable or object the job returned. The job objects either call a synchronous method on the
 * owning dbAccess, or build SQL by adding catalog fragments to a fresh IDbAccess and run it.
 * Wrapped jobs send a failure to ExcepcionesDespachador before faulting the task. One machine
 * instead awaits SyncTablasFijas on the main and then the auxiliary database.
 */
using Dal;
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        private partial struct SqlDataTableAsync : IAsyncStateMachine
        {
            /// <summary>
            /// Resumes the DataTableJobContext query. When State is not 0 it is a first entry: it
            /// builds the context, starts Context.Execute on the thread pool and either suspends or
            /// falls through if the task is already done. When State is 0 it resumes and takes the
            /// stored awaiter. Either way the result or the exception ends up on Builder, and State
            /// becomes -2 so the machine is finished.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                DataTableJobContext context = null;
                DataTable result;
                try
                {
                    // The context is a local, not a field, so on resume it stays null. This is
                    // harmless because it is only read on a first entry, before any suspension.
                    bool flag = num != 0;
                    if (flag)
                    {
                        // Every argument is copied onto the context before Task.Run. The job on
                        // the pool thread therefore sees a fixed snapshot and never reads this
                        // struct, which the builder may have copied.
                        context = new DataTableJobContext();
                        context.Database = this.Owner;
                        context.Page = this.FirstArg;
                        context.MinimumCode = this.SecondArg;
                        context.Name = this.TextArg;
                        context.Filter = this.ObjectArg;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        bool flag2 = num != 0;
                        if (flag2)
                        {
                            // Execute runs synchronously on a pool thread, so the caller's thread
                            // is not blocked by the database round trip.
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(context.Execute)).GetAwaiter();
                            bool isCompleted = awaiter.IsCompleted;
                            if (!isCompleted)
                            {
                                // Suspends. State 0 marks where to resume, and the awaiter is
                                // stored because locals are lost when the method returns.
                                // Registration passes the struct by ref so the builder keeps the
                                // same instance whose fields were just set, and the return gives
                                // control back while the task is still pending.
                                num = (this.State = 0);
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, SqlDataTableAsync>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            // Resumed after the job finished. The stored awaiter is cleared to
                            // default so the struct no longer holds the completed task, and State
                            // returns to -1 while the result is read.
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            num = (this.State = -1);
                        }
                        // GetResult returns the table or rethrows the job's exception. The
                        // exception lands in the inner catch just below.
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex2)
                    {
                        // The original exception goes to ExcepcionesDespachador.Despacha. A new
                        // generic Exception is then thrown in its place, so a faulted task carries
                        // that new exception and not the one from the query.
                        ExcepcionesDespachador.Despacha(ex2);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception exception)
                {
                    // State -2 marks the machine as completed, so no further resume is expected,
                    // and the task faults with the exception.
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                // Reached only on success, whether the job finished at once or after a resume.
                this.State = -2;
                this.Builder.SetResult(result);
            }

            /// <summary>
            /// Forwards to the builder, which uses it to link the boxed copy of this struct to
            /// itself.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.Builder.SetStateMachine(param0);
            }
        }

        /// <summary>
        /// Async wrapper around CachedIntTableQuery. It follows the same single-await pattern as
        /// the DataTable machine above, with one int argument. LayoutKind.Auto lets the runtime
        /// order the fields, which is fine here because the struct is never marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ServiceDataTableAsync : IAsyncStateMachine
        {
            /// <summary>
            /// 0 means suspended on Awaiter, -2 means finished, and any other value is treated as a
            /// first entry.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            /// <summary>
            /// The dbAccess instance that the query object runs against.
            /// </summary>
            public dbAccess Owner;

            /// <summary>
            /// Passed on as the query's Limit.
            /// </summary>
            public int Index;

            /// <summary>
            /// Holds the pending task's awaiter between suspension and resume. It is reset to
            /// default once read.
            /// </summary>
            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                CachedIntTableQuery query = null;
                DataTable result;
                try
                {
                    bool flag = num != 0;
                    if (flag)
                    {
                        // Created only on a first entry. Owner and Limit are the whole input of
                        // the query.
                        query = new CachedIntTableQuery();
                        query.Owner = this.Owner;
                        query.Limit = this.Index;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        bool flag2 = num != 0;
                        if (flag2)
                        {
                            // CachedIntTableQuery.Execute runs on a pool thread, and its DataTable
                            // becomes this task's result.
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(query.Execute)).GetAwaiter();
                            bool isCompleted = awaiter.IsCompleted;
                            if (!isCompleted)
                            {
                                num = (this.State = 0);
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, ServiceDataTableAsync>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            num = (this.State = -1);
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex2)
                    {
                        // The failure is dispatched and then replaced by a new generic Exception
                        // before the builder sees it, exactly as in the other wrapped machines.
                        ExcepcionesDespachador.Despacha(ex2);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.Builder.SetStateMachine(param0);
            }
        }

        /// <summary>
        /// Async wrapper whose result is an object, not a DataTable. It runs
        /// ObjectJobContext.LoadSectionGroupings on the pool with a single flag.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ObjectTaskAsync : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<object> Builder;

            public dbAccess Owner;

            /// <summary>
            /// Copied to the context's IncludeAll before the job starts.
            /// </summary>
            public bool IsEnabled;

            private TaskAwaiter<object> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                ObjectJobContext context = null;
                object result;
                try
                {
                    bool flag = num != 0;
                    if (flag)
                    {
                        context = new ObjectJobContext();
                        context.Owner = this.Owner;
                        context.IncludeAll = this.IsEnabled;
                    }
                    try
                    {
                        TaskAwaiter<object> awaiter;
                        bool flag2 = num != 0;
                        if (flag2)
                        {
                            // LoadSectionGroupings runs synchronously on a pool thread, and its
                            // object result passes through unchanged.
                            awaiter = Task.Run<object>(new Func<object>(context.LoadSectionGroupings)).GetAwaiter();
                            bool isCompleted = awaiter.IsCompleted;
                            if (!isCompleted)
                            {
                                num = (this.State = 0);
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<object>, ObjectTaskAsync>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<object>);
                            num = (this.State = -1);
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex2)
                    {
                        ExcepcionesDespachador.Despacha(ex2);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.Builder.SetStateMachine(param0);
            }
        }

        /// <summary>
        /// Holds the arguments for one relations lookup so they can be captured by a
        /// Func&lt;DataTable&gt; and run on another thread.
        /// </summary>
        private sealed class FilterArgs
        {
            public dbAccess Owner;

            public int Kind;

            public object FirstValue;

            public object SecondValue;

            public object ThirdValue;

            public string FirstText;

            public string SecondText;

            public string ThirdText;

            public string FourthText;

            /// <summary>
            /// Passes all eight fields, in this exact order, to Owner.BusRelacionesNoAsync and
            /// returns its table. Reordering the fields here would shift the arguments that method
            /// receives.
            /// </summary>
            internal DataTable LoadRelaciones()
            {
                return Owner.BusRelacionesNoAsync(Kind, FirstValue, SecondValue, ThirdValue, FirstText, SecondText, ThirdText, FourthText);
            }
        }

        /// <summary>
        /// Holds the owner and flag for syncing the fixed tables in both the main and the auxiliary
        /// database as one task.
        /// </summary>
        private sealed class RetryContext3
        {
            public dbAccess Owner;

            public bool IncludeAll;

            /// <summary>
            /// Starts the machine with State -1, the first-entry value. Start runs MoveNext
            /// synchronously up to the first suspension, and the builder's Task is returned at that
            /// point, still pending if a sync has not finished.
            /// </summary>
            [AsyncStateMachine(typeof(SyncFixedTablesStateMachine))]
            internal Task<bool> SyncFixedTablesAsync()
            {
                RetryContext3.SyncFixedTablesStateMachine stateMachine = default(RetryContext3.SyncFixedTablesStateMachine);
                stateMachine.Builder = AsyncTaskMethodBuilder<bool>.Create();
                stateMachine.Owner = this;
                stateMachine.State = -1;
                stateMachine.Builder.Start<RetryContext3.SyncFixedTablesStateMachine>(ref stateMachine);
                return stateMachine.Builder.Task;
            }

            /// <summary>
            /// Two-await machine. State 0 means suspended on the main database sync, 1 means
            /// suspended on the auxiliary one, and -2 means done.
            /// </summary>
            [StructLayout(LayoutKind.Auto)]
            internal struct SyncFixedTablesStateMachine : IAsyncStateMachine
            {
                public int State;

                public AsyncTaskMethodBuilder<bool> Builder;

                public RetryContext3 Owner;

                /// <summary>
                /// The running OR of both sync results. It is a field and not a local so that it
                /// survives the suspension between the two awaits.
                /// </summary>
                private bool Result;

                private TaskAwaiter<bool> Awaiter;

                void IAsyncStateMachine.MoveNext()
                {
                    // The closure is read from Owner on each entry, since locals do not persist
                    // across resumes.
                    int num = this.State;
                    RetryContext3 context = this.Owner;
                    bool result;
                    try
                    {
                        TaskAwaiter<bool> taskAwaiter;
                        // Routes entry. State 1 skips straight to reading the second result, State
                        // 0 resumes on the first await, and anything else starts from scratch.
                        if (num != 1)
                        {
                            if (num != 0)
                            {
                                // Cleared on a fresh start so the result reflects only this run.
                                this.Result = false;
                                // The first sync targets Owner.BBDD with the caller's IncludeAll
                                // flag.
                                taskAwaiter = context.Owner.SyncTablasFijas(context.Owner.BBDD, context.IncludeAll).GetAwaiter();
                                bool isCompleted = taskAwaiter.IsCompleted;
                                if (!isCompleted)
                                {
                                    num = (this.State = 0);
                                    this.Awaiter = taskAwaiter;
                                    this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<bool>, RetryContext3.SyncFixedTablesStateMachine>(ref taskAwaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                taskAwaiter = this.Awaiter;
                                this.Awaiter = default(TaskAwaiter<bool>);
                                num = (this.State = -1);
                            }
                            // Only a true result sets Result. A false one leaves it as it was and
                            // never clears it.
                            bool result2 = taskAwaiter.GetResult();
                            if (result2)
                            {
                                this.Result = true;
                            }
                            // The second sync, on Owner.BBDDAux, runs whatever the first one
                            // returned. For example, results false then true give true, and false
                            // then false give false. If the first sync throws, GetResult rethrows
                            // and the second sync is never started.
                            taskAwaiter = context.Owner.SyncTablasFijas(context.Owner.BBDDAux, context.IncludeAll).GetAwaiter();
                            bool isCompleted2 = taskAwaiter.IsCompleted;
                            if (!isCompleted2)
                            {
                                // State 1 tells the next MoveNext to resume at the second await
                                // and not to restart.
                                num = (this.State = 1);
                                this.Awaiter = taskAwaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<bool>, RetryContext3.SyncFixedTablesStateMachine>(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            taskAwaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<bool>);
                            num = (this.State = -1);
                        }
                        // The auxiliary result is ORed into Result the same way as the first.
                        bool result3 = taskAwaiter.GetResult();
                        if (result3)
                        {
                            this.Result = true;
                        }
                        result = this.Result;
                    }
                    catch (Exception ex)
                    {
                        // Unlike the wrapped jobs, this machine does not call
                        // ExcepcionesDespachador. The exception from either sync faults the task
                        // as it is.
                        this.State = -2;
                        this.Builder.SetException(ex);
                        return;
                    }
                    this.State = -2;
                    this.Builder.SetResult(result);
                }

                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
                {
                    this.Builder.SetStateMachine(param0);
                }
            }
        }

        /// <summary>
        /// Builds a three-part SELECT whose middle part is optional and runs it through the caching
        /// select.
        /// </summary>
        private sealed class CachedSelectClosure
        {
            public dbAccess Owner;

            public bool IncludeExtra;

            internal DataTable SelectCached()
            {
                // Each call creates its own IDbAccess, so concurrent pool jobs never share one
                // query buffer.
                IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486870832));
                // When IncludeExtra is false, only the first and last fragments are sent.
                bool flag = this.IncludeExtra;
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486870788));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486870887));
                // Uses SqlSelectDTCache, not SqlSelectDT as the other closures do.
                return dbAccess.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Builds a filtered, date-bounded SELECT from optional filters, an optional text reference
        /// and a mode that picks the closing fragment.
        /// </summary>
        private sealed class FilteredQueryClosure
        {
            public dbAccess Owner;

            public DateTime StartDate;

            public DateTime EndDate;

            public object FilterA;

            public object FilterB;

            public object FilterC;

            public object FilterD;

            public object FilterE;

            public object FilterF;

            public object FilterG;

            public object FilterH;

            /// <summary>
            /// Appended as a quoted literal when non-empty. It must not be null, because its Length
            /// is read directly.
            /// </summary>
            public string Reference;

            /// <summary>
            /// Selects one of five closing fragments for the values 0 to 4. Any other value appends
            /// none of them.
            /// </summary>
            public int Mode;

            internal DataTable Query()
            {
                IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
                // Both bounds use the same catalog format string with the invariant culture, so
                // the text does not change with the thread's culture settings.
                string str = SqlTextCatalog.ResolveString(-486923772) + this.StartDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486810757) + this.EndDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486814447);
                dbAccess.AddSql(str);
                // A filter is skipped only when it is DBNull.Value. DBNull.Value is a single
                // shared instance, so the reference comparison is exact, and a plain null is not
                // skipped but is passed to ToSql. Each included filter is added as a catalog
                // fragment followed by the value rendered by sqlFormatter.ToSql.
                bool flag = this.FilterA != DBNull.Value;
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922858) + this.Owner.sqlFormatter.ToSql(this.FilterA));
                }
                flag = (this.FilterB != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922823) + this.Owner.sqlFormatter.ToSql(this.FilterB));
                }
                flag = (this.FilterC != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922916) + this.Owner.sqlFormatter.ToSql(this.FilterC));
                }
                flag = (this.FilterD != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922905) + this.Owner.sqlFormatter.ToSql(this.FilterD));
                }
                flag = (this.FilterE != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922993) + this.Owner.sqlFormatter.ToSql(this.FilterE));
                }
                flag = (this.FilterF != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922543) + this.Owner.sqlFormatter.ToSql(this.FilterF));
                }
                flag = (this.FilterG != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922508) + this.Owner.sqlFormatter.ToSql(this.FilterG));
                }
                flag = (this.FilterH != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922602) + this.Owner.sqlFormatter.ToSql(this.FilterH));
                }
                // An empty Reference adds no condition at all.
                flag = (this.Reference.Length > 0);
                if (flag)
                {
                    // Each single quote is doubled before the text is placed between the two
                    // fragments. For example, O'Neil becomes O''Neil, so the quote cannot end the
                    // literal.
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922571) + this.Reference.Replace("'", "''") + SqlTextCatalog.ResolveString(-486819453));
                }
                // Always appended, after the filters and before the mode fragment, whatever inputs
                // were given.
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922686));
                // The mode tests are independent ifs, but the values are distinct, so at most one
                // fragment is added. For example, Mode 3 adds only its own fragment, and Mode 7
                // adds none.
                flag = (this.Mode == 0);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486917927));
                }
                flag = (this.Mode == 1);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486917978));
                }
                flag = (this.Mode == 2);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486918093));
                }
                flag = (this.Mode == 3);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486917736));
                }
                flag = (this.Mode == 4);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486917787));
                }
                DataTable dataTable = dbAccess.SqlSelectDT();
                // After loading, the table is passed with a catalog column name and 1 to the
                // static DtCampoSoloUnaLinea. The returned table is the same instance after that
                // call.
                TorleLio.dbAccess.DtCampoSoloUnaLinea(dataTable, SqlTextCatalog.ResolveString(-486811170), 1);
                return dataTable;
            }
        }

        /// <summary>
        /// Awaits the web service SMS lookup for a date range directly. There is no Task.Run and no
        /// dispatcher, because the service call is already asynchronous.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SmsSmRAsyncMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public DateTime StartDate;

            public DateTime EndDate;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess dbAccess = this.Owner;
                DataTable result;
                try
                {
                    TaskAwaiter<DataTable> awaiter;
                    bool flag = num != 0;
                    if (flag)
                    {
                        // Both dates and Owner.BBDD go straight to BaseWS.WS.getBusSMSSmRAsync,
                        // and the machine awaits the task it returns.
                        awaiter = BaseWS.WS.getBusSMSSmRAsync(dbAccess.BBDD, this.StartDate, this.EndDate).GetAwaiter();
                        bool isCompleted = awaiter.IsCompleted;
                        if (!isCompleted)
                        {
                            num = (this.State = 0);
                            this.Awaiter = awaiter;
                            this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, SmsSmRAsyncMachine>(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.Awaiter;
                        this.Awaiter = default(TaskAwaiter<DataTable>);
                        num = (this.State = -1);
                    }
                    result = awaiter.GetResult();
                }
                catch (Exception ex)
                {
                    // Service failures fault this task with the original exception, unlike the
                    // Task.Run wrappers in this class.
                    this.State = -2;
                    this.Builder.SetException(ex);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.Builder.SetStateMachine(param0);
            }
        }

        /// <summary>
        /// Async wrapper around DateRangeQueryClosure. It takes a date range and three optional
        /// filters and runs Load on the pool.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ClientHistoryRunner : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public DateTime StartDate;

            public DateTime EndDate;

            public object FilterA;

            public object FilterB;

            public object FilterC;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                DateRangeQueryClosure query = null;
                DataTable result;
                try
                {
                    bool flag = num != 0;
                    if (flag)
                    {
                        // The three filters are copied in order into Filter1, Filter2 and Filter3,
                        // so their positions matter.
                        query = new DateRangeQueryClosure();
                        query.Owner = this.Owner;
                        query.From = this.StartDate;
                        query.To = this.EndDate;
                        query.Filter1 = this.FilterA;
                        query.Filter2 = this.FilterB;
                        query.Filter3 = this.FilterC;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        bool flag2 = num != 0;
                        if (flag2)
                        {
                            // Load runs synchronously on a pool thread.
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(query.Load)).GetAwaiter();
                            bool isCompleted = awaiter.IsCompleted;
                            if (!isCompleted)
                            {
                                num = (this.State = 0);
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, ClientHistoryRunner>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            num = (this.State = -1);
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex2)
                    {
                        ExcepcionesDespachador.Despacha(ex2);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.Builder.SetStateMachine(param0);
            }
        }

        /// <summary>
        /// Async wrapper around BusInformesQuery with four string arguments. It runs FetchInformes
        /// on the pool.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct RelationsDataTableAsync : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public string FilterA;

            public string FilterB;

            public string FilterC;

            public string FilterD;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                BusInformesQuery query = null;
                DataTable result;
                try
                {
                    bool flag = num != 0;
                    if (flag)
                    {
                        // FilterA to FilterD map in order to BusinessDate, ReportFrom, ReportTo
                        // and ReportScope, and swapping two of them would change the query.
                        query = new BusInformesQuery();
                        query.Owner = this.Owner;
                        query.BusinessDate = this.FilterA;
                        query.ReportFrom = this.FilterB;
                        query.ReportTo = this.FilterC;
                        query.ReportScope = this.FilterD;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        bool flag2 = num != 0;
                        if (flag2)
                        {
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(query.FetchInformes)).GetAwaiter();
                            bool isCompleted = awaiter.IsCompleted;
                            if (!isCompleted)
                            {
                                num = (this.State = 0);
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, RelationsDataTableAsync>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            num = (this.State = -1);
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex2)
                    {
                        ExcepcionesDespachador.Despacha(ex2);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.Builder.SetStateMachine(param0);
            }
        }

        /// <summary>
        /// Async wrapper around DateRangeQuery3. It takes a filter and a date range and runs
        /// SelectByDateRange on the pool.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct TimedDataTableAsync : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public object Filter;

            public DateTime StartDate;

            public DateTime EndDate;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                DateRangeQuery3 query = null;
                DataTable result;
                try
                {
                    bool flag = num != 0;
                    if (flag)
                    {
                        // All three inputs are copied before the job starts, so later changes to
                        // this struct do not reach it.
                        query = new DateRangeQuery3();
                        query.Owner = this.Owner;
                        query.Filter = this.Filter;
                        query.StartDate = this.StartDate;
                        query.EndDate = this.EndDate;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        bool flag2 = num != 0;
                        if (flag2)
                        {
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(query.SelectByDateRange)).GetAwaiter();
                            bool isCompleted = awaiter.IsCompleted;
                            if (!isCompleted)
                            {
                                num = (this.State = 0);
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, TimedDataTableAsync>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            num = (this.State = -1);
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex2)
                    {
                        ExcepcionesDespachador.Despacha(ex2);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.Builder.SetStateMachine(param0);
            }
        }

        /// <summary>
        /// Async wrapper that needs no argument object. It hands the owner's
        /// DataTableTaskMachineQuery method straight to Task.Run.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct DataTableTaskMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                // The owner is read again on each entry. It is only used on a first entry to build
                // the delegate.
                dbAccess dbAccess = this.Owner;
                DataTable result;
                try
                {
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        bool flag = num != 0;
                        if (flag)
                        {
                            // The delegate binds to this dbAccess instance, so the query runs
                            // against the owner's own connection settings.
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(dbAccess.DataTableTaskMachineQuery)).GetAwaiter();
                            bool isCompleted = awaiter.IsCompleted;
                            if (!isCompleted)
                            {
                                num = (this.State = 0);
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, DataTableTaskMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            num = (this.State = -1);
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex2)
                    {
                        ExcepcionesDespachador.Despacha(ex2);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
            {
                this.Builder.SetStateMachine(param0);
            }
        }

        /// <summary>
        /// Captures two Guids so that the synchronous client relations lookup can run as a
        /// Func&lt;DataTable&gt; on another thread.
        /// </summary>
        private sealed class ClientRelacionesClosure
        {
            public dbAccess Owner;

            public Guid ClientGuid;

            public Guid OtherGuid;

            internal DataTable LoadClientRelaciones()
            {
                // ClientGuid goes first and OtherGuid second, matching the parameter order of
                // GetRelaciones_EnClientesNoAsync.
                return this.Owner.GetRelaciones_EnClientesNoAsync(this.ClientGuid, this.OtherGuid);
            }
        }

        /// <summary>
        /// Builds a relations SELECT from six fixed fragments plus optional filters, a type flag,
        /// an IN list, a date-period block and two optional flags.
        /// </summary>
        private sealed class RelacionesFilterClosure
        {
            public dbAccess Owner;

            public object FilterA;

            public object FilterB;

            public object FilterC;

            public object FilterD;

            public object FilterE;

            /// <summary>
            /// A negative value skips the type condition. Zero or above adds it, using one fragment
            /// for 1 and another for every other value.
            /// </summary>
            public int Kind;

            public object Filter;

            /// <summary>
            /// 1 filters on the first date column, 2 on the second, and 3 on both. Zero, negatives
            /// and values above 3 add no date condition. The value 2 also picks a different closing
            /// fragment.
            /// </summary>
            public int Period;

            public DateTime StartDate;

            public DateTime EndDate;

            public bool IncludeA;

            public bool IncludeB;

            internal DataTable BuildRelaciones()
            {
                // A fresh IDbAccess is used per call. The six fixed fragments always come first,
                // so every optional condition follows them.
                IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844656));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486889248));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486889341));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486889397));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486889413));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845121));
                // As in the other builders, only DBNull.Value skips a filter, and each kept value
                // is rendered through sqlFormatter.ToSql.
                bool flag = this.FilterA != DBNull.Value;
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844029) + this.Owner.sqlFormatter.ToSql(this.FilterA));
                }
                flag = (this.FilterB != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844101) + this.Owner.sqlFormatter.ToSql(this.FilterB));
                }
                flag = (this.FilterC != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843707) + this.Owner.sqlFormatter.ToSql(this.FilterC));
                }
                flag = (this.FilterD != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844116) + this.Owner.sqlFormatter.ToSql(this.FilterD));
                }
                flag = (this.FilterE != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486888977) + this.Owner.sqlFormatter.ToSql(this.FilterE));
                }
                // For example, Kind -1 adds nothing, Kind 1 appends the first alternative, and
                // Kind 0 or 5 appends the second.
                flag = (this.Kind >= 0);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486842692) + ((this.Kind == 1) ? SqlTextCatalog.ResolveString(-486824912) : SqlTextCatalog.ResolveString(-486824952)));
                }
                // The IN clause text is built by Owner.BuildInClause from a catalog column name
                // and the Filter value.
                flag = (this.Filter != DBNull.Value);
                if (flag)
                {
                    dbAccess.AddSql(this.Owner.BuildInClause(SqlTextCatalog.ResolveString(-486889079), this.Filter));
                }
                // A single builder is reused for two groups of alternatives. Concatena joins each
                // piece with the same catalog separator, and a group is wrapped between two
                // fragments only if it ended up non-empty.
                StringBuilder stringBuilder = new StringBuilder();
                flag = (this.Period > 0);
                if (flag)
                {
                    // Period 3 passes both tests, so both date conditions are joined in the
                    // builder. Period 1 or 2 passes only one. Each condition uses the same
                    // invariant-culture date format for both bounds.
                    flag = (this.Period == 1 || this.Period == 3);
                    if (flag)
                    {
                        this.Owner.sqlFormatter.Concatena(ref stringBuilder, SqlTextCatalog.ResolveString(-486889030) + this.StartDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802665) + this.EndDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802687), SqlTextCatalog.ResolveString(-486844454), true, string.Empty);
                    }
                    flag = (this.Period == 2 || this.Period == 3);
                    if (flag)
                    {
                        this.Owner.sqlFormatter.Concatena(ref stringBuilder, SqlTextCatalog.ResolveString(-486889131) + this.StartDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802665) + this.EndDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802687), SqlTextCatalog.ResolveString(-486844454), true, string.Empty);
                    }
                    // A positive Period other than 1 to 3 leaves the builder empty, so no date
                    // block is added.
                    flag = (stringBuilder.ToString() != string.Empty);
                    if (flag)
                    {
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844439) + stringBuilder.ToString() + SqlTextCatalog.ResolveString(-486819453));
                    }
                }
                // Cleared so the flag group starts empty. Without it, the date conditions would be
                // repeated inside the flag group.
                stringBuilder.Clear();
                flag = this.IncludeA;
                if (flag)
                {
                    // IncludeA and IncludeB add one piece each to the same group. With both true
                    // the group holds two joined pieces, and with both false nothing is appended.
                    this.Owner.sqlFormatter.Concatena(ref stringBuilder, SqlTextCatalog.ResolveString(-486889104), SqlTextCatalog.ResolveString(-486844454), true, string.Empty);
                }
                flag = this.IncludeB;
                if (flag)
                {
                    this.Owner.sqlFormatter.Concatena(ref stringBuilder, SqlTextCatalog.ResolveString(-486889109), SqlTextCatalog.ResolveString(-486844454), true, string.Empty);
                }
                flag = (stringBuilder.ToString() != string.Empty);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844439) + stringBuilder.ToString() + SqlTextCatalog.ResolveString(-486819453));
                }
                // Only Period 2 uses this closing fragment. Every other value, including 0, 1 and
                // 3, uses the alternative.
                flag = (this.Period == 2);
                if (flag)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486889186));
                }
                else
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486889177));
                }
                return dbAccess.SqlSelectDT();
            }
        }

        /// <summary>
        /// Loads a table keyed by one Guid and gives the result a fixed table name.
        /// </summary>
        private sealed class GuidTableClosure
        {
            public dbAccess Owner;

            public Guid Guid;

            internal DataTable LoadGuidTable()
            {
                IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869426));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869450));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869514));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869004));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869695));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486813529));
                // Called only after all six fragments are in place. Its single argument is the
                // Guid already rendered as SQL text by ToSql.
                dbAccess.FormatSql(new object[]
                {
                    this.Owner.sqlFormatter.ToSql((object)this.Guid)
                });
                DataTable dataTable = dbAccess.SqlSelectDT();
                // The name is set after loading, so it replaces whatever name SqlSelectDT gave the
                // table.
                dataTable.TableName = SqlTextCatalog.ResolveString(-486869057);
                return dataTable;
            }
        }

        /// <summary>
        /// Holds a file's bytes, its name and the Guid of the row that they update.
        /// </summary>
        private sealed class IntRequestContext
        {
            public dbAccess Owner;

            public byte[] Content;

            public string Name;

            public Guid Guid;

            /// <summary>
            /// Binds three parameters (the content, the name and an MD5 of the content) and then
            /// runs one update on a table in the auxiliary database. The row is selected by the
            /// Guid rendered by ToSql. It returns the int that SqlUpdate produces.
            /// </summary>
            internal int UpdateFile()
            {
                IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
                dbAccess.AddParam(SqlTextCatalog.ResolveString(-486916429), this.Content);
                dbAccess.AddParam(SqlTextCatalog.ResolveString(-486916446), this.Name);
                // The hash is computed from the same byte array that is bound as content, so the
                // stored hash always matches the stored bytes of that call.
                dbAccess.AddParam(SqlTextCatalog.ResolveString(-486916523), DbBase.GetMD5(this.Content));
                // The table name is built from Owner.BBDDAux followed by a catalog fragment, so
                // the update never touches the main database.
                return dbAccess.SqlUpdate(this.Owner.BBDDAux + SqlTextCatalog.ResolveString(-486916544), SqlTextCatalog.ResolveString(-486916510) + this.Owner.sqlFormatter.ToSql((object)this.Guid));
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct GuidDataTableAsyncRunner : IAsyncStateMachine
        {
            /// <summary>
            /// Follows the same convention: 0 means suspended, -2 means finished, and other values
            /// mean a first entry.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            /// <summary>
            /// The only query input this runner carries besides its owner.
            /// </summary>
            public Guid Guid;

            /// <summary>
            /// Holds the pending DataTable task between suspension and resume.
            /// </summary>
            private TaskAwaiter<DataTable> Awaiter;
        }
    }
}
