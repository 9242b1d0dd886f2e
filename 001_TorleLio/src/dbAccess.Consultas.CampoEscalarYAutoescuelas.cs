/*
 * Private classes, each holding an owning dbAccess plus captured arguments, whose one method
 * builds and runs a query or delegates to another service. Most create a data access object with
 * Owner.CreaDbAccess(false), append catalog-resolved SQL fragments in order with AddSql, may fill
 * placeholders through FormatSql using values converted by Owner.sqlFormatter.ToSql, then run a
 * select, single-field or non-query call. Callers must set the fields before calling the method.
 * The classes share nothing but their Owner reference.
 */
using System;
using System.Data;
using System.Threading.Tasks;

namespace TorleLio
{
	public partial class dbAccess
	{
		private sealed class ScalarFieldQuery
		{
			public dbAccess Owner;
			public object Value;
			public object Key;

			/// <summary>
			/// Returns the single field as text, or a fixed catalog string when the result is null
			/// by sqlFormatter.IsNull, so callers never receive null from here.
			/// </summary>
			internal string GetSingleField()
			{
				Dal.IDbAccess dbA = Owner.CreaDbAccess(false);
				object nom = null;
				dbA.AddSql(SqlTextCatalog.ResolveString(-486859797));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486859962));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486859909));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486859983));
				// This is a reference check against the DBNull singleton, so a plain C# null Value
				// takes the first branch, not the DBNull one.
				if (Value != (object)DBNull.Value)
					dbA.AddSql(SqlTextCatalog.ResolveString(-486859556));
				else
					dbA.AddSql(SqlTextCatalog.ResolveString(-486859525));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486859632));
				// Placeholder 0 receives Key and placeholder 1 receives Value, so the fragments
				// above must use that order.
				dbA.FormatSql(new object[] { Owner.sqlFormatter.ToSql(Key), Owner.sqlFormatter.ToSql(Value) });
				nom = dbA.SqlOneField();
				if (!Owner.sqlFormatter.IsNull(nom))
					return nom.ToString();
				return SqlTextCatalog.ResolveString(-486859597);
			}
		}

		private sealed class FlaggedQuery
		{
			public dbAccess Owner;
			public bool IncludeEmptyRow;

			internal DataTable LoadSettings()
			{
				Dal.IDbAccess dbA = Owner.CreaDbAccess(false);
				dbA.AddSql(SqlTextCatalog.ResolveString(-486896153));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486896208));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486896304));
				DataTable dt = dbA.SqlSelectDTCache();
				// The extra row puts DBNull in the first column and a fixed string in the second.
				// It is added to the returned table itself, after the query has run.
				if (IncludeEmptyRow)
					dt.Rows.Add(DBNull.Value, SqlTextCatalog.ResolveString(-486896305));
				return dt;
			}
		}

		private sealed class FilteredTableQuery2
		{
			public dbAccess Owner;
			public int FilterId;

			internal DataTable LoadFiltered()
			{
				Dal.IDbAccess dbA = Owner.CreaDbAccess(false);
				dbA.AddSql(SqlTextCatalog.ResolveString(-486882343));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486882092));
				// A negative FilterId skips the condition. For example, 7 appends the fragment
				// followed by "7", while -1 appends nothing.
				if (FilterId >= 0)
					dbA.AddSql(SqlTextCatalog.ResolveString(-486882097) + FilterId.ToString());
				dbA.AddSql(SqlTextCatalog.ResolveString(-486882074));
				return dbA.SqlSelectDT();
			}
		}

		private sealed class DataSetClosure
		{
			public dbAccess Owner;
			public object FilterValue;

			internal async Task<DataSet> LoadInvoicesAsync()
			{
				// Today's date is passed as both range bounds. FilterValue sits in the twelfth
				// argument, and every other argument is fixed.
				return await Owner.getBusFacturas(false, true, null, DateTime.Today, DateTime.Today, null, null, null, null, null, null, FilterValue, null, null, null, null, null, null, true, true);
			}
		}

		private sealed class AutoschoolTableQuery
		{
			public dbAccess Owner;
			public int Code;
			public string Name;
			public object Category;
			public object Region;
			public object Level;
			public object Group;
			public object Extra;
			public string Title;
			public DateTime FromDate;
			public DateTime ToDate;

			internal DataTable LoadAutoschools()
			{
				Owner.CreaDbAccess(false);
				// The query is answered by BaseWS.WS.getBusAutoescuelas, with the captured fields
				// passed in declaration order.
				return BaseWS.WS.getBusAutoescuelas(Code, Name, Category, Region, Level, Group, Extra, Title, FromDate, ToDate);
			}
		}

		private sealed class GuidFilteredTableQuery
		{
			public dbAccess Owner;
			public bool IncludeA;
			public bool IncludeB;
			public string Filter;
			public Guid Id;

			internal DataTable LoadFilteredByGuid()
			{
				Dal.IDbAccess dbA = Owner.CreaDbAccess(false);
				dbA.AddSql(SqlTextCatalog.ResolveString(-486898931));
				if (IncludeA)
					dbA.AddSql(SqlTextCatalog.ResolveString(-486886224));
				if (IncludeB)
					dbA.AddSql(SqlTextCatalog.ResolveString(-486896350));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486898490));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486898593));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486898587));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486898555));
				// An empty Filter adds no condition. Otherwise single quotes are doubled before
				// the text is placed between the two fragments, so it's becomes it''s.
				if (Filter != string.Empty)
					dbA.AddSql(SqlTextCatalog.ResolveString(-486895893) + Filter.Replace("'", "''") + SqlTextCatalog.ResolveString(-486819453));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486896011));
				// Only one placeholder is filled here, with Id.
				dbA.FormatSql(new object[] { Owner.sqlFormatter.ToSql(Id) });
				return dbA.SqlSelectDT();
			}
		}

		private sealed class GuidCountClosure
		{
			public dbAccess Owner;
			public Guid Id;

			internal int ExecuteByGuid()
			{
				Dal.IDbAccess dbA = Owner.CreaDbAccess(false);
				dbA.AddSql(SqlTextCatalog.ResolveString(-486881436));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486881530));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486876934));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486877037));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486877042));
				dbA.FormatSql(new object[] { Owner.sqlFormatter.ToSql(Id) });
				// Returns whatever count SqlExecNonQuery reports for the statement.
				return dbA.SqlExecNonQuery();
			}
		}

		private sealed class NamedTableQuery2
		{
			public dbAccess Owner;
			public object FirstFilter;
			public object SecondFilter;

			internal DataTable LoadNamedTable()
			{
				Dal.IDbAccess dbA = Owner.CreaDbAccess(false);
				dbA.AddSql(SqlTextCatalog.ResolveString(-486927273));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486926863));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486926872));
				// Each filter adds its condition only when not null by sqlFormatter. Its value is
				// inlined with ToSql rather than passed through FormatSql.
				if (!Owner.sqlFormatter.IsNull(FirstFilter))
					dbA.AddSql(SqlTextCatalog.ResolveString(-486926936) + Owner.sqlFormatter.ToSql(FirstFilter));
				if (!Owner.sqlFormatter.IsNull(SecondFilter))
					dbA.AddSql(SqlTextCatalog.ResolveString(-486929823) + Owner.sqlFormatter.ToSql(SecondFilter));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486927038));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486926998));
				dbA.AddSql(SqlTextCatalog.ResolveString(-486926715));
				DataTable dt = dbA.SqlSelectDT();
				// The table name is assigned after the select, replacing whatever name SqlSelectDT
				// gave the table.
				dt.TableName = SqlTextCatalog.ResolveString(-486876490);
				return dt;
			}
		}

		private sealed partial class AptitudeRequestContext
		{
			/// <summary>
			/// This part of the class only holds fields and declares no behaviour.
			/// </summary>
			public dbAccess Owner;
			public Guid Id;
			public TorleLio.WS.SolicitudPruebaAptitudRequest Request;
			public bool FlagA;
			public bool FlagB;
			public object TeacherId;
			public object ValueB;
			public Guid CenterId;
			public Guid RequestId;
		}
	}
}
