/*
 * Runs database reads and a few writes off the caller's thread and hands their results back as
 * tasks. Each runner struct is an async state machine. Its MoveNext packs the runner's inputs into
 * a small argument object, or uses a dbAccess method directly. It starts that method with
 * Task.Run, suspends until it finishes and then completes its builder with the result. The
 * argument classes either build SQL from SqlTextCatalog fragments on the IDbAccess returned by
 * CreateDbAccess, or call a synchronous dbAccess method. Each MoveNext here sends a failure to
 * ExcepcionesDespachador.Despacha first and then faults its task with a new exception instead of
 * the original one.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading.Tasks;
using Dal;
using Newtonsoft.Json.Linq;

namespace TorleLio
{
	public partial class dbAccess
	{
		private partial struct TableBuilderState : IAsyncStateMachine
		{
			/// <summary>
			/// SetStateMachine receives the boxed copy of this struct and passes it to the builder,
			/// which then resumes that copy.
			/// </summary>
			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Awaits TriggerEvaluacionRegistro on a thread-pool thread and yields its bool. It needs
		/// no argument object because that method takes no inputs beyond the owner.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct BoolRunner : IAsyncStateMachine
		{
			/// <summary>
			/// 0 means suspended at the single await, -1 running, -2 finished. Any value other than
			/// 0 on entry to MoveNext starts the work from the beginning.
			/// </summary>
			public int State;

			public AsyncTaskMethodBuilder<bool> Builder;

			public dbAccess Owner;

			/// <summary>
			/// Holds the pending awaiter only while State is 0. It is cleared on resumption so the
			/// finished task is not kept referenced.
			/// </summary>
			private TaskAwaiter<bool> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int num = this.State;
				// The owner is copied to a local so the delegate below is bound to the dbAccess
				// instance, not to this struct.
				dbAccess owner = this.Owner;
				bool result;
				try
				{
					try
					{
						TaskAwaiter<bool> awaiter;
						if (num != 0)
						{
							// Task.Run moves the synchronous call off the caller's thread. If the
							// call has already finished, the code falls straight through to
							// GetResult without suspending.
							awaiter = Task.Run<bool>(new Func<bool>(owner.TriggerEvaluacionRegistro)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								// AwaitUnsafeOnCompleted schedules MoveNext to run again when the
								// task completes. Returning here leaves State at 0, so that later
								// call takes the resume branch.
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<bool>, BoolRunner>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							// Resume path: restore the saved awaiter, clear the field and mark the
							// machine running before reading the result.
							awaiter = this.Awaiter;
							this.Awaiter = default(TaskAwaiter<bool>);
							this.State = -1;
						}
						// GetResult rethrows any exception the background call raised, and the
						// catch below intercepts it.
						result = awaiter.GetResult();
					}
					catch (Exception dx)
					{
						// The dispatcher receives the original exception. The task is then faulted
						// with a fresh exception, so awaiting callers never get the original type
						// or stack trace.
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					// -2 marks the machine finished, whether it ends by fault or by result.
					this.State = -2;
					this.Builder.SetException(ex);
					return;
				}
				// Reached only when GetResult succeeded; the result is set once and the task
				// completes.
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
		/// Runs TableQueryArgs.Fetch in the background. FlagOne, FlagTwo and Number are copied into
		/// OnlyActive, OnlyPending and MaxRows in that order, so (true, false, 50) gives OnlyActive
		/// true, OnlyPending false and MaxRows 50.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct TableQueryRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			public bool FlagOne;

			public bool FlagTwo;

			public int Number;

			private TaskAwaiter<DataTable> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				// args is built only on first entry and stays null after a resume. That does no
				// harm because the running delegate already holds its own reference.
				dbAccess.TableQueryArgs args = null;
				int num = this.State;
				DataTable result;
				try
				{
					if (num != 0)
					{
						args = new dbAccess.TableQueryArgs();
						args.Owner = this.Owner;
						args.OnlyActive = this.FlagOne;
						args.OnlyPending = this.FlagTwo;
						args.MaxRows = this.Number;
					}
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							// Fetch runs on the thread pool with the values copied above, so later
							// changes to this struct's fields do not reach it.
							awaiter = Task.Run<DataTable>(new Func<DataTable>(args.Fetch)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, TableQueryRunner>(ref awaiter, ref this);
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
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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
		/// Awaits ActivityDateQuery.GetFormattedDate with FirstId as ClientId and SecondId as
		/// ItemId; both are Guids, so swapping them at the call site would still compile.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct StringRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<string> Builder;

			public dbAccess Owner;

			public Guid FirstId;

			public Guid SecondId;

			private TaskAwaiter<string> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.ActivityDateQuery query = null;
				int num = this.State;
				string result;
				try
				{
					if (num != 0)
					{
						query = new dbAccess.ActivityDateQuery();
						query.Owner = this.Owner;
						query.ClientId = this.FirstId;
						query.ItemId = this.SecondId;
					}
					try
					{
						TaskAwaiter<string> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<string>(new Func<string>(query.GetFormattedDate)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, StringRunner>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.Awaiter;
							this.Awaiter = default(TaskAwaiter<string>);
							this.State = -1;
						}
						result = awaiter.GetResult();
					}
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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
		/// Builds and runs one SELECT from catalog fragments added in a fixed order. Optional
		/// conditions are added only for fields that are not DBNull.Value.
		/// </summary>
		private sealed class DateRangeQuery
		{
			public dbAccess Owner;

			/// <summary>
			/// Both dates are written into the SQL text, not passed as parameters. They use the
			/// same catalog format string and the invariant culture, so the text does not depend on
			/// the machine's locale.
			/// </summary>
			public DateTime DateFrom;

			public DateTime DateTo;

			/// <summary>
			/// An unset filter must be DBNull.Value. The checks below compare references against
			/// DBNull.Value, so a C# null counts as set and is passed on to ToSql.
			/// </summary>
			public object FilterOne;

			public object FilterTwo;

			public object RangeStart;

			public object RangeEnd;

			internal DataTable BuildDateRangeQuery()
			{
				// The fixed head fragments come first, then the date condition, then the optional
				// filters, and the closing fragment is always added last.
				IDbAccess db = this.Owner.CreateDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486811196));
				db.AddSql(SqlTextCatalog.ResolveString(-486811257));
				db.AddSql(SqlTextCatalog.ResolveString(-486811358));
				db.AddSql(SqlTextCatalog.ResolveString(-486810895));
				db.AddSql(SqlTextCatalog.ResolveString(-486810905));
				db.AddSql(SqlTextCatalog.ResolveString(-486810950));
				db.AddSql(string.Concat(new string[]
				{
					SqlTextCatalog.ResolveString(-486811058),
					this.DateFrom.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
					SqlTextCatalog.ResolveString(-486802665),
					this.DateTo.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
					SqlTextCatalog.ResolveString(-486814447)
				}));
				if (this.FilterOne != DBNull.Value)
				{
					// FilterOne is written into two separate fragments, each through
					// sqlFormatter.ToSql, so both conditions use the same value.
					db.AddSql(SqlTextCatalog.ResolveString(-486811026) + this.Owner.sqlFormatter.ToSql(this.FilterOne));
					db.AddSql(SqlTextCatalog.ResolveString(-486811134) + this.Owner.sqlFormatter.ToSql(this.FilterOne) + SqlTextCatalog.ResolveString(-486814078));
				}
				if (this.FilterTwo != DBNull.Value)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486810645) + this.Owner.sqlFormatter.ToSql(this.FilterTwo));
				}
				// The range block is added when either bound is set. Each set bound adds its own
				// condition, and the block always ends with the same closing fragment. For
				// example, with RangeStart set and RangeEnd DBNull, the block adds its opening,
				// one condition and the closing.
				if (this.RangeStart != DBNull.Value || this.RangeEnd != DBNull.Value)
				{
					db.AddSql(string.Concat(new string[]
					{
						SqlTextCatalog.ResolveString(-486810721),
						this.DateFrom.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
						SqlTextCatalog.ResolveString(-486810757),
						this.DateTo.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
						SqlTextCatalog.ResolveString(-486814447)
					}));
					if (this.RangeStart != DBNull.Value)
					{
						db.AddSql(SqlTextCatalog.ResolveString(-486810779) + this.Owner.sqlFormatter.ToSql(this.RangeStart));
					}
					if (this.RangeEnd != DBNull.Value)
					{
						db.AddSql(SqlTextCatalog.ResolveString(-486810849) + this.Owner.sqlFormatter.ToSql(this.RangeEnd));
					}
					db.AddSql(SqlTextCatalog.ResolveString(-486819453));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486810828));
				DataTable dataTable = db.SqlSelectDT();
				// Before the table is returned, it is passed to DtCampoSoloUnaLinea with the
				// column name NumPuntos and the value 1.
				dbAccess.DtCampoSoloUnaLinea(dataTable, "NumPuntos", 1);
				return dataTable;
			}
		}

		/// <summary>
		/// Carries the payment and account ids so PasoPagoACuenta can run as a parameterless
		/// delegate. The bool it returns is passed back unchanged.
		/// </summary>
		private sealed class OnAccountPaymentApplier
		{
			public dbAccess Owner;

			public Guid PaymentId;

			public Guid AccountId;

			internal bool ApplyOnAccountPayment()
			{
				return this.Owner.PasoPagoACuenta(this.PaymentId, this.AccountId);
			}
		}

		private sealed class CachedRecordsLoader
		{
			public dbAccess Owner;

			public Guid Id;

			/// <summary>
			/// The five fragments form a template that FormatSql fills, with the formatted Id as
			/// its only argument. The result then comes from the cached select.
			/// </summary>
			internal DataTable GetCachedRecords()
			{
				IDbAccess db = this.Owner.CreateDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486874629));
				db.AddSql(SqlTextCatalog.ResolveString(-486886632));
				db.AddSql(SqlTextCatalog.ResolveString(-486874803));
				db.AddSql(SqlTextCatalog.ResolveString(-486874827));
				db.AddSql(SqlTextCatalog.ResolveString(-486886609));
				// The Id goes through sqlFormatter.ToSql before FormatSql, so the template
				// receives SQL text rather than a raw Guid.
				db.FormatSql(new object[] { this.Owner.sqlFormatter.ToSql(this.Id) });
				return db.SqlSelectDTCache();
			}
		}

		/// <summary>
		/// Runs two updates on TableName. The first writes false into a flag column; the second
		/// writes true into it for the row keyed by the owner's IdSeleccionado.
		/// </summary>
		private sealed class RowPrefixUpdater
		{
			public dbAccess Owner;

			public string TableName;

			public string Suffix;

			internal void UpdateRowPrefix()
			{
				IDbAccess db = this.Owner.CreateDbAccess(false);
				// The key column name is read from the first row of SelectSystemTable(TableName);
				// an empty result makes Rows[0] throw.
				string keyColumn = this.Owner.SelectSystemTable(this.TableName).Rows[0][SqlTextCatalog.ResolveString(-486921577)].ToString();
				// The flag column name is the key column's first three characters plus a catalog
				// fragment. A key column name shorter than three characters makes Substring throw.
				string flagColumn = keyColumn.Substring(0, 3) + SqlTextCatalog.ResolveString(-486807085);
				// A non-empty Suffix gets a catalog fragment put in front of it and ends the first
				// update's condition; an empty one adds nothing. The field itself is overwritten,
				// so a second call on the same object adds the fragment again.
				if (this.Suffix != string.Empty)
				{
					this.Suffix = SqlTextCatalog.ResolveString(-486824558) + this.Suffix;
				}
				// Each SqlUpdate has its own AddParam for the flag column. False goes with the
				// update whose condition uses the flag column and Suffix; true goes with the
				// update keyed by the selected id.
				db.AddParam(flagColumn, false);
				db.SqlUpdate(this.TableName, flagColumn + SqlTextCatalog.ResolveString(-486921389) + this.Suffix);
				db.AddParam(flagColumn, true);
				Guid selectedId = this.Owner.IdSeleccionado;
				// The selected id is concatenated into the condition with Guid.ToString, in the
				// default hyphenated form. It does not go through sqlFormatter as the other values
				// in this file do.
				db.SqlUpdate(this.TableName, keyColumn + SqlTextCatalog.ResolveString(-486921382) + selectedId.ToString() + SqlTextCatalog.ResolveString(-486921978));
			}
		}

		/// <summary>
		/// Awaits DateRangeArgs3.Execute for DateFrom and DateTo. The argument object's owner field
		/// is named Database here, not Owner.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct DateRangeTableRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			public DateTime DateFrom;

			public DateTime DateTo;

			private TaskAwaiter<DataTable> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.DateRangeArgs3 args = null;
				int num = this.State;
				DataTable result;
				try
				{
					if (num != 0)
					{
						args = new dbAccess.DateRangeArgs3();
						args.Database = this.Owner;
						args.StartDate = this.DateFrom;
						args.EndDate = this.DateTo;
					}
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							// Execute runs with the two dates copied above; a resume does not
							// rebuild args.
							awaiter = Task.Run<DataTable>(new Func<DataTable>(args.Execute)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, DateRangeTableRunner>(ref awaiter, ref this);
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
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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
		/// Awaits FirstIdRequest.GetFirstId with Text as Code and Number as Number, and completes
		/// with the returned Guid.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct GuidRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<Guid> Builder;

			public dbAccess Owner;

			public string Text;

			public int Number;

			private TaskAwaiter<Guid> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.FirstIdRequest request = null;
				int num = this.State;
				Guid result;
				try
				{
					if (num != 0)
					{
						request = new dbAccess.FirstIdRequest();
						request.Owner = this.Owner;
						request.Code = this.Text;
						request.Number = this.Number;
					}
					try
					{
						TaskAwaiter<Guid> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<Guid>(new Func<Guid>(request.GetFirstId)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<Guid>, GuidRunner>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.Awaiter;
							this.Awaiter = default(TaskAwaiter<Guid>);
							this.State = -1;
						}
						result = awaiter.GetResult();
					}
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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
		/// Awaits GuidDateArgs2.LoadAndMarkRead, passing Id as UserId and Date as ReadDate.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct GuidDateTableRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			public Guid Id;

			public DateTime Date;

			private TaskAwaiter<DataTable> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.GuidDateArgs2 args = null;
				int num = this.State;
				DataTable result;
				try
				{
					if (num != 0)
					{
						args = new dbAccess.GuidDateArgs2();
						args.Owner = this.Owner;
						args.UserId = this.Id;
						args.ReadDate = this.Date;
					}
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<DataTable>(new Func<DataTable>(args.LoadAndMarkRead)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, GuidDateTableRunner>(ref awaiter, ref this);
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
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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
		/// Awaits FlaggedArgs.SelectFiltered with Flag as IncludeHidden and Text as Filter.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct FlaggedTableRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			public bool Flag;

			public string Text;

			private TaskAwaiter<DataTable> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.FlaggedArgs args = null;
				int num = this.State;
				DataTable result;
				try
				{
					if (num != 0)
					{
						args = new dbAccess.FlaggedArgs();
						args.Owner = this.Owner;
						args.IncludeHidden = this.Flag;
						args.Filter = this.Text;
					}
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<DataTable>(new Func<DataTable>(args.SelectFiltered)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, FlaggedTableRunner>(ref awaiter, ref this);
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
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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
		/// Awaits IdArgs.Fetch with Id as UserId; the same pattern as the other runners, typed for
		/// DataTable.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct GuidTableRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			public Guid Id;

			private TaskAwaiter<DataTable> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.IdArgs args = null;
				int num = this.State;
				DataTable result;
				try
				{
					if (num != 0)
					{
						args = new dbAccess.IdArgs();
						args.Owner = this.Owner;
						args.UserId = this.Id;
					}
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<DataTable>(new Func<DataTable>(args.Fetch)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, GuidTableRunner>(ref awaiter, ref this);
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
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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
		/// Wraps GetDataSetEvaluacionPuntosNoAsync so Key can go into Task.Run inside a
		/// parameterless delegate.
		/// </summary>
		private sealed class EvaluationPointsLoader
		{
			public dbAccess Owner;

			public string Key;

			internal DataTable GetEvaluationPoints()
			{
				return this.Owner.GetDataSetEvaluacionPuntosNoAsync(this.Key);
			}
		}

		/// <summary>
		/// Wraps GetPobMunCodPosNoAsync so Code can go into Task.Run inside a parameterless
		/// delegate.
		/// </summary>
		private sealed class LoadDataTableContext
		{
			public dbAccess Owner;

			public int Code;

			internal DataTable GetPostalCodes()
			{
				return this.Owner.GetPobMunCodPosNoAsync(this.Code);
			}
		}

		private sealed class BoolLoadContext
		{
			public dbAccess Owner;

			public bool IncludeExtra;

			/// <summary>
			/// Builds a cached select from a head fragment and a tail fragment. The middle fragment
			/// is inserted only when IncludeExtra is true.
			/// </summary>
			internal DataTable LoadCachedResults()
			{
				IDbAccess db = this.Owner.CreateDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486868221));
				if (this.IncludeExtra)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486867757));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486867762));
				return db.SqlSelectDTCache();
			}
		}

		/// <summary>
		/// Forwards a command to BaseWS.WS.AccesoSuper only when the command starts with the super
		/// prefix.
		/// </summary>
		private sealed class AccesoSuperArgs
		{
			public string Command;

			public string Parameters;

			internal TorleLio.WS.AccesoSuperRespuesta ExecuteSuperAccess()
			{
				// The prefix check ignores case, but the stripped text keeps its case. "SuperABC"
				// passes, and Substring(5) removes the five prefix characters, leaving "ABC".
				// Command is overwritten, so a second call sees the stripped value. A null Command
				// throws from ToLower.
				if (this.Command.ToLower().StartsWith("super"))
				{
					this.Command = this.Command.Substring(5);
					return BaseWS.WS.AccesoSuper(this.Command, this.Parameters);
				}
				// A command without the prefix fails here, and no service call is made.
				throw new Exception("No es un email de superusuario válido");
			}
		}

		/// <summary>
		/// Awaits the owner's DataMostradoSyncNoAsync directly, as BoolRunner does, because that
		/// method takes no inputs.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct DataTableDbRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			private TaskAwaiter<DataTable> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int num = this.State;
				dbAccess owner = this.Owner;
				DataTable result;
				try
				{
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<DataTable>(new Func<DataTable>(owner.DataMostradoSyncNoAsync)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, DataTableDbRunner>(ref awaiter, ref this);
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
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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
		/// Awaits IdOnlyArgs.LoadAccountTable with Id as AccountId.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct IdTableRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			public Guid Id;

			private TaskAwaiter<DataTable> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.IdOnlyArgs args = null;
				int num = this.State;
				DataTable result;
				try
				{
					if (num != 0)
					{
						args = new dbAccess.IdOnlyArgs();
						args.Owner = this.Owner;
						args.AccountId = this.Id;
					}
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<DataTable>(new Func<DataTable>(args.LoadAccountTable)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, IdTableRunner>(ref awaiter, ref this);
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
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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
		/// Awaits BusinessInvoicesQuery.LoadAsync, with Argument as its filter.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct DataSetRunner : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<DataSet> Builder;

			public dbAccess Owner;

			public object Argument;

			private TaskAwaiter<DataSet> Awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.BusinessInvoicesQuery query = null;
				int num = this.State;
				DataSet result;
				try
				{
					if (num != 0)
					{
						query = new dbAccess.BusinessInvoicesQuery();
						query.owner = this.Owner;
						query.filter = this.Argument;
					}
					try
					{
						TaskAwaiter<DataSet> awaiter;
						if (num != 0)
						{
							// LoadAsync returns a Task<DataSet>. The Task.Run overload taking
							// Func<Task<DataSet>> unwraps it, so the awaiter yields the DataSet
							// once that inner task completes, not the inner task itself.
							awaiter = Task.Run<DataSet>(new Func<Task<DataSet>>(query.LoadAsync)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataSet>, DataSetRunner>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.Awaiter;
							this.Awaiter = default(TaskAwaiter<DataSet>);
							this.State = -1;
						}
						result = awaiter.GetResult();
					}
					catch (Exception dx)
					{
						ExcepcionesDespachador.Despacha(dx);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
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

		[StructLayout(LayoutKind.Auto)]
		private partial struct AsyncSeccionesLoader : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			public bool FlagOne;

			public bool FlagTwo;

			public int Level;

			private TaskAwaiter<DataTable> Awaiter;
		}
	}
}
