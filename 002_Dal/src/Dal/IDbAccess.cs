using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Dal
{
    public delegate void ProgresoEventHandler(object sender, int actual, int total, string mensaje);

    /// <summary>
    /// Acceso a una base de datos: SQL acumulado (AddSql/FormatSql), parámetros comunes (AddParam)
    /// y las operaciones que los consumen. Lo implementan SqlDbAccess, WSDbAccess, OleDbAccess y NexusDbAccess.
    /// </summary>
    public interface IDbAccess : IDisposable
    {
        bool SystemAccess { get; set; }
        /// <summary>Lo que ponen las sentencias en lugar de {prefijo} (el prefijo de las tablas).</summary>
        string Prefijo { get; set; }

        bool BeginTransaction();
        bool AbortTransaction();
        bool EndTransaction();
        DateTime GetDbCurrentTime();

        /// <summary>SQL acumulado hasta ahora.</summary>
        string Sql { get; }
        void AddSql(string Sql);
        void FormatSql(params object[] Valores);
        void ClearSql();
        void AddParam(string Nombre, object Valor);
        void AddParam(bool Condicion, string Nombre, object Valor);
        void AddParam(string Nombre, object Valor, SqlDbType Tipo);
        void AddSqlParameter(string Nombre, object Valor);
        void ClearParam();
        void Limpiar();

        object SqlOneField();
        object SqlOneField(string stSql);
        DataTable SqlSelectDT();
        DataTable SqlSelectDT(string stSql);
        DataTable SqlSelectDT(string stSql, int TimeOut, bool UsarCache);
        Task<DataTable> SqlSelectDTAsync();
        Task<DataTable> SqlSelectDTAsync(string stSql);
        DataTable SqlSelectDTCache();
        DataSet SqlSelectDS();
        DataSet SqlSelectDS(string stSql);
        Hashtable SqlSelectHashTable(string stSql);
        Hashtable SqlSelectHashTable(string stSql, int TimeOut, bool UsarCache);
        DataTable SqlExecReaderDT(Guid LdbId);
        DataSet SqlExecuteDS(string spName, bool ConParametros);

        int SqlInsert(string tbName);
        int SqlInsert(string tbName, bool ReturnIdentity);
        int SqlInsert(string tbName, List<string> tbFields, List<object> tbValues);
        int SqlInsert(string tbName, List<string> tbFields, List<object> tbValues, bool ReturnIdentity);
        void SqlInsertFields(DataRow Fila, params string[] Campos);
        int SqlUpdate(string tbName);
        int SqlUpdate(string tbName, string tbWhere);
        int SqlUpdate(string tbName, List<string> tbFields, List<object> tbValues, string tbWhere);
        int SqlUpdateInsert(string tbName, string tbWhere);
        int SqlDelete(string tbName);
        int SqlDelete(string tbName, string tbWhere);
        int SqlExecNonQuery();
        int SqlExecNonQuery(string stSql);
        bool ExistTable(string Table);

        int DataSetManager(DataSet ds, bool EliminaInexitentes);
        int DataTableManager(DataTable dt, bool EliminaInexitentes);
        DataTable GetCacheDataTable(string Clave);
        void AddCacheDataTable(string Clave, DataTable dt, bool Reemplazar);

        void AddParam(string Nombre);
        int SqlUpdate(string tbName, string tbSet, string tbWhere);
        int SqlExecute();
        DataSet SqlSelect(string stSql);
        int Max(string Table, string Field);
        bool IsNull(object Valor);
        DateTime ToSqlDateTimeNow();
        object SqlValor(string stSql, params object[] Valores);
        void SqlSelectInto(string tbName);
        int SqlInsertExec();
    }

    /// <summary>Valor que FormatSql pasa como parámetro de la sentencia en lugar de texto.</summary>
    public class DefPar
    {
        public object Valor;

        public DefPar(object Valor)
        {
            this.Valor = Valor;
        }
    }
}
