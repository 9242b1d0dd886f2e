/*
 * These dbAccess members run synchronous database work and web-service calls without blocking the
 * caller: awaitable state machines start each job with Task.Run and complete a Task with its
 * result. Small context classes carry the inputs each background job needs and build their SQL by
 * appending catalog fragments, chosen by their flags, to an IDbAccess obtained from
 * Owner.CreateSqlAccess. Most of the machines send failures to ExcepcionesDespachador.Despacha
 * before faulting their task, while the licence machine turns any failure into -1. RetryContext2
 * repeatedly calls the sync web service until it reports completion, then records the sync date.
 * TimerHandlerContext runs a handler when a timer fires, either through the WPF dispatcher or
 * directly.
 */
using Dal;
using System;
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using TorleLio.WS;

namespace TorleLio
{
    /// <summary>
    /// Class that contains helpers related to the database
    /// </summary>
    public partial class dbAccess
    {
        private partial struct BackgroundRunStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Any State other than 0 is a first entry, which queues LoadHuellasInDigiEventLinked
            /// on the thread pool. State 0 is the resumption after that work finishes, when the
            /// stored awaiter is taken back. The task completes only after GetResult succeeds.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                dbAccess owner = Owner;
                try
                {
                    try
                    {
                        TaskAwaiter awaiter;
                        // State 0 is set only just before suspending, so it tells a resumption
                        // apart from the first call.
                        if (state != 0)
                        {
                            awaiter = Task.Run(new Action(owner.LoadHuellasInDigiEventLinked)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                // State and Awaiter must be written before AwaitUnsafeOnCompleted.
                                // The builder resumes the stored copy of this struct, and without
                                // these values that copy would start the work a second time
                                // instead of reading the result.
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            // Clearing the stored awaiter drops the reference to the finished
                            // task. State -1 marks the machine as running again.
                            Awaiter = default(TaskAwaiter);
                            State = -1;
                        }
                        // GetResult rethrows any exception from the background work, so the catch
                        // below sees it.
                        awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        // The original exception is reported to the dispatcher first. The
                        // exception that then faults the task carries an empty message, so
                        // awaiting callers see it rather than the original.
                        ExcepcionesDespachador.Despacha(ex);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // -2 marks the machine as finished, and SetException faults the Task handed to
                    // the caller.
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                // Hands the boxed copy of the machine to the builder so later resumptions run
                // against that same instance.
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct LoadDataTableStateMachine3 : IAsyncStateMachine
        {
            /// <summary>
            /// Same state convention as the other machines: 0 is waiting on the awaiter, -1 is
            /// running, -2 is done.
            /// </summary>
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            /// <summary>
            /// Copied into DataLoadParams.IncludeInactive on first entry.
            /// </summary>
            public bool ActiveFlag;
            public Guid RecordId;
            public string Filter;
            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // loadParams is filled only on first entry. On resumption it stays null, which is
                // harmless because the finished task already holds the table.
                DataLoadParams loadParams = null;
                int state = State;
                DataTable result;
                try
                {
                    if (state != 0)
                    {
                        // The fields are copied into a fresh DataLoadParams so the background
                        // LoadByKey reads its own object rather than this struct. Filter becomes
                        // Code and RecordId becomes Id.
                        loadParams = new DataLoadParams();
                        loadParams.Owner = Owner;
                        loadParams.IncludeInactive = ActiveFlag;
                        loadParams.Id = RecordId;
                        loadParams.Code = Filter;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (state != 0)
                        {
                            // LoadByKey runs on a thread-pool thread, and its DataTable becomes
                            // this machine's result.
                            awaiter = Task.Run(new Func<DataTable>(loadParams.LoadByKey)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(TaskAwaiter<DataTable>);
                            State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        ExcepcionesDespachador.Despacha(ex);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                // The table that LoadByKey returned is passed through unchanged.
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct LoadDataTableByIdStateMachine2 : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            /// <summary>
            /// Copied into IdDataLoadParams.NewsId before GetNewsDetails runs.
            /// </summary>
            public Guid RecordId;
            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                IdDataLoadParams loadParams = null;
                int state = State;
                DataTable result;
                try
                {
                    if (state != 0)
                    {
                        // Built only on first entry. The resumption path reads the table from the
                        // stored awaiter instead.
                        loadParams = new IdDataLoadParams();
                        loadParams.Owner = Owner;
                        loadParams.NewsId = RecordId;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (state != 0)
                        {
                            // GetNewsDetails runs in the background, and whatever it throws is
                            // dispatched and rethrown by the catch below.
                            awaiter = Task.Run(new Func<DataTable>(loadParams.GetNewsDetails)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(TaskAwaiter<DataTable>);
                            State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        ExcepcionesDespachador.Despacha(ex);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Holds every argument for SetHuellaNoAsync so the call can run as a parameterless method,
        /// for example as a Task.Run delegate.
        /// </summary>
        private sealed class HuellaUpdateContext
        {
            public dbAccess Owner;
            public Guid HuellaId;
            public string Code;
            public string Description;
            public byte[] Fingerprint1;
            public byte[] Fingerprint2;
            public byte[] Fingerprint3;
            public int Score;
            public int Quality;
            public int Finger;
            public int DeviceType;
            public string Notes;
            public DateTime CapturedAt;
            public Guid UserId;
            public bool IsValid;
            public int Result;

            internal void UpdateHuella()
            {
                // Result keeps the int returned by SetHuellaNoAsync and is meaningful only after
                // UpdateHuella has run.
                Result = Owner.SetHuellaNoAsync(HuellaId, Code, Description, Fingerprint1, Fingerprint2, Fingerprint3, Score, Quality, Finger, DeviceType, Notes, CapturedAt, UserId, IsValid);
            }
        }

        private sealed class SelectTableContext
        {
            public dbAccess Owner;
            public bool IncludeDeleted;
            public bool OnlyActive;

            /// <summary>
            /// Appends the fragments in a fixed order and inserts two optional ones between them.
            /// IncludeDeleted adds the second fragment and a false OnlyActive adds the fourth. For
            /// example, IncludeDeleted true and OnlyActive true yields fragments one, two, three
            /// and five. The query runs through SqlSelectDTCache.
            /// </summary>
            internal DataTable BuildAndSelectTable()
            {
                IDbAccess dal = Owner.CreateSqlAccess(false);
                dal.AddSql(SqlTextCatalog.ResolveString(-486892308));
                if (IncludeDeleted)
                {
                    dal.AddSql(SqlTextCatalog.ResolveString(-486892355));
                }
                dal.AddSql(SqlTextCatalog.ResolveString(-486892454));
                // The fragment is added when OnlyActive is false, the inverse of the
                // IncludeDeleted test above it.
                if (!OnlyActive)
                {
                    dal.AddSql(SqlTextCatalog.ResolveString(-486892423));
                }
                dal.AddSql(SqlTextCatalog.ResolveString(-486892521));
                return dal.SqlSelectDTCache();
            }
        }

        private sealed class ConcatenatedTextContext
        {
            public dbAccess Owner;
            public Guid RecordId;
            public int Mode;

            /// <summary>
            /// Seven fixed fragments are appended and then formatted with two arguments. The rows'
            /// first-column values are then joined into one string.
            /// </summary>
            internal string BuildConcatenatedText()
            {
                IDbAccess dal = Owner.CreateSqlAccess(false);
                dal.AddSql(SqlTextCatalog.ResolveString(-486878830));
                dal.AddSql(SqlTextCatalog.ResolveString(-486875398));
                dal.AddSql(SqlTextCatalog.ResolveString(-486878795));
                dal.AddSql(SqlTextCatalog.ResolveString(-486878516));
                dal.AddSql(SqlTextCatalog.ResolveString(-486878541));
                dal.AddSql(SqlTextCatalog.ResolveString(-486878953));
                dal.AddSql(SqlTextCatalog.ResolveString(-486878931));
                // The arguments are, in this order, the record id passed through
                // sqlFormatter.ToSql and the raw Mode integer.
                dal.FormatSql(new object[] { Owner.sqlFormatter.ToSql(RecordId), Mode });
                DataTable table = dal.SqlSelectDT();
                // With no rows the loop never runs, so the method returns an empty string.
                string text = string.Empty;
                foreach (DataRow row in table.Rows)
                {
                    // Concatena receives text by ref and so builds up the result across rows. Only
                    // column 0 of each row is used.
                    Owner.sqlFormatter.Concatena(ref text, row[0].ToString(), SqlTextCatalog.ResolveString(-486817253), true, string.Empty);
                }
                return text;
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct CountAsyncStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<int> Builder;
            public dbAccess Owner;
            private TaskAwaiter<int> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // CountContext2 is created with StartIndex fixed at 0, so callers of this machine
                // cannot choose a start.
                CountContext2 context = null;
                int state = State;
                int result;
                try
                {
                    if (state != 0)
                    {
                        context = new CountContext2();
                        context.Owner = Owner;
                        context.StartIndex = 0;
                    }
                    try
                    {
                        TaskAwaiter<int> awaiter;
                        if (state != 0)
                        {
                            // Count runs on the thread pool, and its int becomes the task's
                            // result.
                            awaiter = Task.Run(new Func<int>(context.Count)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(TaskAwaiter<int>);
                            State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        ExcepcionesDespachador.Despacha(ex);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct LicenseAsyncStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<int> Builder;
            /// <summary>
            /// DatabaseName may be replaced on first entry, so the field the web call receives can
            /// differ from the value the caller passed.
            /// </summary>
            public string DatabaseName;
            public dbAccess Owner;
            private TaskAwaiter<int> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                dbAccess owner = Owner;
                int result;
                try
                {
                    // Only an exactly empty name falls back to owner.BBDD, and a null name is
                    // passed on as is. The fallback happens only on first entry, before any await.
                    if (state != 0 && DatabaseName == string.Empty)
                    {
                        DatabaseName = owner.BBDD;
                    }
                    try
                    {
                        TaskAwaiter<int> awaiter;
                        if (state != 0)
                        {
                            // Unlike the other machines, no Task.Run is used here. The awaited
                            // task comes directly from GetLicAppAsync.
                            awaiter = BaseWS.WS.GetLicAppAsync(DatabaseName).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(TaskAwaiter<int>);
                            State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch
                    {
                        // Any exception from starting or awaiting the web call becomes the result
                        // -1 instead of faulting the task. Only failures outside this inner try,
                        // such as a null Owner while reading BBDD, reach SetException.
                        result = -1;
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct IntAsyncStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<int> Builder;
            public dbAccess Owner;
            public bool IsActive;
            public bool IncludeInactive;
            public int Limit;
            public Guid RecordId;
            private TaskAwaiter<int> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                CountParams countParams = null;
                int state = State;
                int result;
                try
                {
                    if (state != 0)
                    {
                        // The fields map onto CountParams by position rather than by name:
                        // IsActive becomes HasStart, IncludeInactive becomes HasEnd, and Limit
                        // becomes Value.
                        countParams = new CountParams();
                        countParams.Owner = Owner;
                        countParams.HasStart = IsActive;
                        countParams.HasEnd = IncludeInactive;
                        countParams.Value = Limit;
                        countParams.Id = RecordId;
                    }
                    try
                    {
                        TaskAwaiter<int> awaiter;
                        if (state != 0)
                        {
                            // CountParams.Update runs in the background, and its int return value
                            // is what the awaiting caller receives.
                            awaiter = Task.Run(new Func<int>(countParams.Update)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(TaskAwaiter<int>);
                            State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        ExcepcionesDespachador.Despacha(ex);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct TableAsyncStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            public bool IncludeArchived;
            public bool IncludeDeleted;
            public Guid RecordId;
            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                ByIdQuery query = null;
                int state = State;
                DataTable result;
                try
                {
                    if (state != 0)
                    {
                        // IncludeArchived and IncludeDeleted are copied to query.includeA and
                        // query.includeB, and RecordId is copied to query.id.
                        query = new ByIdQuery();
                        query.owner = Owner;
                        query.includeA = IncludeArchived;
                        query.includeB = IncludeDeleted;
                        query.id = RecordId;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (state != 0)
                        {
                            // ByIdQuery.Load produces the DataTable on a thread-pool thread.
                            awaiter = Task.Run(new Func<DataTable>(query.Load)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(TaskAwaiter<DataTable>);
                            State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        ExcepcionesDespachador.Despacha(ex);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct DataAsyncStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            public Guid RecordId;
            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                DataParams dataParams = null;
                int state = State;
                DataTable result;
                try
                {
                    if (state != 0)
                    {
                        // Only the record id is forwarded, and DataParams.LoadTable does the
                        // actual query in the background.
                        dataParams = new DataParams();
                        dataParams.Owner = Owner;
                        dataParams.RecordId = RecordId;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (state != 0)
                        {
                            awaiter = Task.Run(new Func<DataTable>(dataParams.LoadTable)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(TaskAwaiter<DataTable>);
                            State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        ExcepcionesDespachador.Despacha(ex);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        private sealed partial class CountContext2
        {
            public dbAccess Owner;
            /// <summary>
            /// Set to 0 by CountAsyncStateMachine before Count runs.
            /// </summary>
            public int StartIndex;
        }

        private sealed class RetryContext2
        {
            public dbAccess Owner;
            public string DatabaseName;
            public DataRow Row;
            public string Sql;
            public Guid RecordId;
            public Func<Task<bool>> ProcessRecord;

            /// <summary>
            /// Returns false without contacting the service when no IDbAccess can be created for
            /// DatabaseName. Otherwise it keeps requesting batches until the response reports
            /// completion, and then returns true.
            /// </summary>
            internal async Task<bool> RunSyncAsync()
            {
                IDbAccess dal = Owner.CreateSqlAccess(DatabaseName);
                if (dal == null)
                {
                    return false;
                }
                // The same versionInfo object is sent on every request, and its FechaSincronizado
                // moves forward between batches.
                InfoVersionBBDD versionInfo = Owner.GetInfoVersionBBDD(DatabaseName);
                RespuestaSincronizadorEnviar response;
                do
                {
                    response = await BaseWS.WS.SincronizadorEnviarAsync(versionInfo);
                    DataTable table = response.dt;
                    // A null table or zero rows skips processing, but the completion check below
                    // still runs, so an empty batch can end the loop.
                    if (table != null && table.Rows?.Count > 0)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            Row = row;
                            Sql = string.Format(SqlTextCatalog.ResolveString(-486808321), Owner.sqlFormatter.ToSql(row[SqlTextCatalog.ResolveString(-486808422)]), ((DateTime)row[SqlTextCatalog.ResolveString(-486808442)]).ToString(SqlTextCatalog.ResolveString(-486808393)));
                            // The id column must hold a Guid. Any other type throws
                            // InvalidCastException, which faults the returned task and leaves the
                            // sync date unrecorded.
                            RecordId = (Guid)row[SqlTextCatalog.ResolveString(-486808422)];
                            // Rows are synced one at a time, and each SyncRowAsync finishes before
                            // the next row starts.
                            await Owner.SyncRowAsync(row, dal, RecordId);
                        }
                    }
                    // For example, a first response that is not finished and carries date D1 sets
                    // versionInfo.FechaSincronizado to D1 and asks again. A second response that
                    // is finished and carries D2 writes D2 through the parameterized update, and
                    // the loop then exits.
                    if (response.Finalizado)
                    {
                        dal.AddParam(SqlTextCatalog.ResolveString(-486808403), response.FechaSincronizado);
                        // The date goes in as a parameter rather than as formatted SQL text, and
                        // it is written once, only after the final batch.
                        dal.SqlUpdate(SqlTextCatalog.ResolveString(-486808502));
                    }
                    else
                    {
                        // Each unfinished response moves the starting point forward, so the next
                        // request continues from the date the service returned.
                        versionInfo.FechaSincronizado = response.FechaSincronizado;
                    }
                }
                while (!response.Finalizado);
                return true;
            }
        }

        private sealed class TimerHandlerContext
        {
            public bool UseDispatcher;
            public EventHandler ElapsedHandler;

            /// <summary>
            /// Each tick gets its own closure holding the sender, so the dispatched callback works
            /// with the timer that fired.
            /// </summary>
            internal void OnTimerElapsed(object sender, ElapsedEventArgs e)
            {
                TimerDispatchClosure closure = new TimerDispatchClosure();
                closure.Parent = this;
                closure.Sender = sender;
                if (UseDispatcher)
                {
                    // The closure runs synchronously on the UI thread through Dispatcher.Invoke.
                    // If there is no current application or dispatcher, the tick does nothing.
                    if (Application.Current != null && Application.Current.Dispatcher != null)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(closure.Dispatch));
                        return;
                    }
                }
                else
                {
                    ((System.Timers.Timer)closure.Sender).Stop();
                    // The timer is stopped before the handler runs, so it raises no further ticks,
                    // and it is disposed afterwards, which makes it single use. The handler
                    // receives null for both sender and args. If the handler throws, Dispose is
                    // skipped.
                    ElapsedHandler.Invoke(null, null);
                    ((System.Timers.Timer)closure.Sender).Dispose();
                }
            }
        }

        private sealed class SelectWithEmptyRowContext
        {
            public dbAccess Owner;
            public bool IncludeAll;
            public bool IncludeEmptyRow;
            public bool IncludeInactive;

            /// <summary>
            /// Builds the select from flag-driven fragments and can prepend a placeholder row. The
            /// flags affect both the SQL and which columns the placeholder sets.
            /// </summary>
            internal DataTable BuildSelectTable()
            {
                IDbAccess dal = Owner.CreateSqlAccess(false);
                dal.AddSql(SqlTextCatalog.ResolveString(-486895429));
                // With IncludeAll, IncludeEmptyRow chooses which of two alternative fragments is
                // added.
                if (IncludeAll)
                {
                    if (!IncludeEmptyRow)
                    {
                        dal.AddSql(SqlTextCatalog.ResolveString(-486895542));
                    }
                    else
                    {
                        dal.AddSql(SqlTextCatalog.ResolveString(-486895513));
                    }
                }
                if (IncludeInactive)
                {
                    dal.AddSql(SqlTextCatalog.ResolveString(-486895607));
                }
                dal.AddSql(SqlTextCatalog.ResolveString(-486895580));
                // This fragment is added only when an empty row is wanted without IncludeAll, the
                // one combination the earlier branch does not cover.
                if (IncludeEmptyRow && !IncludeAll)
                {
                    dal.AddSql(SqlTextCatalog.ResolveString(-486895139));
                }
                dal.AddSql(SqlTextCatalog.ResolveString(-486895116));
                DataTable table = dal.SqlSelectDTCache();
                // For example, IncludeEmptyRow true, IncludeAll false and IncludeInactive true
                // adds the inactive fragment and the empty-row fragment. It then inserts a row
                // whose id column is Guid.Empty, whose text is a catalog string and whose inactive
                // column is false.
                if (IncludeEmptyRow)
                {
                    // InsertAt index 0 puts the placeholder first, ahead of every queried row.
                    table.Rows.InsertAt(table.NewRow(), 0);
                    DataRow row = table.Rows[0];
                    row[SqlTextCatalog.ResolveString(-486891664)] = Guid.Empty;
                    row[SqlTextCatalog.ResolveString(-486853940)] = SqlTextCatalog.ResolveString(-486895214);
                    if (IncludeAll)
                    {
                        // This column is set only when IncludeAll is true.
                        row[SqlTextCatalog.ResolveString(-486891760)] = true;
                    }
                    if (IncludeInactive)
                    {
                        row[SqlTextCatalog.ResolveString(-486807085)] = false;
                    }
                }
                return table;
            }
        }

        private sealed class FetchTableArgs
        {
            public dbAccess Owner;
            public int PageSize;
            public int Offset;

            /// <summary>
            /// PageSize and Offset are integers turned into text with ToString, so only digits and
            /// a possible minus sign reach the SQL.
            /// </summary>
            internal DataTable LoadPage()
            {
                IDbAccess dal = Owner.CreateSqlAccess(false);
                dal.AddSql(SqlTextCatalog.ResolveString(-486877761));
                dal.AddSql(SqlTextCatalog.ResolveString(-486870572));
                dal.AddSql(SqlTextCatalog.ResolveString(-486877876));
                dal.AddSql(SqlTextCatalog.ResolveString(-486877949));
                // The page size is always embedded, even when it is 0 or negative.
                dal.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486877714), PageSize.ToString(), SqlTextCatalog.ResolveString(-486824904)));
                // A negative Offset leaves the offset fragment out entirely. For example, PageSize
                // 50 with Offset -1 gives no offset clause, while Offset 0 appends the fragment
                // followed by "0".
                if (Offset >= 0)
                {
                    dal.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486877818), Offset.ToString()));
                }
                dal.AddSql(SqlTextCatalog.ResolveString(-486870715));
                return dal.SqlSelectDT();
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct CountPagedStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<int> Builder;
            public dbAccess Owner;
            public Guid RecordId;
            private TaskAwaiter<int> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                ClientCountQuery query = null;
                int state = State;
                int result;
                try
                {
                    if (state != 0)
                    {
                        query = new ClientCountQuery();
                        query.Owner = Owner;
                        // RecordId is passed on as ClientId, and ClientCountQuery.Count supplies
                        // the int result in the background.
                        query.ClientId = RecordId;
                    }
                    try
                    {
                        TaskAwaiter<int> awaiter;
                        if (state != 0)
                        {
                            awaiter = Task.Run(new Func<int>(query.Count)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(TaskAwaiter<int>);
                            State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        ExcepcionesDespachador.Despacha(ex);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct AsyncDateRangeTableLoader2 : IAsyncStateMachine
        {
            /// <summary>
            /// Uses the same state convention as the other machines. The remaining fields hold the
            /// flags, the FromDate to EndDate range and three untyped filter values to be passed to
            /// the background query.
            /// </summary>
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            public bool IsEnabled;
            public bool IncludeClosed;
            public DateTime FromDate;
            public DateTime EndDate;
            public object FilterValue;
            public object FilterExtra;
            public object FilterLast;
            /// <summary>
            /// Holds the pending table task while the machine is suspended.
            /// </summary>
            private TaskAwaiter<DataTable> Awaiter;
        }
    }
}
