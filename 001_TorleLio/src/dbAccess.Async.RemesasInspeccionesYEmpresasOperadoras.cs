/*
 * Exposes asynchronous versions of synchronous data-access calls on dbAccess, each running its
 * work on the thread pool through Task.Run and awaiting it. Arguments are either copied into the
 * fields of a small nested helper object, whose method is passed as a Func delegate, or captured
 * by a lambda that calls an existing synchronous method. Each helper keeps an Owner reference to
 * the dbAccess instance, and through it reaches connection creation, sqlFormatter and other
 * dbAccess methods. On failure every wrapper hands the exception to
 * ExcepcionesDespachador.Despacha and then throws a new exception with an empty message, so the
 * awaiting caller's task faults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dal;
using System.Security.Authentication;

namespace TorleLio {
	#region dbAccess
	public partial class dbAccess {

		/// <summary>
		/// The list is stored in the query object as it is, and LoadByGuids runs later on a pool
		/// thread, not on the caller's thread.
		/// </summary>
		public async Task<DataTable> LoadByGuidsAsync(List<Guid> ids) {
			GuidListDataTableQuery query = new GuidListDataTableQuery { Owner = this, GuidList = ids };
			try {
				return await Task.Run(new Func<DataTable>(query.LoadByGuids));
			}
			catch (Exception ex) {
				// Once Despacha returns, a new Exception with an empty message is thrown and the
				// original is not attached as its inner exception, so callers only learn that the
				// call failed. If Despacha itself throws, that exception propagates instead.
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		/// <summary>
		/// The seven parameters are copied field by field into the closure object. Several share
		/// the Guid type, so swapping parentId, childId or extraId at a call site still compiles.
		/// </summary>
		public async Task<DataTable> FetchRelationsAsync(Guid id, int count, Guid parentId, DateTime date, Guid childId, bool flag, Guid extraId) {
			RelationsFetchClosure query = new RelationsFetchClosure {
				Owner = this,
				Id = id,
				Count = count,
				ParentId = parentId,
				Date = date,
				ChildId = childId,
				Flag = flag,
				ExtraId = extraId
			};
			try {
				return await Task.Run(new Func<DataTable>(query.FetchRelations));
			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		/// <summary>
		/// Whatever bool deleter.Delete returns is passed through unchanged.
		/// </summary>
		public async Task<bool> DeleteTableAsync(string tableName) {
			RecordDeleter deleter = new RecordDeleter { Owner = this, TableName = tableName };
			try {
				return await Task.Run(new Func<bool>(deleter.Delete));
			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		/// <summary>
		/// Both flags are carried into the context object, and BuildAndSelectTable receives them
		/// from its own fields.
		/// </summary>
		public async Task<DataTable> SelectTableAsync(bool includeDeleted, bool onlyActive) {
			SelectTableContext query = new SelectTableContext { Owner = this, IncludeDeleted = includeDeleted, OnlyActive = onlyActive };
			try {
				return await Task.Run(new Func<DataTable>(query.BuildAndSelectTable));
			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		/// <summary>
		/// The lambda captures facturaID, and the synchronous method runs on a pool thread.
		/// </summary>
		public async Task<DataTable> GetFacturaCuotas_AsientosAsync(Guid facturaID) {
			try {
				return await Task.Run(() => GetFacturaCuotas_Asientos(facturaID));
			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		public async Task<DataTable> RemesaLegajosConectadosAsync() {
			try {
				return await Task.Run(() => RemesaLegajosConectados());
			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		/// <summary>
		/// Returns a single DataRow instead of a table. The folio string goes through the lambda
		/// unchanged.
		/// </summary>
		public async Task<DataRow> ConductorTurnoPlanificacionAsync(string folio) {
			try {
				return await Task.Run(() => ConductorTurnoPlanificacion(folio));
			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		public async Task<DataSet> LoadDataSetByDateAsync(Guid id, DateTime date) {
			DateArgs args = new DateArgs { Owner = this, Id = id, Date = date };
			try {
				return await Task.Run(new Func<DataSet>(args.Load));
			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		/// <summary>
		/// This helper names its back-reference Db rather than Owner. The single value comes back
		/// as object, so callers must cast it.
		/// </summary>
		public async Task<object> GetValueByDateAsync(DateTime date, object firstFilter, object secondFilter) {
			DateValueQuery query = new DateValueQuery { Db = this, Date = date, FirstFilter = firstFilter, SecondFilter = secondFilter };
			try {
				return await Task.Run(new Func<object>(query.GetSingleValue));
			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		public async Task<DataTable> SelectFilteredCachedAsync(bool flag, Guid userId) {
			FilteredCachedQuery query = new FilteredCachedQuery { Owner = this, Flag = flag, UserId = userId };
			try {
				return await Task.Run(new Func<DataTable>(query.Select));
			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}
		public async Task<DataTable> LSTInspeccionSVmanualesAsync() {

			try {
				return await Task.Run(() =>
				LSTInspeccionSVmanuales());

			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }

		}
		public async Task<DataTable> LSTEmpresasOperadorasAsync() {

			try {
				return await Task.Run(() =>
				LSTEmpresasOperadoras());

			}
			catch (Exception ex) {
				ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }

		}

		private sealed class RecentNameArgs {
			public dbAccess Owner;
			public string ConnectionName;
			public TimeSpan MaxAge;

			internal bool DeleteExpired() {
				Dal.IDbAccess _db = Owner.CreateSqlAccess(ConnectionName);
				if (_db == null) return false;
				// Three SqlDelete calls run in sequence, because + does not short-circuit. Each
				// one builds its own cutoff as Ahora.Now minus MaxAge. Their counts are summed, so
				// counts of 0, 2 and 0 give 2 > 0, which returns true. A null access object
				// returns false before any delete runs.
				return _db.SqlDelete(SqlTextCatalog.ResolveString(-486816182), SqlTextCatalog.ResolveString(-486816134) + Owner.sqlFormatter.ToSql((object)Ahora.Now.Subtract(MaxAge))) + _db.SqlDelete(SqlTextCatalog.ResolveString(-486816152), SqlTextCatalog.ResolveString(-486816252) + Owner.sqlFormatter.ToSql((object)Ahora.Now.Subtract(MaxAge))) + _db.SqlDelete(SqlTextCatalog.ResolveString(-486816198), SqlTextCatalog.ResolveString(-486816210) + Owner.sqlFormatter.ToSql((object)Ahora.Now.Subtract(MaxAge))) > 0;
			}
		}

		private sealed class SaveContext {
			public dbAccess Owner;
			public Guid ClientId;
			public DataTable Payments;
			public string Reference;

			internal bool Execute() {
				// Hands all three stored values straight to PagoConACuenta and returns its result.
				return Owner.PagoConACuenta(ClientId, Payments, Reference);
			}
		}

		private sealed class FilterContext {
			public dbAccess Owner;
			public bool IncludeInactive;
			public bool IncludeDeleted;

			/// <summary>
			/// Fragments are appended in a fixed order. The two optional ones are added only when
			/// their flag is true, and the closing two are always added. For example,
			/// IncludeInactive=true and IncludeDeleted=false yields four fragments. The result
			/// comes from the cached select.
			/// </summary>
			internal DataTable LoadTable() {
				Dal.IDbAccess _db = Owner.CreaDbAccess(false);
				_db.AddSql(SqlTextCatalog.ResolveString(-486874937));
				if (IncludeInactive) {
					_db.AddSql(SqlTextCatalog.ResolveString(-486874990));
				}
				if (IncludeDeleted) {
					_db.AddSql(SqlTextCatalog.ResolveString(-486874993));
				}
				_db.AddSql(SqlTextCatalog.ResolveString(-486875058));
				_db.AddSql(SqlTextCatalog.ResolveString(-486874965));
				return _db.SqlSelectDTCache();
			}
		}

		private sealed class BoolRunContext {
			public dbAccess Owner;
			public string Name;
			public bool Strict;

			internal bool Check() {
				// Passes Name and Strict unchanged to ExisteTabla.
				return Owner.ExisteTabla(Name, Strict);
			}
		}

		private sealed class DateRangeArgs4 {
			public dbAccess Owner;
			public DateTime From;
			public DateTime To;

			internal DataSet GetExams() {
				// From and To are forwarded as given, and this class does not check their order.
				return Owner.GetDataSetExamenesDgtActualizaNo(From, To);
			}
		}

		private sealed class GuidArgs3 {
			public dbAccess Owner;
			public Guid Id;

			internal DataTable SelectById() {
				Dal.IDbAccess _db = Owner.CreaDbAccess(false);
				_db.AddSql(SqlTextCatalog.ResolveString(-486849858));
				_db.AddSql(SqlTextCatalog.ResolveString(-486850547));
				_db.AddSql(SqlTextCatalog.ResolveString(-486849954));
				_db.AddSql(SqlTextCatalog.ResolveString(-486849896));
				// Id is converted by sqlFormatter.ToSql before FormatSql receives it as the only
				// format argument, once all four fragments are in place.
				_db.FormatSql(new object[] { Owner.sqlFormatter.ToSql((object)Id) });
				return _db.SqlSelectDT();
			}
		}

		private sealed class FlaggedArgs {
			public dbAccess Owner;
			public bool IncludeHidden;
			public string Filter;

			internal DataTable SelectFiltered() {
				Dal.IDbAccess _db = Owner.CreaDbAccess(false);
				_db.AddSql(SqlTextCatalog.ResolveString(-486868383));
				_db.AddSql(SqlTextCatalog.ResolveString(-486868429));
				_db.AddSql(SqlTextCatalog.ResolveString(-486868434));
				if (IncludeHidden) {
					_db.AddSql(SqlTextCatalog.ResolveString(-486867998));
				}
				// Only the exact empty string skips this clause. A null Filter passes the check
				// and reaches ToSql.
				if (Filter != string.Empty) {
					_db.AddSql(SqlTextCatalog.ResolveString(-486868070) + Owner.sqlFormatter.ToSql(Filter));
				}
				_db.AddSql(SqlTextCatalog.ResolveString(-486868083));
				_db.AddSql(SqlTextCatalog.ResolveString(-486868059));
				return _db.SqlSelectDTCache();
			}
		}

		private sealed class SyncTableContext {
			public dbAccess Owner;
			public string Name;

			internal DataTable SearchByName() {
				Dal.IDbAccess _db = Owner.CreaDbAccess(false);
				_db.AddSql(SqlTextCatalog.ResolveString(-486920733));
				_db.AddSql(SqlTextCatalog.ResolveString(-486849550));
				_db.AddSql(SqlTextCatalog.ResolveString(-486849555));
				_db.AddSql(SqlTextCatalog.ResolveString(-486849721));
				_db.AddSql(SqlTextCatalog.ResolveString(-486920853));
				_db.AddSql(SqlTextCatalog.ResolveString(-486920956));
				// Name is wrapped between two copies of the same catalog fragment before
				// formatting. For Name "ab", the string given to ToSql is fragment + "ab" +
				// fragment, and it becomes the sole format argument. Unlike FilterContext and
				// FlaggedArgs, this query uses the uncached SqlSelectDT.
				_db.FormatSql(new object[] { Owner.sqlFormatter.ToSql(SqlTextCatalog.ResolveString(-486819341) + Name + SqlTextCatalog.ResolveString(-486819341)) });
				return _db.SqlSelectDT();
			}
		}
	}
	#endregion dbAccess

}
