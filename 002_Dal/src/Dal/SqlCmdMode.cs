using System;
using System.Collections.Generic;

namespace Dal
{
  /// <summary>
  /// Indica las operatoria del componente.
  /// </summary>
  internal enum errorMode { errIgnore, errExit };


  /// <summary>
  /// Apoyo a la ejecución de comandos SQL, ubicado en este nivel en lugar del propio del negocio debido a la necesidad
  /// de apertura y desconexión.
  /// </summary>
  public class SqlCmdMode
  {
    private errorMode onErrorMode;
    private readonly System.Data.SqlClient.SqlConnection connection;
    private readonly System.Collections.Generic.Dictionary<string, string> variables;
    private readonly System.Collections.Generic.List<string> protectedVariables;
    private bool allowVariableOverwrites;
    private readonly System.Collections.Generic.List<string> ignoredCommands;
    

    /// <summary>
    /// Constructor y vinculación del componente con la conexión de la gestión de la base de datos.
    /// </summary>
    /// <param name="sqlConn">Conexión por la que transitarán las sentencias de ejecución de
    /// los comandos</param>
    public SqlCmdMode(System.Data.SqlClient.SqlConnection sqlConn)
    {
      connection = sqlConn ?? throw new Exception(@"La conección proporcionada no puede ser nula.");
      variables = new System.Collections.Generic.Dictionary<string, string>() {
                {"SQLCMDCOLSEP", string.Empty},
                {"SQLCMDROWSEP", string.Empty},
                {"SQLCMDSERVER", sqlConn.DataSource },
                {"SQLCMDWORKSTATION", sqlConn.WorkstationId},
                {"SQLCMDDBNAME", sqlConn.Database},
                {"SQLCMDLOGINTIMEOUT",  sqlConn.ConnectionTimeout.ToString()},
                {"SQLCMDENABLEQUOTEDIDENTIFIERS", "OFF" },
                {"SQLCMDENABLENATIVECLIENTGUID", "OFF" },
                {"SQLCMDPACKETSIZE", string.Empty },
                {"SQLCMDMAXVARTYPEWIDTH", "OFF" },
                {"SQLCMDMAXFIXEDTYPEWIDTH", "256" },
                {"SQLCMDDEFAULTTYPE", "OFF" },
                {"SQLCMDERRORLEVEL", "19" },
                {"SQLCMDERRORASCONTINUE", "OFF" },
                {"SQLCMDERRORUNKNOWNSEVERITY", "11" },
                {"SQLCMDDISABLECMDANDSCRIPT", "OFF" },
                {"SQLCMDDEBUG", "OFF" }};
      protectedVariables = new System.Collections.Generic.List<string>() { "SQLCMDDEBUG" };
      ignoredCommands = new System.Collections.Generic.List<string>() { @"EXIT", @"QUIT", @"GOTO", @":XML",
        @":R", @":CONNECT", @":ERROR", @":OUT", @"!!" };
      onErrorMode = errorMode.errExit;
      allowVariableOverwrites = false;
    }

    /// <summary>
    /// Define si el componente está habilitado para poder crear así como actualizar las variables propias.
    /// </summary>
    public bool AllowVariableOverwrites
    {
      get
      {
        return this.allowVariableOverwrites;
      }
      set
      {
        this.allowVariableOverwrites = value;
      }
    }

    /// <summary>
    /// Método de inclusión / actualización de una variable de entorno.
    /// </summary>
    /// <param name="variableName">Nombre de la variable objetivo</param>
    /// <param name="variableValue">Nuevo valor</param>
    public void SetVariable(string variableName, string variableValue)
    {
      variableName = variableName.Trim().ToUpper();
      if (variableName.Length == 0 || variableName.Contains(" "))
        throw new Exception(@"El nombre de la variable no es válido.");

      if (variables.ContainsKey(variableName))
      {
        variables[variableName] = variableValue;
        return;
      }
      variables.Add(variableName, variableValue);

      if (!allowVariableOverwrites)
        protectedVariables.Add(variableName);
    }

