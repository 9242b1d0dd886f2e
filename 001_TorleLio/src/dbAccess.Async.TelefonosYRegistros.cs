/*
 * Partial members of dbAccess that load phone and record data. listarTelefonos awaits a table from
 * the BaseWS.WS web service for a date range, client and phone, then fills two columns in each row
 * with per-row GetCampo lookups. Each nested sealed class holds an Owner dbAccess plus its
 * parameters and exposes one method that runs the query. Most of these methods get an IDbAccess
 * from Owner.CreateSqlAccess(false), append catalog SQL fragments with AddSql, and run it through
 * SqlSelectDT or SqlSelectDTCache. The other two pass their fields straight to an Owner method.
 * Every field, Owner above all, must be set before that method is called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Media.Animation;
using Dal;
namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>
        /// Awaits the web service table for the given dates and ids, then fills two columns of each
        /// row by looking up a value for a Guid taken from another column of the same row. Rows
        /// whose first column is DBNull are returned exactly as the service sent them.
        /// </summary>
        public async Task<DataTable> listarTelefonos(DateTime dat1, DateTime dat2, Guid codcli, Guid codtel)
        {
            DataTable cop = await BaseWS.WS.getBusSMSAsync(this.BBDD, dat1, dat2, codcli, codtel);
            foreach (object obj in cop.Rows)
            {
                DataRow dr = (DataRow)obj;
                // Only rows with a non-null first column get the two lookups, and each lookup is
                // awaited in turn, so a table of N such rows makes up to 2N GetCampo calls one
                // after another.
                if (dr[0] != DBNull.Value)
                {
                    // The (Guid) cast throws if the source column is DBNull or not a Guid. The
                    // empty catch swallows that, and any GetCampo failure, and leaves the target
                    // column as the service returned it.
                    try
                    {
                        dr[SqlTextCatalog.ResolveString(-486817097)] = (await this.GetCampo(SqlTextCatalog.ResolveString(-486822776), SqlTextCatalog.ResolveString(-486817097), (Guid)dr[SqlTextCatalog.ResolveString(-486926659)])).ToString();
                    }
                    catch
                    {
                    }
                    // This second lookup has its own try, so it still runs when the first lookup
                    // failed.
                    try
                    {
                        dr[SqlTextCatalog.ResolveString(-486844600)] = (await this.GetCampo(SqlTextCatalog.ResolveString(-486822763), SqlTextCatalog.ResolveString(-486844600), (Guid)dr[SqlTextCatalog.ResolveString(-486926674)])).ToString();
                    }
                    catch
                    {
                    }
                }
            }
            // Returns the same table instance the service returned, changed in place.
            return cop;
        }

        /// <summary>
        /// Holds the two arguments for Owner.GetRelacionAgrupacionesNoAsync so that the synchronous
        /// call can be made later through GetRelationGroups.
        /// </summary>
        private sealed class FlaggedGuidTableRequest
        {
            public dbAccess Owner;
            public bool IncludeInactive;
            public Guid RelationId;

            internal DataTable GetRelationGroups()
            {
                return this.Owner.GetRelacionAgrupacionesNoAsync(this.IncludeInactive, this.RelationId);
            }
        }

        /// <summary>
        /// Collects the filter values for one SELECT. BuildFilteredQuery turns them into SQL in a
        /// fixed order: base fragments, then the optional filters, then the status test, the extra
        /// conditions and the trailing text.
        /// </summary>
        private sealed class FilteredQueryBuilder
        {
            public dbAccess Owner;
            public object FirstFilter;
            public object SecondFilter;
            public object ThirdFilter;
            public object FourthFilter;
            public object FifthFilter;
            public int StatusCode;
            public List<string> ExtraConditions;
            public string TrailingSql;

            internal DataTable BuildFilteredQuery()
            {
                IDbAccess dbAccess = this.Owner.CreateSqlAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843523));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843161));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843258));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843308));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843286));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843339));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486842935));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843008));
                // A null filter adds nothing. A non-null value is formatted by
                // Owner.sqlFormatter.ToSql and appended after its own fixed fragment.
                if (this.FirstFilter != null)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843071) + this.Owner.sqlFormatter.ToSql(this.FirstFilter));
                }
                if (this.SecondFilter != null)
                {
                    // SecondFilter is the only filter that adds two fragments, so its formatted
                    // value appears twice in the SQL.
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843014) + this.Owner.sqlFormatter.ToSql(this.SecondFilter));
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486843117) + this.Owner.sqlFormatter.ToSql(this.SecondFilter) + SqlTextCatalog.ResolveString(-486814078));
                }
                if (this.ThirdFilter != null)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486842631) + this.Owner.sqlFormatter.ToSql(this.ThirdFilter));
                }
                if (this.FourthFilter != null)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486842734) + this.Owner.sqlFormatter.ToSql(this.FourthFilter));
                }
                if (this.FifthFilter != null)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486842741) + this.Owner.sqlFormatter.ToSql(this.FifthFilter));
                }
                // A negative StatusCode adds no status condition. A value of 1 picks one fragment,
                // and every other non-negative value picks the other one, so StatusCode 2 builds
                // the same SQL as StatusCode 0.
                if (this.StatusCode >= 0)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486842692) + ((this.StatusCode == 1) ? SqlTextCatalog.ResolveString(-486824912) : SqlTextCatalog.ResolveString(-486824952)));
                }
                // ExtraConditions must not be null, or the foreach throws. Empty strings are
                // skipped. Other entries are appended as raw SQL after a fixed fragment, without
                // going through ToSql.
                foreach (string text in this.ExtraConditions)
                {
                    if (text != string.Empty)
                    {
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486862202) + text);
                    }
                }
                // The trailing text is always appended, even when no filter was added. A null
                // TrailingSql concatenates as an empty string.
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486842796) + this.TrailingSql);
                DataTable dataTable = dbAccess.SqlSelectDT();
                // The result table is renamed to a fixed catalog name before it is returned.
                dataTable.TableName = SqlTextCatalog.ResolveString(-486817026);
                return dataTable;
            }
        }

        /// <summary>
        /// Builds a three-fragment query and reads it through SqlSelectDTCache rather than
        /// SqlSelectDT.
        /// </summary>
        private sealed class CachedTableLoader4
        {
            public dbAccess Owner;
            public bool IncludeAll;

            internal DataTable LoadCached()
            {
                IDbAccess dbAccess = this.Owner.CreateSqlAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486867115));
                // The middle fragment is added only when IncludeAll is true. The first and last
                // fragments are always present.
                if (this.IncludeAll)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486867099));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486867198));
                return dbAccess.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Loads one text column for a Code and ItemId and joins the values of all returned rows
        /// into a single string.
        /// </summary>
        private sealed class ConcatenatedTextLoader
        {
            public string Code;
            public dbAccess Owner;
            public string LeftTable;
            public string JoinTable;
            public string RightTable;
            public string LinkTable;
            public Guid ItemId;

            internal string GetConcatenatedText()
            {
                // Codes shorter than 9 characters, the empty string included, return string.Empty
                // without touching the database. For example "12345678" returns empty, while
                // "123456789" runs the query.
                if (this.Code == string.Empty || this.Code.Length < 9)
                {
                    return string.Empty;
                }
                IDbAccess dbAccess = this.Owner.CreateSqlAccess(false);
                // The four table names are spliced straight into the SQL text, with LeftTable used
                // twice. Only Code and ItemId go in later as formatted values.
                dbAccess.AddSql(string.Concat(new string[]
                {
                    SqlTextCatalog.ResolveString(-486814615),
                    this.LeftTable,
                    SqlTextCatalog.ResolveString(-486923601),
                    this.JoinTable,
                    SqlTextCatalog.ResolveString(-486814688),
                    this.RightTable,
                    SqlTextCatalog.ResolveString(-486923701),
                    this.LinkTable,
                    SqlTextCatalog.ResolveString(-486923655),
                    this.LeftTable
                }));
                // The placeholders are filled in argument order: the formatted Code first, then
                // the formatted ItemId.
                dbAccess.FormatSql(new object[]
                {
                    this.Owner.sqlFormatter.ToSql(this.Code),
                    this.Owner.sqlFormatter.ToSql(this.ItemId)
                });
                DataTable dataTable = dbAccess.SqlSelectDT();
                string text = string.Empty;
                // Each row's value goes through sqlFormatter.Concatena with Environment.NewLine as
                // the separator argument. When the query returns no rows, the method returns
                // string.Empty.
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    this.Owner.sqlFormatter.Concatena(ref text, dataRow[SqlTextCatalog.ResolveString(-486923759)].ToString(), Environment.NewLine, true, string.Empty);
                }
                return text;
            }
        }

        /// <summary>
        /// Forwards Id to Owner.GetPTiCodeClienteNoAsync and returns its integer result unchanged.
        /// </summary>
        private sealed class ClientCodeLoader
        {
            public dbAccess Owner;
            public Guid Id;

            internal int GetClientCode()
            {
                return this.Owner.GetPTiCodeClienteNoAsync(this.Id);
            }
        }

        /// <summary>
        /// Collects the ids, filters, date range and sort flags for a record query.
        /// BuildRecordQuery assembles the SQL and then blanks some columns in repeated rows of the
        /// result.
        /// </summary>
        private sealed class FilteredRecordsQuery
        {
            public dbAccess Owner;
            public Guid Id;
            public Guid ParentId;
            public Guid GroupId;
            public object CodeFilter;
            public object NameFilter;
            public object TypeFilter;
            public object StatusFilter;
            public int Limit;
            public object ExtraParam;
            public int Mode;
            public DateTime FromDate;
            public DateTime ToDate;
            public object OrderKey;
            public bool SortByDate;
            public bool SortByName;
            public bool SortByCode;

            internal DataTable BuildRecordQuery()
            {
                IDbAccess dbAccess = this.Owner.CreateSqlAccess(false);
                // The opening fragment depends on whether any of Id, GroupId or ParentId is set.
                // Only when all three are Guid.Empty is the first variant used.
                if (this.Id == Guid.Empty && this.GroupId == Guid.Empty && this.ParentId == Guid.Empty)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486846086));
                }
                else
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486846200));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845744));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845883));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845907));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845452));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845462));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845516));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845622));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486805244));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845636));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845195));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845303));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845361));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845426));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844990));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845035));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845023));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845085));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845121));
                // For the object filters, only DBNull.Value means unused. The test is a reference
                // comparison with DBNull.Value, so any other value, null included, is passed to
                // ToSql and appended.
                if (this.CodeFilter != DBNull.Value)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844029) + this.Owner.sqlFormatter.ToSql(this.CodeFilter));
                }
                if (this.NameFilter != DBNull.Value)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844101) + this.Owner.sqlFormatter.ToSql(this.NameFilter));
                }
                if (this.TypeFilter != DBNull.Value)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486845139) + this.Owner.sqlFormatter.ToSql(this.TypeFilter));
                }
                if (this.StatusFilter != DBNull.Value)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844735) + this.Owner.sqlFormatter.ToSql(this.StatusFilter));
                }
                // For the id filters, Guid.Empty means unused. Each non-empty id adds one
                // condition with its formatted value.
                if (this.GroupId != Guid.Empty)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844683) + this.Owner.sqlFormatter.ToSql(this.GroupId));
                }
                if (this.Id != Guid.Empty)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844690) + this.Owner.sqlFormatter.ToSql(this.Id));
                }
                if (this.ParentId != Guid.Empty)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844793) + this.Owner.sqlFormatter.ToSql(this.ParentId));
                }
                // A positive Limit is appended as its decimal text. Zero or a negative value adds
                // no limit fragment.
                if (this.Limit > 0)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844741) + this.Limit.ToString());
                }
                // ExtraParam is turned into a condition by Owner.BuildInClause on a fixed column
                // fragment.
                if (this.ExtraParam != DBNull.Value)
                {
                    dbAccess.AddSql(this.Owner.BuildInClause(SqlTextCatalog.ResolveString(-486858391), this.ExtraParam));
                }
                // The date range is applied only when Limit is exactly 0 and all three ids are
                // empty. For example, Limit 50 or a set GroupId drops the date bounds, and so does
                // Limit -1.
                if (this.Limit == 0 && this.Id == Guid.Empty && this.GroupId == Guid.Empty && this.ParentId == Guid.Empty)
                {
                    if (this.Mode == 0)
                    {
                        // Both dates use the same catalog format string with
                        // CultureInfo.InvariantCulture, so the SQL text does not depend on the
                        // current culture. Mode 0 picks one leading fragment, and any other Mode
                        // picks the other.
                        dbAccess.AddSql(string.Concat(new string[]
                        {
                            SqlTextCatalog.ResolveString(-486844845),
                            this.FromDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
                            SqlTextCatalog.ResolveString(-486802665),
                            this.ToDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
                            SqlTextCatalog.ResolveString(-486802687)
                        }));
                    }
                    else
                    {
                        dbAccess.AddSql(string.Concat(new string[]
                        {
                            SqlTextCatalog.ResolveString(-486844851),
                            this.FromDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
                            SqlTextCatalog.ResolveString(-486802665),
                            this.ToDate.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture),
                            SqlTextCatalog.ResolveString(-486802687)
                        }));
                    }
                }
                // The OrderKey condition also switches its leading fragment on Mode == 0, in the
                // same way as the date range.
                if (this.OrderKey != DBNull.Value)
                {
                    if (this.Mode == 0)
                    {
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844817) + this.Owner.sqlFormatter.ToSql(this.OrderKey));
                    }
                    else
                    {
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844924) + this.Owner.sqlFormatter.ToSql(this.OrderKey));
                    }
                }
                // Sort keys are collected in the fixed order date, name, code, each joined through
                // Concatena with the same separator fragment. The sort fragment is added only when
                // at least one flag is set.
                StringBuilder stringBuilder = new StringBuilder();
                if (this.SortByDate)
                {
                    this.Owner.sqlFormatter.Concatena(ref stringBuilder, SqlTextCatalog.ResolveString(-486844895), SqlTextCatalog.ResolveString(-486844454), true, string.Empty);
                }
                if (this.SortByName)
                {
                    this.Owner.sqlFormatter.Concatena(ref stringBuilder, SqlTextCatalog.ResolveString(-486844473), SqlTextCatalog.ResolveString(-486844454), true, string.Empty);
                }
                if (this.SortByCode)
                {
                    this.Owner.sqlFormatter.Concatena(ref stringBuilder, SqlTextCatalog.ResolveString(-486844428), SqlTextCatalog.ResolveString(-486844454), true, string.Empty);
                }
                if (stringBuilder.ToString() != string.Empty)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844439) + stringBuilder.ToString() + SqlTextCatalog.ResolveString(-486819453));
                }
                // This closing fragment is always appended last, after the optional sort fragment.
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486844524));
                DataTable dataTable = dbAccess.SqlSelectDT();
                // b keeps the first-column Guid of the previous row. The first row is compared
                // with Guid.Empty, and the (Guid) cast throws if a row's first column is DBNull.
                Guid b = Guid.Empty;
                foreach (object obj in dataTable.Rows)
                {
                    DataRow dataRow = (DataRow)obj;
                    // A row is blanked only when its key equals the previous row's key and its
                    // flag column is a non-null true. For keys A, A, B with the second A flagged,
                    // only that second A row loses the eight column values below. Only
                    // neighbouring rows are compared, so the result depends on the query's sort
                    // order.
                    if (b == (Guid)dataRow[0] && dataRow[SqlTextCatalog.ResolveString(-486834401)] != DBNull.Value && (bool)dataRow[SqlTextCatalog.ResolveString(-486834401)])
                    {
                        dataRow[SqlTextCatalog.ResolveString(-486844500)] = DBNull.Value;
                        dataRow[SqlTextCatalog.ResolveString(-486842548)] = DBNull.Value;
                        dataRow[SqlTextCatalog.ResolveString(-486817097)] = DBNull.Value;
                        dataRow[SqlTextCatalog.ResolveString(-486844577)] = DBNull.Value;
                        dataRow[SqlTextCatalog.ResolveString(-486844600)] = DBNull.Value;
                        dataRow[SqlTextCatalog.ResolveString(-486844576)] = DBNull.Value;
                        dataRow[SqlTextCatalog.ResolveString(-486804437)] = DBNull.Value;
                        dataRow[SqlTextCatalog.ResolveString(-486808692)] = DBNull.Value;
                    }
                    // b is updated after the check, so every row is compared only with the row
                    // just before it.
                    b = (Guid)dataRow[0];
                }
                return dataTable;
            }
        }

        /// <summary>
        /// Runs a six-fragment query for one Id through the cached select and gives the result a
        /// fixed table name.
        /// </summary>
        private sealed class CachedEntityTable
        {
            public dbAccess Owner;
            public Guid Id;

            internal DataTable LoadCachedTable()
            {
                IDbAccess dbAccess = this.Owner.CreateSqlAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869730));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869715));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869514));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869357));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486869695));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486813529));
                // A single placeholder is filled with the formatted Id.
                dbAccess.FormatSql(new object[]
                {
                    this.Owner.sqlFormatter.ToSql(this.Id)
                });
                DataTable dataTable = dbAccess.SqlSelectDTCache();
                dataTable.TableName = SqlTextCatalog.ResolveString(-486869420);
                return dataTable;
            }
        }

        /// <summary>
        /// Reads one binary value for an Id, using Owner.BBDDAux as the first format argument.
        /// </summary>
        private sealed class BinaryDataLoader
        {
            public dbAccess Owner;
            public Guid Id;

            internal byte[] LoadBinaryData()
            {
                IDbAccess dbAccess = this.Owner.CreateSqlAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486916381));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486916857));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486916453));
                // BBDDAux is inserted as it stands, without ToSql, while Id is formatted by
                // sqlFormatter.
                dbAccess.FormatSql(new object[]
                {
                    this.Owner.BBDDAux,
                    this.Owner.sqlFormatter.ToSql(this.Id)
                });
                // Returns the first column of the first row cast to byte[]. An empty result throws
                // on Rows[0], and a DBNull value throws InvalidCastException.
                return (byte[])dbAccess.SqlSelectDT().Rows[0][0];
            }
        }
    }
}
