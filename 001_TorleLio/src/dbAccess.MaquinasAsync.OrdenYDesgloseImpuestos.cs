/*
 * Runs database queries for dbAccess off the calling thread and holds one row-reordering update.
 * Each async state machine copies its inputs into a small query object, starts that object's
 * method with Task.Run (or awaits an existing task), and then either continues at once or parks
 * itself on the awaiter until the work finishes and MoveNext runs again. The sealed query classes
 * build SQL by appending catalog text to an IDbAccess from Owner.GetDbAccess(false). They fill the
 * values in through Owner.sqlFormatter and return a DataTable, a scalar or nothing. Most machines
 * pass worker failures to ExcepcionesDespachador.Despacha before faulting their task, but the name
 * lookup machine faults its task directly.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        private partial struct AsyncPendingTableLoader : IAsyncStateMachine
        {
            /// <summary>
            /// MoveNext runs first with State not 0 and again with State 0 after the awaited work
            /// finishes. On first entry it builds the helper and starts BuildTable on the thread
            /// pool. If that task is still running, it stores the awaiter, sets State to 0 and
            /// returns, and the builder calls MoveNext again on completion. State -1 means running
            /// after a resume, and -2 means the task is finished, whether it succeeded or failed.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                // The helper is created only on first entry. On resume it stays null because the
                // running task already holds the delegate that uses it.
                DataTableQueryHelper helper = null;
                int state = State;
                DataTable result;
                try
                {
                    if (state != 0)
                    {
                        helper = new DataTableQueryHelper();
                        helper.owner = Owner;
                        helper.includeEmptyRow = ForceRefresh;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (state != 0)
                        {
                            // Task.Run moves the blocking database work onto a pool thread. The
                            // awaiter lets the machine check whether that work has already
                            // completed.
                            awaiter = Task.Run(new Func<DataTable>(helper.BuildTable)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                // The state and awaiter are stored before this call because, on
                                // its first suspension, the builder boxes the struct by ref.
                                // Fields written to this copy after the call would not reach the
                                // boxed copy that resumes.
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            // Clearing the stored awaiter drops the machine's reference to the
                            // finished task before its result is read.
                            Awaiter = default(TaskAwaiter<DataTable>);
                            State = -1;
                        }
                        // GetResult rethrows any exception from the worker, and the inner catch
                        // below receives it.
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        // The dispatcher receives the original exception first. The new exception
                        // thrown next is what the outer catch hands to the builder, so callers
                        // awaiting this task see that replacement rather than the original.
                        ExcepcionesDespachador.Despacha(ex);
                        throw new Exception(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // The machine is marked finished, the same end state as success, and then the
                    // builder's task is faulted.
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(result);
            }
            /// <summary>
            /// The builder calls this with the boxed copy of the machine, and forwarding lets the
            /// builder keep that box for later resumes.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Same suspend, resume and error path as AsyncPendingTableLoader, but it runs
        /// LoadGuidTable of a closure that carries Owner and Id.
        /// </summary>
        private struct TableByGuidStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            public Guid Id;
            /// <summary>
            /// Holds the pending awaiter only while State is 0. It is reset to default as soon as
            /// MoveNext resumes.
            /// </summary>
            private TaskAwaiter<DataTable> tableAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                GuidTableClosure closure = null;
                int state = State;
                DataTable result;
                try
                {
                    if (state != 0)
                    {
                        // The closure is the object the pool thread works on, so Owner and Id are
                        // captured before Task.Run starts.
                        closure = new GuidTableClosure();
                        closure.Owner = Owner;
                        closure.Guid = Id;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (state != 0)
                        {
                            awaiter = Task.Run(new Func<DataTable>(closure.LoadGuidTable)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                tableAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = tableAwaiter;
                            tableAwaiter = default(TaskAwaiter<DataTable>);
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
        /// Builds one select from six catalog fragments, with PersonId as the only value formatted
        /// in. It then names the table and passes it to Owner.TrataDNIs, so the caller receives the
        /// table after that processing.
        /// </summary>
        private sealed class GuidArgs2
        {
            public dbAccess Owner;

            public Guid PersonId;

            internal DataTable BuildTable()
            {
                IDbAccess access = Owner.GetDbAccess(false);
                // The fragments are appended in this order and form the statement text that
                // FormatSql then works on.
                access.AddSql(SqlTextCatalog.ResolveString(-486816378));
                access.AddSql(SqlTextCatalog.ResolveString(-486816351));
                access.AddSql(SqlTextCatalog.ResolveString(-486816417));
                access.AddSql(SqlTextCatalog.ResolveString(-486816462));
                access.AddSql(SqlTextCatalog.ResolveString(-486816012));
                access.AddSql(SqlTextCatalog.ResolveString(-486816103));
                // FormatSql comes after every AddSql, so the full appended text is formatted with
                // the PersonId value produced by sqlFormatter.ToSql.
                access.FormatSql(Owner.sqlFormatter.ToSql(PersonId));
                DataTable table = access.SqlSelectDT();
                table.TableName = SqlTextCatalog.ResolveString(-486816079);
                Owner.TrataDNIs(table);
                return table;
            }
        }

        /// <summary>
        /// Loads rows that carry an amount and a percentage rate. It then adds two computed columns
        /// to each row: the amount with the rate taken out, and the part the rate accounts for,
        /// both rounded to two decimals.
        /// </summary>
        private sealed class FetchContext
        {
            public dbAccess Owner;

            public Guid ItemId;

            public Guid GroupId;

            public Guid CategoryId;

            internal DataTable BuildBreakdown()
            {
                IDbAccess access = Owner.GetDbAccess(false);
                // A non-empty ItemId selects the ten-fragment query, and Guid.Empty selects the
                // seven-fragment one. Both get the same three values in the same order (GroupId,
                // ItemId, CategoryId), so each template must refer to them by that order.
                if (ItemId != Guid.Empty)
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486848425));
                    access.AddSql(SqlTextCatalog.ResolveString(-486848449));
                    access.AddSql(SqlTextCatalog.ResolveString(-486848067));
                    access.AddSql(SqlTextCatalog.ResolveString(-486848237));
                    access.AddSql(SqlTextCatalog.ResolveString(-486848245));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847748));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847815));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847925));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847977));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847988));
                }
                else
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486847551));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847571));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847672));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847739));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847925));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847273));
                    access.AddSql(SqlTextCatalog.ResolveString(-486847284));
                }
                access.FormatSql(Owner.sqlFormatter.ToSql(GroupId), Owner.sqlFormatter.ToSql(ItemId), Owner.sqlFormatter.ToSql(CategoryId));
                // The table is read in full before any computation, so the loop below works only
                // on local rows and writes nothing back to the database.
                DataTable table = access.SqlSelectDT();
                table.TableName = SqlTextCatalog.ResolveString(-486847333);
                // These two columns are not filled by the query. The loop below gives them a value
                // in every row.
                table.Columns.Add(SqlTextCatalog.ResolveString(-486808450));
                table.Columns.Add(SqlTextCatalog.ResolveString(-486808470));
                foreach (DataRow row in table.Rows)
                {
                    // Negative rates are clamped to 0 before use, so the divisor rate/100 + 1 is
                    // at least 1. Without the clamp, a rate of -100 would divide by zero. The
                    // casts need decimal values, so a DBNull in either column throws
                    // InvalidCastException.
                    if ((decimal)row[SqlTextCatalog.ResolveString(-486847309)] < decimal.Zero)
                    {
                        row[SqlTextCatalog.ResolveString(-486847309)] = 0;
                    }
                    // Example: an amount of 121.00 at rate 21 gives 121 / 1.21 = 100.00. An amount
                    // of 10.00 at rate 10 gives 10 / 1.1 = 9.0909…, rounded to 9.09. With rate 0
                    // the value equals the amount.
                    row[SqlTextCatalog.ResolveString(-486808450)] = Math.Round((decimal)row[SqlTextCatalog.ResolveString(-486805968)] / ((decimal)row[SqlTextCatalog.ResolveString(-486847309)] / 100.0m + decimal.One), 2);
                    // The quotient is recomputed and subtracted from the amount before rounding,
                    // not taken from the rounded column. With 10.00 at rate 10, that is 10 −
                    // 9.0909… = 0.9090…, which rounds to 0.91. With 121.00 at rate 21 it is 21.00.
                    row[SqlTextCatalog.ResolveString(-486808470)] = Math.Round((decimal)row[SqlTextCatalog.ResolveString(-486805968)] - ((decimal)row[SqlTextCatalog.ResolveString(-486805968)] / ((decimal)row[SqlTextCatalog.ResolveString(-486847309)] / 100.0m + decimal.One)), 2);
                }
                return table;
            }
        }

        /// <summary>
        /// Builds a list select from a fixed head, up to three optional clauses, one of two
        /// fragments chosen by OrderByDate, an optional section condition and a fixed tail, in that
        /// order. The result is read through SqlSelectDTCache.
        /// </summary>
        private sealed class OptionalFilterQuery
        {
            public dbAccess Owner;

            public bool IncludeClosed;

            public bool IncludeArchived;

            public bool IncludeHidden;

            public bool OrderByDate;

            public bool FilterBySection;

            internal DataTable BuildFilteredList()
            {
                IDbAccess access = Owner.GetDbAccess(false);
                access.AddSql(SqlTextCatalog.ResolveString(-486871085));
                access.AddSql(SqlTextCatalog.ResolveString(-486815653));
                access.AddSql(SqlTextCatalog.ResolveString(-486871148));
                // Each true flag appends its own fragment. With all three false, only the head and
                // the later fragments make up the statement.
                if (IncludeClosed)
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486871157));
                }
                if (IncludeArchived)
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486871135));
                }
                if (IncludeHidden)
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486871201));
                }
                if (OrderByDate)
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486871180));
                }
                else
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486871278));
                }
                if (FilterBySection)
                {
                    // The section value is Owner.SecIdSeleccionada as read when BuildFilteredList
                    // runs, wrapped between two catalog fragments and formatted by
                    // sqlFormatter.ToSql.
                    access.AddSql(SqlTextCatalog.ResolveString(-486871271) + Owner.sqlFormatter.ToSql(Owner.SecIdSeleccionada) + SqlTextCatalog.ResolveString(-486819453));
                }
                access.AddSql(SqlTextCatalog.ResolveString(-486816103));
                return access.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Reads one field of the row keyed by Owner.IdSeleccionado in the table named by TableKey.
        /// The field name is the key column's first three characters followed by Prefix. A null or
        /// DBNull result comes back as string.Empty.
        /// </summary>
        private sealed class CodeLookup
        {
            public dbAccess Owner;

            public string TableKey;

            public string Prefix;

            internal string ResolveCode()
            {
                IDbAccess access = Owner.GetDbAccess(false);
                // The key column name comes from the first row of the system table for TableKey.
                // An empty system table throws here, and a name shorter than three characters
                // makes Substring throw on the next line.
                string keyColumn = Owner.SelectSystemTable(TableKey).Rows[0][SqlTextCatalog.ResolveString(-486921577)].ToString();
                // Prefix is overwritten with the full field name, so calling ResolveCode twice on
                // the same instance would prepend the three characters again. Example: key column
                // XYZId and Prefix Code give XYZCode.
                Prefix = keyColumn.Substring(0, 3) + Prefix;
                // The table name, field name and key column are joined into the statement text
                // directly. Only IdSeleccionado goes through GuidToSql.
                object value = access.SqlOneField(SqlTextCatalog.ResolveString(-486814615) + Prefix + SqlTextCatalog.ResolveString(-486814716) + TableKey + SqlTextCatalog.ResolveString(-486814688) + keyColumn + SqlTextCatalog.ResolveString(-486824546) + Owner.sqlFormatter.GuidToSql(Owner.IdSeleccionado));
                if (value == null || value == DBNull.Value)
                {
                    return string.Empty;
                }
                return value.ToString();
            }
        }

        /// <summary>
        /// Awaits Owner.GetBBDDLocal directly, without Task.Run, and reports whether any row's name
        /// column matches SearchName once both sides are lowered. Unlike the other machines here,
        /// it has no dispatcher catch, so an exception from GetBBDDLocal or from the loop faults
        /// the returned task directly.
        /// </summary>
        private struct LocalNameExistsStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<bool> Builder;
            public string SearchName;
            public dbAccess Owner;
            private TaskAwaiter<DataTable> tableAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                bool found;
                try
                {
                    TaskAwaiter<DataTable> awaiter;
                    if (state != 0)
                    {
                        // Lowering happens only on first entry, and the result is stored in the
                        // field, so the resumed copy compares against the lowered value. A null
                        // SearchName throws here and faults the task.
                        SearchName = SearchName.ToLower();
                        awaiter = Owner.GetBBDDLocal().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 0;
                            tableAwaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = tableAwaiter;
                        tableAwaiter = default(TaskAwaiter<DataTable>);
                        State = -1;
                    }
                    // found starts false, so an empty table or a table with no match yields false.
                    // The loop stops at the first match.
                    found = false;
                    foreach (DataRow row in awaiter.GetResult().Rows)
                    {
                        if (row[SqlTextCatalog.ResolveString(-486891664)].ToString().ToLower() == SearchName)
                        {
                            found = true;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(found);
            }
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Runs LoadBinaryData of a loader that holds Owner and ItemId on the thread pool and
        /// completes with its byte array. Failures go through the dispatcher in the same way as in
        /// the table machines.
        /// </summary>
        private struct GuidBytesStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<byte[]> Builder;
            public dbAccess Owner;
            public Guid ItemId;
            /// <summary>
            /// Despite its name, this field holds a byte[] awaiter, and only while State is 0.
            /// </summary>
            private TaskAwaiter<byte[]> tableAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                BinaryDataLoader loader = null;
                int state = State;
                byte[] result;
                try
                {
                    if (state != 0)
                    {
                        loader = new BinaryDataLoader();
                        loader.Owner = Owner;
                        loader.Id = ItemId;
                    }
                    try
                    {
                        TaskAwaiter<byte[]> awaiter;
                        if (state != 0)
                        {
                            awaiter = Task.Run(new Func<byte[]>(loader.LoadBinaryData)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                tableAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = tableAwaiter;
                            tableAwaiter = default(TaskAwaiter<byte[]>);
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
        /// Takes no inputs besides Owner and runs Owner.LoadDataTable itself on the thread pool, so
        /// no helper object is created.
        /// </summary>
        private struct DataTableLoadStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            private TaskAwaiter<DataTable> tableAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                // Owner is copied to a local on every entry, but only the first entry uses it, to
                // start the task.
                dbAccess owner = Owner;
                DataTable result;
                try
                {
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (state != 0)
                        {
                            awaiter = Task.Run(new Func<DataTable>(owner.LoadDataTable)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                tableAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = tableAwaiter;
                            tableAwaiter = default(TaskAwaiter<DataTable>);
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
        /// Passes Name as ComboCode and Limit as Level to a ComboValidationQuery and awaits its
        /// Load on the thread pool. The resulting table is the task's result, and failures take the
        /// dispatcher path.
        /// </summary>
        private struct ComboPermisosPruebasStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            public string Name;
            public int Limit;
            private TaskAwaiter<DataTable> tableAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                ComboValidationQuery query = null;
                int state = State;
                DataTable result;
                try
                {
                    if (state != 0)
                    {
                        query = new ComboValidationQuery();
                        query.Owner = Owner;
                        query.ComboCode = Name;
                        query.Level = Limit;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (state != 0)
                        {
                            awaiter = Task.Run(new Func<DataTable>(query.Load)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                tableAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = tableAwaiter;
                            tableAwaiter = default(TaskAwaiter<DataTable>);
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
        /// Runs MinDateQuery.GetDate with FirstId and SecondId on the thread pool. The task's
        /// result is a DateTime, and failures take the dispatcher path.
        /// </summary>
        private struct DateTimeLookupStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<DateTime> Builder;
            public dbAccess Owner;
            public Guid FirstId;
            public Guid SecondId;
            private TaskAwaiter<DateTime> tableAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                MinDateQuery query = null;
                int state = State;
                DateTime result;
                try
                {
                    if (state != 0)
                    {
                        query = new MinDateQuery();
                        query.Owner = Owner;
                        query.FirstId = FirstId;
                        query.SecondId = SecondId;
                    }
                    try
                    {
                        TaskAwaiter<DateTime> awaiter;
                        if (state != 0)
                        {
                            // Both ids are copied into the query before Task.Run, so later changes
                            // to this machine's fields do not reach the running query.
                            awaiter = Task.Run(new Func<DateTime>(query.GetDate)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                tableAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = tableAwaiter;
                            tableAwaiter = default(TaskAwaiter<DateTime>);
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
        /// Reads a single field from a six-fragment query. Any value sqlFormatter.IsNull accepts
        /// comes back as DBNull.Value, and anything else is returned unchanged.
        /// </summary>
        private sealed class NullableScalarQuery
        {
            public dbAccess Owner;

            public int Code;

            public DateTime Date;

            internal object ReadValue()
            {
                IDbAccess access = Owner.GetDbAccess(false);
                access.AddSql(SqlTextCatalog.ResolveString(-486810368));
                access.AddSql(SqlTextCatalog.ResolveString(-486810335));
                access.AddSql(SqlTextCatalog.ResolveString(-486809890));
                access.AddSql(SqlTextCatalog.ResolveString(-486809964));
                access.AddSql(SqlTextCatalog.ResolveString(-486809938));
                access.AddSql(SqlTextCatalog.ResolveString(-486810081));
                // Code is passed to FormatSql as a raw int, while Date goes through
                // sqlFormatter.ToSql first.
                access.FormatSql(Code, Owner.sqlFormatter.ToSql(Date));
                object value = access.SqlOneField();
                if (!Owner.sqlFormatter.IsNull(value))
                {
                    return value;
                }
                return DBNull.Value;
            }
        }

        /// <summary>
        /// Formats six fragments with Id only and returns the selected table unchanged, with no
        /// table name or added columns.
        /// </summary>
        private sealed class GuidTableQuery2
        {
            public dbAccess Owner;

            public Guid Id;

            internal DataTable LoadRows()
            {
                IDbAccess access = Owner.GetDbAccess(false);
                access.AddSql(SqlTextCatalog.ResolveString(-486850076));
                access.AddSql(SqlTextCatalog.ResolveString(-486812842));
                access.AddSql(SqlTextCatalog.ResolveString(-486850255));
                access.AddSql(SqlTextCatalog.ResolveString(-486835155));
                access.AddSql(SqlTextCatalog.ResolveString(-486849823));
                access.AddSql(SqlTextCatalog.ResolveString(-486849896));
                access.FormatSql(Owner.sqlFormatter.ToSql(Id));
                return access.SqlSelectDT();
            }
        }

        /// <summary>
        /// Appends an extra clause when Owner.IsSinVales is true at the time LoadValues runs, then
        /// exactly one of two clauses chosen by IsActive. The result is read through
        /// SqlSelectDTCache.
        /// </summary>
        private sealed class ValuesTableQuery
        {
            public dbAccess Owner;

            public bool IsActive;

            internal DataTable LoadValues()
            {
                IDbAccess access = Owner.GetDbAccess(false);
                access.AddSql(SqlTextCatalog.ResolveString(-486868741));
                access.AddSql(SqlTextCatalog.ResolveString(-486868860));
                if (Owner.IsSinVales)
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486868826));
                }
                if (IsActive)
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486868900));
                }
                else
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486868893));
                }
                return access.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Moves the row whose key is ParentId by swapping its order value with that of the first
        /// row the neighbour query returns for Direction. The order and group column names are
        /// derived from the table's system description. If no neighbour row is found, nothing
        /// changes.
        /// </summary>
        private sealed class OrderPositionUpdater
        {
            public string Column;

            public string TableName;

            public dbAccess Owner;

            public string Filter;

            public Guid ParentId;

            public int Position;

            public DirOrden Direction;

            internal void UpdatePositions()
            {
                // An empty Column falls back to TableName, which is then used in the two lookup
                // queries built below.
                if (Column == string.Empty)
                {
                    Column = TableName;
                }
                IDbAccess access = Owner.GetDbAccess(false);
                // A non-empty Filter gets the connecting catalog fragment prepended unless it
                // already starts with it, so it can be appended after another condition. An empty
                // Filter stays empty.
                if (Filter != string.Empty && !Filter.StartsWith(SqlTextCatalog.ResolveString(-486824558)))
                {
                    Filter = SqlTextCatalog.ResolveString(-486824558) + Filter;
                }
                DataTable systemTable = Owner.SelectSystemTable(TableName);
                // The key column name comes from the first system row, and its first three
                // characters prefix both derived names. Example: a key column XYZId gives order
                // and group names that both start with XYZ.
                string keyColumn = systemTable.Rows[0][SqlTextCatalog.ResolveString(-486921577)].ToString();
                string orderColumn = keyColumn.Substring(0, 3) + SqlTextCatalog.ResolveString(-486921633);
                string groupColumn = keyColumn.Substring(0, 3) + SqlTextCatalog.ResolveString(-486891760);
                // The group column is kept only when the system table has a row matching the
                // select built with its name. Otherwise grouping is turned off for both reads
                // below.
                if (systemTable.Select(SqlTextCatalog.ResolveString(-486921612) + groupColumn + SqlTextCatalog.ResolveString(-486824904)).Length == 0)
                {
                    groupColumn = string.Empty;
                }
                access.AddSql(SqlTextCatalog.ResolveString(-486921458));
                access.AddSql(SqlTextCatalog.ResolveString(-486921440));
                access.AddSql(SqlTextCatalog.ResolveString(-486921001) + Filter + SqlTextCatalog.ResolveString(-486819453) + Filter);
                access.FormatSql(TableName, orderColumn, keyColumn);
                // The scalar must be a boxed int, or this cast throws. When it is positive, a
                // non-query statement with the same three format values runs before any position
                // is read, so the reads below see its effect.
                if ((int)access.SqlOneField() > 0)
                {
                    access.AddSql(SqlTextCatalog.ResolveString(-486921068));
                    access.AddSql(SqlTextCatalog.ResolveString(-486921032) + Filter + SqlTextCatalog.ResolveString(-486921188));
                    access.AddSql(SqlTextCatalog.ResolveString(-486921206));
                    access.FormatSql(TableName, orderColumn, keyColumn);
                    access.SqlExecNonQuery();
                }
                // Reads the current row's order value, plus its group when grouping applies, by
                // ParentId. Convert.ToInt32 takes column 0, and a missing row makes Rows[0] throw.
                string currentQuery = SqlTextCatalog.ResolveString(-486921182)
                    + orderColumn
                    + (groupColumn != string.Empty ? SqlTextCatalog.ResolveString(-486817253) + groupColumn : string.Empty)
                    + SqlTextCatalog.ResolveString(-486814716)
                    + Column
                    + SqlTextCatalog.ResolveString(-486814688)
                    + keyColumn
                    + SqlTextCatalog.ResolveString(-486921382)
                    + ParentId.ToString()
                    + SqlTextCatalog.ResolveString(-486921978);
                int currentPosition = Convert.ToInt32(access.SqlSelectDT(currentQuery).Rows[0][0]);
                // When grouping applies and Position is not negative, the neighbour search is also
                // limited to groupColumn equal to Position. A negative Position leaves the filter
                // as it is.
                if (groupColumn != string.Empty && Position >= 0)
                {
                    Filter = Filter + SqlTextCatalog.ResolveString(-486824558) + groupColumn + SqlTextCatalog.ResolveString(-486824546) + Position.ToString();
                }
                // The comparison fragment depends on whether Direction is Abajo, and a trailing
                // fragment after the sort column is added only for Arriba. Whatever row comes
                // first is taken as the neighbour.
                string neighbourQuery = SqlTextCatalog.ResolveString(-486921172)
                    + keyColumn
                    + SqlTextCatalog.ResolveString(-486822808)
                    + orderColumn
                    + SqlTextCatalog.ResolveString(-486814716)
                    + Column
                    + SqlTextCatalog.ResolveString(-486814688)
                    + orderColumn
                    + (Direction == DirOrden.Abajo ? SqlTextCatalog.ResolveString(-486819501) : SqlTextCatalog.ResolveString(-486819413))
                    + currentPosition.ToString()
                    + Filter
                    + SqlTextCatalog.ResolveString(-486920768)
                    + orderColumn
                    + (Direction == DirOrden.Arriba ? SqlTextCatalog.ResolveString(-486920713) : string.Empty);
                DataTable neighbour = access.SqlSelectDT(neighbourQuery);
                // With no row in that direction, both rows keep their order values.
                if (neighbour.Rows.Count < 1)
                {
                    return;
                }
                Guid neighbourId = (Guid)neighbour.Rows[0][0];
                int neighbourPosition = Convert.ToInt32(neighbour.Rows[0][1]);
                // The two updates swap order values. Example: a current row at 3 and a neighbour
                // at 4 end with the neighbour at 3 and the current row at 4. Each AddParam is
                // followed by the SqlUpdate for one row, so they must stay paired in this order.
                access.AddParam(orderColumn, currentPosition);
                access.SqlUpdate(TableName, keyColumn + SqlTextCatalog.ResolveString(-486921382) + neighbourId.ToString() + SqlTextCatalog.ResolveString(-486921978));
                access.AddParam(orderColumn, neighbourPosition);
                access.SqlUpdate(TableName, keyColumn + SqlTextCatalog.ResolveString(-486921382) + ParentId.ToString() + SqlTextCatalog.ResolveString(-486921978));
            }
        }

        /// <summary>
        /// Copies Id into a GuidTableQuery2 and awaits its LoadRows on the thread pool, so the
        /// result is that query's unnamed table. Failures take the dispatcher path.
        /// </summary>
        private struct GuidTableLoadStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            public Guid Id;
            private TaskAwaiter<DataTable> tableAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                GuidTableQuery2 query = null;
                int state = State;
                DataTable result;
                try
                {
                    if (state != 0)
                    {
                        query = new GuidTableQuery2();
                        query.Owner = Owner;
                        query.Id = Id;
                    }
                    try
                    {
                        TaskAwaiter<DataTable> awaiter;
                        if (state != 0)
                        {
                            awaiter = Task.Run(new Func<DataTable>(query.LoadRows)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                tableAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = tableAwaiter;
                            tableAwaiter = default(TaskAwaiter<DataTable>);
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
        /// Copies nine inputs into a ReportDataSetBuilder and awaits BuildReportDataSet on the
        /// thread pool. The task completes with a DataSet rather than a single table.
        /// </summary>
        private struct DataSetLoadStateMachine2 : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<DataSet> Builder;
            public dbAccess Owner;
            public bool IncludeDetails;
            public bool IncludeTotals;
            public object FilterValue;
            public string TableName;
            public string ColumnName;
            public DateTime StartDate;
            public DateTime EndDate;
            public object FirstValue;
            public object SecondValue;
            private TaskAwaiter<DataSet> tableAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                ReportDataSetBuilder reportBuilder = null;
                int state = State;
                DataSet result;
                try
                {
                    if (state != 0)
                    {
                        reportBuilder = new ReportDataSetBuilder();
                        reportBuilder.Owner = Owner;
                        // The inputs map to differently named builder fields: IncludeDetails to
                        // IncludeFirst, IncludeTotals to IncludeSecond, FilterValue to
                        // StatusFilter, TableName to NameFilter, ColumnName to CodeFilter,
                        // FirstValue to ScopeValue and SecondValue to CriteriaValue. Renaming
                        // either side must keep these pairs.
                        reportBuilder.IncludeFirst = IncludeDetails;
                        reportBuilder.IncludeSecond = IncludeTotals;
                        reportBuilder.StatusFilter = FilterValue;
                        reportBuilder.NameFilter = TableName;
                        reportBuilder.CodeFilter = ColumnName;
                        reportBuilder.StartDate = StartDate;
                        reportBuilder.EndDate = EndDate;
                        reportBuilder.ScopeValue = FirstValue;
                        reportBuilder.CriteriaValue = SecondValue;
                    }
                    try
                    {
                        TaskAwaiter<DataSet> awaiter;
                        if (state != 0)
                        {
                            awaiter = Task.Run(new Func<DataSet>(reportBuilder.BuildReportDataSet)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                tableAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = tableAwaiter;
                            tableAwaiter = default(TaskAwaiter<DataSet>);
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

        private partial struct FetchTableOneAsync : IAsyncStateMachine
        {
            /// <summary>
            /// State and Builder drive suspension and completion as in the other table machines.
            /// Owner, FirstValue and PageSize are this machine's inputs.
            /// </summary>
            public int State;
            public AsyncTaskMethodBuilder<DataTable> Builder;
            public dbAccess Owner;
            public int FirstValue;
            public int PageSize;
            /// <summary>
            /// Holds the pending DataTable awaiter across a suspension.
            /// </summary>
            private TaskAwaiter<DataTable> Awaiter;
        }
    }
}
