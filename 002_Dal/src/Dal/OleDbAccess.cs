using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;

namespace Dal
{
	/// <summary>
	/// OleDB implementation of IDbAccess. Connection, transaction and error state live on the
	/// instance, so one instance serves one caller at a time.
	/// </summary>
	public class OleDbAccess : DbBase, IDbAccess, IDisposable
	{
		/// <summary>
		/// Created lazily by Connect and set back to null by CloseDb, so a later Connect builds a
		/// fresh connection.
		/// </summary>
		public OleDbConnection dbConnection = null;
		protected OleDbTransaction dbTrans = null;

		public OleDbAccess()
			: base("OleDbCnnString")
		{ }

		public OleDbAccess(String CnnStrKey)
			: base(CnnStrKey)
		{ }

		///====================================================
		/// <summary>
		/// Manager de Datatables dentro de Datasets
		/// </summary>
		/// <param name="ds">dataset</param>
		/// <param name="EliminaInexitentes">eliminar inexistentes</param>
		/// <returns>si es ok?</returns>
		public int DataSetManager(DataSet ds, Boolean EliminaInexitentes)
		{ return ExecDataSetManager(this, ds, EliminaInexitentes); }
		/// <summary>
		/// Manager de Datatable
		/// </summary>
		/// <param name="dt">DataTable</param>
		/// <param name="EliminaInexitentes">eliminaInexistentes</param>
		/// <returns>Si todo ok?</returns>
		public int DataTableManager(DataTable dt, Boolean EliminaInexitentes)
		{ return ExecDataTableManager(this, dt, EliminaInexitentes); }

		///====================================================
		/// <summary>
		/// Conecta con la base de datos
		/// </summary>
		public Boolean Connect(Boolean IsTransactionSupported)
		{
			Boolean isConn = true;

			// Calls that pass false refuse to run inside a transaction and throw instead of
			// returning false, which is unlike the other failure paths here.
			if (inTransaction && !IsTransactionSupported)
			{
				throw new Exception("Transacciones no soportadas.");
			}

			try
			{
				// Reuses the same connection object across calls. Only a closed connection is
				// opened again, so an open one held by a transaction is left as it is.
				if (dbConnection == null) dbConnection = new OleDbConnection(strConn);
				if (dbConnection.State == System.Data.ConnectionState.Closed)
				{ dbConnection.Open(); }
			}
			catch (Exception e)
			{
				// SetError may throw when exception mode is on. Otherwise Connect returns false
				// and callers skip their work, returning null or -1.
				SetError(e, "OleDB - Conectando con la base de datos");
				isConn = false;
			}
			return isConn;
		} //function

		public ConnectionState ConnectionState()
		{ return dbConnection.State; }

		protected void CloseDbConnection()
		{
			// While a transaction is pending the connection must stay open, because closing it
			// would end the transaction. Every command method ends here, so it only really closes
			// outside a transaction.
			if (!inTransaction)
				dbConnection.Close(); //no hay transacciones pendientes ==> desconectu
		}

		/// <summary>
		/// cierra la conexion con la base de datos
		/// </summary>
		public void CloseDb()
		{
			// An open transaction is committed, not rolled back, when the object is closed.
			if (inTransaction)
				EndTransaction();   //si hay transacciones pendientes, las cierra

			if (dbConnection != null)
			{
				dbConnection.Close();    //desconecta

				dbConnection.Dispose();
			} //if

			// Clearing the field makes the next Connect create a new connection instead of reusing
			// a disposed one.
			dbConnection = null;        //importante esto, para evitar errores raros

		} //function

		public override void Dispose()
		{
			CloseDb();
			base.Dispose();
		}

		///====================================================
		public bool BeginTransaction()
		{
			Boolean isOk;

			// Nested transactions are not supported. The second call only records the error and
			// does not throw, even in exception mode.
			if (inTransaction)  // ya se habia establecido una transacción
			{
				_lastError = "Transaccion ya establecida. No puede inciarse una nueva";
				return false;    // salimos corregimos el error deshaciendo manualmente.
			} //if

			// The result of Connect is not checked before BeginTransaction. If it failed,
			// dbConnection may be null, and the catch below records that failure.
			isOk = Connect(true);   //se conecta indicando que luego se quiere gestion de transacciones en la conexion

			try
			{
				dbTrans = dbConnection.BeginTransaction(IsolationLevel.ReadCommitted);
				// inTransaction is set only after BeginTransaction succeeds, so the
				// CloseDbConnection in finally closes the connection only when starting the
				// transaction failed.
				inTransaction = true;
			}
			catch (Exception e)
			{
				SetError(e, "Problemas comenzando la Transacción.");
				isOk = false;
			}
			finally
			{
				CloseDbConnection();
			} //finally

			return isOk;
		}	//begintr

