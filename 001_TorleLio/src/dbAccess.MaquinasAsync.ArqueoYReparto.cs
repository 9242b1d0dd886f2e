/*
 * Private helpers for dbAccess's async data methods. Several structs implement IAsyncStateMachine:
 * each builds a small helper object from its own fields, runs one of that helper's synchronous
 * methods on the thread pool with Task.Run, awaits it, and passes the result or exception to its
 * AsyncTaskMethodBuilder. The helper classes do the database work through an IDbAccess from
 * Owner.CreateDbAccess, building SQL from SqlTextCatalog fragments. One shared table is cached on
 * the owner under a lock. One method splits an amount across pending rows, and another deletes a
 * record or falls back to deactivating it.
 */
using Dal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        private partial struct BoolAsyncMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Hands the builder the boxed copy of this struct, so later resumptions run against
            /// that copy instead of a stale value.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Async wrapper that runs CachedTableLoader3.BuildCachedTable on the thread pool and
        /// completes its Task&lt;DataTable&gt; with that table. UseCache is copied into the
        /// loader's IncludeEmpty field.
        /// </summary>
        private struct DataTableLoadStateMachine2 : IAsyncStateMachine
        {
            /// <summary>
            /// -1 while running, 0 while suspended on Awaiter, -2 once the builder has a result or
            /// exception. The same convention holds in every state machine here.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public bool UseCache;

            /// <summary>
            /// Holds the pending awaiter across a suspension, because locals do not survive the
            /// return out of MoveNext.
            /// </summary>
            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess.CachedTableLoader3 loader = null;
                DataTable result;
                try
                {
                    // The loader is built only on the first entry. On resumption (State 0) the
                    // local stays null, which is fine because it is used only to start the task.
                    if (num != 0)
                    {
                        loader = new dbAccess.CachedTableLoader3();
                        loader.Owner = this.Owner;
                        loader.IncludeEmpty = this.UseCache;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (num != 0)
                        {
                            // Task.Run moves the blocking database work off the caller's thread.
                            // If the task has already finished, execution falls through to
                            // GetResult without suspending.
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(loader.BuildCachedTable)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                // State and Awaiter must be stored before AwaitUnsafeOnCompleted.
                                // On the first suspension the builder boxes this struct, and the
                                // resumed MoveNext reads them from that copy.
                                this.State = 0;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, dbAccess.DataTableLoadStateMachine2>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            // Resuming after the await: the stored awaiter is taken back and the
                            // field is reset, so the finished task is not kept alive.
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            this.State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        // Any failure from the loader is first passed to
                        // ExcepcionesDespachador.Despacha. A new exception with no message is then
                        // thrown, so the returned task faults with that exception, not the
                        // original one.
                        ExcepcionesDespachador.Despacha(e);
                        throw new System.Exception(string.Empty);
                    }
                }
                catch (Exception se)
                {
                    // Marks the machine finished before faulting the task, so it is never resumed
                    // again.
                    this.State = -2;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Same pattern as DataTableLoadStateMachine2, but it copies Id into a CachedTableQuery and
        /// runs its CachedTable method on the thread pool.
        /// </summary>
        private struct DataTableByIdStateMachine3 : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public Guid Id;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess.CachedTableQuery query = null;
                DataTable result;
                try
                {
                    if (num != 0)
                    {
                        query = new dbAccess.CachedTableQuery();
                        query.Owner = this.Owner;
                        query.Id = this.Id;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (num != 0)
                        {
                            // The query object is referenced only by this delegate, which holds it
                            // until the task finishes.
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(query.CachedTable)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                this.State = 0;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, dbAccess.DataTableByIdStateMachine3>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            this.State = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        // Failures go through Despacha and are then replaced by a message-less
                        // exception, as in the other machines.
                        ExcepcionesDespachador.Despacha(e);
                        throw new System.Exception(string.Empty);
                    }
                }
                catch (Exception se)
                {
                    this.State = -2;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Loads a key/value style table on first use and keeps it in the owner's
        /// secondarySyncTable, so callers share one DataTable instance.
        /// </summary>
        private class PrimaryKeyedTableCache
        {
            public dbAccess Owner;

            public bool Refresh;

            internal DataTable GetKeyedTable()
            {
                // Locking on the owner's syncLock means concurrent callers cannot run the load
                // twice or see the field while it is being replaced.
                object syncLock = this.Owner.syncLock;
                System.Data.DataTable table;
                lock (syncLock)
                {
                    // The non-short-circuit | evaluates both operands. The result is the same as
                    // ||: reload when nothing is cached yet or when Refresh forces a reload.
                    if (this.Owner.secondarySyncTable == null | this.Refresh)
                    {
                        Dal.IDbAccess v = this.Owner.CreateDbAccess(false);
                        v.AddSql(SqlTextCatalog.ResolveString(-486816090));
                        v.AddSql(SqlTextCatalog.ResolveString(-486816169));
                        this.Owner.secondarySyncTable = v.SqlSelectDT();
                        // The first column becomes the primary key, so callers can use Rows.Find
                        // on the cached table. This assumes that column's values are unique,
                        // otherwise setting the key throws.
                        this.Owner.secondarySyncTable.PrimaryKey = new System.Data.DataColumn[]
                        { this.Owner.secondarySyncTable.Columns[0] };
                    }
                    table = this.Owner.secondarySyncTable;
                }
                // The table is returned outside the lock, so callers read it without
                // synchronisation, and a later refresh replaces the owner's reference rather than
                // this instance.
                return table;
            }
        }

        /// <summary>
        /// Inputs for Allocate: the source record (SourceId) whose value is spread over the pending
        /// rows of the owner's selected record, and the Description stamped on each row it touches.
        /// </summary>
        private class NamedCheckArgs
        {
            public dbAccess Owner;

            public Guid SourceId;

            public string Description;

            /// <summary>
            /// Consumes pending rows in query order until the source value is used up. Example with
            /// source value 100 and rows 30, 50, 40: row 30 leaves 70, row 50 leaves 20, then 40
            /// exceeds 20, so a new 20 row is added and the original is cut to 20. Returns true. If
            /// all rows fit and value is left over, it returns false.
            /// </summary>
            internal bool Allocate()
            {
                IDbAccess v = this.Owner.CreateDbAccess(false);
                decimal remaining;
                DataTable pendingRows;
                DataRow sourceRow;
                DataTable splitTable;
                bool result;
                // The source record is read by SourceId. Rows[0] throws if the query returns no
                // row, so SourceId must exist.
                string sql = string.Concat(SqlTextCatalog.ResolveString(-486847300), this.Owner.sqlFormatter.ToSql(this.SourceId));
                sourceRow = v.SqlSelectDT(sql).Rows[0];
                v.AddSql(SqlTextCatalog.ResolveString(-486847465));
                v.AddSql(SqlTextCatalog.ResolveString(-486812842));
                v.AddSql(SqlTextCatalog.ResolveString(-486847478));
                v.AddSql(SqlTextCatalog.ResolveString(-486847017));
                v.AddSql(SqlTextCatalog.ResolveString(-486834927));
                v.AddSql(SqlTextCatalog.ResolveString(-486847008));
                v.AddSql(SqlTextCatalog.ResolveString(-486847072));
                // The single format argument is the owner's IdSeleccionado, so the pending rows
                // belong to whichever record the owner currently has selected.
                v.FormatSql(new object[] {
                    this.Owner.sqlFormatter.ToSql(this.Owner.IdSeleccionado)
                });
                splitTable = v.SqlSelectDT();
                pendingRows = splitTable;
                // The running balance starts at the source row's decimal value, and each consumed
                // pending row reduces it.
                remaining = (decimal)sourceRow[SqlTextCatalog.ResolveString(-486807459)];
                foreach (System.Data.DataRow r in pendingRows.Rows)
                {
                    // A row larger than the balance is split rather than consumed: one part equal
                    // to the balance is linked to the source, and the rest stays on the original
                    // row.
                    if ((decimal)r[SqlTextCatalog.ResolveString(-486847144)] > remaining)
                    {
                        splitTable = pendingRows.Clone();
                        splitTable.TableName = SqlTextCatalog.ResolveString(-486847153);
                        splitTable.Rows.Add(r.ItemArray);
                        // The split row is a copy of the pending row with a fresh Guid key. Its
                        // value is set to the remaining balance, and its description and source
                        // link are taken from this call.
                        splitTable.Rows[0][SqlTextCatalog.ResolveString(-486847109)] = System.Guid.NewGuid();
                        splitTable.Rows[0][SqlTextCatalog.ResolveString(-486847144)] = remaining;
                        splitTable.Rows[0][SqlTextCatalog.ResolveString(-486847129)] = this.Description;
                        splitTable.Rows[0][SqlTextCatalog.ResolveString(-486847209)] = this.SourceId;
                        // The one-row clone, named by the same catalog string as the update
                        // target, goes to DataTableManager. The original row is then updated to
                        // keep only the part that was not covered.
                        v.DataTableManager(splitTable, false);
                        v.AddParam(SqlTextCatalog.ResolveString(-486847144), (decimal)r[SqlTextCatalog.ResolveString(-486847144)] - remaining);
                        v.SqlUpdate(SqlTextCatalog.ResolveString(-486847153), SqlTextCatalog.ResolveString(-486847232) + this.Owner.sqlFormatter.ToSql(r[SqlTextCatalog.ResolveString(-486847109)]));
                        result = true;
                        return result;
                    }

                    // A row that fits entirely is linked to the source row and given the
                    // description. A further statement is run for the id held in that row's link
                    // column, then the loop checks whether the balance is exhausted.
                    remaining -= (decimal)r[SqlTextCatalog.ResolveString(-486847144)];
                    v.AddParam(SqlTextCatalog.ResolveString(-486847209), sourceRow[SqlTextCatalog.ResolveString(-486808743)]);
                    v.AddParam(SqlTextCatalog.ResolveString(-486847129), this.Description);
                    v.SqlUpdate(SqlTextCatalog.ResolveString(-486847153), SqlTextCatalog.ResolveString(-486847232) + this.Owner.sqlFormatter.ToSql(r[SqlTextCatalog.ResolveString(-486847109)]));
                    v.SqlExecNonQuery(SqlTextCatalog.ResolveString(-486847181) + this.Owner.sqlFormatter.ToSql(r[SqlTextCatalog.ResolveString(-486847209)]) + SqlTextCatalog.ResolveString(-486819453));
                    // Stops exactly when the balance reaches zero, or goes below it, after a fully
                    // consumed row. No split happens in that case.
                    if (remaining <= decimal.Zero)
                    {
                        result = true;
                        return result;
                    }
                }
                // Reached when the loop ends with balance still positive, or when there were no
                // pending rows at all.
                result = false;
                return result;
            }
        }

        /// <summary>
        /// Builds one SELECT from a head fragment, up to two optional fragments chosen by the
        /// flags, and a tail fragment, then returns it via SqlSelectDTCache.
        /// </summary>
        private class CachedTableQuery7
        {
            public dbAccess Owner;

            public bool ApplyFilterOne;

            public bool ApplyFilterTwo;

            internal DataTable Execute()
            {
                IDbAccess v = this.Owner.CreateDbAccess(false);
                // The fragments are appended in a fixed order: head, optional pieces, then tail.
                // Reordering these calls would change the generated SQL text.
                v.AddSql(SqlTextCatalog.ResolveString(-486874937));
                if (this.ApplyFilterOne)
                {
                    v.AddSql(SqlTextCatalog.ResolveString(-486874990));
                }
                if (this.ApplyFilterTwo)
                {
                    v.AddSql(SqlTextCatalog.ResolveString(-486874993));
                }
                v.AddSql(SqlTextCatalog.ResolveString(-486874965));
                return v.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Deletes the owner's selected record from TableName. If the record is already flagged
        /// off, or if nothing was deleted, it calls DeactivateRecord instead.
        /// </summary>
        private class RecordDeleter
        {
            public dbAccess Owner;

            public string TableName;

            internal bool Delete()
            {
                IDbAccess v = this.Owner.CreateDbAccess(false);
                // The key column name is read from the first row of the system-table description.
                // That row must exist, or indexing Rows[0] throws.
                DataTable systemTable = this.Owner.SelectSystemTable(this.TableName);
                string keyField = systemTable.Rows[0][SqlTextCatalog.ResolveString(-486921577)].ToString();
                // The flag column name is derived from the key column's first three characters
                // plus a fixed suffix. A key name shorter than three characters makes Substring
                // throw, and this happens before the try block.
                string activeField = keyField.Substring(0, 3) + SqlTextCatalog.ResolveString(-486921653);
                int num = 0;
                bool deleted = false;
                try
                {
                    // If the system table lists the flag column and the record's flag reads false,
                    // the record is deactivated again and false is returned without deleting. A
                    // null or DBNull flag makes the bool cast throw, which lands in the catch
                    // below.
                    if (systemTable.Select(SqlTextCatalog.ResolveString(-486921612) + activeField + SqlTextCatalog.ResolveString(-486824904)).Length != 0 && !(bool)v.SqlOneField(SqlTextCatalog.ResolveString(-486814615) + activeField + SqlTextCatalog.ResolveString(-486814716) + this.TableName + SqlTextCatalog.ResolveString(-486814688) + keyField + SqlTextCatalog.ResolveString(-486824546) + this.Owner.sqlFormatter.GuidToSql(this.Owner.IdSeleccionado)))
                    {
                        this.Owner.DeactivateRecord(this.TableName, false);
                        return false;
                    }
                    // num is the affected row count. deleted becomes true once SqlDelete returns,
                    // even when num is 0.
                    num = v.SqlDelete(this.TableName, keyField + SqlTextCatalog.ResolveString(-486824546) + this.Owner.sqlFormatter.GuidToSql(this.Owner.IdSeleccionado));
                    deleted = true;
                }
                catch
                {
                }
                // num stays 0 both when the delete matched nothing and when anything in the try
                // threw. In either case the record is deactivated instead.
                if (num == 0)
                {
                    this.Owner.DeactivateRecord(this.TableName, false);
                }
                else
                {
                    // After a real delete, rows tied to this table and id are removed from three
                    // tables in the auxiliary database named by BBDDAux.
                    v.SqlDelete(this.Owner.BBDDAux + SqlTextCatalog.ResolveString(-486921624), SqlTextCatalog.ResolveString(-486921700) + this.TableName + SqlTextCatalog.ResolveString(-486921679) + this.Owner.sqlFormatter.GuidToSql(this.Owner.IdSeleccionado));
                    v.SqlDelete(this.Owner.BBDDAux + SqlTextCatalog.ResolveString(-486921682), SqlTextCatalog.ResolveString(-486921278) + this.TableName + SqlTextCatalog.ResolveString(-486921225) + this.Owner.sqlFormatter.GuidToSql(this.Owner.IdSeleccionado));
                    v.SqlDelete(this.Owner.BBDDAux + SqlTextCatalog.ResolveString(-486921236), SqlTextCatalog.ResolveString(-486921343) + this.TableName + SqlTextCatalog.ResolveString(-486921290) + this.Owner.sqlFormatter.GuidToSql(this.Owner.IdSeleccionado));
                }
                // Example: delete succeeds with 0 rows, so it returns true and the record is also
                // deactivated. If the delete throws, it returns false and the record is
                // deactivated.
                return deleted;
            }
        }

        /// <summary>
        /// Async wrapper for a Task-returning job: it fills a DebtSettlementContext with Ids, Owner
        /// and Completed, then runs its RunAsync on the thread pool. It completes with no result.
        /// </summary>
        private struct NotifyBatchStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public List<Guid> Ids;

            public dbAccess Owner;

            public EventHandler Completed;

            private TaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess.DebtSettlementContext context = null;
                try
                {
                    if (num != 0)
                    {
                        context = new dbAccess.DebtSettlementContext();
                        context.PendingIds = this.Ids;
                        context.Owner = this.Owner;
                        context.Notified = this.Completed;
                    }
                    try
                    {
                        TaskAwaiter awaiter;
                        if (num != 0)
                        {
                            // The Func<Task> overload of Task.Run unwraps the inner task, so this
                            // await waits until RunAsync's own task has finished, not just until
                            // it has started.
                            awaiter = Task.Run(new Func<Task>(context.RunAsync)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int num3 = 0;
                                this.State = (num3);
                                this.State = num3;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, dbAccess.NotifyBatchStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter);
                            int num2;
                            num2 = -1;
                            this.State = num2;
                            this.State = num2;
                        }
                        awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        // Errors are passed to Despacha and then replaced by a message-less
                        // exception before the returned task is faulted.
                        ExcepcionesDespachador.Despacha(e);
                        throw new System.Exception(string.Empty);
                    }
                }
                catch (Exception se)
                {
                    this.State = -2;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Async wrapper that runs RowLookupHelper.FindRow on the thread pool and returns the found
        /// DataRow.
        /// </summary>
        private struct GetRowStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataRow> Builder;

            public dbAccess Owner;

            public string Key;

            public Guid RecordId;

            public string Filter;

            private TaskAwaiter<DataRow> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess.RowLookupHelper helper = null;
                DataRow result;
                try
                {
                    if (num != 0)
                    {
                        // The fields are not copied one-to-one by name: Key fills the helper's
                        // TableName, RecordId fills Id, and Filter fills the helper's Key.
                        helper = new dbAccess.RowLookupHelper();
                        helper.Owner = this.Owner;
                        helper.TableName = this.Key;
                        helper.Id = this.RecordId;
                        helper.Key = this.Filter;
                    }
                    try
                    {
                        TaskAwaiter<DataRow> awaiter;
                        if (num != 0)
                        {
                            awaiter = Task.Run<DataRow>(new Func<DataRow>(helper.FindRow)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int num3 = 0;
                                this.State = (num3);
                                this.State = num3;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<System.Data.DataRow>, dbAccess.GetRowStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataRow>);
                            int num2;
                            num2 = -1;
                            this.State = num2;
                            this.State = num2;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception se)
                    {
                        // Unlike the other machines, this one does not call Despacha. The caught
                        // exception is rethrown as is and becomes the task's exception.
                        throw se;
                    }
                }
                catch (Exception se)
                {
                    this.State = -2;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Two-step async load. In two resolved modes it first awaits getCajasMovimientos and keeps
        /// that result's second table. It then runs ModeTableLoader.Load on the thread pool and
        /// returns its table. State 0 is the first await and state 1 the second.
        /// </summary>
        private struct GetArqueoLineasNuevoState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public string Kind;

            public object Filter;

            public object Account;

            /// <summary>
            /// Kept as a field, not a local, because the same loader must survive both awaits. It
            /// is cleared when the machine finishes.
            /// </summary>
            private dbAccess.ModeTableLoader Context;

            private TaskAwaiter<DataSet> DataSetAwaiter;

            private TaskAwaiter<DataTable> TableAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess owner = this.Owner;
                System.Data.DataTable result;
                try
                {
                    // The loader is created only on the first entry, not on resumption from either
                    // await.
                    if (num != 0 && num != 1)
                    {
                        this.Context = new dbAccess.ModeTableLoader();
                        this.Context.Owner = this.Owner;
                        this.Context.Mode = this.Kind;
                        this.Context.FirstFilter = this.Filter;
                        this.Context.SecondFilter = this.Account;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> tableAwaiter;
                        // Resuming at state 1 skips the movements step and the Load start, and
                        // goes straight to reading the finished table task.
                        if (num != 1)
                        {
                            TaskAwaiter<DataSet> dataSetAwaiter = default(TaskAwaiter<DataSet>);
                            bool hasDataSet = false;
                            // Resuming at state 0 means the movements query has finished. Its
                            // result is read below before Load is started.
                            if (num == 0)
                            {
                                dataSetAwaiter = this.DataSetAwaiter;
                                this.DataSetAwaiter = default(TaskAwaiter<DataSet>);
                                this.State = -1;
                                hasDataSet = true;
                            }
                            else
                            {
                                this.Context.SourceTable = null;
                                // Only these two modes load movements first. For any other mode
                                // SourceTable stays null and Load runs at once.
                                if (this.Context.Mode == SqlTextCatalog.ResolveString(-486824352) || this.Context.Mode == SqlTextCatalog.ResolveString(-486824336))
                                {
                                    // The 1900-01-01 to 2999-01-01 range with FirstFilter and
                                    // SecondFilter means the date bounds take in every movement.
                                    // Only the filters and flags narrow the result.
                                    dataSetAwaiter = owner.getCajasMovimientos(new System.DateTime(1900, 1, 1), new System.DateTime(2999, 1, 1), true, true, true, true, this.Context.FirstFilter, null, null, this.Context.SecondFilter, null, null, null, null, true, null, null, false).GetAwaiter();
                                    if (!dataSetAwaiter.IsCompleted)
                                    {
                                        this.State = 0;
                                        this.DataSetAwaiter = dataSetAwaiter;
                                        this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<System.Data.DataSet>, dbAccess.GetArqueoLineasNuevoState>(ref dataSetAwaiter, ref this);
                                        return;
                                    }
                                    hasDataSet = true;
                                }
                            }
                            if (hasDataSet)
                            {
                                DataSet movements = dataSetAwaiter.GetResult();
                                // Tables[1] is used as the loader's source table, so the returned
                                // DataSet must contain at least two tables.
                                this.Context.SourceTable = movements.Tables[1];
                            }
                            // Load runs after SourceTable is set, so it sees either the movements
                            // table or null.
                            tableAwaiter = Task.Run<DataTable>(new Func<DataTable>(this.Context.Load)).GetAwaiter();
                            if (!tableAwaiter.IsCompleted)
                            {
                                this.State = 1;
                                this.TableAwaiter = tableAwaiter;
                                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<System.Data.DataTable>, dbAccess.GetArqueoLineasNuevoState>(ref tableAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            // Resuming after Load finished: the stored awaiter is taken back and
                            // cleared.
                            tableAwaiter = this.TableAwaiter;
                            this.TableAwaiter = default(TaskAwaiter<DataTable>);
                            this.State = -1;
                        }
                        result = tableAwaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        ExcepcionesDespachador.Despacha(e);
                        throw new System.Exception(string.Empty);
                    }
                }
                catch (Exception se)
                {
                    this.State = -2;
                    // Context is released on both the fault and the success path, so a completed
                    // machine does not keep the loader and its tables alive.
                    this.Context = null;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Context = null;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Async wrapper that copies Enabled into CachedTableQuery6.IncludeInactive and runs its
        /// LoadCachedTable on the thread pool.
        /// </summary>
        private struct FlaggedTableStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public bool Enabled;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess.CachedTableQuery6 query = null;
                DataTable result;
                try
                {
                    if (num != 0)
                    {
                        query = new dbAccess.CachedTableQuery6();
                        query.Owner = this.Owner;
                        // Enabled is passed through under a different name, so its meaning is
                        // whatever IncludeInactive means in the query.
                        query.IncludeInactive = this.Enabled;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (num != 0)
                        {
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(query.LoadCachedTable)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int num3 = 0;
                                this.State = (num3);
                                this.State = num3;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<System.Data.DataTable>, dbAccess.FlaggedTableStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            int num2;
                            num2 = -1;
                            this.State = num2;
                            this.State = num2;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        ExcepcionesDespachador.Despacha(e);
                        throw new System.Exception(string.Empty);
                    }
                }
                catch (Exception se)
                {
                    this.State = -2;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Async wrapper around the owner's synchronous LoadText. It needs no helper object,
        /// because the delegate binds directly to Owner.
        /// </summary>
        private struct StringLoadStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<string> Builder;

            public dbAccess Owner;

            private TaskAwaiter<string> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                string text;
                try
                {
                    try
                    {
                        TaskAwaiter<string> awaiter;
                        if (num != 0)
                        {
                            // The delegate captures Owner, so LoadText runs on a thread-pool
                            // thread against the same dbAccess instance.
                            awaiter = Task.Run<string>(new Func<string>(this.Owner.LoadText)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int num3 = 0;
                                this.State = (num3);
                                this.State = num3;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<System.String>, dbAccess.StringLoadStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<string>);
                            int num2;
                            num2 = -1;
                            this.State = num2;
                            this.State = num2;
                        }
                        text = awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        ExcepcionesDespachador.Despacha(e);
                        throw new System.Exception(string.Empty);
                    }
                }
                catch (Exception se)
                {
                    this.State = -2;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(text);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Reads one value for RecordId and returns DBNull.Value instead of null, so callers always
        /// get a non-null object.
        /// </summary>
        private class FetchObjectContext
        {
            public dbAccess Owner;

            public Guid RecordId;

            internal object ReadScalar()
            {
                IDbAccess v = this.Owner.CreateDbAccess(false);
                v.AddSql(SqlTextCatalog.ResolveString(-486810368));
                v.AddSql(SqlTextCatalog.ResolveString(-486810049));
                v.AddSql(SqlTextCatalog.ResolveString(-486809637));
                v.AddSql(SqlTextCatalog.ResolveString(-486810081));
                // The four fragments form one statement with one placeholder, which FormatSql
                // fills with the SQL form of RecordId.
                v.FormatSql(new object[] { this.Owner.sqlFormatter.ToSql(this.RecordId) });
                object a = v.SqlOneField();
                // A null from SqlOneField is turned into DBNull.Value below. Any other value,
                // DBNull included, is returned unchanged.
                if (a != null)
                {
                    return a;
                }
                return DBNull.Value;
            }
        }

        /// <summary>
        /// Wraps Owner.GetdtACuenta for AccountId, so it can be handed to Task.Run as a
        /// parameterless delegate.
        /// </summary>
        private class IdOnlyArgs
        {
            public dbAccess Owner;

            public Guid AccountId;

            internal DataTable LoadAccountTable()
            {
                return this.Owner.GetdtACuenta(this.AccountId);
            }
        }

        /// <summary>
        /// Loads a table for ItemId and Version and gives it a fixed TableName, so it can be
        /// identified by name later.
        /// </summary>
        private class PageArgs
        {
            public dbAccess Owner;

            public Guid ItemId;

            public int Version;

            internal DataTable Load()
            {
                IDbAccess v = this.Owner.CreateDbAccess(false);
                v.AddSql(SqlTextCatalog.ResolveString(-486868972));
                v.AddSql(SqlTextCatalog.ResolveString(-486868517));
                v.AddSql(SqlTextCatalog.ResolveString(-486868489));
                v.AddSql(SqlTextCatalog.ResolveString(-486868572));
                v.AddSql(SqlTextCatalog.ResolveString(-486808233));
                v.AddSql(SqlTextCatalog.ResolveString(-486868671));
                v.AddSql(SqlTextCatalog.ResolveString(-486893314));
                v.AddSql(SqlTextCatalog.ResolveString(-486868695));
                v.AddSql(SqlTextCatalog.ResolveString(-486868316));
                // Two placeholders are filled: the formatted ItemId first, then Version as a plain
                // int. The fragment order above must match this argument order.
                v.FormatSql(new object[] {
                    this.Owner.sqlFormatter.ToSql(this.ItemId),
                    this.Version
                });
                System.Data.DataTable dt = v.SqlSelectDTCache();
                // The name is set after the query, on the table SqlSelectDTCache returned.
                dt.TableName = SqlTextCatalog.ResolveString(-486868408);
                return dt;
            }
        }

        /// <summary>
        /// Runs a five-fragment SELECT filtered by Code and returns the table from SqlSelectDT.
        /// </summary>
        private class TableByIdLoader2
        {
            public dbAccess Owner;

            public int Code;

            internal DataTable LoadById()
            {
                IDbAccess v = this.Owner.CreateDbAccess(false);
                v.AddSql(SqlTextCatalog.ResolveString(-486920733));
                v.AddSql(SqlTextCatalog.ResolveString(-486920787));
                v.AddSql(SqlTextCatalog.ResolveString(-486849555));
                v.AddSql(SqlTextCatalog.ResolveString(-486849721));
                v.AddSql(SqlTextCatalog.ResolveString(-486920881));
                // Code is passed as a raw int, not through sqlFormatter as the Guid values are.
                v.FormatSql(new object[] {
                    this.Code
                });
                return v.SqlSelectDT();
            }
        }

        /// <summary>
        /// Async wrapper that copies Id into a GuidQuery and runs its SelectByGuid on the thread
        /// pool.
        /// </summary>
        private struct GuidTableStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public Guid Id;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess.GuidQuery query = null;
                DataTable result;
                try
                {
                    if (num != 0)
                    {
                        query = new dbAccess.GuidQuery();
                        query.Owner = this.Owner;
                        query.Id = this.Id;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (num != 0)
                        {
                            // If the query task has already finished, GetResult runs at once
                            // without suspending.
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(query.SelectByGuid)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int num3 = 0;
                                this.State = (num3);
                                this.State = num3;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<System.Data.DataTable>, dbAccess.GuidTableStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            int num2;
                            num2 = -1;
                            this.State = num2;
                            this.State = num2;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        ExcepcionesDespachador.Despacha(e);
                        throw new System.Exception(string.Empty);
                    }
                }
                catch (Exception se)
                {
                    this.State = -2;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Async wrapper that copies Name into a NamedTableQuery and runs its NamedTable on the
        /// thread pool.
        /// </summary>
        private struct NamedTableStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public string Name;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess.NamedTableQuery query = null;
                DataTable result;
                try
                {
                    if (num != 0)
                    {
                        query = new dbAccess.NamedTableQuery();
                        query.Owner = this.Owner;
                        query.Name = this.Name;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (num != 0)
                        {
                            // The query object lives only as long as this delegate, which is
                            // enough because nothing else needs it after the await.
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(query.NamedTable)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int num3 = 0;
                                this.State = (num3);
                                this.State = num3;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<System.Data.DataTable>, dbAccess.NamedTableStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            int num2;
                            num2 = -1;
                            this.State = num2;
                            this.State = num2;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        ExcepcionesDespachador.Despacha(e);
                        throw new System.Exception(string.Empty);
                    }
                }
                catch (Exception se)
                {
                    this.State = -2;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        private partial struct TableBuilderState : IAsyncStateMachine
        {
            /// <summary>
            /// Same state values as the other machines: -1 running, 0 suspended, -2 finished.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder<DataTable> Builder;

            public dbAccess Owner;

            public int FirstValue;

            public int SecondValue;

            private TaskAwaiter<DataTable> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                dbAccess.PagedListQuery query = null;
                DataTable result;
                try
                {
                    if (num != 0)
                    {
                        // FirstValue becomes the query's Limit and SecondValue its FilterId.
                        // Swapping the two caller arguments swaps their meaning.
                        query = new dbAccess.PagedListQuery();
                        query.Owner = this.Owner;
                        query.Limit = this.FirstValue;
                        query.FilterId = this.SecondValue;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (num != 0)
                        {
                            awaiter = Task.Run<DataTable>(new Func<DataTable>(query.Load)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int num3 = 0;
                                this.State = (num3);
                                this.State = num3;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<System.Data.DataTable>, dbAccess.TableBuilderState>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter<DataTable>);
                            int num2;
                            num2 = -1;
                            this.State = num2;
                            this.State = num2;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        // Failures are passed to Despacha, then replaced by a message-less
                        // exception that faults the returned task.
                        ExcepcionesDespachador.Despacha(e);
                        throw new System.Exception(string.Empty);
                    }
                }
                catch (Exception se)
                {
                    this.State = -2;
                    this.Builder.SetException(se);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }
        }
    }
}
