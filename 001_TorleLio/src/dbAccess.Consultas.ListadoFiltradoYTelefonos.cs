/*
 * Nested helper classes of dbAccess each carry the inputs for one database call and run it on a
 * fresh Dal.IDbAccess from the owner's CreaDbAccess(false). Most methods build SQL by appending
 * fragments resolved from SqlTextCatalog. Values go in through the owner's sqlFormatter, either
 * concatenated or passed to FormatSql placeholders, and the method returns a DataTable or the int
 * from SqlExecNonQuery. Owner and the public fields must be set before the method is called, since
 * none are checked. Shared state comes only from the owner, such as SecIdSeleccionada and
 * UsuIdSeleccionada.
 */
using Dal;
using System;
using System.Data;
namespace TorleLio
{
	public partial class dbAccess
	{
		private sealed partial class FilteredListQuery
		{
			/// <summary>
			/// Optional fragments are added for HasDateRange (varying with IncludePending),
			/// ExcludeInactive and a non-empty FilterId. FormatSql then gets four values in a fixed
			/// order: EndId, FilterId, the owner's SecIdSeleccionada and UsuIdSeleccionada. That
			/// order must match the placeholder indices in the catalog text. FilterId is passed
			/// even when its fragment was skipped. Results come from SqlSelectDTCache, not
			/// SqlSelectDT.
			/// </summary>
			internal DataTable Load()
			{
				Dal.IDbAccess db = this.Owner.CreaDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486895188));
				bool hasDateRange = this.HasDateRange;
				if (hasDateRange)
				{
					bool includePending = this.IncludePending;
					if (includePending)
					{
						db.AddSql(SqlTextCatalog.ResolveString(-486895240));
					}
					else
					{
						db.AddSql(SqlTextCatalog.ResolveString(-486895328));
					}
				}
				bool excludeInactive = this.ExcludeInactive;
				if (excludeInactive)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486894881));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486894853));
				bool hasFilter = this.FilterId != Guid.Empty;
				if (hasFilter)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486894872));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486895018));
				db.AddSql(SqlTextCatalog.ResolveString(-486895073));
				db.AddSql(SqlTextCatalog.ResolveString(-486894700));
				db.AddSql(SqlTextCatalog.ResolveString(-486894671));
				db.FormatSql(new object[]
				{
					this.Owner.sqlFormatter.ToSql(this.EndId),
					this.Owner.sqlFormatter.ToSql(this.FilterId),
					this.Owner.sqlFormatter.ToSql(this.Owner.SecIdSeleccionada),
					this.Owner.sqlFormatter.ToSql(this.Owner.UsuIdSeleccionada)
				});
				DataTable table = db.SqlSelectDTCache();
				// The synthetic row has a Guid.Empty id and fixed catalog text, and is inserted at
				// index 0 so it lists first. Its flag column is set to true only when HasDateRange
				// is set; otherwise it stays DBNull. Each named column must exist in the result,
				// or the DataRow indexer throws.
				bool includeEmptyRow = this.IncludeEmptyRow;
				if (includeEmptyRow)
				{
					DataRow row = table.NewRow();
					row[SqlTextCatalog.ResolveString(-486891664)] = Guid.Empty;
					row[SqlTextCatalog.ResolveString(-486853940)] = SqlTextCatalog.ResolveString(-486894679);
					bool markRow = this.HasDateRange;
					if (markRow)
					{
						row[SqlTextCatalog.ResolveString(-486891760)] = true;
					}
					table.Rows.InsertAt(row, 0);
				}
				return table;
			}
		}
		private sealed class IntTableArgs
		{
			public dbAccess Owner;
			public int Level;
			/// <summary>
			/// Level is written into the SQL as a literal through ToString, and only when it is
			/// zero or more. A Level of -1 drops that condition. The returned table gets a fixed
			/// catalog name.
			/// </summary>
			internal DataTable LoadAll()
			{
				Dal.IDbAccess db = this.Owner.CreaDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486816090));
				db.AddSql(SqlTextCatalog.ResolveString(-486922017));
				bool hasLevel = this.Level >= 0;
				if (hasLevel)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486921994) + this.Level.ToString());
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486922003));
				DataTable table = db.SqlSelectDT();
				table.TableName = SqlTextCatalog.ResolveString(-486922107);
				return table;
			}
		}
		private sealed class GuidDateArgs2
		{
			public dbAccess Owner;
			public Guid UserId;
			public DateTime ReadDate;
			/// <summary>
			/// The rows are fetched before the update runs. The parameter is added after the select
			/// and before SqlUpdate. The update's condition concatenates the same UserId and
			/// UsuIdSeleccionada pair used by the select. ReadDate is formatted with a catalog
			/// format string instead of sqlFormatter.
			/// </summary>
			internal DataTable LoadAndMarkRead()
			{
				Dal.IDbAccess db = this.Owner.CreaDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486804104));
				db.FormatSql(new object[]
				{
					this.Owner.sqlFormatter.ToSql(this.UserId),
					this.Owner.sqlFormatter.ToSql(this.Owner.UsuIdSeleccionada),
					this.ReadDate.ToString(SqlTextCatalog.ResolveString(-486808393))
				});
				DataTable table = db.SqlSelectDT();
				db.AddParam(SqlTextCatalog.ResolveString(-486803879), true);
				db.SqlUpdate(SqlTextCatalog.ResolveString(-486822896), SqlTextCatalog.ResolveString(-486803891) + this.Owner.sqlFormatter.ToSql(this.UserId) + SqlTextCatalog.ResolveString(-486803952) + this.Owner.sqlFormatter.ToSql(this.Owner.UsuIdSeleccionada));
				return table;
			}
		}
		private sealed class GuidTableClosure2
		{
			public dbAccess Owner;
			public Guid Id;
			internal DataTable LoadById()
			{
				Dal.IDbAccess db = this.Owner.CreaDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486836044));
				db.FormatSql(new object[]
				{
					this.Owner.sqlFormatter.ToSql(this.Id)
				});
				DataTable table = db.SqlSelectDT();
				table.TableName = SqlTextCatalog.ResolveString(-486835713);
				return table;
			}
		}
		private sealed class FilteredLoadContext
		{
			public dbAccess Owner;
			public string SearchText;
			public int TypeCode;
			public bool IncludeAll;
			/// <summary>
			/// SearchText must not be null, because Equals is called on it. The filter starts from
			/// one fragment and gains a second when SearchText equals either of two catalog
			/// strings. It then gains at most one fragment chosen by TypeCode. For example, 20 adds
			/// the third group's fragment, while 2 matches no case and adds nothing. The finished
			/// filter is spliced between the last two fragments, after the optional IncludeAll
			/// fragment.
			/// </summary>
			internal DataTable LoadFilteredByType()
			{
				Dal.IDbAccess db = this.Owner.CreaDbAccess(false);
				string filter = SqlTextCatalog.ResolveString(-486894045);
				bool matches = this.SearchText.Equals(SqlTextCatalog.ResolveString(-486894040)) || this.SearchText.Equals(SqlTextCatalog.ResolveString(-486893616));
				if (matches)
				{
					filter += SqlTextCatalog.ResolveString(-486893602);
				}
				int typeCode = this.TypeCode;
				switch (typeCode)
				{
				case 7:
				case 8:
				case 17:
				case 25:
				case 43:
					filter += SqlTextCatalog.ResolveString(-486893584);
					break;
				case 15:
				case 27:
				case 32:
				case 36:
					filter += SqlTextCatalog.ResolveString(-486893572);
					break;
				case 1:
				case 20:
				case 31:
				case 48:
					filter += SqlTextCatalog.ResolveString(-486893592);
					break;
				case 3:
				case 12:
				case 46:
					filter += SqlTextCatalog.ResolveString(-486893676);
					break;
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486893695));
				bool includeAll = this.IncludeAll;
				if (includeAll)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486893828));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486893737) + filter + SqlTextCatalog.ResolveString(-486893793));
				return db.SqlSelectDT();
			}
		}
		private sealed class ByIdArguments
		{
			public dbAccess Owner;
			public Guid PersonId;
			internal DataTable LoadPhones()
			{
				// No SQL is built here; PersonId is handed straight to the owner's
				// getTelefonosSeleccionadoNoAsync.
				return this.Owner.getTelefonosSeleccionadoNoAsync(this.PersonId);
			}
		}
		private sealed class NamedTableArgs
		{
			public dbAccess Owner;
			public string Text;
			internal DataTable LoadByText()
			{
				Dal.IDbAccess db = this.Owner.CreaDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486817315) + this.Owner.sqlFormatter.ToSql(this.Text));
				return db.SqlSelectDT();
			}
		}
		private sealed class GuidLoadArgs
		{
			public dbAccess Owner;
			public Guid FirstId;
			public Guid SecondId;
			/// <summary>
			/// column starts as one catalog name. It switches to another, along with a different
			/// fragment, when FirstId is non-empty. column is passed to FormatSql raw, while
			/// SecondId and FirstId go through sqlFormatter. FirstId is passed even when it is
			/// Guid.Empty.
			/// </summary>
			internal DataTable LoadByIds()
			{
				Dal.IDbAccess db = this.Owner.CreaDbAccess(false);
				string column = SqlTextCatalog.ResolveString(-486837036);
				db.AddSql(SqlTextCatalog.ResolveString(-486837054));
				db.AddSql(SqlTextCatalog.ResolveString(-486837057));
				db.AddSql(SqlTextCatalog.ResolveString(-486837179));
				db.AddSql(SqlTextCatalog.ResolveString(-486837189));
				db.AddSql(SqlTextCatalog.ResolveString(-486816169));
				bool hasFirstId = this.FirstId != Guid.Empty;
				if (hasFirstId)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486836832));
					column = SqlTextCatalog.ResolveString(-486836964);
				}
				else
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486836982));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486836497));
				db.FormatSql(new object[]
				{
					column,
					this.Owner.sqlFormatter.ToSql(this.SecondId),
					this.Owner.sqlFormatter.ToSql(this.FirstId)
				});
				DataTable table = db.SqlSelectDT();
				table.TableName = SqlTextCatalog.ResolveString(-486836546);
				return table;
			}
		}
		private sealed class GuidFlagQueryArgs
		{
			public dbAccess Owner;
			public bool IncludeExtra;
			public Guid Id;
			public bool SkipTheoretical;
			/// <summary>
			/// IncludeExtra adds one fragment before the Id condition. When SkipTheoretical is
			/// false, the owner's three relation constants are joined by a separator fragment
			/// between an opening and a closing fragment.
			/// </summary>
			internal DataTable LoadRelations()
			{
				Dal.IDbAccess db = this.Owner.CreaDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486871864));
				bool includeExtra = this.IncludeExtra;
				if (includeExtra)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486871916));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486871887));
				db.AddSql(SqlTextCatalog.ResolveString(-486871890) + this.Owner.sqlFormatter.ToSql(this.Id));
				bool filterGroups = !this.SkipTheoretical;
				if (filterGroups)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486871995) + this.Owner.sqlFormatter.ToSql(this.Owner.ConstanteRelacionGruposAUESTeorico) + SqlTextCatalog.ResolveString(-486822808) + this.Owner.sqlFormatter.ToSql(this.Owner.ConstanteRelacionGruposAUESDestreza) + SqlTextCatalog.ResolveString(-486822808) + this.Owner.sqlFormatter.ToSql(this.Owner.ConstanteRelacionGruposAUESCirculacion) + SqlTextCatalog.ResolveString(-486819453));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486871965));
				return db.SqlSelectDT();
			}
		}
		private sealed class ExecuteByIdQuery
		{
			public dbAccess Owner;
			public Guid Id;
			/// <summary>
			/// Id goes into the statement through Guid.ToString() in its default format, not
			/// through sqlFormatter. The method returns the int from SqlExecNonQuery unchanged.
			/// </summary>
			internal int ExecuteById()
			{
				Dal.IDbAccess db = this.Owner.CreaDbAccess(false);
				string sql = SqlTextCatalog.ResolveString(-486921508);
				Guid id = this.Id;
				return db.SqlExecNonQuery(sql + id.ToString() + SqlTextCatalog.ResolveString(-486921978));
			}
		}
	}
}
