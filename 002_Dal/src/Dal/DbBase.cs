using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Dal
{
    /// <summary>
    /// Estado común de los accesos a datos: cadena de conexión, SQL acumulado, parámetros comunes,
    /// transacción, errores y caché de tablas.
    /// </summary>
    public class DbBase : IDisposable
    {
        public static bool _logError = true;
        public static bool _ExceptionError = true;
        private static readonly Dictionary<string, DataTable> cacheDataTables = new Dictionary<string, DataTable>();

        protected string strConn;
        protected bool inTransaction;
        protected string _lastError = string.Empty;
        protected StringBuilder spSql = new StringBuilder();
        protected List<string> spParamNamesComun = new List<string>();
        protected List<object> spParamValuesComun = new List<object>();
        protected Dictionary<string, SqlDbType> spParamTypes = new Dictionary<string, SqlDbType>();
        public bool AutoTrim = true;
        public bool SystemAccess { get; set; }
        public string Prefijo { get; set; } = string.Empty;

        protected string ConPrefijo(string stSql) => stSql.Replace("{prefijo}", Prefijo ?? string.Empty);

        /// <summary>La clave se busca en connectionStrings y appSettings; si no está, es la propia cadena.</summary>
        public DbBase(string CnnStrKey)
        {
            strConn = ConfigurationManager.ConnectionStrings[CnnStrKey]?.ConnectionString ?? ConfigurationManager.AppSettings[CnnStrKey] ?? CnnStrKey;
        }

        public DbBase(string CnnStrKey, string Catalog) : this(CnnStrKey)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = strConn };
            builder["Initial Catalog"] = Catalog;
            strConn = builder.ConnectionString;
        }

        private IDbAccess Db => (IDbAccess)this;

        public string Sql => spSql.ToString();

        public void AddSql(string Sql)
        {
            spSql.Append(Sql).Append(' ');
        }

        /// <summary>
        /// Sustituye los {n} y los ģn+1ĥ del SQL acumulado. Un DefPar pasa como parámetro @pfN; el
        /// resto se inserta tal cual (los valores ya vienen formateados para SQL).
        /// </summary>
        public void FormatSql(params object[] Valores)
        {
            var textos = new object[Valores.Length];
            for (int i = 0; i < Valores.Length; i++)
            {
                if (Valores[i] is DefPar par)
                {
                    AddParam("@pf" + i, par.Valor);
                    textos[i] = "@pf" + i;
                }
                else
                {
                    textos[i] = Valores[i];
                }
            }
            string sql = string.Format(ConPrefijo(spSql.ToString()), textos);
            for (int i = 0; i < textos.Length; i++) sql = sql.Replace("ģ" + (i + 1) + "ĥ", Convert.ToString(textos[i]));
            spSql.Clear().Append(sql);
        }

        public void ClearSql()
        {
            spSql.Clear();
        }

        public void AddParam(string Nombre, object Valor)
        {
            spParamNamesComun.Add(Nombre.TrimStart('@'));
            spParamValuesComun.Add(Valor ?? DBNull.Value);
        }

        /// <summary>Sin la condición, el valor "sin filtro" que espera el SQL por el prefijo del nombre: @L_/@I_ -1, @B_ 0, el resto NULL.</summary>
        public void AddParam(bool Condicion, string Nombre, object Valor)
        {
            string prefijo = Nombre.TrimStart('@');
            prefijo = prefijo.Length > 1 && prefijo[1] == '_' ? prefijo.Substring(0, 2) : string.Empty;
            object sinFiltro = prefijo == "L_" || prefijo == "I_" ? -1 : prefijo == "B_" ? (object)false : DBNull.Value;
            AddParam(Nombre, Condicion ? Valor : sinFiltro);
        }

        public void AddParam(string Nombre, object Valor, SqlDbType Tipo)
        {
            AddParam(Nombre, Valor);
            spParamTypes[Nombre.TrimStart('@')] = Tipo;
        }

        public void AddSqlParameter(string Nombre, object Valor)
        {
            AddParam(Nombre, Valor);
        }

        public void ClearParam()
        {
            spParamNamesComun = new List<string>();
            spParamValuesComun = new List<object>();
            spParamTypes.Clear();
        }

        /// <summary>Deja el acceso sin SQL ni parámetros pendientes.</summary>
        public void Limpiar()
        {
            ClearSql();
            ClearParam();
        }

        /// <summary>Prefijo del marcador de un valor en una sentencia con parámetros posicionales.</summary>
        protected string AddValor(object Valor)
        {
            return "@";
        }

        public DataTable SqlSelectDT(string stSql, int TimeOut, bool UsarCache)
        {
            if (!UsarCache) return Db.SqlSelectDT(stSql);
            DataTable dt = GetCacheDataTable(stSql);
            if (dt == null)
            {
                dt = Db.SqlSelectDT(stSql);
                if (dt != null) AddCacheDataTable(stSql, dt.Copy(), true);
            }
            return dt;
        }

        public Task<DataTable> SqlSelectDTAsync()
        {
            string sql = spSql.ToString();
            ClearSql();
            return SqlSelectDTAsync(sql);
        }

        public Task<DataTable> SqlSelectDTAsync(string stSql)
        {
            return Task.Run(() => Db.SqlSelectDT(stSql));
        }

        /// <summary>Como SqlSelectDT, pero guarda el resultado por su texto SQL y lo reutiliza.</summary>
        public DataTable SqlSelectDTCache()
        {
            string sql = spSql.ToString();
            ClearSql();
            return SqlSelectDT(sql, 0, true);
        }

        public Hashtable SqlSelectHashTable(string stSql)
        {
            return SqlSelectHashTable(stSql, 0, false);
        }

        /// <summary>Primera fila como tabla hash columna → valor; sin SQL, una tabla vacía.</summary>
        public Hashtable SqlSelectHashTable(string stSql, int TimeOut, bool UsarCache)
        {
            var ht = new Hashtable();
            if (string.IsNullOrEmpty(stSql)) return ht;
            DataTable dt = SqlSelectDT(stSql, TimeOut, UsarCache);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataColumn col in dt.Columns) ht[col.ColumnName] = dt.Rows[0][col];
            }
            return ht;
        }

        public virtual DataTable SqlExecReaderDT(Guid LdbId)
        {
            AddParam("LdbId", LdbId);
            return Db.SqlSelectDT();
        }

        public virtual DataSet SqlExecuteDS(string spName, bool ConParametros)
        {
            var sql = new StringBuilder("EXEC " + spName);
            if (ConParametros)
            {
                sql.Append(' ').Append(string.Join(", ", spParamNamesComun.Select(n => "@" + n + " = @" + n)));
            }
            return Db.SqlSelectDS(sql.ToString());
        }

        /// <summary>Añade los campos de la fila a los parámetros pendientes de SqlInsertExec.</summary>
        public void SqlInsertFields(DataRow Fila, params string[] Campos)
        {
            foreach (string campo in Campos)
            {
                AddCampo(Db, Fila, Fila.Table.Columns[campo]);
            }
        }

        /// <summary>Valor de la columna como parámetro; un NULL de una columna byte[] va como varbinary.</summary>
        protected static void AddCampo(IDbAccess db, DataRow Fila, DataColumn Columna)
        {
            if (Columna.DataType == typeof(byte[]) && Fila[Columna] is DBNull) db.AddParam(Columna.ColumnName, DBNull.Value, SqlDbType.VarBinary);
            else db.AddParam(Columna.ColumnName, Fila[Columna]);
        }

        /// <summary>Saca de los pendientes los parámetros que nombra la sentencia; los demás siguen pendientes.</summary>
        protected List<(string Nombre, object Valor, SqlDbType? Tipo)> TomarParams(string stSql)
        {
            var tomados = new List<(string Nombre, object Valor, SqlDbType? Tipo)>();
            for (int i = 0; i < spParamNamesComun.Count;)
            {
                string nombre = spParamNamesComun[i];
                if (!Regex.IsMatch(stSql, "@" + Regex.Escape(nombre) + @"(?![\w@#$])", RegexOptions.IgnoreCase))
                {
                    i++;
                    continue;
                }
                tomados.Add((nombre, spParamValuesComun[i], spParamTypes.TryGetValue(nombre, out SqlDbType tipo) ? tipo : (SqlDbType?)null));
                spParamNamesComun.RemoveAt(i);
                spParamValuesComun.RemoveAt(i);
            }
            foreach (var p in tomados) spParamTypes.Remove(p.Nombre);
            return tomados;
        }

        /// <summary>La condición puede traer ya la palabra WHERE (PassPolicy la pasa así).</summary>
        protected static string ConWhere(string tbWhere)
        {
            return tbWhere.TrimStart().StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase) ? " " + tbWhere : " WHERE " + tbWhere;
        }

        public DataTable GetCacheDataTable(string Clave)
        {
            lock (cacheDataTables)
            {
                return cacheDataTables.TryGetValue(Clave, out DataTable dt) ? dt.Copy() : null;
            }
        }

        public void AddCacheDataTable(string Clave, DataTable dt, bool Reemplazar)
        {
            lock (cacheDataTables)
            {
                if (Reemplazar || !cacheDataTables.ContainsKey(Clave)) cacheDataTables[Clave] = dt;
            }
        }

        /// <summary>Parámetro sin valor (NULL).</summary>
        public void AddParam(string Nombre)
        {
            AddParam(Nombre, DBNull.Value);
        }

        /// <summary>
        /// UPDATE tbName SET tbSet WHERE tbWhere, con los parámetros comunes. Si tbSet es un nombre sin asignación y
        /// tbWhere la lista de argumentos entre paréntesis, ejecuta ese procedimiento con esos argumentos.
        /// </summary>
        public int SqlUpdate(string tbName, string tbSet, string tbWhere)
        {
            string argumentos = tbWhere.Trim();
            if (!tbSet.Contains("=") && argumentos.StartsWith("(") && argumentos.EndsWith(")"))
                return Db.SqlExecNonQuery("EXEC " + tbSet.Trim() + " " + argumentos.Substring(1, argumentos.Length - 2));
            return Db.SqlExecNonQuery("UPDATE " + tbName + " SET " + tbSet + (tbWhere == string.Empty ? string.Empty : " WHERE " + tbWhere));
        }

        public int SqlExecute() => Db.SqlExecNonQuery();

        public DataSet SqlSelect(string stSql) => Db.SqlSelectDS(stSql);

        public int Max(string Table, string Field)
        {
            return Convert.ToInt32(Db.SqlOneField("SELECT ISNULL(MAX(" + Field + "), 0) FROM " + Table));
        }

        public bool IsNull(object Valor) => Valor == null || Valor is DBNull;

        public DateTime ToSqlDateTimeNow() => Db.GetDbCurrentTime();

        /// <summary>Primer campo de stSql; los {n} reciben los valores como parámetros.</summary>
        public object SqlValor(string stSql, params object[] Valores)
        {
            AddSql(stSql);
            FormatSql(Valores.Select(v => (object)new DefPar(v)).ToArray());
            return Db.SqlOneField();
        }

        private string intoTabla;
        private DataRow intoFila;

        /// <summary>Fija la tabla de SqlInsertExec y lee, si hay SQL pendiente, la fila que se actualizará.</summary>
        public void SqlSelectInto(string tbName)
        {
            intoTabla = tbName;
            DataTable dt = spSql.Length > 0 ? Db.SqlSelectDT() : null;
            intoFila = dt != null && dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>Inserta en la tabla de SqlSelectInto, o actualiza la fila leída por su primera columna.</summary>
        public int SqlInsertExec()
        {
            if (intoFila == null) return Db.SqlInsert(intoTabla);
            string clave = intoFila.Table.Columns[0].ColumnName;
            if (!spParamNamesComun.Contains(clave)) AddParam(clave, intoFila[0]);
            return Db.SqlUpdate(intoTabla, "[" + clave + "] = @" + clave);
        }

        public static void ClearCacheDataTables()
        {
            lock (cacheDataTables) cacheDataTables.Clear();
        }

        protected void TrimData(DataTable dt)
        {
            if (dt == null) return;
            foreach (DataRow row in dt.Rows)
            {
                foreach (DataColumn col in dt.Columns)
                {
                    if (col.DataType == typeof(string) && !col.ReadOnly && row[col] is string s) row[col] = s.TrimEnd();
                }
            }
        }

        protected void WriteLogError(int Origen)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "Dal.log"), DateTime.Now.ToString("s") + " [" + Origen + "] " + _lastError + Environment.NewLine);
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Graba cada tabla del DataSet: actualiza por la primera columna (clave) o inserta si no
        /// existe. Con EliminaInexitentes borra de la base las claves que no vienen en la tabla.
        /// </summary>
        protected int ExecDataSetManager(IDbAccess db, DataSet ds, bool EliminaInexitentes)
        {
            int total = 0;
            foreach (DataTable dt in ds.Tables)
            {
                total += ExecDataTableManager(db, dt, EliminaInexitentes);
            }
            return total;
        }

        protected int ExecDataTableManager(IDbAccess db, DataTable dt, bool EliminaInexitentes)
        {
            if (dt.Columns.Count == 0) return 0;
            string clave = dt.Columns[0].ColumnName;
            int total = 0;
            var claves = new HashSet<string>();
            foreach (DataRow row in dt.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                claves.Add(row[0].ToString());
                foreach (DataColumn col in dt.Columns)
                {
                    AddCampo(db, row, col);
                }
                total += Math.Max(0, db.SqlUpdateInsert(dt.TableName, "[" + clave + "] = @" + clave));
            }
            if (EliminaInexitentes)
            {
                DataTable existentes = db.SqlSelectDT("SELECT [" + clave + "] FROM " + dt.TableName);
                foreach (DataRow row in existentes.Rows)
                {
                    if (claves.Contains(row[0].ToString())) continue;
                    db.AddParam(clave, row[0]);
                    total += Math.Max(0, db.SqlDelete(dt.TableName, "[" + clave + "] = @" + clave));
                    db.ClearParam();
                }
            }
            return total;
        }

        public static string GetMD5(byte[] Datos)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Datos).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>MD5 (hexadecimal) del contenido del fichero.</summary>
        public static string GetMD5(string Fichero)
        {
            return GetMD5(File.ReadAllBytes(Fichero));
        }

        /// <summary>Huella de los datos de una fila, sin las columnas que empiezan por Excluir.</summary>
        public static string GetHash(DataRow Fila, string Excluir)
        {
            var sb = new StringBuilder();
            foreach (DataColumn col in Fila.Table.Columns)
            {
                if (Excluir != string.Empty && col.ColumnName.StartsWith(Excluir)) continue;
                object v = Fila.RowState == DataRowState.Deleted ? Fila[col, DataRowVersion.Original] : Fila[col];
                sb.Append(v is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)).Append('\u001f');
            }
            return GetMD5(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>Huella de todas las filas de la tabla.</summary>
        public static string GetHash(DataTable dt)
        {
            return GetMD5(Encoding.UTF8.GetBytes(string.Concat(dt.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Select(r => GetHash(r, string.Empty)))));
        }

        /// <summary>Huella de todas las filas de todas las tablas; con Esquema incluye los nombres de columna.</summary>
        public static string GetHash(DataSet ds, string Excluir, bool Esquema)
        {
            var sb = new StringBuilder();
            foreach (DataTable dt in ds.Tables)
            {
                sb.Append(dt.TableName).Append('\u001e');
                if (Esquema) sb.Append(string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName))).Append('\u001e');
                foreach (DataRow row in dt.Rows)
                {
                    if (row.RowState != DataRowState.Deleted) sb.Append(GetHash(row, Excluir));
                }
            }
            return GetMD5(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Quita de cada tabla las columnas cuyo prefijo (las 3 primeras letras) no es el de la
        /// primera columna: son campos de tablas unidas que no se graban en esta.
        /// </summary>
        public static void QuitarCamposDiferentePrefijo(DataSet ds)
        {
            foreach (DataTable dt in ds.Tables)
                QuitarCamposDiferentePrefijo(dt);
        }

        public static void QuitarCamposDiferentePrefijo(DataTable dt)
        {
            if (dt.Columns.Count == 0 || dt.Columns[0].ColumnName.Length < 3) return;
            string prefijo = dt.Columns[0].ColumnName.Substring(0, 3);
            foreach (DataColumn col in dt.Columns.Cast<DataColumn>().ToList())
            {
                if (!col.ColumnName.StartsWith(prefijo) && !dt.PrimaryKey.Contains(col)) dt.Columns.Remove(col);
            }
        }

        public virtual void Dispose()
        {
            ClearSql();
            ClearParam();
        }
    }
}
