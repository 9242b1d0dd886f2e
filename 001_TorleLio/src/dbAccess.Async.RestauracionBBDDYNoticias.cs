/*
 * Async wrappers that move the synchronous data-access calls of dbAccess onto thread-pool threads.
 * Each public method copies its arguments into a small helper object whose Owner is this dbAccess,
 * then awaits Task.Run over one method of that helper, so the delegate reads only the helper's
 * fields. Most wrappers catch any failure, pass it to ExcepcionesDespachador.Despacha and throw a
 * new Exception with an empty message. A few let exceptions through unchanged or drop them. The
 * nested helper classes build SQL by appending SqlTextCatalog fragments in a fixed order to an
 * IDbAccess from Owner.GetDbAccess(false), then run it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web;





using Dal;




namespace TorleLio
{
    public partial class dbAccess
    {
		
		
		/// <summary>
		/// Sets every restore setting on the DatabaseRestorer before Task.Run starts, so the
		/// background call sees complete input; the bool it returns is passed back as is.
		/// </summary>
		private async Task<bool> RestoreDatabaseAsync(string databaseName, string backupFilePath, string logFilePath, DateTime pointInTime)
		{
			bool objReturn = false;
			DatabaseRestorer restorer = new DatabaseRestorer();
			restorer.DatabaseName = databaseName;
			restorer.BackupFilePath = backupFilePath;
			restorer.LogFilePath = logFilePath;
			restorer.Owner = this;
			restorer.PointInTime = pointInTime;
			try
			{
				// Awaiting the Task.Run task brings any exception from the delegate back to this
				// thread, so the catch below handles failures of RestoreDatabase too.
				objReturn = await Task.Run(
					delegate()
					{
						return restorer.RestoreDatabase();
					});
			}
			catch (Exception e)
			{
				
				// Despacha receives the original exception before it is replaced, so the caller
				// gets an Exception with an empty message instead of the first one.
				ExcepcionesDespachador.Despacha(e);
				throw new Exception("");
			}
			return objReturn;
		}



		/// <summary>
		/// Runs getDataSet(strSql) on the thread pool with the same dispatch-and-replace handling
		/// of errors as the other wrappers.
		/// </summary>
		public async Task<System.Data.DataSet> getDataSetAsync(String strSql)
		{
			System.Data.DataSet objReturn = default(System.Data.DataSet);
			try
			{
				objReturn = await Task.Run(
					delegate()
					{
						
						return getDataSet(strSql);
					});
			}
			catch (Exception objEx)
			{
				
				ExcepcionesDespachador.Despacha(objEx);
				throw new Exception("");
			}
			return objReturn;
		}



		public async Task<DataTable> SelectTableAsync()
		{
			DataTable objReturn = default(DataTable);
			try
			{
				objReturn = await Task.Run(
					delegate()
					{
						return SelectTableWork();
					});
			}
			catch (Exception objEx)
			{
				ExcepcionesDespachador.Despacha(objEx);
				throw new Exception("");
			}
			return objReturn;
		}



		/// <summary>
		/// This variant has no try/catch, so any exception from SelectTableUncheckedWork reaches
		/// the awaiting caller unchanged and is not passed to Despacha.
		/// </summary>
		public async Task<DataTable> SelectTableUncheckedAsync()
		{
			return await Task.Run(
				delegate()
				{
					return SelectTableUncheckedWork();
				});
		}



		/// <summary>
		/// Any exception from SyncPlatformRecord is caught and discarded, so the returned task
		/// completes normally whether or not the sync succeeded.
		/// </summary>
		public async Task SyncPlatformRecordAsync(string clientId)
		{
			PlatformRecordSync sync = new PlatformRecordSync();
			sync.Owner = this;
			sync.ClientId = clientId;
			try
			{
				await Task.Run(
					delegate()
					{
						sync.SyncPlatformRecord();
					});
			}
			catch
			{
			}
		}



		public async Task<string> GetFieldHashAsync(string name, Guid id)
		{
			string objReturn = default(string);
			FieldHashClosure closure = new FieldHashClosure();
			closure.Owner = this;
			closure.Name = name;
			closure.Id = id;
			try
			{
				objReturn = await Task.Run(
					delegate()
					{
						return closure.GetFieldHash();
					});
			}
			catch (Exception objEx)
			{
				ExcepcionesDespachador.Despacha(objEx);
				throw new Exception("");
			}
			return objReturn;
		}



		/// <summary>
		/// Has no try/catch, so exceptions from AllocatePayments reach the caller as they are.
		/// </summary>
		public async Task<string> AllocatePaymentsAsync_Old(Guid targetId, Guid movementId, decimal amount, Guid parentId, Guid accountId, string concept, DateTime paymentDate)
		{
			PaymentAllocator allocator = new PaymentAllocator();
			allocator.Owner = this;
			allocator.TargetId = targetId;
			allocator.MovementId = movementId;
			allocator.Amount = amount;
			allocator.ParentId = parentId;
			allocator.AccountId = accountId;
			allocator.Concept = concept;
			allocator.PaymentDate = paymentDate;
			return await Task.Run(
				delegate()
				{
					return allocator.AllocatePayments();
				});
		}



		public async Task<DataTable> SelectByCodeAsync(Guid code, int number)
		{
			DataTable objReturn = default(DataTable);
			CachedSelectByCode query = new CachedSelectByCode();
			query.Owner = this;
			query.Code = code;
			query.Number = number;
			try
			{
				objReturn = await Task.Run(
					delegate()
					{
						return query.Select();
					});
			}
			catch (Exception objEx)
			{
				ExcepcionesDespachador.Despacha(objEx);
				throw new Exception("");
			}
			return objReturn;
		}



		/// <summary>
		/// Wraps GuidTableQuery3.Load; filtered and key only choose the SQL text built there.
		/// </summary>
		public async Task<DataTable> LoadGuidTableAsync(bool filtered, Guid key)
		{
			DataTable objReturn = default(DataTable);
			GuidTableQuery3 query = new GuidTableQuery3();
			query.Owner = this;
			query.Filtered = filtered;
			query.Key = key;
			try
			{
				objReturn = await Task.Run(
					delegate()
					{
						return query.Load();
					});
			}
			catch (Exception objEx)
			{
				ExcepcionesDespachador.Despacha(objEx);
				throw new Exception("");
			}
			return objReturn;
		}



		/// <summary>
		/// Copies all thirteen arguments into ParameterizedQueryClosure; its catch rethrows the
		/// caught object without calling Despacha.
		/// </summary>
		public async Task<DataTable> BuildParameterizedTableAsync(bool useAltSource, int topCount, string nameFilter, string codeFilter, string descFilter, string titleFilter, object param1, object param2, object param3, object param4, object param5, int mode, int kind)
		{
			DataTable objReturn = default(DataTable);
			ParameterizedQueryClosure query = new ParameterizedQueryClosure();
			query.Owner = this;
			query.UseAltSource = useAltSource;
			query.TopCount = topCount;
			query.NameFilter = nameFilter;
			query.CodeFilter = codeFilter;
			query.DescFilter = descFilter;
			query.TitleFilter = titleFilter;
			query.Param1 = param1;
			query.Param2 = param2;
			query.Param3 = param3;
			query.Param4 = param4;
			query.Param5 = param5;
			query.Mode = mode;
			query.Kind = kind;
			try
			{
				objReturn = await Task.Run(
					delegate()
					{
						return query.BuildTable();
					});
			}
			catch (Exception objEx)
			{
				throw objEx;
			}
			return objReturn;
		}



		/// <summary>
		/// When EsSuper is true this returns null at once and PickRandom never runs, so callers
		/// must handle a null row.
		/// </summary>
		public async Task<DataRow> GetRandomNewsAsync(bool refresh)
		{
			RandomNewsLoader loader = new RandomNewsLoader();
			loader.Owner = this;
			loader.Refresh = refresh;
			if (EsSuper)
			{
				return null;
			}
			return await Task.Run(
				delegate()
				{
					return loader.PickRandom();
				});
		}



		/// <summary>
		/// Insert needs TableName to be at least three characters long, or Substring throws
		/// ArgumentOutOfRangeException. For "Cliente", the parameter names start with "Cl", and the
		/// first one also contains "Cli".
		/// </summary>
		private sealed class VoidQueryArgs
		{
			public dbAccess Owner;
			public string TableName;
			public Guid Id;
			public bool Enabled;
			public DateTime Timestamp;

			internal void Insert()
			{
				IDbAccess db = Owner.GetDbAccess(false);
				db.AddParam(TableName.Substring(0, 2) + SqlTextCatalog.ResolveString(-486856898) + TableName.Substring(0, 3) + SqlTextCatalog.ResolveString(-486807382), Id);
				db.AddParam(TableName.Substring(0, 2) + SqlTextCatalog.ResolveString(-486862269), Enabled);
				db.AddParam(TableName.Substring(0, 2) + SqlTextCatalog.ResolveString(-486862260), Timestamp);
				// The insert target is TableName followed by a catalog suffix, and it uses the
				// three parameters added above.
				db.SqlInsert(TableName + SqlTextCatalog.ResolveString(-486862209));
			}
		}



		private sealed class TableQueryArgs
		{
			public dbAccess Owner;
			public bool OnlyActive;
			public bool OnlyPending;
			public int MaxRows;

			/// <summary>
			/// Fragments are appended in order: the fixed head, the optional OnlyActive and
			/// OnlyPending clauses, then a fixed middle part.
			/// </summary>
			internal DataTable Fetch()
			{
				IDbAccess db = Owner.GetDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486892911));
				if (OnlyActive)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486886010));
				}
				if (OnlyPending)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486885981));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486886050));
				// A negative MaxRows leaves out the row-count fragment. Zero is not negative, so
				// MaxRows 0 still adds it, with "0" as the number.
				if (MaxRows >= 0)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486892867) + MaxRows.ToString() + SqlTextCatalog.ResolveString(-486892882));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486886025));
				// Runs through SqlSelectDTCache rather than SqlSelectDT.
				return db.SqlSelectDTCache();
			}
		}



		private sealed class GuidTableQuery3
		{
			public dbAccess Owner;
			public bool Filtered;
			public Guid Key;

			internal DataTable Load()
			{
				IDbAccess db = Owner.GetDbAccess(false);
				// Filtered picks one of two opening fragments, and the rest of the statement is
				// the same either way.
				if (Filtered)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486875178));
				}
				else
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486875246));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486875202));
				db.AddSql(SqlTextCatalog.ResolveString(-486875302));
				// Key goes into the SQL as text produced by Owner.sqlFormatter.GuidToSql; it is
				// not added as a parameter.
				db.AddSql(SqlTextCatalog.ResolveString(-486875282) + Owner.sqlFormatter.GuidToSql(Key));
				db.AddSql(SqlTextCatalog.ResolveString(-486875386));
				DataTable table = db.SqlSelectDT();
				// The returned table is given a fixed name from the catalog after the select.
				table.TableName = SqlTextCatalog.ResolveString(-486875330);
				return table;
			}
		}



		private sealed class ExecuteArgs
		{
			public dbAccess Owner;
			public List<string> Invoices;

			internal void Send()
			{
				// Blocks this thread-pool thread until setFraEnviadaAsync finishes.
				// GetAwaiter().GetResult() rethrows its exception as is, not wrapped in an
				// AggregateException.
				Owner.setFraEnviadaAsync(Invoices).GetAwaiter().GetResult();
			}
		}



		private sealed class NamedTableArguments
		{
			public dbAccess Owner;
			public string PetitionKey;

			internal DataTable Fetch()
			{
				// The IDbAccess returned here is discarded before the call to
				// GetCitasPeticionPtesNoAsync.
				Owner.GetDbAccess(false);
				return Owner.GetCitasPeticionPtesNoAsync(PetitionKey);
			}
		}



		private sealed class BoolTableContext
		{
			public dbAccess Owner;
			public bool OnlyOpen;

			/// <summary>
			/// OnlyOpen adds one fragment between the fixed head and the two closing fragments; the
			/// result comes from SqlSelectDTCache.
			/// </summary>
			internal DataTable Fetch()
			{
				IDbAccess db = Owner.GetDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486895392));
				if (OnlyOpen)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486891962));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486891587));
				db.AddSql(SqlTextCatalog.ResolveString(-486891686));
				return db.SqlSelectDTCache();
			}
		}



		private sealed class LoadArgsByIds
		{
			public dbAccess Owner;
			public int Id;
			public int Limit;

			internal DataTable Fetch()
			{
				IDbAccess db = Owner.GetDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486878055));
				db.AddSql(SqlTextCatalog.ResolveString(-486872291));
				db.AddSql(SqlTextCatalog.ResolveString(-486878118));
				db.AddSql(SqlTextCatalog.ResolveString(-486878185));
				db.AddSql(SqlTextCatalog.ResolveString(-486877742));
				// Id is written into the SQL text between two fragments. For Id 7 and Limit 20,
				// "7" appears here and "20" follows the limit fragment below.
				db.AddSql(SqlTextCatalog.ResolveString(-486877714) + Id.ToString() + SqlTextCatalog.ResolveString(-486824904));
				// A negative Limit leaves out the limit fragment, and the statement still gets the
				// closing fragment.
				if (Limit >= 0)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486877818) + Limit.ToString());
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486871856));
				return db.SqlSelectDT();
			}
		}


	}
}