		/// <summary>
		/// Abortar una transacción
		/// </summary>
		/// <returns>si todo fue ok</returns>
		public bool AbortTransaction()
		{
			bool isOk = true;

			if (!inTransaction)
			{
				_lastError = "Transaccion no establecida. No puede abotar.";
				return false;
			} //if

			// The flag is cleared before Rollback so that CloseDbConnection in finally closes the
			// connection. It also stops SetError from calling AbortTransaction again if Rollback
			// fails.
			inTransaction = false; //deshaciendo nuestra transacción por defecto

			try
			{
				dbTrans.Rollback();
			}
			catch (Exception e)
			{
				SetError(e, "Problemas abortando la Transacción.");
				isOk = false;
			} //try-catch
			finally
			{
				CloseDbConnection();
			}

			return isOk;
		}

		/// <summary>
		/// finalización de la Transaccion
		/// </summary>
		/// <returns>si se hizo la finalización exitosamente</returns>
		public bool EndTransaction()
		{
			Boolean isOk = true;

			if (!inTransaction)
			{
				_lastError = "Transaccion no establecida. No puede abotar.";
				return false;
			} //if

			// Cleared before Commit for the same reasons as in AbortTransaction. If Commit fails,
			// SetError will not try a rollback, because the flag is already off.
			inTransaction = false; //deshaciendo nuestra transacción por defecto

			try
			{
				dbTrans.Commit();
			}
			catch (Exception e)
			{
				SetError(e, "Problemas ejecutando commit de la Transacción.");
				isOk = false;
			} //try-catch
			finally
			{
				CloseDbConnection();
			}

			return isOk;
		}

		public Object SqlSelectSV(String stSql)
		{
			Object val=null;

			// Read methods call Connect(false), so inside a transaction they throw from Connect
			// instead of running.
			if (Connect(false))
			{
				OleDbCommand dbCommand = new OleDbCommand(stSql, dbConnection) { CommandType = CommandType.Text };

				try
				{
					val = dbCommand.ExecuteScalar();
				}

				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + stSql);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}
			} //if