    /// <summary>
    /// Método que trata los scripts y los ejecuta en base a su contenido.
    /// </summary>
    /// <remarks>
    /// RECOMENDACIONES:
    /// Envolver las sentencias en transacciones preventivas.
    /// </remarks>
    /// <param name="scriptToExecute">Script completo a ejecutar.</param>
    /// <returns>Excepciones recibidas en el proceso.</returns>
    public System.Collections.Generic.List<ExceptionSql> Execute(string scriptToExecute)
    {
      string line;
      int i, idx;
      string key, value;
      System.Collections.Generic.List<SqlCmdMode.ExceptionSql> exceptionOnList = new System.Collections.Generic.List<SqlCmdMode.ExceptionSql>();
      System.Text.StringBuilder mySqlCmd;
      mySqlCmd = new System.Text.StringBuilder();
      connection.Open();
      System.Data.SqlClient.SqlTransaction Trans = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
      try
      {
        string[] sqlLines = (scriptToExecute.Replace(System.Environment.NewLine, "\n") + "\n").Split('\n');
        for (i = 0; i < sqlLines.GetUpperBound(0); i++)
        {
          string uprLine = sqlLines[i].Replace('\t', ' ').Trim().ToUpper() + " ";
          if (!ignoredCommands.Contains(uprLine.Split(' ')[0]))
          {
            if (uprLine.StartsWith(@"GO "))
            {
              try
              {
                if (mySqlCmd.Length > 0)
                  new System.Data.SqlClient.SqlCommand(mySqlCmd.ToString(), connection, Trans).ExecuteNonQuery();
              }
              catch (Exception ex1)
              {
                exceptionOnList.Add(new SqlCmdMode.ExceptionSql() { Error = ex1, Sql = mySqlCmd.ToString() });
                if (onErrorMode != errorMode.errIgnore)
                {
                  Trans.Rollback();
                  return exceptionOnList;
                }
              }
              mySqlCmd = new System.Text.StringBuilder();
            }
            else if (uprLine.StartsWith(@":SETVAR"))
            {
              line = sqlLines[i].Trim().Substring(8, sqlLines[i].Trim().Length - 8).TrimStart();
              idx = line.IndexOfAny(new[] { ' ', '\t' });
              key = line.Substring(0, idx).Trim().ToUpper();
              value = line.Substring(idx + 1, line.Length - idx - 1).Trim();
              if (value.StartsWith(@"""") && value.EndsWith(@""""))
                value = value.Substring(1, value.Length - 2);
              else if (value.StartsWith(@""""))
                throw new Exception(string.Format(@"El texto de la variable situado en la linea {0} no se encuentra bien formateado.", i));
              if (variables.ContainsKey(key))
              {
                if (!protectedVariables.Contains(key))
                  variables[key] = value;
              }
              else
                variables.Add(key, value);
            }
            else if (uprLine.StartsWith(@":ON ERROR"))
            {
              line = uprLine.Substring(10, uprLine.Length - 10).Trim();
              if (line == @"EXIT")
                onErrorMode = errorMode.errExit;
              else if (line == @"IGNORE" || line == "CONTINUE")
                onErrorMode = errorMode.errIgnore;
              else
                throw new Exception(string.Format(@"Valor '{0}' no reconocido al realizar ON ERROR, línea: ({1}).", line, i));
            }
            else
            { // Se llevaría a cabo la sentencia, primero reemplazamos todas las variables.
              line = sqlLines[i];
              if (line.Length > 4 && line.Contains(@"$"))
              { // El último if es para evitar variables siendo estás de un solo caracter.
                foreach (KeyValuePair<string, string> item in variables)
                {
                  string CaracterAReemplazar = string.Format(@"$({0})", item.Key);
                  idx = line.ToUpper().IndexOf(CaracterAReemplazar);
                  while (idx >= 0)
                  {
                    int idxB = idx + CaracterAReemplazar.Length;
                    line = line.Substring(0, idx) + item.Value + line.Substring(idxB, line.Length - idxB);
                    idx = line.ToUpper().IndexOf(string.Format(CaracterAReemplazar));
                  }
                }
              }
              mySqlCmd.AppendLine(line);
            }
          }
        }
        try
        {
          if (mySqlCmd.ToString().Trim().Length > 0)
            new System.Data.SqlClient.SqlCommand(mySqlCmd.ToString(), connection, Trans).ExecuteNonQuery();
        }
        catch (Exception ex1)
        {
          exceptionOnList.Add(new SqlCmdMode.ExceptionSql() { Error = ex1, Sql = mySqlCmd.ToString() });
          if (onErrorMode != errorMode.errIgnore)
          {
            Trans.Rollback();
            return exceptionOnList;
          }
        }
        Trans.Commit();
      }
      catch (Exception execpt)
      {
        if (Trans != null)
          Trans.Rollback();
        throw execpt;
      }
      finally
      {
        connection.Close();
      }
      return exceptionOnList;
    }


    /// <summary>
    /// Representación de las excepciones.
    /// </summary>
    public class ExceptionSql
    {
      
      /// <summary>
      /// Excepción.
      /// </summary>
      public Exception Error;
      
      /// <summary>
      /// Sentencia SQL.
      /// </summary>
      public string Sql;
    }


  }
}
