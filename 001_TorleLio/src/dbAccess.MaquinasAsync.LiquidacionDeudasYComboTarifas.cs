/*
 * Settles the pending debts of a list of clients. For each client it builds a new invoice header
 * and its lines from the client's charges, saves them, updates the client record and reports
 * progress through a callback. The rest of the file holds small input-holder classes and async
 * state machines that run single queries for tariffs, combo validation, counts and lookups on the
 * owning dbAccess. The settlement and combo-tariff machines await the owner's asynchronous table
 * reads and resume through their State field. The Task.Run-based machines run one synchronous
 * helper method on the thread pool and await its result. The helper classes read their inputs from
 * public fields that must be set before their one method is called, and build SQL through the
 * owner's CreaDbAccess, AddSql, FormatSql and sqlFormatter.
 */
using Dal;
using Newtonsoft.Json.Linq;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TorleLio
{
	public partial class dbAccess
	{
		private sealed partial class DebtSettlementContext
		{
			internal partial struct DebtSettlementStateMachine : IAsyncStateMachine
			{
				/// <summary>
				/// Drives the whole settlement run for every id in PendingIds. It suspends at up to
				/// three awaits per client, and each suspension returns from this method and later
				/// re-enters it with State set to 0, 1 or 2. Per-client values live in fields
				/// rather than locals so that they survive those re-entries.
				/// </summary>
				void IAsyncStateMachine.MoveNext()
				{
					int num = this.State;
					dbAccess.DebtSettlementContext parameter = this.Context;
					try
					{
						// States 0 to 2 mean re-entry after one of the three awaits. Any other
						// value, such as the starting -1, is a fresh start, so the counters and
						// the enumerator are set up only on that first entry.
						if (num < 0 || num > 2)
						{
							this.outerIndex = 0;
							// Progress is reported every innerIndex clients, a tenth of the list
							// clamped to 16..256. For example, 1000 ids give every 100 clients, 40
							// ids give 4 raised to 16, and 10000 ids give 1000 capped at 256.
							this.innerIndex = parameter.PendingIds.Count / 10;
							if (this.innerIndex > 256)
							{
								this.innerIndex = 256;
							}
							if (this.innerIndex < 16)
							{
								this.innerIndex = 16;
							}
							parameter.Owner.CreaDbAccess(false);
							this.clientEnumerator = parameter.PendingIds.GetEnumerator();
						}
						try
						{
							while (true)
							{
								TaskAwaiter<DataTable> awaiter = default(TaskAwaiter<DataTable>);
								// After any resumption num has been reset to -1, so on the next
								// pass through the loop this branch picks the next client.
								if (num < 0 || num > 2)
								{
									// An empty PendingIds list ends the loop at once. The run then
									// still reports full progress at the end.
									if (!this.clientEnumerator.MoveNext())
									{
										break;
									}
									this.clientId = this.clientEnumerator.Current;
									// First await: the client's debt charges, which become the
									// invoice lines further down.
									awaiter = parameter.Owner.CargosClientesAbonarDeuda(this.clientId).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										// Records state 0 and hands this machine to the builder.
										// Execution continues at the state-0 branch once the read
										// completes.
										this.State = num = 0;
										this.awaiter = awaiter;
										this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, dbAccess.DebtSettlementContext.DebtSettlementStateMachine>(ref awaiter, ref this);
										return;
									}
								}
								else if (num == 0)
								{
									awaiter = this.awaiter;
									this.awaiter = default(TaskAwaiter<DataTable>);
									this.State = num = -1;
								}
								// Re-entry at state 1 skips the debt read and goes straight to
								// collecting the second read's result below.
								if (num == 1)
								{
									awaiter = this.awaiter;
									this.awaiter = default(TaskAwaiter<DataTable>);
									this.State = num = -1;
								}
								else if (num != 2)
								{
									DataTable result = awaiter.GetResult();
									this.debtTable = result;
									// Second await: a table keyed by the client id whose first row
									// is the template for the new invoice header.
									awaiter = parameter.Owner.getTable(SqlTextCatalog.ResolveString(-486818757), this.clientId, string.Empty, string.Empty).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										this.State = num = 1;
										this.awaiter = awaiter;
										this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, dbAccess.DebtSettlementContext.DebtSettlementStateMachine>(ref awaiter, ref this);
										return;
									}
								}
								if (num == 2)
								{
									awaiter = this.awaiter;
									this.awaiter = default(TaskAwaiter<DataTable>);
									this.State = num = -1;
								}
								else
								{
									DataTable result = awaiter.GetResult();
									this.sourceTable = result;
									// DataTable.Clone copies the columns only, so the invoice
									// table starts empty and gets one row holding the values of
									// the source's first row. The source must have at least one
									// row, or Rows[0] throws and faults the whole run.
									this.invoiceTable = this.sourceTable.Clone();
									this.invoiceRow = this.invoiceTable.NewRow();
									this.invoiceRow.ItemArray = (this.sourceTable.Rows[0].ItemArray.Clone() as object[]);
									this.invoiceTable.Rows.Add(this.invoiceRow);
									// The new invoice id is reused as the foreign value on every
									// line built below.
									this.invoiceId = Guid.NewGuid();
									this.invoiceRow = this.invoiceTable.Rows[0];
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818351)] = this.invoiceId;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818404)] = Ahora.Today;
									// The header number is requested per client from
									// BaseWS.WS.NextFrSNumeracion, using the owner's BBDD and a
									// Guid read from the source row.
									this.invoiceRow[SqlTextCatalog.ResolveString(-486808834)] = BaseWS.WS.NextFrSNumeracion(parameter.Owner.BBDD, (Guid)this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486818339)], SqlTextCatalog.ResolveString(-486808942), 1);
									this.invoiceRow[SqlTextCatalog.ResolveString(-486808936)] = Ahora.Now;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818445)] = parameter.Owner.SecIdSeleccionada;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818436)] = parameter.Owner.UsuIdSeleccionada;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818511)] = true;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486808951)] = SqlTextCatalog.ResolveString(-486808904);
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818105)] = false;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818058)] = false;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818071)] = false;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818152)] = false;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818419)] = false;
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818096)] = false;
									// These four copies read sourceTable rather than invoiceRow.
									// They keep the source's original values for the columns that
									// were just overwritten in the new row.
									this.invoiceRow[SqlTextCatalog.ResolveString(-486808921)] = this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486808834)];
									this.invoiceRow[SqlTextCatalog.ResolveString(-486809002)] = this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486818351)];
									this.invoiceRow[SqlTextCatalog.ResolveString(-486809018)] = this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486818339)];
									this.invoiceRow[SqlTextCatalog.ResolveString(-486808965)] = this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486818404)];
									// Synchronous read in the middle of the async flow. Its first
									// row must exist, or the indexer throws.
									DataTable tableNoAsync = parameter.Owner.getTableNoAsync(SqlTextCatalog.ResolveString(-486808984), (Guid)this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486818339)], string.Empty, string.Empty);
									this.invoiceRow[SqlTextCatalog.ResolveString(-486818328)] = tableNoAsync.Rows[0][SqlTextCatalog.ResolveString(-486809064)];
									// On a DBNull column ?.ToString() yields an empty string. The
									// date column, however, must hold a DateTime, or the cast
									// throws. The date is formatted with the invariant culture, so
									// the text does not depend on the machine's locale.
									this.invoiceRow[SqlTextCatalog.ResolveString(-486809076)] = string.Concat(new string[]
									{
										SqlTextCatalog.ResolveString(-486809025),
										this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486818328)]?.ToString(),
										this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486808834)]?.ToString(),
										SqlTextCatalog.ResolveString(-486808626),
										((DateTime)this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486818404)]).ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture)
									});
									// Third await: only the schema of this client-keyed table is
									// used for the lines.
									awaiter = parameter.Owner.getTable(SqlTextCatalog.ResolveString(-486818778), this.clientId, string.Empty, SqlTextCatalog.ResolveString(-486818135)).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										this.State = num = 2;
										this.awaiter = awaiter;
										this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, dbAccess.DebtSettlementContext.DebtSettlementStateMachine>(ref awaiter, ref this);
										return;
									}
								}
								// Clone drops the rows returned by the read. The lines table gets
								// one new row per debt row and an extra Guid column.
								DataTable dataTable = awaiter.GetResult().Clone();
								dataTable.Columns.Add(new DataColumn(SqlTextCatalog.ResolveString(-486808579), typeof(Guid)));
								// Line numbers run from 1 in debtTable order. For example, three
								// debt rows get 1, 2 and 3.
								int num8 = 1;
								foreach (DataRow dataRow in this.debtTable.Rows)
								{
									DataRow dataRow2 = dataTable.NewRow();
									dataRow2[SqlTextCatalog.ResolveString(-486818115)] = Guid.NewGuid();
									dataRow2[SqlTextCatalog.ResolveString(-486818135)] = this.invoiceId;
									dataRow2[SqlTextCatalog.ResolveString(-486818214)] = dataRow[SqlTextCatalog.ResolveString(-486808600)];
									dataRow2[SqlTextCatalog.ResolveString(-486818229)] = string.Concat(SqlTextCatalog.ResolveString(-486808679), dataRow[SqlTextCatalog.ResolveString(-486808692)]?.ToString());
									dataRow2[SqlTextCatalog.ResolveString(-486818181)] = 1;
									dataRow2[SqlTextCatalog.ResolveString(-486818199)] = dataRow[SqlTextCatalog.ResolveString(-486808644)];
									dataRow2[SqlTextCatalog.ResolveString(-486818280)] = num8;
									dataRow2[SqlTextCatalog.ResolveString(-486818295)] = dataRow[SqlTextCatalog.ResolveString(-486808664)];
									dataRow2[SqlTextCatalog.ResolveString(-486808579)] = dataRow[SqlTextCatalog.ResolveString(-486808743)];
									num8++;
									dataTable.Rows.Add(dataRow2);
								}
								// The header is saved before the lines. Both tables then go in a
								// new DataSet to CargosRectificada, which receives the lines table
								// before it goes through QuitarCamposDiferentePrefijo, so the
								// added Guid column is still present. Both tables are new in each
								// pass, so adding them to a fresh DataSet does not clash with an
								// earlier one.
								DbBase.QuitarCamposDiferentePrefijo(this.invoiceTable);
								parameter.Owner.setDataTable(this.invoiceTable, false);
								DataSet dataSet = new DataSet();
								dataSet.Tables.Add(this.invoiceTable);
								dataSet.Tables.Add(dataTable);
								parameter.Owner.CargosRectificada(dataSet);
								DbBase.QuitarCamposDiferentePrefijo(dataTable);
								parameter.Owner.setDataTable(dataTable, false);
								// Two writes to the record keyed by the client id: first a boolean
								// set to true, then a text built from a fixed prefix and the new
								// header's two values.
								parameter.Owner.setCampo(SqlTextCatalog.ResolveString(-486808763), this.clientId, SqlTextCatalog.ResolveString(-486818058), true);
								string text = parameter.Owner.setCampo(SqlTextCatalog.ResolveString(-486808763), this.clientId, SqlTextCatalog.ResolveString(-486809076), SqlTextCatalog.ResolveString(-486808720) + this.invoiceRow[SqlTextCatalog.ResolveString(-486818328)]?.ToString() + this.invoiceRow[SqlTextCatalog.ResolveString(-486808834)]?.ToString()).ToString();
								((DateTime)this.sourceTable.Rows[0][SqlTextCatalog.ResolveString(-486818404)]).ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture);
								// Runs after the header and lines of this client have been saved.
								parameter.Owner.ArqueaCargosFactura(this.clientId);
								this.outerIndex++;
								// Example with 1000 ids and innerIndex 100: at the 100th client
								// progress is 100/1000 = 0.1, and it is reported only if a
								// Notified handler is set.
								if (this.outerIndex % this.innerIndex == 0)
								{
									decimal progress = (decimal)this.outerIndex / parameter.PendingIds.Count;
									if (parameter.Notified != null)
									{
										parameter.Notified(progress, null);
									}
								}
								// Clears the per-client fields so the next client cannot see stale
								// tables or ids.
								this.debtTable = null;
								this.sourceTable = null;
								this.invoiceTable = null;
								this.invoiceRow = null;
								this.invoiceId = default(Guid);
								this.clientId = default(Guid);
							}
						}
						finally
						{
							// The finally block also runs when MoveNext returns to suspend. At
							// that moment num is 0 to 2, so the enumerator is disposed only when
							// the loop ends or throws.
							if (num < 0)
							{
								this.clientEnumerator.Dispose();
							}
						}
						this.clientEnumerator = default(List<Guid>.Enumerator);
						// Reports a progress of exactly 1 on normal completion, including for an
						// empty list.
						parameter.Notified?.Invoke(decimal.One, null);
					}
					catch (Exception exception)
					{
						// Any exception ends the run and faults the task. Clients processed before
						// the failure keep what was saved in their own iteration.
						this.State = -2;
						this.Builder.SetException(exception);
						return;
					}
					this.State = -2;
					this.Builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine param0)
				{
					this.Builder.SetStateMachine(param0);
				}
			}
		}

		/// <summary>
		/// Counts rows matching a client id and a tariff id. Both Guids are turned into SQL text
		/// through the owner's sqlFormatter.
		/// </summary>
		private sealed class CountArgs2
		{
			internal int ExecuteCount()
			{
				IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
				dbAccess.AddSql(SqlTextCatalog.ResolveString(-486804623));
				dbAccess.AddSql(SqlTextCatalog.ResolveString(-486804714) + this.Owner.sqlFormatter.ToSql(this.ClientId) + SqlTextCatalog.ResolveString(-486804255) + this.Owner.sqlFormatter.ToSql(this.TariffId));
				// The direct cast needs the single value to come back as a boxed int. A null, or a
				// value of another numeric type, throws.
				return (int)dbAccess.SqlOneField();
			}

			public dbAccess Owner;

			public Guid ClientId;

			public Guid TariffId;
		}

		private sealed class IdCountArgs
		{
			internal DataTable Select()
			{
				IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
				string text = SqlTextCatalog.ResolveString(-486838475) + this.Owner.sqlFormatter.GuidToSql(this.ClientId);
				// A negative Filter means no extra condition. For example, -1 omits it and 3
				// appends the fragment followed by "3".
				if (this.Filter >= 0)
				{
					text = text + SqlTextCatalog.ResolveString(-486842248) + this.Filter.ToString();
				}
				text += SqlTextCatalog.ResolveString(-486842346);
				dbAccess.AddSql(text);
				return dbAccess.SqlSelectDT();
			}

			public dbAccess Owner;

			public Guid ClientId;

			public int Filter;
		}

		private sealed class ComboTariffQuery
		{
			/// <summary>
			/// Starts the machine with State -1. Builder.Start runs MoveNext at once on the calling
			/// thread, so the synchronous client lookup runs before the task is returned.
			/// </summary>
			[AsyncStateMachine(typeof(dbAccess.ComboTariffQuery.ComboTariffStateMachine))]
			internal Task<DataTable> GetComboTariffsAsync()
			{
				dbAccess.ComboTariffQuery.ComboTariffStateMachine stateMachine = default(dbAccess.ComboTariffQuery.ComboTariffStateMachine);
				stateMachine.Builder = AsyncTaskMethodBuilder<DataTable>.Create();
				stateMachine.Owner = this;
				stateMachine.State = -1;
				stateMachine.Builder.Start<dbAccess.ComboTariffQuery.ComboTariffStateMachine>(ref stateMachine);
				return stateMachine.Builder.Task;
			}

			public dbAccess Owner;

			public Guid ClientId;

			public bool IncludeAll;

			public bool IncludeArchived;

			public bool ApplyDiscount;

			[StructLayout(LayoutKind.Auto)]
			internal struct ComboTariffStateMachine : IAsyncStateMachine
			{
				/// <summary>
				/// Looks up the client's row synchronously, then awaits getComboTarifas with two
				/// Guids from that row and the caller's flags. Re-entry with State 0 only collects
				/// that awaited result.
				/// </summary>
				void IAsyncStateMachine.MoveNext()
				{
					int num = this.State;
					dbAccess.ComboTariffQuery parameter = this.Owner;
					DataTable result;
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							IDbAccess dbAccess = parameter.Owner.CreaDbAccess(false);
							dbAccess.AddSql(SqlTextCatalog.ResolveString(-486894777));
							dbAccess.AddSql(SqlTextCatalog.ResolveString(-486894745));
							dbAccess.AddSql(SqlTextCatalog.ResolveString(-486894821));
							dbAccess.FormatSql(new object[]
							{
								parameter.Owner.sqlFormatter.ToSql(parameter.ClientId)
							});
							DataTable dataTable = dbAccess.SqlSelectDT();
							// When the lookup returns no row, the task completes with null instead
							// of a table, so callers must handle null.
							if (dataTable.Rows.Count > 0)
							{
								DataRow dataRow = dataTable.Rows[0];
								// Both Guid columns of the first row must hold values, because a
								// DBNull value makes the cast throw and faults the task.
								awaiter = parameter.Owner.getComboTarifas(parameter.IncludeAll, parameter.IncludeArchived, (Guid)dataRow[SqlTextCatalog.ResolveString(-486858076)], (Guid)dataRow[SqlTextCatalog.ResolveString(-486858053)], parameter.ApplyDiscount, true).GetAwaiter();
								if (!awaiter.IsCompleted)
								{
									this.State = 0;
									this.awaiter = awaiter;
									this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, dbAccess.ComboTariffQuery.ComboTariffStateMachine>(ref awaiter, ref this);
									return;
								}
								result = awaiter.GetResult();
							}
							else
							{
								result = null;
							}
						}
						else
						{
							awaiter = this.awaiter;
							this.awaiter = default(TaskAwaiter<DataTable>);
							this.State = -1;
							result = awaiter.GetResult();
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

				/// <summary>
				/// -1 before start or while running, 0 while suspended on getComboTarifas, and -2
				/// once a result or exception has been set.
				/// </summary>
				public int State;

				public AsyncTaskMethodBuilder<DataTable> Builder;

				public dbAccess.ComboTariffQuery Owner;

				private TaskAwaiter<DataTable> awaiter;
			}
		}

		private sealed class ComboValidationQuery
		{
			internal DataTable Load()
			{
				IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
				// A null ComboCode becomes empty, and single quotes are doubled so that the code
				// stays one SQL string literal. For example, O'B becomes O''B.
				dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922054) + (this.ComboCode ?? string.Empty).Replace("'", "''"));
				dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922151));
				dbAccess.AddSql(SqlTextCatalog.ResolveString(-486922164) + this.Level.ToString());
				dbAccess.AddSql(SqlTextCatalog.ResolveString(-486886025));
				// ComboConvalida receives the code as given, not the escaped text, together with
				// the selected table.
				return this.Owner.ComboConvalida(this.ComboCode, dbAccess.SqlSelectDT());
			}

			public dbAccess Owner;

			public string ComboCode;

			public int Level;
		}

		/// <summary>
		/// Awaits a Task.Run of IdExistenceCheck.Exists for EntityId and completes with its bool.
		/// The helper is built only on first entry, because on re-entry only the stored awaiter is
		/// needed.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct BoolTaskStateMachine2 : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.IdExistenceCheck check = default(dbAccess.IdExistenceCheck);
				int num = this.State;
				bool result;
				try
				{
					if (num != 0)
					{
						check = new dbAccess.IdExistenceCheck();
						check.Owner = this.Owner;
						check.Id = this.EntityId;
					}
					try
					{
						TaskAwaiter<bool> awaiter;
						if (num != 0)
						{
							// Task.Run moves the synchronous check onto the thread pool, so the
							// calling thread is not blocked by the query.
							awaiter = Task.Run<bool>(new Func<bool>(check.Exists)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<bool>, dbAccess.BoolTaskStateMachine2>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.awaiter;
							this.awaiter = default(TaskAwaiter<bool>);
							this.State = -1;
						}
						result = awaiter.GetResult();
					}
					catch (Exception exception)
					{
						// Any error from the check is first passed to
						// ExcepcionesDespachador.Despacha. The task then faults with a new
						// exception that has an empty message, so callers get the details only
						// through that dispatcher.
						ExcepcionesDespachador.Despacha(exception);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception exception2)
				{
					this.State = -2;
					this.Builder.SetException(exception2);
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

			public int State;

			public AsyncTaskMethodBuilder<bool> Builder;

			public dbAccess Owner;

			public Guid EntityId;

			private TaskAwaiter<bool> awaiter;
		}

		/// <summary>
		/// Same pattern as BoolTaskStateMachine2, but it runs ClientCodeLoader.GetClientCode for
		/// EntityId on the thread pool and completes with its int.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct IntTaskStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.ClientCodeLoader loader = default(dbAccess.ClientCodeLoader);
				int num = this.State;
				int result;
				try
				{
					if (num != 0)
					{
						loader = new dbAccess.ClientCodeLoader();
						loader.Owner = this.Owner;
						loader.Id = this.EntityId;
					}
					try
					{
						TaskAwaiter<int> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<int>(new Func<int>(loader.GetClientCode)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<int>, dbAccess.IntTaskStateMachine>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.awaiter;
							this.awaiter = default(TaskAwaiter<int>);
							this.State = -1;
						}
						result = awaiter.GetResult();
					}
					catch (Exception exception)
					{
						ExcepcionesDespachador.Despacha(exception);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception exception2)
				{
					this.State = -2;
					this.Builder.SetException(exception2);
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

			public int State;

			public AsyncTaskMethodBuilder<int> Builder;

			public dbAccess Owner;

			public Guid EntityId;

			private TaskAwaiter<int> awaiter;
		}

		/// <summary>
		/// Same Task.Run pattern, running SystemQuery.RunSystemQuery with Criteria as its Query and
		/// completing with the resulting table.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct TableTaskStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.SystemQuery query = default(dbAccess.SystemQuery);
				int num = this.State;
				DataTable result;
				try
				{
					if (num != 0)
					{
						query = new dbAccess.SystemQuery();
						query.Owner = this.Owner;
						query.Query = this.Criteria;
					}
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<DataTable>(new Func<DataTable>(query.RunSystemQuery)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, dbAccess.TableTaskStateMachine>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.awaiter;
							this.awaiter = default(TaskAwaiter<DataTable>);
							this.State = -1;
						}
						result = awaiter.GetResult();
					}
					catch (Exception exception)
					{
						ExcepcionesDespachador.Despacha(exception);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception exception2)
				{
					this.State = -2;
					this.Builder.SetException(exception2);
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

			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			public string Criteria;

			private TaskAwaiter<DataTable> awaiter;
		}

		/// <summary>
		/// Same Task.Run pattern over CachedTableQuery4.ExecuteCached. IncludeArchived is passed on
		/// as the helper's IncludeDeleted flag.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct FilteredTableTaskStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.CachedTableQuery4 query = default(dbAccess.CachedTableQuery4);
				int num = this.State;
				DataTable result;
				try
				{
					if (num != 0)
					{
						query = new dbAccess.CachedTableQuery4();
						query.Owner = this.Owner;
						query.IncludeDeleted = this.IncludeArchived;
					}
					try
					{
						TaskAwaiter<DataTable> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<DataTable>(new Func<DataTable>(query.ExecuteCached)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<DataTable>, dbAccess.FilteredTableTaskStateMachine>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.awaiter;
							this.awaiter = default(TaskAwaiter<DataTable>);
							this.State = -1;
						}
						result = awaiter.GetResult();
					}
					catch (Exception exception)
					{
						ExcepcionesDespachador.Despacha(exception);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception exception2)
				{
					this.State = -2;
					this.Builder.SetException(exception2);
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

			public int State;

			public AsyncTaskMethodBuilder<DataTable> Builder;

			public dbAccess Owner;

			public bool IncludeArchived;

			private TaskAwaiter<DataTable> awaiter;
		}

		/// <summary>
		/// Same Task.Run pattern, completing with the string returned by
		/// ScalarFieldQuery.GetSingleField.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct GetFechaArqueoUltimoState : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				dbAccess.ScalarFieldQuery query = default(dbAccess.ScalarFieldQuery);
				int num = this.State;
				string result;
				try
				{
					if (num != 0)
					{
						query = new dbAccess.ScalarFieldQuery();
						query.Owner = this.Owner;
						// FirstValue feeds the helper's Value and SecondValue feeds its Key, so
						// callers must pass them in that order.
						query.Value = this.FirstValue;
						query.Key = this.SecondValue;
					}
					try
					{
						TaskAwaiter<string> awaiter;
						if (num != 0)
						{
							awaiter = Task.Run<string>(new Func<string>(query.GetSingleField)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, dbAccess.GetFechaArqueoUltimoState>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.awaiter;
							this.awaiter = default(TaskAwaiter<string>);
							this.State = -1;
						}
						result = awaiter.GetResult();
					}
					catch (Exception exception)
					{
						ExcepcionesDespachador.Despacha(exception);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception exception2)
				{
					this.State = -2;
					this.Builder.SetException(exception2);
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

			public int State;

			public AsyncTaskMethodBuilder<string> Builder;

			public dbAccess Owner;

			public object FirstValue;

			public object SecondValue;

			private TaskAwaiter<string> awaiter;
		}

		private sealed class IdArgs
		{
			internal DataTable Fetch()
			{
				IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
				// This statement runs at once on the same access object, before the select is
				// built and run.
				dbAccess.SqlExecNonQuery(SqlTextCatalog.ResolveString(-486803954));
				dbAccess.AddSql(SqlTextCatalog.ResolveString(-486803548));
				// With an empty UserId the clause is left out, but both values are still passed to
				// FormatSql below.
				if (this.UserId != Guid.Empty)
				{
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486803691));
				}
				dbAccess.AddSql(SqlTextCatalog.ResolveString(-486803700));
				dbAccess.FormatSql(new object[]
				{
					this.Owner.sqlFormatter.ToSql(this.UserId),
					this.Owner.sqlFormatter.ToSql(this.Owner.UsuIdSeleccionada)
				});
				return dbAccess.SqlSelectDT();
			}

			public dbAccess Owner;

			public Guid UserId;
		}

		private sealed class ClientIdTableArgs
		{
			internal DataTable Fetch()
			{
				IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
				dbAccess.AddSql(SqlTextCatalog.ResolveString(-486835817));
				dbAccess.FormatSql(new object[]
				{
					this.Owner.sqlFormatter.ToSql(this.ClientId)
				});
				DataTable dataTable = dbAccess.SqlSelectDT();
				// The table is renamed before it is returned, so callers that look tables up by
				// name find it under that name.
				dataTable.TableName = SqlTextCatalog.ResolveString(-486835713);
				return dataTable;
			}

			public dbAccess Owner;

			public Guid ClientId;
		}

		private sealed class FlagParams
		{
			internal DataTable Query()
			{
				IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
				object secIds = null;
				// Without the view privilege, the query is limited to the ids returned by
				// getSeccionAgrupacionesNoAsync. With the privilege, secIds stays null and no such
				// limit is added.
				if (!this.Owner.Privilegios.GetPrivilegio(SqlTextCatalog.ResolveString(-486857740), TiposPrivilegio.Visualizar))
				{
					secIds = this.Owner.getSeccionAgrupacionesNoAsync(true);
				}
				// The plain form builds one block. The grouped form builds the same block with a
				// different opening and then appends a second block with its own deleted and
				// section-id clauses.
				if (!this.IsGrouped)
				{
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486893771));
					if (this.IncludeDeleted)
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486857544));
					}
					if (this.UseSection)
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872887) + this.Owner.sqlFormatter.ToSql(this.Owner.SecIdSeleccionada) + SqlTextCatalog.ResolveString(-486872941));
					}
					else
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486896987));
					}
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872911));
					if (secIds != null)
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486857704) + this.Owner.sqlFormatter.ToSql(secIds));
					}
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486813529));
				}
				else
				{
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872913));
					if (this.IncludeDeleted)
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486857544));
					}
					if (this.UseSection)
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872887) + this.Owner.sqlFormatter.ToSql(this.Owner.SecIdSeleccionada) + SqlTextCatalog.ResolveString(-486872941));
					}
					else
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486896987));
					}
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872911));
					if (secIds != null)
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486857704) + this.Owner.sqlFormatter.ToSql(secIds));
					}
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486808233));
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872983));
					if (this.IncludeDeleted)
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872621));
					}
					// Unlike the first block, the second block always uses this fragment, whatever
					// UseSection holds.
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486896987));
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872632));
					if (secIds != null)
					{
						dbAccess.AddSql(SqlTextCatalog.ResolveString(-486872599) + this.Owner.sqlFormatter.ToSql(secIds));
					}
					dbAccess.AddSql(SqlTextCatalog.ResolveString(-486813529));
				}
				// The result is read through SqlSelectDTCache, unlike the other helpers here,
				// which call SqlSelectDT.
				return dbAccess.SqlSelectDTCache();
			}

			public dbAccess Owner;

			public bool IsGrouped;

			public bool IncludeDeleted;

			public bool UseSection;
		}

		private sealed class SocialNetworksQuery
		{
			internal DataTable Get()
			{
				// Synchronous read that a Task.Run-style caller can push to the thread pool.
				return this.Owner.getRedesSocialesSeleccionadoNoAsync(this.ClientId);
			}

			public dbAccess Owner;

			public Guid ClientId;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct CountTaskStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				int num = this.State;
				dbAccess parameter = this.Owner;
				int result;
				try
				{
					try
					{
						TaskAwaiter<int> awaiter;
						if (num != 0)
						{
							// Runs the owner's own CountTask method on the thread pool. No helper
							// object is created, so there are no inputs beyond the owner.
							awaiter = Task.Run<int>(new Func<int>(parameter.CountTask)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.State = 0;
								this.awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<int>, dbAccess.CountTaskStateMachine>(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.awaiter;
							this.awaiter = default(TaskAwaiter<int>);
							this.State = -1;
						}
						result = awaiter.GetResult();
					}
					catch (Exception exception)
					{
						// Same error handling as the other Task.Run machines: dispatch the
						// original error, then fault the task with an empty-message exception.
						ExcepcionesDespachador.Despacha(exception);
						throw new Exception(string.Empty);
					}
				}
				catch (Exception exception2)
				{
					this.State = -2;
					this.Builder.SetException(exception2);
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

			public int State;

			public AsyncTaskMethodBuilder<int> Builder;

			public dbAccess Owner;

			private TaskAwaiter<int> awaiter;
		}

		[StructLayout(LayoutKind.Auto)]
		private partial struct DateTaskStateMachine : IAsyncStateMachine
		{
			public int ObjectRunState;

			public AsyncTaskMethodBuilder<object> Builder;

			public dbAccess Owner;

			public int RunIndex;

			public DateTime Date;

			private TaskAwaiter<object> ObjectRunAwaiter;
		}
	}
}