			return val;
		}

		/// <summary>
		/// retornar la fecha / hora de la base de datos
		/// </summary>
		/// <returns>fecha y hora</returns>							
		public DateTime GetDbCurrentTime()
		{
			// Assumes a server that supports GetDate(). A null or non-date result makes the cast
			// throw.
			return (DateTime)SqlOneField("SELECT GetDate()");
		}

		/// <summary>
		/// Runs the SQL accumulated in spSql and clears it even when the query throws, so the next
		/// statement starts empty.
		/// </summary>
		public Object SqlOneField()
		{
			try
			{ return SqlOneField(spSql.ToString()); }
			finally
			{ ClearSql(); }
		}

		public Object SqlOneField(String stSql)
		{
			Object val = null;
			DataTable dk = SqlSelectDT(stSql);
			// More than one row always throws, whatever the error mode. No rows gives null, and so
			// does a failed query that leaves dk null.
			if (dk == null) return val;
			if (dk.Rows.Count > 1)
			{
				throw new Exception("Más de un registro encontrado. Se acepta un sólo registro");
			}

			if (dk.Rows.Count == 1)
				val = dk.Rows[0][0];

			return val;
		}

		public Boolean ExistTable(String Table)
		{
			// Single quotes are doubled so the table name stays inside the literal. Returns true
			// when a row exists, using the systables catalog.
			String strSql = String.Format("Select top 1 1 from systables where tname = '{0}'", (Table ?? String.Empty).Replace("'", "''"));

			return (SqlOneField(strSql) != null);
		}

		public Boolean ExistField(String Table, String FieldName)
		{
			// Example: a name O'Brien becomes O''Brien in the literal.
			String strSql = String.Format("select * from information_schema.columns where table_name = '{0}' and column_name='{1}'", (Table ?? String.Empty).Replace("'", "''"), (FieldName ?? String.Empty).Replace("'", "''"));

			return (SqlOneField(strSql) != null);
		}

		public DataTable SqlSelectDT()
		{
			try
				{ return SqlSelectDT(spSql.ToString()); }
			finally
				{ ClearSql(); }
		}

		public DataTable SqlSelectDT(String stSql)
		{
			DataTable dtTemp = null;

			if (Connect(false))
			{
				OleDbCommand dbCommand = new OleDbCommand(stSql, dbConnection) { CommandType = CommandType.Text };
				OleDbDataAdapter dbAdapter = new OleDbDataAdapter() { SelectCommand = dbCommand };

				try
				{
					dtTemp = new DataTable();
					dbAdapter.Fill(dtTemp);
				}
	
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + stSql);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}
			} //if

			// Returns null when the connection or the query fails and errors are not thrown.
			return dtTemp;
		}

		/// <summary>
		/// Este recupera una tabla pero invirtiendo filas x columnas, o sea una copia espejada de la columna retornada
		/// </summary>
		/// <param name="stSql">consulta a SQL</param>
		/// <returns>Datatable invertido</returns>
		public DataTable SqlSelectPDT(String stSql)
		{
			DataTable dataTable;
			DataTable dtPDT = null;

			if (Connect(false))
			{
				dataTable = new DataTable();

				int j, i;
				DataRow dr;

				OleDbCommand dbCommand = new OleDbCommand(stSql, dbConnection) { CommandType = CommandType.Text };
				OleDbDataAdapter dbAdapter = new OleDbDataAdapter() { SelectCommand = dbCommand };

				try
				{
					dbAdapter.Fill(dataTable);
					dtPDT = new DataTable();
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + stSql);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}

				// Result rows become columns and result columns become rows. Example: 3 rows by 2
				// columns gives 2 rows by 3 columns named Columna_0 to Columna_2. Every column
				// takes the type of the first source column, so mixed types must convert to it.
				for (i = 0; i < dataTable.Rows.Count; i++)
					dtPDT.Columns.Add("Columna_" + i.ToString(), dataTable.Columns[0].DataType);

				for (j = 0; j < dataTable.Columns.Count; j++)
				{
					dr = dtPDT.NewRow();
					for (i = 0; i < dataTable.Rows.Count; i++)
						dr[i] = dataTable.Rows[i][j];

					dtPDT.Rows.Add(dr);
				} //for
			} //if

			return dtPDT;
		}

		public DataSet SqlSelectDS()
		{
			try
				{ return SqlSelectDS(spSql.ToString()); }
			finally
				{ ClearSql(); }
		}

		public DataSet SqlSelectDS(String stSql)
		{
			DataSet dsTemp = null;

			if (Connect(false))
			{
				OleDbCommand dbCommand = new OleDbCommand(stSql, dbConnection) { CommandType = CommandType.Text };
				OleDbDataAdapter dbAdapter = new OleDbDataAdapter() { SelectCommand = dbCommand };

				try
				{
					dsTemp = new DataSet();
					dbAdapter.Fill(dsTemp);
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + stSql);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}
			} //if

			return dsTemp;
		}

		/// <summary>
		/// Recuperación de múltiples Tablas en un DS
		/// </summary>
		/// <param name="stSql">Consulta para la recuperación</param>
		/// <param name="stTables">tablas a usar en los element del dataset</param>
		/// <param name="typeDS">dataset a utilizar para la recuperación de tablas</param>
		/// <returns>si fue exitoso el proceso</returns>
		public Boolean SqlSelectTDS(String stSql, String stTables, DataSet typeDS)
		{
			Int32 j;
			Boolean isOk = Connect(false);
			if (isOk)
			{
				OleDbDataAdapter dbAdapter;
				OleDbCommand dbCommand = new OleDbCommand(stSql, dbConnection);

				dbAdapter = new OleDbDataAdapter();

				// The statements and table names are matched by position after splitting on '|'.
				// "a|b" with "T1|T2" fills T1 from a and T2 from b. If there are fewer names than
				// statements, indexing throws outside the try.
				String[] myStrSql = stSql.Split('|');
				String[] myStrTables = stTables.Split('|');

				for (j = 0; j < myStrSql.Length; j++)
				{
					dbCommand = new OleDbCommand(myStrSql[j], dbConnection) { CommandType = CommandType.Text };
					dbAdapter = new OleDbDataAdapter();

					try
					{
						dbAdapter.SelectCommand = dbCommand;
						// A failing statement does not stop the loop, so later tables are still
						// filled and the method returns false.
						dbAdapter.Fill(typeDS, myStrTables[j]);
					}
					catch (Exception e)
					{
						isOk = false;
						SetError(e, "Problemas ejecutando SQL :" + stSql);
					}

				} //for

				CloseDbConnection();
			}

			return isOk;
		}

		public OleDbDataReader SqlSelectDR(String stSql)
		{
			OleDbDataReader dr = null;

			if (Connect(false))
			{
				OleDbCommand dbCommand = new OleDbCommand(stSql, dbConnection);

				try
				{
					// The connection is left open for the reader. With CloseConnection it closes
					// when the caller closes the reader, so the caller must dispose it.
					dr = dbCommand.ExecuteReader(CommandBehavior.CloseConnection); //intento accesar a datareader
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + stSql);
					CloseDbConnection();
				}
			} //if

			return dr;
		}

		public String SqlSelectXml(String stSql)
		{
			DataSet dsTemp = SqlSelectDS(stSql);
			// Returns null when SqlSelectDS returns null after a failed query.
			return dsTemp == null ? null : dsTemp.GetXml();
		}

		/// <summary>
		/// hacer un update en la tabla indicada
		/// </summary>
		/// <param name="tbName">nombre de la tabla</param>
		/// <returns>si todo fue ok</returns>
		public Int32 SqlUpdate(String tbName)
		{
			return SqlUpdate(tbName, String.Empty);
		}

		public Int32 SqlUpdate(String tbName, String tbWhere)
		{
			Int32 rows = -1;
			try
			{ rows = SqlUpdate(tbName, spParamNamesComun, spParamValuesComun, tbWhere); }
			finally
			{
				spParamNamesComun = new List<String>(); //limpiando paramvalues comunes...
				spParamValuesComun = new List<Object>();
			}

			return rows;
		}

		public Int32 SqlUpdate(String tbName, List<String> tbFields, List<Object> tbValues, String tbWhere)
		{
			int rows = -1;

			if (Connect(true))
			{
				// Each field name is followed by "=?" and the pairs are joined with ",". Names and
				// the where clause are put into the SQL unescaped.
				String strSql = "UPDATE " + tbName + "  SET " + StringJoiner.JoinWithSeparator(tbFields, "=?,") + "=?";

				Int32 i, iCount;

				if (!(tbWhere == String.Empty)) strSql = strSql + " WHERE " + tbWhere;

				var dbCommand = new OleDbCommand(strSql, dbConnection) { CommandType = CommandType.Text };

				iCount = tbValues.Count;
				for (i = 0; i < iCount; i++)
				{ 
					// Values whose text is empty are sent as null. OleDB binds parameters by
					// position, so the "@p" names are not used for matching and the order must
					// follow the placeholders. Null values are sent as null too.
					if (tbValues[i] == null || tbValues[i].ToString() == String.Empty)
					{  dbCommand.Parameters.AddWithValue("@p" + i.ToString(), DBNull.Value); }
					else
					{  dbCommand.Parameters.AddWithValue("@p" + i.ToString(), tbValues[i]); }
				}

				if (inTransaction) dbCommand.Transaction = dbTrans;

				try
				{
					rows = dbCommand.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + strSql);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}
			} //if

			return rows;    //exito en la operación
		}

		public Int32 SqlUpdateInsert(String tbName, String tbWhere)
		{
			var so = SqlUpdateInsert(tbName, spParamNamesComun, spParamValuesComun, tbWhere);
			ClearParam();
			return so;
		}

		public Int32 SqlUpdateInsert(String tbName, List<String> tbFields, List<Object> tbValues, String tbWhere)
		{
			var updateOk = SqlUpdate(tbName, tbFields, tbValues, tbWhere);
			// Inserts only when the update matched zero rows. A failed update returns -1, which is
			// passed on and no insert is tried.
			if (updateOk == 0)
				return SqlInsert(tbName, tbFields, tbValues); //no se pudo hacer el update, hay que hacer el insert
			else
				return updateOk;
		}

		/// <param name="tbName">nombre de la tabla</param>
		/// <returns>si todo fue ok</returns>
		public Int32 SqlDelete(String tbName)
		{
			return SqlDelete(tbName, String.Empty);
		}

		public Int32 SqlDelete(String tbName, String tbWhere)
		{
			int rows = -1;

			if (Connect(true))
			{
				String strSql = "DELETE FROM " + tbName;

				// Without a where clause every row in the table is deleted.
				if (!(tbWhere == String.Empty))
					strSql = strSql + " WHERE " + tbWhere;

				var dbCommand = new OleDbCommand(strSql, dbConnection) { CommandType = CommandType.Text };

				if (inTransaction) dbCommand.Transaction = dbTrans;
				try
				{
					rows = dbCommand.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + strSql);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}
			} //if

			return rows;
		}

		/// <summary>
		/// ejecución de un comando SQL
		/// </summary>
		/// <returns>si todo fue ok</returns>
		public Int32 SqlExecNonQuery()
		{
			try
				{ return SqlExecNonQuery(spSql.ToString()); }
			finally
				{ ClearSql(); }
		}

		public Int32 SqlExecNonQuery(String stSql)
		{
			Int32 rows = -1;

			if (Connect(true))
			{
				var dbCommand = new OleDbCommand(stSql, dbConnection) { CommandType = CommandType.Text };

				if (inTransaction) dbCommand.Transaction = dbTrans;

				try
				{
					rows = dbCommand.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + stSql);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}
			} //if

			return rows;    //retorna el resultado de la operación
		}

		public Int32 SqlInsert(String tbName)
		{
			Int32 rows = -1;
			try
			{ rows = SqlInsert(tbName, spParamNamesComun, spParamValuesComun, false); }
			finally
			{ ClearParam(); }

			return rows;
		}

		public Int32 SqlInsert(String tbName, Boolean ReturnIdentity)
		{
			Int32 rows = -1;
			try
			{ rows = SqlInsert(tbName, spParamNamesComun, spParamValuesComun, ReturnIdentity); }
			finally
			{ ClearParam(); }

			return rows;
		}

		public Int32 SqlInsert(String tbName, List<String> tbFields, List<Object> tbValues)
		{
			return SqlInsert(tbName, tbFields, tbValues, false); //se asume false
		}

		public Int32 SqlInsert(String tbName, List<String> tbFields, List<Object> tbValues, Boolean ReturnIdentity)
		{
			String varSQL;
			Int32 i, i2;
			String x;
			OleDbCommand dbCommand;
			int rows = -1;

			// Calls Connect(true), so inserts also run inside a transaction, like update and
			// delete.
			if (Connect(true))
			{
				Int32 tbCount = tbValues.Count;

				varSQL = "INSERT INTO " + tbName + " (" + StringJoiner.Join(tbFields) + ") VALUES (";
				x = String.Empty;
				// Builds one "?" per value. Example: 3 values give "?,?,?". The number of fields
				// must match. ReturnIdentity is accepted but not used here.
				for (i2 = 0; i2 < tbCount - 1; i2++)
					x += "?,";

				varSQL = varSQL + x + "?)";

				dbCommand = new OleDbCommand(varSQL, dbConnection) { CommandType = CommandType.Text };

				for (i = 0; i < tbCount; i++)
					dbCommand.Parameters.AddWithValue("@p" + i.ToString(), tbValues[i]);

				if (inTransaction) dbCommand.Transaction = dbTrans;
				try
				{
					rows = dbCommand.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + varSQL);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}
			} //if

			return rows;
		}

		// la necesidad de pasar los nombres de parámetros viene de la comparación con SQL, donde el nombre del parametro es parte del SQL a ejecutar
		public Int32 ExecuteSP(String spName)
		{
			int retVal = -1;
			try
			{ retVal = ExecuteSP(spName, spParamValuesComun); }
			finally
			{
				spParamNamesComun = new List<String>();   //limpiando comun
				spParamValuesComun = new List<Object>();
			}

			return retVal;
		}

		/// <summary>
		/// The values are bound by position, one parameter per entry.
		/// </summary>
		public Int32 ExecuteSP(String spName, List<Object> spParamValues)
		{
			int retVal = -1; //supongo un error en la ejecución...                        

			if (Connect(true))
			{
				var dbCommand = new OleDbCommand(spName, dbConnection) { CommandType = CommandType.StoredProcedure };
				Int32 tbCount = spParamValues.Count;

				// The return value parameter is added before the inputs because OleDB binds by
				// position.
				dbCommand.Parameters.Add("retVal", OleDbType.Integer);
				dbCommand.Parameters["retVal"].Direction = ParameterDirection.ReturnValue;

				for (Int32 i = 0; i < tbCount; i++)
					dbCommand.Parameters.AddWithValue("@p" + i.ToString(), (Object)spParamValues[i]);

				if (inTransaction) dbCommand.Transaction = dbTrans;

				try
				{
					dbCommand.ExecuteNonQuery();
					// Throws an InvalidCastException, caught below, when the procedure returns no
					// integer.
					retVal = (Int32)dbCommand.Parameters["retVal"].Value;
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + spParamValues);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}

				return retVal;
			} //if

			return retVal;
		}

		public DataSet SqlSProcedureDS(String spName)
		{
			DataSet dsTemp = null;

			try
			{ dsTemp = SqlSProcedureDS(spName, spParamNamesComun, spParamValuesComun); }
			finally
			{
				spParamNamesComun = new List<String>();
				spParamValuesComun = new List<Object>();
			}

			return dsTemp;
		}

		public DataSet SqlSProcedureDS(String spName, List<String> spParams, List<Object> spParamValues)
		{
			DataSet dsTemp = null;

			if (Connect(false))
			{
				var dbCommand = new OleDbCommand(spName, dbConnection) { CommandType = CommandType.StoredProcedure };
				Int32 tbCount = spParams.Count;

				OleDbDataAdapter dbAdapter = new OleDbDataAdapter() { SelectCommand = dbCommand };

				// The values in spParamValues are bound by position, one per name in spParams.
				for (Int32 i = 0; i < tbCount; i++)
					dbCommand.Parameters.AddWithValue("@p" + i.ToString(), spParamValues[i]);

				try
				{
					dsTemp = new DataSet();
					dbAdapter.Fill(dsTemp);
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + spParams);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}
			} //if

			return dsTemp;

		}

		public DataTable SqlSProcedureDT(String spName)
		{
			DataTable dtTemp = null;
			try
			{ dtTemp = SqlSProcedureDT(spName, spParamNamesComun, spParamValuesComun); }
			finally
			{
				spParamNamesComun = new List<String>();
				spParamValuesComun = new List<Object>();
			}
			return dtTemp;
		}

		public DataTable SqlSProcedureDT(String spName, List<String> spParams, List<Object> spParamValues)
		{
			DataTable dtTemp = null;

			if (Connect(false))
			{
				var dbCommand = new OleDbCommand(spName, dbConnection) { CommandType = CommandType.StoredProcedure };
				Int32 tbCount = spParams.Count;

				OleDbDataAdapter dbAdapter = new OleDbDataAdapter() { SelectCommand = dbCommand };

				for (Int32 i = 0; i < tbCount; i++)
					dbCommand.Parameters.AddWithValue("@p" + i.ToString(), spParamValues[i]);

				try
				{
					dtTemp = new DataTable();
					dbAdapter.Fill(dtTemp);
				}
				catch (Exception e)
				{
					SetError(e, "Problemas ejecutando SQL :" + spParams);
				} //try-catch
				finally
				{
					CloseDbConnection();
				}
			} //if

			return dtTemp;

		}

		protected void SetError(Exception e, String txt)
		{
			_lastError = e.Message + "\nDebug Info: " + txt;

			// Any error inside a transaction rolls the whole transaction back before logging or
			// throwing.
			if (inTransaction)  AbortTransaction(); //deshacer todo...                

			if (_logError) WriteLogError(10); //loguea error...

			// In exception mode the original exception becomes an ArgumentException that carries
			// only the message text.
			if (_ExceptionError) throw new ArgumentException(_lastError); //lanza excepción con mensaje de error
		}

		#region NO IMPLEMENTADOS PARA OLEDB

		public void SqlCmd()
		{
			throw new NotSupportedException();
		}
		public void SqlCmd(String Command)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
