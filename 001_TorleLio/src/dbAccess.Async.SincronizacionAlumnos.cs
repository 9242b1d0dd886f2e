// es la clase para manejo de las conexiones a la base de datos

using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Management;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Serialization;
using System.Collections.Generic;
using Dal;
namespace TorleLio {
    public partial class dbAccess {
        /// <summary>
        /// Packs the arguments into a BinaryFieldQuery with Owner set to this instance and runs its
        /// ReadBytes on the thread pool, so the blocking read happens off the caller's thread. Any
        /// failure goes to ExcepcionesDespachador.Despacha, and the caller then gets a new
        /// Exception with an empty message instead of the original one.
        /// </summary>
        private async Task<byte[]> GetBinaryFieldAsync(bool useAlternate, string name, Guid identifier) {
            BinaryFieldQuery query = new BinaryFieldQuery { Owner = this, UseAlternate = useAlternate, Name = name, Identifier = identifier };
            try { return await Task.Run<byte[]>(query.ReadBytes); }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }
        /// <summary>
        /// Same pattern as GetBinaryFieldAsync: the query object carries the flags, filter and
        /// Guid, and LoadFilteredByGuid runs inside Task.Run.
        /// </summary>
        private async Task<DataTable> GetFilteredTableByGuidAsync(bool includeA, bool includeB, string filter, Guid id) {
            GuidFilteredTableQuery query = new GuidFilteredTableQuery { Owner = this, IncludeA = includeA, IncludeB = includeB, Filter = filter, Id = id };
            try { return await Task.Run<DataTable>(query.LoadFilteredByGuid); }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }
        /// <summary>
        /// Same pattern: the table goes into CountArgs, and the count returned by UpdateRows
        /// becomes the task's result.
        /// </summary>
        private async Task<int> UpdateRowsAsync(DataTable rows) {
            CountArgs args = new CountArgs { Owner = this, Rows = rows };
            try { return await Task.Run<int>(args.UpdateRows); }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }
        private async Task<DataTable> GetTableByIdAsync(bool flag, Guid id) {
            TableByIdArgs args = new TableByIdArgs { Owner = this, Flag = flag, Id = id };
            try { return await Task.Run<DataTable>(args.LoadTable); }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }
        /// <summary>
        /// Same pattern: all eight arguments are copied into FilterArgs, and LoadRelaciones runs on
        /// the thread pool. Kind and the values are passed through untouched.
        /// </summary>
        private async Task<DataTable> GetRelacionesAsync(int kind, object firstValue, object secondValue, object thirdValue, string firstText, string secondText, string thirdText, string fourthText) {
            FilterArgs args = new FilterArgs { Owner = this, Kind = kind, FirstValue = firstValue, SecondValue = secondValue, ThirdValue = thirdValue, FirstText = firstText, SecondText = secondText, ThirdText = thirdText, FourthText = fourthText };
            try { return await Task.Run<DataTable>(args.LoadRelaciones); }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }
        /// <summary>
        /// Reads the student list first, then loads a target table whose schema the new rows come
        /// from, fills one row per student and hands the whole table to DataTableManager in a
        /// single call.
        /// </summary>
        private async Task SyncStudentsAsync() {
            IDbAccess db = GetDbAccess(false);
            DataTable students = await new TuAutoescuelaReader(this).ListaAlumnos();
            // The rows are created with table.NewRow(), so this table must expose every column
            // written in the loop below.
            DataTable table = await getTable(SqlTextCatalog.ResolveString(-486828172), Guid.Empty, string.Empty, string.Empty);
            foreach (DataRow student in students.Rows) {
                DataRow row = table.NewRow();
                // The same student field feeds two columns: its integer value converted with
                // IntToGuid, and the plain integer on the next line. ToInt is given 0 as its
                // fallback argument.
                row[SqlTextCatalog.ResolveString(-486828184)] = sqlFormatter.IntToGuid(sqlFormatter.ToInt(student[SqlTextCatalog.ResolveString(-486832910)], 0));
                row[SqlTextCatalog.ResolveString(-486828268)] = sqlFormatter.ToInt(student[SqlTextCatalog.ResolveString(-486832910)], 0);
                row[SqlTextCatalog.ResolveString(-486828237)] = true;
                // This flag is true only when the student field's text equals the catalog string
                // exactly. Any other text, including an empty value, gives false.
                row[SqlTextCatalog.ResolveString(-486828253)] = student[SqlTextCatalog.ResolveString(-486830004)].ToString() == SqlTextCatalog.ResolveString(-486824912);
                row[SqlTextCatalog.ResolveString(-486807341)] = false;
                // Negative values are clamped to 0. For example, -3 stores 0 and 5 stores 5.
                row[SqlTextCatalog.ResolveString(-486807356)] = sqlFormatter.ToInt(student[SqlTextCatalog.ResolveString(-486828223)], 0) < 0 ? 0 : sqlFormatter.ToInt(student[SqlTextCatalog.ResolveString(-486828223)], 0);
                // When this field matches, a set flag from the earlier comparison moves to the
                // other flag column, which was initialised to false. The count column is then
                // overwritten from a different field, and that value is not clamped.
                if (student[SqlTextCatalog.ResolveString(-486807306)].ToString() == SqlTextCatalog.ResolveString(-486807322)) {
                    if ((bool)row[SqlTextCatalog.ResolveString(-486828253)]) {
                        row[SqlTextCatalog.ResolveString(-486807341)] = true;
                        row[SqlTextCatalog.ResolveString(-486828253)] = false;
                    }
                    row[SqlTextCatalog.ResolveString(-486807356)] = sqlFormatter.ToInt(student[SqlTextCatalog.ResolveString(-486807406)], 0);
                }
                table.Rows.Add(row);
            }
            // Writes the filled table through the IDbAccess obtained at the start, passing true as
            // its second argument.
            db.DataTableManager(table, true);
        }

