using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dal;

namespace TorleLio.Utils
{
    /// <summary>
    /// Ejecuta scripts en modo SQLCMD (Dal.SqlCmdMode) y devuelve los errores como excepciones.
    /// </summary>
    public class ExecuteSqlCmdMode
    {
        private readonly SqlCmdMode sqlCmdMode;

        public ExecuteSqlCmdMode(SqlConnection Conexion)
        {
            sqlCmdMode = new SqlCmdMode(Conexion);
        }

        public List<Exception> Execute(string Script)
        {
            return sqlCmdMode.Execute(Script).Select(e => new Exception(e.Error.Message + Environment.NewLine + e.Sql, e.Error)).ToList();
        }
    }
}
