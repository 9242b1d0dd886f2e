/*
 * Runs database work on the thread pool through Task.Run so callers can await it without blocking.
 * Some wrappers call a synchronous NoAsync counterpart. Others copy their arguments into a small
 * helper object on the calling thread, then run that object's method in the background. The rest
 * build SQL inline on a fresh IDbAccess from CreaDbAccess(false) by appending SqlTextCatalog
 * fragments in order, then read the result with SqlSelectDT. Most wrappers hand exceptions to
 * ExcepcionesDespachador.Despacha and then throw a new Exception with an empty message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Drawing;
using System.Management;
using System.Threading.Tasks;
using Dal;
using Newtonsoft.Json.Linq;

namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>
        /// Has no try/catch, so exceptions from GetTasaSeccionesNoAsync reach the caller unchanged
        /// when the task is awaited.
        /// </summary>
        public async Task<DataTable> GetTasaSeccionesAsync(Guid cliId)
        {
            return await Task.Run(() => { return GetTasaSeccionesNoAsync(cliId); });
        }
        /// <summary>
        /// porFechaSalida defaults to false and is passed through untouched, with both Guid lists,
        /// to DiarioNoAsync.
        /// </summary>
        public async Task<DataTable> DiarioAsync(List<Guid> secIdsHab, List<Guid> secIdsDes, DateTime fechaIni, DateTime fechaFin, bool porFechaSalida = false)
        {
            return await Task.Run(() => { return DiarioNoAsync(secIdsHab, secIdsDes, fechaIni, fechaFin, porFechaSalida); });
        }

        public async Task<DataTable> GetCategoriasAsync()
        {
            // The await sits inside the try, so exceptions thrown on the background thread are
            // caught here and not left in an unobserved task.
            try
            {
                return await Task.Run(() =>
                {
                    return GetCategoriasNoAsync();
                });
            }
            catch (Exception ex)
            {
                // Despacha gets the original exception; the caller only receives a new Exception
                // whose message is empty.
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Stores a company image keyed by type and company, inserting a row the first time and
        /// updating it afterwards.
        /// </summary>
        public async Task SalvaImagenEmpresaAsync(byte[] data, string tipo, Guid empresa)
        {
            await Task.Run(() =>
            {
                // A fresh accessor is created for each call, so the parameters added below belong
                // only to this insert or update.
                IDbAccess dba = CreaDbAccess(false);
                // The image is decoded only to read its size and is disposed at once. If either
                // side exceeds 1920 the bytes are shrunk with 1920 as the limit: a 2400x1200 image
                // is shrunk, while a 1920x1080 one is kept as is.
                using (Image Img = ImageTools.LoadImage(data))
                    if (Img.Height > 1920 || Img.Width > 1920)
                        data = ImageTools.ShrinkImage(data, 1920);

                // The existing empLogo key for this type and company is read before any parameter
                // is added; a null result means no row exists yet.
                object oId = dba.SqlOneField("SELECT empLogo FROM " + BBDDAux + "ConfigUsuarios WHERE empTipoImagen = " + sqlFormatter.ToSql(tipo) + " AND empEId = " + sqlFormatter.ToSql((object)empresa));
                dba.AddParam("@empTipoImagen", tipo);
                dba.AddParam("@empEId", empresa);
                dba.AddParam("@empImgOrg", data);
                // The thumbnail and the MD5 checksum are both computed from data after any resize,
                // so they match the stored original.
                dba.AddParam("@empImgThumb", ImageTools.ShrinkImage(data));
                dba.AddParam("@empChk", Dal.DbBase.GetMD5(data));
                // With no existing row a new Guid becomes the key and a row is inserted; otherwise
                // the same parameters update the row whose empLogo matches.
                if (oId == null)
                {
                    dba.AddParam("@empLogo", Guid.NewGuid());
                    dba.SqlInsert(BBDDAux + "ConfigUsuarios");
                }
                else
                {
                    // The cast assumes the field read above holds a Guid; the existing key is
                    // kept.
                    dba.SqlUpdate(BBDDAux + "ConfigUsuarios", "empLogo = " + sqlFormatter.ToSql((object)(Guid)oId));
                }
            });
        }

        public async Task<DataTable> GetSelectTableAsync(bool includeAll, bool includeEmptyRow, bool includeInactive)
        {
            // The flags are captured before Task.Run, so the background work sees the values from
            // the time of the call.
            SelectWithEmptyRowContext context = new SelectWithEmptyRowContext { Owner = this, IncludeAll = includeAll, IncludeEmptyRow = includeEmptyRow, IncludeInactive = includeInactive };
            try
            {
                return await Task.Run(() => context.BuildSelectTable());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Builds paged SQL by appending catalog fragments in a fixed order, with limit appended as
        /// plain digits.
        /// </summary>
        public async Task<DataTable> GetPagedListAsync(int limit, int filterId)
        {
            return await Task.Run(() =>
            {
                IDbAccess dba = CreaDbAccess(false);
                dba.AddSql(SqlTextCatalog.ResolveString(-486879321));
                dba.AddSql(SqlTextCatalog.ResolveString(-486879447));
                dba.AddSql(SqlTextCatalog.ResolveString(-486883133));
                dba.AddSql(SqlTextCatalog.ResolveString(-486883174));
                dba.AddSql(SqlTextCatalog.ResolveString(-486883246) + limit.ToString());
                // A negative filterId leaves out the filter clause: -1 adds nothing, while 5
                // appends the fragment followed by "5".
                if (filterId >= 0)
                    dba.AddSql(SqlTextCatalog.ResolveString(-486883207) + filterId.ToString());
                dba.AddSql(SqlTextCatalog.ResolveString(-486836068));
                // Unlike the wrappers that use helper objects, this one has no try/catch, so
                // database errors reach the awaiting caller directly.
                return dba.SqlSelectDT();
            });
        }

        public async Task<DataTable> GetRowMergeAsync(Guid entityId, string search, Guid parentId)
        {
            // The loader holds the search text and both ids; the query itself runs inside Load on
            // the background thread.
            RowMergeLoader loader = new RowMergeLoader { Owner = this, EntityId = entityId, Search = search, ParentId = parentId };
            try
            {
                return await Task.Run(() => loader.Load());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetFilteredAsync(object firstFilter, object secondFilter, object thirdFilter, object fourthFilter, object fifthFilter, int statusCode, List<string> extraConditions, string trailingSql)
        {
            FilteredQueryBuilder builder = new FilteredQueryBuilder
            {
                Owner = this,
                FirstFilter = firstFilter,
                SecondFilter = secondFilter,
                ThirdFilter = thirdFilter,
                FourthFilter = fourthFilter,
                FifthFilter = fifthFilter,
                StatusCode = statusCode,
                ExtraConditions = extraConditions,
                TrailingSql = trailingSql
            };
            try
            {
                return await Task.Run(() => builder.BuildFilteredQuery());
            }
            catch (Exception ex)
            {
                // This wrapper rethrows the caught exception itself instead of passing it to
                // Despacha like its siblings.
                throw ex;
            }
        }

        public async Task<DataTable> ProcessGroupsAsync(bool isActive, bool includeAll, bool recursive, bool flag, Guid scopeId, Guid userId, int depth)
        {
            // The parameter names differ from the property names: scopeId goes to SchoolId, userId
            // to TeacherId and depth to Page.
            FilteredTableQuery3 query = new FilteredTableQuery3
            {
                Owner = this,
                FilterOne = isActive,
                FilterTwo = includeAll,
                FilterThree = recursive,
                FilterFour = flag,
                SchoolId = scopeId,
                TeacherId = userId,
                Page = depth
            };
            try
            {
                return await Task.Run(() => query.LoadFiltered());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetDistinctRowsAsync(Guid id, List<string> names, object value, bool includeSelected)
        {
            // Names is the caller's list object, held by reference.
            DistinctRowsQuery2 query = new DistinctRowsQuery2 { Owner = this, Id = id, Names = names, Value = value, IncludeSelected = includeSelected };
            try
            {
                return await Task.Run(() => query.SelectDistinctRows());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        public async Task SaveFormationAsync(List<string> names)
        {
            // The saver gets the same list instance that the caller passed in.
            FormationSaver saver = new FormationSaver { Owner = this, Names = names };
            try
            {
                await Task.Run(() => saver.SaveFormation());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetTableByIdAsync(Guid id)
        {
            return await Task.Run(() =>
            {
                IDbAccess dba = CreaDbAccess(false);
                // FormatSql fills the placeholders in the catalog text with the id after
                // sqlFormatter.ToSql formats it.
                dba.AddSql(SqlTextCatalog.ResolveString(-486852848));
                dba.FormatSql(new object[] { sqlFormatter.ToSql((object)id) });
                return dba.SqlSelectDT();
            });
        }

        /// <summary>
        /// Returns a report table with an extra row inserted at position 0 whose flag column says
        /// which row starts selected.
        /// </summary>
        public async Task<DataTable> GetClientReportAsync(bool showAll, string code, bool isDefaultSelected)
        {
            return await Task.Run(() =>
            {
                IDbAccess dba = CreaDbAccess(false);
                dba.AddSql(SqlTextCatalog.ResolveString(-486896944));
                dba.AddSql(SqlTextCatalog.ResolveString(-486896987));
                dba.AddSql(SqlTextCatalog.ResolveString(-486897083));
                // When showAll is set, one more fragment is added before the code filter and one
                // after it. The second uses the instance's SecIdSeleccionada.
                if (showAll)
                    dba.AddSql(SqlTextCatalog.ResolveString(-486897036));
                dba.AddSql(SqlTextCatalog.ResolveString(-486897089) + sqlFormatter.ToSql(code));
                if (showAll)
                    dba.AddSql(SqlTextCatalog.ResolveString(-486896693) + sqlFormatter.ToSql((object)SecIdSeleccionada));
                dba.AddSql(SqlTextCatalog.ResolveString(-486896643));
                DataTable table = dba.SqlSelectDT();
                // An empty result still gets one row, flagged true, so the table never comes back
                // empty. Otherwise the inserted row is flagged !isDefaultSelected, and the first
                // data row is set true only when isDefaultSelected is true. For example, 3 rows
                // with isDefaultSelected false give 4 rows, with the new row 0 flagged true.
                if (table.Rows.Count == 0)
                {
                    DataRow row = table.NewRow();
                    // Column names and the fixed row text come from the catalog; columns not set
                    // in the new row stay DBNull.
                    row[SqlTextCatalog.ResolveString(-486853940)] = SqlTextCatalog.ResolveString(-486896765);
                    row[SqlTextCatalog.ResolveString(-486807085)] = true;
                    table.Rows.InsertAt(row, 0);
                }
                else
                {
                    if (isDefaultSelected)
                        table.Rows[0][SqlTextCatalog.ResolveString(-486807085)] = true;
                    DataRow row = table.NewRow();
                    row[SqlTextCatalog.ResolveString(-486853940)] = SqlTextCatalog.ResolveString(-486896708);
                    row[SqlTextCatalog.ResolveString(-486807085)] = !isDefaultSelected;
                    table.Rows.InsertAt(row, 0);
                }
                return table;
            });
        }

        public async Task<DataTable> GetIndexedTableAsync(int index)
        {
            return await Task.Run(() =>
            {
                IDbAccess dba = CreaDbAccess(false);
                dba.AddSql(SqlTextCatalog.ResolveString(-486882336));
                dba.AddSql(SqlTextCatalog.ResolveString(-486869514));
                // As in the paged list, a negative index skips the extra clause and a non-negative
                // one is appended as digits.
                if (index >= 0)
                    dba.AddSql(SqlTextCatalog.ResolveString(-486882431) + index.ToString());
                dba.AddSql(SqlTextCatalog.ResolveString(-486813529));
                return dba.SqlSelectDT();
            });
        }

        public async Task<DateTime> GetMinDateAsync(Guid firstId, Guid secondId)
        {
            return await Task.Run(() =>
            {
                IDbAccess dba = CreaDbAccess(false);
                dba.AddSql(SqlTextCatalog.ResolveString(-486918982));
                // Both ids fill the catalog text's placeholders in order, first then second.
                dba.FormatSql(new object[] { sqlFormatter.ToSql((object)firstId), sqlFormatter.ToSql((object)secondId) });
                object value = dba.SqlOneField();
                // A null or DBNull result returns SqlDateTime.MinValue (1753-01-01), so callers
                // always get a date that SQL Server can store.
                if (!sqlFormatter.IsNull(value))
                    return (DateTime)value;
                return SqlDateTime.MinValue.Value;
            });
        }

        public async Task<DataTable> GetDateRangeTableAsync(DateTime startDate, DateTime endDate, object filterValue, object extraFilterValue, object optionalFilterValue)
        {
            // Three untyped filter values are passed to the builder as they are; how each one is
            // applied is up to BuildDateRangeTable.
            DateRangeQueryBuilder builder = new DateRangeQueryBuilder
            {
                Owner = this,
                StartDate = startDate,
                EndDate = endDate,
                FilterValue = filterValue,
                ExtraFilterValue = extraFilterValue,
                OptionalFilterValue = optionalFilterValue
            };
            try
            {
                return await Task.Run(() => builder.BuildDateRangeTable());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        public async Task<string> JoinNotesAsync(string firstValue, string secondValue, string thirdValue)
        {
            ConcatenatedLinesQuery query = new ConcatenatedLinesQuery { FirstValue = firstValue, SecondValue = secondValue, ThirdValue = thirdValue, Owner = this };
            try
            {
                // Returns the string that JoinNotes builds from the three input values.
                return await Task.Run(() => query.JoinNotes());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> SelectByDateAsync(DateTime date)
        {
            // Only the date is captured; the query runs in SelectByDate on the thread pool.
            DateTableQuery query = new DateTableQuery { Owner = this, Date = date };
            try
            {
                return await Task.Run(() => query.SelectByDate());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetFlagTableAsync(bool flag)
        {
            // The bool argument is stored as IncludeExtra before LoadCachedResults runs in the
            // background.
            BoolLoadContext query = new BoolLoadContext { Owner = this, IncludeExtra = flag };
            try
            {
                return await Task.Run(() => query.LoadCachedResults());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty);
            }
        }

        private sealed partial class ModeTableLoader
        {
            /// <summary>
            /// Owner links the loader to a dbAccess instance; the other fields are its inputs and
            /// stay null until they are assigned.
            /// </summary>
            public dbAccess Owner;
            public string Mode;
            public object FirstFilter;
            public object SecondFilter;
            public DataTable SourceTable;
        }
    }
}
