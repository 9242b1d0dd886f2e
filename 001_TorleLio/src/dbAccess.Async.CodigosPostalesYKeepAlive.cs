/*
 * Runs data-layer work off the calling thread. Each public async method copies its arguments and
 * the owning dbAccess into a small context object, then awaits one of that object's methods
 * through Task.Run. Most wrappers pass any failure to ExcepcionesDespachador.Despacha and then
 * throw a new exception, so the caller still sees the call fail. KeepAliveAsync and
 * LoadTableWithRetryAsync handle errors themselves instead. The private nested classes follow the
 * same pattern: their Load/Build methods assemble SQL from SqlTextCatalog entries, in a fixed
 * order, on the connection from dbGestioBaseMySQL.
 */
using System;
using Dal;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace TorleLio
{
	/// <summary>
	/// Concentra todos los accesos a la capa de datos.
	/// </summary>
	public partial class dbAccess
	{
		/// <summary>
		/// The context object carries the code into GetPostalCodes on a thread-pool thread. After
		/// dispatching, the rethrown exception has an empty message and does not wrap ex, so
		/// callers learn only that the call failed.
		/// </summary>
		public async Task<DataTable> GetPostalCodesAsync(int code)
		{
			LoadDataTableContext context = new LoadDataTableContext();
			context.Owner = this;
			context.Code = code;

			try
			{
				return await Task.Run(new Func<DataTable>(context.GetPostalCodes));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);

				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// Alive runs synchronously on the caller's thread. If it throws, the method returns
		/// quietly and RunAliveTasksAsync never starts. Task.Run with a Func&lt;Task&gt; unwraps
		/// the inner task, so awaiting it waits for the alive tasks to finish.
		/// </summary>
		public async Task KeepAliveAsync()
		{
			try
			{
				BaseWS.WS.Alive();
			}
			catch
			{
				return;
			}

			await Task.Run(new Func<Task>(this.RunAliveTasksAsync));
		}

		/// <summary>
		/// Same wrapper pattern as GetPostalCodesAsync, with three filter values passed through the
		/// context.
		/// </summary>
		public async Task<DataTable> LoadFilteredByTypeAsync(string searchText, int typeCode, bool includeAll)
		{
			FilteredLoadContext context = new FilteredLoadContext();
			context.Owner = this;
			context.SearchText = searchText;
			context.TypeCode = typeCode;
			context.IncludeAll = includeAll;

			try
			{
				return await Task.Run(new Func<DataTable>(context.LoadFilteredByType));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);

				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// Result starts as an empty DataTable, so a failed load returns that table rather than
		/// null and raises nothing to the caller.
		/// </summary>
		public async Task<DataTable> LoadTableWithRetryAsync()
		{
			RetryContext context = new RetryContext();
			context.Owner = this;
			int retryCount = 0;
			context.Result = new DataTable();

			while (true)
			{
				try
				{
					return await Task.Run(new Func<DataTable>(context.LoadTable));
				}
				catch (Exception ex)
				{
					// The SqlException is looked for two levels deep, inside the exception's
					// InnerException chain; any shallower or different error falls through to the
					// plain return below.
					SqlException sqlException = ex.InnerException?.InnerException as SqlException;

					// 1205 is SQL Server's deadlock-victim error. Worked trace: four deadlocks in
					// a row raise retryCount to 1, 2, 3 and then 4, so there are at most four
					// attempts with three waits between them.
					if (sqlException != null && sqlException.Number == 1205)
					{
						retryCount++;

						if (retryCount > 3)
						{
							return context.Result;
						}

						// Waits one second before the next attempt.
						Thread.Sleep(1000);
						continue;
					}

					// Any error other than a deadlock returns the empty result at once, without
					// going through the dispatcher.
					return context.Result;
				}
			}
		}

		/// <summary>
		/// Has no result to return; a failure in Delete is dispatched and then rethrown as an
		/// empty-message exception.
		/// </summary>
		public async Task DeleteByKeyAsync(string keyValue, Guid recordId)
		{
			DeleteByIdAndKey command = new DeleteByIdAndKey();
			command.owner = this;
			command.keyValue = keyValue;
			command.recordId = recordId;

			try
			{
				await Task.Run(new Action(command.Delete));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);

				throw new Exception(string.Empty);
			}
		}

		public async Task<object> FetchObjectAsync(Guid id)
		{
			FetchObjectContext context = new FetchObjectContext();
			context.Owner = this;
			context.RecordId = id;

			try
			{
				return await Task.Run(new Func<object>(context.ReadScalar));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);

				throw new Exception(string.Empty);
			}
		}

		public async Task UpdateRowPrefixAsync(string tableName, string suffix)
		{
			RowPrefixUpdater updater = new RowPrefixUpdater();
			updater.Owner = this;
			updater.TableName = tableName;
			updater.Suffix = suffix;

			try
			{
				await Task.Run(new Action(updater.UpdateRowPrefix));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);

				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// The flag reaches the context as OnlyOpen.
		/// </summary>
		public async Task<DataTable> LoadTableByFlagAsync(bool flag)
		{
			BoolTableContext context = new BoolTableContext();
			context.Owner = this;
			context.OnlyOpen = flag;

			try
			{
				return await Task.Run(new Func<DataTable>(context.Fetch));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);

				throw new Exception(string.Empty);
			}
		}

		public async Task<DataTable> LoadCachedTableAsync(int version, Guid identifier)
		{
			CachedTableLoader2 loader = new CachedTableLoader2();
			loader.Database = this;
			loader.Version = version;
			loader.Identifier = identifier;

			try
			{
				return await Task.Run(new Func<DataTable>(loader.LoadCachedTable));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);

				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// Returns the count produced by UpdateRows for the given rows.
		/// </summary>
		public async Task<int> UpdateRowsAsync(DataRow[] rows)
		{
			RowArrayCountContext context = new RowArrayCountContext();
			context.Owner = this;
			context.Rows = rows;

			try
			{
				return await Task.Run(new Func<int>(context.UpdateRows));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);

				throw new Exception(string.Empty);
			}
		}

		public async Task<DataTable> LoadClientRelacionesAsync(Guid clientId, Guid otherId)
		{
			ClientRelacionesClosure closure = new ClientRelacionesClosure();
			closure.Owner = this;
			closure.ClientGuid = clientId;
			closure.OtherGuid = otherId;

			try
			{
				return await Task.Run(new Func<DataTable>(closure.LoadClientRelaciones));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);

				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// Loads twelve catalog fragments in a fixed order. FormatSql then fills their placeholders
		/// by position: UserFilter through sqlFormatter.ToSql, ExtraFilter inserted as given, and
		/// UsuIdSeleccionada through ToSql. Reordering the array changes which value lands in which
		/// placeholder.
		/// </summary>
		private sealed class StringPairQueryArgs
		{
			public dbAccess Owner;
			public string UserFilter;
			public string ExtraFilter;

			internal DataTable Load()
			{
				IDbAccess db = Owner.dbGestioBaseMySQL(false);

				int[] sqlLines =
				{
					-486815551, -486815585, -486815554, -486815653, -486815630, -486815240,
					-486815383, -486815027, -486815102, -486815057, -486815232, -486815187
				};

				foreach (int sqlLine in sqlLines)
				{
					db.AddSql(SqlTextCatalog.ResolveString(sqlLine));
				}

				db.FormatSql(new object[]
				{
					Owner.sqlFormatter.ToSql(UserFilter),
					ExtraFilter,
					Owner.sqlFormatter.ToSql((object)Owner.UsuIdSeleccionada)
				});

				return db.SqlSelectDT();
			}
		}

		private sealed class RowMergeLoader
		{
			public dbAccess Owner;
			public Guid EntityId;
			public string Search;
			public Guid ParentId;

			internal DataTable Load()
			{
				IDbAccess db = Owner.dbGestioBaseMySQL(false);

				// The opening fragment, the condition after the fixed block and two trailing
				// fragments all depend on whether EntityId is Guid.Empty, giving two query shapes.
				if (EntityId == Guid.Empty)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486835483));
				}
				else
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486835209));
				}

				int[] sqlLines =
				{
					-486812842, -486834945, -486835068, -486835132, -486835176,
					-486835155, -486834690, -486834807, -486834852
				};

				foreach (int sqlLine in sqlLines)
				{
					db.AddSql(SqlTextCatalog.ResolveString(sqlLine));
				}

				if (EntityId != Guid.Empty)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486834927));
				}
				else
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486834930));
				}

				// Compares with string.Empty only, so a null Search also adds this fragment.
				if (Search != string.Empty)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486834906));
				}

				db.AddSql(SqlTextCatalog.ResolveString(-486834466));

				if (EntityId == Guid.Empty)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486834623));
				}

				db.AddSql(SqlTextCatalog.ResolveString(-486834577));

				if (EntityId == Guid.Empty)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486834681));
				}

				// Fills placeholders by position: EntityId and ParentId go through ToSql, and
				// Search is inserted as given.
				db.FormatSql(new object[]
				{
					Owner.sqlFormatter.ToSql((object)EntityId),
					Owner.sqlFormatter.ToSql((object)ParentId),
					Search
				});

				DataTable table = db.SqlSelectDT();
				table.TableName = SqlTextCatalog.ResolveString(-486834634);

				string amountColumn = SqlTextCatalog.ResolveString(-486807476);
				List<DataRow> mergedRows = new List<DataRow>();

				// For each row matched by the catalog filter, builds a second filter from the
				// absolute value of its amount and another column's text, then looks for a partner
				// row.
				foreach (DataRow row in table.Select(SqlTextCatalog.ResolveString(-486834651)))
				{
					string filter = SqlTextCatalog.ResolveString(-486834209)
						+ Math.Abs((int)row[amountColumn]).ToString()
						+ SqlTextCatalog.ResolveString(-486834191)
						+ row[SqlTextCatalog.ResolveString(-486808743)]?.ToString()
						+ SqlTextCatalog.ResolveString(-486824904);

					DataRow[] matches = table.Select(filter);

					// Adds this row's amount to the first match. Example: a match holding 5 and a
					// row holding -3 leave 2; a row holding -5 leaves 0, and that clears the flag
					// column to false. The merged row is queued for removal.
					if (matches.Length != 0)
					{
						matches[0][amountColumn] = (int)matches[0][amountColumn] + (int)row[amountColumn];

						if ((int)matches[0][amountColumn] <= 0)
						{
							matches[0][SqlTextCatalog.ResolveString(-486834204)] = false;
						}

						mergedRows.Add(row);
					}
				}

				// Removal waits until after the loop, so every Select inside it still sees all
				// rows of the query result.
				foreach (DataRow mergedRow in mergedRows)
				{
					table.Rows.Remove(mergedRow);
				}

				return table;
			}
		}

		/// <summary>
		/// Adds optional fragments by flag; Restricted true omits one. The result comes from
		/// SqlSelectDTCache rather than SqlSelectDT.
		/// </summary>
		private sealed class CachedListLoader
		{
			public dbAccess Owner;
			public bool IncludeAll;
			public bool IncludeExtra;
			public bool Restricted;

			internal DataTable Load()
			{
				IDbAccess db = Owner.dbGestioBaseMySQL(false);

				db.AddSql(SqlTextCatalog.ResolveString(-486872674));

				if (IncludeAll)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486872662));
				}

				if (IncludeExtra)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486872761));
				}

				db.AddSql(SqlTextCatalog.ResolveString(-486859179));

				if (!Restricted)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486872734));
				}

				db.AddSql(SqlTextCatalog.ResolveString(-486858805));

				return db.SqlSelectDTCache();
			}
		}

		/// <summary>
		/// Forwards to setCampo and returns its int result.
		/// </summary>
		private sealed class ExecuteCountArgs
		{
			public dbAccess Owner;
			public string FieldName;
			public Guid RecordId;
			public string ColumnName;
			public object Value;

			internal int Set()
			{
				return Owner.setCampo(FieldName, RecordId, ColumnName, Value);
			}
		}

		/// <summary>
		/// Reloads pendingSyncTable from the web service when it is null, Refresh is set, or more
		/// than four hours have passed since lastSyncTime. lastSyncTime is reset on every pass,
		/// reload or not, so the four hours count from the last call. An empty table or any
		/// exception yields null.
		/// </summary>
		private sealed class RandomNewsLoader
		{
			public dbAccess Owner;
			public bool Refresh;

			internal DataRow PickRandom()
			{
				DataRow news = null;

				try
				{
					if (Owner.pendingSyncTable == null | Refresh || Ahora.Now - Owner.lastSyncTime > new TimeSpan(4, 0, 0))
					{
						Owner.pendingSyncTable = BaseWS.WS.getDataTableNoticias();
					}

					Owner.lastSyncTime = Ahora.Now;

					news = Owner.pendingSyncTable.Rows.Count > 0
						? Owner.pendingSyncTable.Rows[Owner.randomGenerator.Next(Owner.pendingSyncTable.Rows.Count)]
						: null;
				}
				catch
				{
				}

				return news;
			}
		}

		/// <summary>
		/// Runs the synchronous tariff check for the three ids.
		/// </summary>
		private sealed class BoolTaskInput
		{
			public dbAccess Owner;
			public Guid TariffId;
			public Guid ZoneId;
			public Guid ProductId;

			internal bool IsUpdateNeeded()
			{
				return Owner.NeedUpdateTarifaNoAsync(TariffId, ZoneId, ProductId);
			}
		}

		/// <summary>
		/// Forwards to the synchronous zone combo loader.
		/// </summary>
		private sealed class FlagQueryArgs
		{
			public dbAccess Owner;
			public bool IncludeEmpty;

			internal DataTable Load()
			{
				return Owner.getComboZonasNoAsync(IncludeEmpty);
			}
		}

		/// <summary>
		/// Returns null when the system table lists no columns. An empty KeyColumn defaults to the
		/// first listed column name. The query joins catalog text, TableName, Template formatted
		/// with BBDDAux, KeyColumn and NewId.
		/// </summary>
		private sealed class KeyParams
		{
			public dbAccess Owner;
			public string TableName;
			public string KeyColumn;
			public string Template;
			public Guid NewId;

			internal DataTable Build()
			{
				IDbAccess db = Owner.dbGestioBaseMySQL(false);
				DataTable columns = Owner.SelectSystemTable(TableName);

				if (columns.Rows.Count == 0)
				{
					return null;
				}

				string nameColumn = SqlTextCatalog.ResolveString(-486921577);
				string defaultColumn = SqlTextCatalog.ResolveString(-486921564);

				if (KeyColumn == string.Empty)
				{
					KeyColumn = columns.Rows[0][nameColumn].ToString();
				}

				string sql = string.Concat(new string[]
				{
					SqlTextCatalog.ResolveString(-486921595),
					TableName,
					SqlTextCatalog.ResolveString(-486822578),
					string.Format(Template, Owner.BBDDAux),
					SqlTextCatalog.ResolveString(-486814688),
					KeyColumn,
					SqlTextCatalog.ResolveString(-486921544),
					NewId.ToString(),
					SqlTextCatalog.ResolveString(-486921978)
				});

				DataTable result = db.SqlSelectDT(sql);

				// For the new-record id, adds one blank row and fills each column that has a
				// default by evaluating that expression through SqlOneField.
				if (NewId.Equals(Owner.ConstanteNuevoId))
				{
					result.Rows.Add(result.NewRow());

					foreach (DataRow column in columns.Rows)
					{
						string columnName = column[nameColumn].ToString();

						if (column[defaultColumn] != DBNull.Value)
						{
							string defaultExpression = column[defaultColumn].ToString();
							result.Rows[0][columnName] = db.SqlOneField(SqlTextCatalog.ResolveString(-486814615) + defaultExpression);
						}

						// Columns whose names end with the catalog suffix get the table maximum
						// plus one. For example, a maximum of 41 gives 42, which replaces any
						// default set just before.
						if (columnName.EndsWith(SqlTextCatalog.ResolveString(-486921633)))
						{
							int nextNumber = Convert.ToInt32(db.Max(TableName, columnName)) + 1;
							result.Rows[0][columnName] = nextNumber;
						}
					}

					// If the first column is still DBNull after the defaults, it gets a fresh
					// Guid.
					if (result.Rows[0][0] == DBNull.Value)
					{
						result.Rows[0][0] = Guid.NewGuid();
					}
				}

				return result;
			}
		}
	}
}
