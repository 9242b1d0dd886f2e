/*
 * Implements IDbAccess over a ServerClient rather than a direct SqlConnection: one client is
 * created lazily, authenticated on first use and reused by every query until CloseDb or Dispose.
 * Statements are plain SQL text, given by the caller, taken from the spSql buffer, or built from
 * collected parameter names and values, and are run through QueryTable for reads or QueryInt for
 * writes. Caught failures of connecting and querying go to SetError, which records _lastError and,
 * depending on DbBase flags, logs and throws; otherwise the methods return null, false or -1.
 * Transactions are not supported: the three transaction methods throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Dal
{
    public class NexusDbAccess : DbBase, IDbAccess, IDisposable
    {
        //Conexion abierta y aun no cerrada usando 'CloseDb'
        private ServerClient ConnectDb = null;

        public NexusDbAccess() : base("Server_Main")
        {
        }

        public NexusDbAccess(string CnnStrKey) : base(CnnStrKey)
        {
        }

        public NexusDbAccess(string CnnStrKey, string Catalog) : base(CnnStrKey, Catalog)
        {
        }

        public int DataSetManager(DataSet ds, bool EliminaInexitentes)
        {
            return ExecDataSetManager(this, ds, EliminaInexitentes);
        }

        public int DataTableManager(DataTable dt, bool EliminaInexitentes)
        {
            return ExecDataTableManager(this, dt, EliminaInexitentes);
        }

        //Conectando a la base de datos
        public bool Connect(bool IsTransactionSupported)
        {
            // Read methods here call this with false and write methods with true, so while
            // inTransaction is set only writes may proceed; that refusal is thrown directly rather
            // than going through SetError.
            bool ret = true;

            //Si no acepta transaccion y hay una abierta => EXCEPCION
            if (inTransaction && !IsTransactionSupported)
            {
                throw (new Exception("Error: No se ha cerrado la conexión a la base de datos, no admite Transacciones en esta función."));
            }

            try
            {
                //Crea el cliente si aun no existe
                if (ConnectDb == null)
                {
                    // The client is created once and kept until CloseDb; later calls reuse it and
                    // only re-authenticate when it reports it is no longer registered.
                    ConnectDb = new ServerClient(strConn);
                }
                //Se autentica si no esta registrado
                if (!ConnectDb.IsRegistered())
                {
                    ConnectDb.Authenticate();
                }
            }
            catch (Exception error)
            {
                // Connection failures are recorded through SetError; unless it throws, callers see
                // false and skip their query, returning null, -1 or nothing.
                SetError(error, "Funcion 'Connect' => ");
                ret = false;
            }
            return ret;
        }

        public System.Data.ConnectionState ConnectionState()
        {
            if (ConnectDb == null || !ConnectDb.IsRegistered())
            {
                return System.Data.ConnectionState.Closed;
            }
            return System.Data.ConnectionState.Open;
        }

        /// <summary>
        /// Does nothing, so the finally blocks that call it leave the client connected for the next
        /// call; the client is released only by CloseDb or Dispose.
        /// </summary>
        protected void CloseDbConnection()
        {
        }

        public void CloseDb()
        {
            //Antes de cerrar la BASE termina la TRANSACCION si sigue abierta
            if (inTransaction)
            {
                // EndTransaction always throws in this class, so CloseDb exits with that exception
                // whenever inTransaction is set.
                EndTransaction();
            }

            // ConnectDb must be non-null here; Dispose checks that before calling, and direct
            // callers must have connected first.
            ConnectDb.Disconnect();
            ConnectDb = null;
        }

        public override void Dispose()
        {
            if (ConnectDb != null) CloseDb();
            base.Dispose();
        }


        public bool BeginTransaction()
        {
            throw new Exception("Transacciones no soportadas");
        }

        public bool AbortTransaction()
        {
            throw new Exception("Transacciones no soportadas");
        }

        public bool EndTransaction()
        {
            throw new Exception("Transacciones no soportadas");
        }

        //Retorna fecha y hora del servidor
        public DateTime GetDbCurrentTime()
        {
            // The cast needs exactly one row; if the query fails without throwing or returns no
            // row, SqlOneField gives null and the unboxing cast throws.
            return (DateTime)this.SqlOneField("select getdate() as hora");
        }

        //Retorna un campo de la lista o NULL
        public object SqlOneField()
        {
            try
            {
                return SqlOneField(spSql.ToString());
            }
            finally
            {
                // ClearSql runs in finally so the spSql buffer is emptied even when the query
                // throws, keeping the next built statement from inheriting this text.
                ClearSql();
            }
        }

        public object SqlOneField(string stSql)
        {
            DataTable dt = SqlSelectDT(stSql);
            if (dt == null) return null;

            //La consulta devuelve mas de un registro
            if (dt.Rows.Count > 1)
            {
                throw (new Exception("Function 'OneFieldSql': Mas de un registro de respuesta"));
            }
            // Zero rows gives null, the same result as a failed query.
            if (dt.Rows.Count != 1)
            {
                return null;
            }

            return dt.Rows[0][0];
        }

        //Verifica si existe una tabla. Devuelve TRUE si existe, o FALSE si no existe.
        public bool ExistTable(string Table)
        {
            try
            {
                // Any result, even an empty one, counts as existing; a thrown error or a null
                // result from a logged failure counts as missing.
                return this.SqlSelectDT("SELECT 1 FROM " + Table) != null;
            }
            catch
            {
                return false;
            }
        }

        //Verifica si existe un campo en una tabla. Devuelve TRUE si existe, o FALSE si no existe
        public bool ExistField(string Table, string FieldName)
        {
            try
            {
                return this.SqlSelectDT("SELECT " + FieldName + " FROM " + Table) != null;
            }
            catch
            {
                return false;
            }
        }

        //Seleccion basica en DataTable
        public DataTable SqlSelectDT()
        {
            try
            {
                return SqlSelectDT(spSql.ToString());
            }
            finally
            {
                ClearSql();
            }
        }

        public DataTable SqlSelectDT(string stSql)
        {
            // dtReg stays null when the query fails without throwing, which is the null that
            // callers such as SqlOneField and ExistTable test for.
            DataTable dtReg = null;

            if (this.Connect(false))
            {
                try
                {
                    dtReg = ConnectDb.QueryTable(stSql);
                    if (AutoTrim) { TrimData(dtReg); }
                }
                catch (Exception error)
                {
                    SetError(error, "Qry: " + stSql);
                }
                finally
                {
                    CloseDbConnection();
                }
            }
            return dtReg;
        }

        //Seleccion basica Dataset de DataTable
        public DataSet SqlSelectDS()
        {
            try
            {
                return this.SqlSelectDS(spSql.ToString());
            }
            finally
            {
                ClearSql();
            }
        }

        public DataSet SqlSelectDS(string stSql)
        {
            DataSet dsReg = null;

            if (this.Connect(false))
            {
                try
                {
                    dsReg = new DataSet();
                    // The table comes from SqlSelectDT, which connects and reports its own errors;
                    // the outer Connect call only decides whether the DataSet is created.
                    dsReg.Tables.Add(SqlSelectDT(stSql));
                }
                catch (Exception error)
                {
                    SetError(error, "Qry: " + stSql);
                }
                finally
                {
                    CloseDbConnection();
                }
            }
            return dsReg;
        }

        //Retorna el resultado del select en XML
        public string SqlSelectXml(string stSql)
        {
            DataSet ds = SqlSelectDS(stSql);
            return ds == null ? null : ds.GetXml();
        }

        //Actualiza tabla  de campos y de valores previamente agregados (AddParam)
        public int SqlUpdateInsert(string tbName, string tbWhere)
        {
            // ClearParam is reached only when the call returns, so if SetError throws, the
            // collected names and values remain for the next call.
            int ret = SqlUpdateInsert(tbName, spParamNamesComun, spParamValuesComun, tbWhere);
            ClearParam();
            return ret;
        }

        public int SqlUpdateInsert(string tbName, List<string> tbFields, List<object> tbValues, string tbWhere)
        {
            int ret = SqlUpdate(tbName, tbFields, tbValues, tbWhere);
            // Any non-zero result returns without inserting: rows updated, or -1 when the update
            // failed, so a failed update never falls through to an insert. Only 0 from QueryInt
            // leads to SqlInsert.
            if (ret != 0) { return ret; }
            return SqlInsert(tbName, tbFields, tbValues);
        }

        public int SqlUpdate(string tbName)
        {
            return SqlUpdate(tbName, string.Empty);
        }

        public int SqlUpdate(string tbName, string tbWhere)
        {
            int ret = SqlUpdate(tbName, spParamNamesComun, spParamValuesComun, tbWhere);
            ClearParam();
            return ret;
        }

        public int SqlUpdate(string tbName, List<string> tbFields, List<object> tbValues, string tbWhere)
        {
            int ret = -1;

            if (this.Connect(true))
            {
                int i;

                string stSql = " UPDATE " + tbName + " SET ";
                // tbFields and tbValues are matched by index, so the lists must be the same length
                // with at least one entry; each value's text is AddValor's result followed by its
                // index.
                for (i = 0; i < tbFields.Count; i++)
                {
                    stSql = stSql + tbFields[i] + " = " + AddValor(tbValues[i]) + i.ToString() + ", ";
                }
                // Removes the trailing ", " left by the last field.
                stSql = stSql.Substring(0, stSql.Length - 2);
                // An empty tbWhere adds no WHERE clause, so every row of the table is updated.
                if (tbWhere != string.Empty)
                {
                    stSql = stSql + " WHERE " + tbWhere;
                }

                try
                {
                    ret = ConnectDb.QueryInt(stSql);
                }
                catch (Exception error)
                {
                    SetError(error, "Qry: " + stSql);
                }
                finally
                {
                    CloseDbConnection();
                }
            }
            return ret;
        }

        //Elimina registros de una tabla en funcion de un where
        public int SqlDelete(string tbName)
        {
            return SqlDelete(tbName, string.Empty);
        }

        public int SqlDelete(string tbName, string tbWhere)
        {
            int ret = -1;

            if (this.Connect(true))
            {
                //Preparo comando
                string stSql = "DELETE FROM " + tbName;
                // Same rule as SqlUpdate: without tbWhere every row is deleted.
                if (tbWhere != string.Empty)
                {
                    stSql += " WHERE " + tbWhere;
                }

                try
                {
                    ret = ConnectDb.QueryInt(stSql);
                }
                catch (Exception error)
                {
                    SetError(error, "Qry: " + stSql);
                }
                finally
                {
                    CloseDbConnection();
                }
            }
            return ret;
        }

        //Ejecuta directamente lo descripto en 'Sql'
        //Puede no tener parametros en caso de que se use Update o Delete
        public int SqlExecNonQuery()
        {
            try
            {
                return SqlExecNonQuery(spSql.ToString());
            }
            finally
            {
                ClearSql();
            }
        }

        public int SqlExecNonQuery(string stSql)
        {
            int ret = -1;

            if (this.Connect(true))
            {
                try
                {
                    ret = ConnectDb.QueryInt(stSql);
                }
                catch (Exception error)
                {
                    SetError(error, "Qry: " + stSql);
                }
                finally
                {
                    CloseDbConnection();
                }
            }
            return ret;
        }

        public void SqlPrepare(string stSql)
        {
            //Si coneccion valida se usa
            if (this.Connect(true))
            {
                try
                {
                    // Runs the statement and discards QueryInt's result; failures still go through
                    // SetError.
                    ConnectDb.QueryInt(stSql);
                }
                catch (Exception error)
                {
                    SetError(error, "Qry: " + stSql);
                }
                finally
                {
                    CloseDbConnection();
                }
            }
        }

        public int SqlInsert(string tbName)
        {
            int ret = SqlInsert(tbName, spParamNamesComun, spParamValuesComun, false);
            ClearParam();
            return ret;
        }

        public int SqlInsert(string tbName, bool ReturnIdentity)
        {
            int ret = SqlInsert(tbName, spParamNamesComun, spParamValuesComun, ReturnIdentity);
            ClearParam();
            return ret;
        }

        public int SqlInsert(string tbName, List<string> tbFields, List<object> tbValues)
        {
            return SqlInsert(tbName, tbFields, tbValues, false);
        }

        public int SqlInsert(string tbName, List<string> tbFields, List<object> tbValues, bool ReturnIdentity)
        {
            string stSql;
            int i;
            int largo;
            string val;
            int ret = -1;

            //Si coneccion valida se usa
            if (this.Connect(true))
            {
                largo = tbValues.Count;

                stSql = " INSERT INTO " + tbName + " (" + StringJoiner.Join(tbFields) + ")  VALUES ( ";
                val = string.Empty;
                // The loop covers all values but the last, which is appended after it without a
                // trailing separator; with three values, indices 0 and 1 come from the loop and 2
                // from the line below. An empty value list fails on index -1.
                for (i = 0; i < largo - 1; i++)
                {
                    val = val + AddValor(tbValues[i]) + i.ToString() + ", ";
                }
                stSql = stSql + val + AddValor(tbValues[largo - 1]) + (largo - 1).ToString() + " ) ";

                //No se admite el retorno de un Identity
                if (ReturnIdentity)
                {
                    // The check comes after the SQL is built but outside the try, so this
                    // exception bypasses SetError and _lastError, and nothing is executed.
                    throw new Exception("Retorno de Identity no soportado");
                }

                try
                {
                    ret = ConnectDb.QueryInt(stSql);
                }
                catch (Exception error)
                {
                    //Incorpora un mensaje, sino, el error es demasiado generico
                    SetError(error, "Qry: " + stSql);
                }
                finally
                {
                    CloseDbConnection();
                }
            }
            return ret;
        }

        protected void SetError(Exception e, string txt)
        {
            //Registra el ultimo error
            _lastError = e.Message + " - " + txt;
            // With a transaction open, AbortTransaction is called, and in this class it throws, so
            // that exception propagates after _lastError is set.
            if (inTransaction)
            {
                AbortTransaction();
            }
            // The two static DbBase flags set the error mode: logging is optional, and when
            // _ExceptionError is off the method returns and callers fall back to null, false or
            // -1.
            if (DbBase._logError==true)
            {
                WriteLogError(11);
            }
            if (DbBase._ExceptionError==true)
            {
                throw (new ArgumentException(this._lastError));
            }
        }

        public int Max(string Table, string Field)
        {
            return Max(Table, Field, string.Empty);
        }

        public int Max(string Table, string Field, string Where)
        {
            string stSql = "Select MAX(" + Field + ") from " + Table;
            if (Where != string.Empty)
            {
                stSql = stSql + " where " + Where;
            }

            DataTable dt = SqlSelectDT(stSql);
            try
            {
                // Returns the next free value, MAX plus one: a maximum of 41 gives 42. An empty
                // table makes MAX return NULL, whose text is empty, so the conversion throws and
                // the result is 1; a failed query leaving dt null also gives 1.
                return (Convert.ToInt32(dt.Rows[0][0].ToString()) + 1);
            }
            catch
            {
                return 1;
            }
        }

        // Funcion que agrega parametros posicionales
        private void SetParametros(SqlCommand SqlCmd, List<object> dbParams)
        {
            // Positional parameters are named by index, @0, @1 and so on, matching the order of
            // the list.
            for (int i = 0; i < dbParams.Count; i++)
            {
                // Null becomes DBNull.Value because SqlClient treats a null parameter value as not
                // supplied.
                if (dbParams[i] == null)
                {
                    SqlCmd.Parameters.AddWithValue("@" + i, System.DBNull.Value);
                }
                else if ((dbParams[i].GetType() == typeof(UInt32))||(dbParams[i].GetType() == typeof(UInt32)) || (dbParams[i].GetType() == typeof(UInt16)))
                {
                    // Unsigned values are passed as text, as SQL Server has no unsigned 16- or
                    // 32-bit type to map them to.
                    SqlCmd.Parameters.AddWithValue("@" + i, dbParams[i].ToString());                   
                }
                else
                {
                    SqlCmd.Parameters.AddWithValue("@" + i, dbParams[i]);
                }
            }
        }

        //Agrega parametros nominales
        private void SetParametros(SqlCommand SqlCmd, List<string> dbParamsNames, List<object> dbParamsValues)
        {
            // Names are taken from dbParamsNames by the same index as the values, so it needs at
            // least as many entries as dbParamsValues; each is prefixed with @.
            for (int i = 0; i < dbParamsValues.Count; i++)
            {
                if (dbParamsValues[i] == null)
                {
                    SqlCmd.Parameters.AddWithValue("@" + dbParamsNames[i], System.DBNull.Value);
                }
                else if ((dbParamsValues[i].GetType() == typeof(UInt32)) || (dbParamsValues[i].GetType() == typeof(UInt32)) || (dbParamsValues[i].GetType() == typeof(UInt16)))
                {
                    SqlCmd.Parameters.AddWithValue("@" + dbParamsNames[i], dbParamsValues[i].ToString());
                }
                else
                {
                    SqlCmd.Parameters.AddWithValue("@" + dbParamsNames[i], dbParamsValues[i]);
                }
            }
        }
    }
}