        /// <summary>
        /// Holds the owner and a list of names so that setFraImpresaAsync can be called with them
        /// from SaveFormation.
        /// </summary>
        private sealed class FormationSaver {
            public dbAccess Owner;
            public List<string> Names;
            internal void SaveFormation() {
                Owner.setFraImpresaAsync(Names);
            }
        }

        private sealed class RelationsLoadClosure {
            public dbAccess Owner;
            public Guid Id;
            internal DataTable BuildTable() {
                IDbAccess db = Owner.GetDbAccess(false);
                db.AddSql(SqlTextCatalog.ResolveString(-486838317));
                // Supplies Id, converted with ToSql, as the single format argument. It applies to
                // the SQL added on the line before, so AddSql must come first.
                db.FormatSql(new object[] { Owner.sqlFormatter.ToSql(Id) });
                DataTable table = db.SqlSelectDT();
                // The result is renamed after loading, so callers find it under this fixed table
                // name.
                table.TableName = SqlTextCatalog.ResolveString(-486838519);
                return table;
            }
        }

        private sealed class CachedTableLoader3 {
            public dbAccess Owner;
            public bool IncludeEmpty;
            internal DataTable BuildCachedTable() {
                IDbAccess db = Owner.GetDbAccess(false);
                db.AddSql(SqlTextCatalog.ResolveString(-486895401));
                // The extra clause is added only when IncludeEmpty is set, and it is placed
                // between the first fragment and the closing fragments.
                if (IncludeEmpty) {
                    db.AddSql(SqlTextCatalog.ResolveString(-486891962));
                }
                db.AddSql(SqlTextCatalog.ResolveString(-486891587));
                db.AddSql(SqlTextCatalog.ResolveString(-486891686));
                // Reads through SqlSelectDTCache instead of SqlSelectDT.
                DataTable table = db.SqlSelectDTCache();
                if (IncludeEmpty) {
                    // Inserts a blank row at index 0, ahead of every row the query returned, and
                    // fills it with 0, a fixed text and true.
                    table.Rows.InsertAt(table.NewRow(), 0);
                    DataRow row = table.Rows[0];
                    row[SqlTextCatalog.ResolveString(-486891664)] = 0;
                    row[SqlTextCatalog.ResolveString(-486853940)] = SqlTextCatalog.ResolveString(-486891652);
                    row[SqlTextCatalog.ResolveString(-486891760)] = true;
                }
                return table;
            }
        }

        private sealed class IdTableArgs {
            public dbAccess Owner;
            public int Top;
            internal DataTable BuildRecentRows() {
                IDbAccess db = Owner.GetDbAccess(false);
                db.AddSql(SqlTextCatalog.ResolveString(-486882343));
                db.AddSql(SqlTextCatalog.ResolveString(-486878000));
                // A negative Top skips the limit clause. For example, Top = 10 appends the
                // fragment followed by "10", while Top = -1 appends nothing.
                if (Top >= 0) {
                    db.AddSql(SqlTextCatalog.ResolveString(-486878006) + Top.ToString());
                }
                db.AddSql(SqlTextCatalog.ResolveString(-486877983));
                return db.SqlSelectDT();
            }
        }
    }
}
