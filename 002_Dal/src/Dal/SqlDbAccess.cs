using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Dal
{
	/// <summary>
	/// SQL Server implementation of IDbAccess through System.Data.SqlClient. The common parameters
	/// (AddParam) are bound by name to the next statement that names them; the rest stay pending.
	/// </summary>
	public class SqlDbAccess : DbBase, IDbAccess, IDisposable
	{
		public SqlConnection dbConnection = null;
		protected SqlTransaction dbTrans = null;
		private const int CommandTimeout = 30;

		public SqlDbAccess(String CnnString)
			: base(CnnString)
		{ }

		public int DataSetManager(DataSet ds, Boolean EliminaInexitentes)
		{ return ExecDataSetManager(this, ds, EliminaInexitentes); }

		public int DataTableManager(DataTable dt, Boolean EliminaInexitentes)
		{ return ExecDataTableManager(this, dt, EliminaInexitentes); }

		public Boolean Connect(Boolean IsTransactionSupported)
		{
			try
			{
				if (dbConnection == null) dbConnection = new SqlConnection(strConn);
				if (dbConnection.State == System.Data.ConnectionState.Closed) dbConnection.Open();
				return true;
			}
			catch (Exception e)
			{
				SetError(e, "SQL - Conectando con la base de datos");
				return false;
			}
		}

		protected void CloseDbConnection()
		{
			if (!inTransaction) dbConnection?.Close();
		}

		public void CloseDb()
		{
			if (inTransaction) EndTransaction();
			dbConnection?.Dispose();
			dbConnection = null;
		}

		public override void Dispose()
		{
			CloseDb();
			base.Dispose();
		}

		public bool BeginTransaction()
		{
			if (inTransaction)
			{
				_lastError = "Transaccion ya establecida. No puede inciarse una nueva";
				return false;
			}
			if (!Connect(true)) return false;
			try
			{
				dbTrans = dbConnection.BeginTransaction(IsolationLevel.ReadCommitted);
				inTransaction = true;
				return true;
			}
			catch (Exception e)
			{
				CloseDbConnection();
				SetError(e, "Problemas comenzando la Transacción.");
				return false;
			}
		}

		public bool AbortTransaction()
		{
			return FinTransaction(false);
		}

		public bool EndTransaction()
		{
			return FinTransaction(true);
		}

		private bool FinTransaction(bool commit)
		{
			if (!inTransaction)
			{
				_lastError = "Transaccion no establecida.";
				return false;
			}
			inTransaction = false;
			try
			{
				if (commit) dbTrans.Commit(); else dbTrans.Rollback();
				return true;
			}
			catch (Exception e)
			{
				SetError(e, "Problemas cerrando la Transacción.");
				return false;
			}
			finally
			{
				dbTrans = null;
				CloseDbConnection();
			}
		}

		/// <summary>Command on the open connection, with the pending common parameters it names bound and taken.</summary>
		private SqlCommand NewCommand(String stSql)
		{
			var cmd = new SqlCommand(ConPrefijo(stSql), dbConnection) { CommandType = CommandType.Text, CommandTimeout = CommandTimeout };
			if (inTransaction) cmd.Transaction = dbTrans;
			foreach (var (nombre, valor, tipo) in TomarParams(stSql))
			{
				if (cmd.Parameters.Contains("@" + nombre)) continue;
				var p = cmd.Parameters.AddWithValue("@" + nombre, valor ?? DBNull.Value);
				if (tipo.HasValue) p.SqlDbType = tipo.Value;
			}
			return cmd;
		}

		private T Execute<T>(String stSql, Func<SqlCommand, T> accion, T siError)
		{
			if (!Connect(true))
			{
				ClearParam();
				return siError;
			}
			try
			{
				using (SqlCommand cmd = NewCommand(stSql))
					return accion(cmd);
			}
			catch (Exception e)
			{
				SetError(e, "Problemas ejecutando SQL :" + stSql);
				return siError;
			}
			finally
			{
				CloseDbConnection();
			}
		}

		public DateTime GetDbCurrentTime()
		{
			return (DateTime)SqlOneField("SELECT GetDate()");
		}

		public Object SqlOneField()
		{
			try
			{ return SqlOneField(spSql.ToString()); }
			finally
			{ ClearSql(); }
		}

		public Object SqlOneField(String stSql)
		{
			DataTable dk = SqlSelectDT(stSql);
			if (dk == null || dk.Rows.Count == 0) return null;
			if (dk.Rows.Count > 1) throw new Exception("Más de un registro encontrado. Se acepta un sólo registro");
			return dk.Rows[0][0];
		}

		public Boolean ExistTable(String Table)
		{
			AddParam("Tabla", Table);
			return SqlOneField("SELECT TOP 1 1 FROM information_schema.tables WHERE table_name = @Tabla") != null;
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
			return Execute(stSql, cmd =>
			{
				var dt = new DataTable();
				new SqlDataAdapter(cmd).Fill(dt);
				if (AutoTrim) TrimData(dt);
				return dt;
			}, null);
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
			return Execute(stSql, cmd =>
			{
				var ds = new DataSet();
				new SqlDataAdapter(cmd).Fill(ds);
				foreach (DataTable dt in ds.Tables) if (AutoTrim) TrimData(dt);
				return ds;
			}, null);
		}

		public Int32 SqlUpdate(String tbName)
		{
			return SqlUpdate(tbName, String.Empty);
		}

		public Int32 SqlUpdate(String tbName, String tbWhere)
		{
			return SqlUpdate(tbName, spParamNamesComun, spParamValuesComun, tbWhere);
		}

		/// <summary>UPDATE tbName SET [f]=@f,... WHERE tbWhere; the where clause may use the same parameters.</summary>
		public Int32 SqlUpdate(String tbName, List<String> tbFields, List<Object> tbValues, String tbWhere)
		{
			SetComunes(tbFields, tbValues);
			String strSql = "UPDATE " + tbName + " SET " + String.Join(", ", spParamNamesComun.Select(f => "[" + f + "] = @" + f));
			if (tbWhere != String.Empty) strSql += ConWhere(tbWhere);
			return Execute(strSql, cmd => cmd.ExecuteNonQuery(), -1);
		}

		public Int32 SqlUpdateInsert(String tbName, String tbWhere)
		{
			var campos = new List<String>(spParamNamesComun);
			var valores = new List<Object>(spParamValuesComun);
			var tipos = new Dictionary<String, SqlDbType>(spParamTypes);
			Int32 rows = SqlUpdate(tbName, tbWhere);
			if (rows != 0) return rows;
			spParamTypes = tipos;
			return SqlInsert(tbName, campos, valores, false);
		}

		public Int32 SqlDelete(String tbName)
		{
			return SqlDelete(tbName, String.Empty);
		}

		public Int32 SqlDelete(String tbName, String tbWhere)
		{
			String strSql = "DELETE FROM " + tbName;
			if (tbWhere != String.Empty) strSql += ConWhere(tbWhere);
			return SqlExecNonQuery(strSql);
		}

		public Int32 SqlExecNonQuery()
		{
			try
			{ return SqlExecNonQuery(spSql.ToString()); }
			finally
			{ ClearSql(); }
		}

		public Int32 SqlExecNonQuery(String stSql)
		{
			return Execute(stSql, cmd => cmd.ExecuteNonQuery(), -1);
		}

		public Int32 SqlInsert(String tbName)
		{
			return SqlInsert(tbName, spParamNamesComun, spParamValuesComun, false);
		}

		public Int32 SqlInsert(String tbName, Boolean ReturnIdentity)
		{
			return SqlInsert(tbName, spParamNamesComun, spParamValuesComun, ReturnIdentity);
		}

		public Int32 SqlInsert(String tbName, List<String> tbFields, List<Object> tbValues)
		{
			return SqlInsert(tbName, tbFields, tbValues, false);
		}

		/// <summary>With ReturnIdentity it returns the new identity value instead of the row count.</summary>
		public Int32 SqlInsert(String tbName, List<String> tbFields, List<Object> tbValues, Boolean ReturnIdentity)
		{
			SetComunes(tbFields, tbValues);
			String strSql = "INSERT INTO " + tbName + " (" + String.Join(", ", spParamNamesComun.Select(f => "[" + f + "]")) + ") VALUES ("
				+ String.Join(", ", spParamNamesComun.Select(f => "@" + f)) + ")";
			if (!ReturnIdentity) return Execute(strSql, cmd => cmd.ExecuteNonQuery(), -1);
			return Execute(strSql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", cmd => Convert.ToInt32(cmd.ExecuteScalar()), -1);
		}

		private void SetComunes(List<String> tbFields, List<Object> tbValues)
		{
			if (ReferenceEquals(tbFields, spParamNamesComun)) return;
			var tipos = new Dictionary<String, SqlDbType>(spParamTypes);
			ClearParam();
			for (int i = 0; i < tbFields.Count; i++) AddParam(tbFields[i], tbValues[i]);
			spParamTypes = tipos;
		}

		protected void SetError(Exception e, String txt)
		{
			_lastError = e.Message + "\nDebug Info: " + txt;
			if (inTransaction) AbortTransaction();
			if (_logError) WriteLogError(12);
			if (_ExceptionError) throw new ArgumentException(_lastError, e);
		}
	}
}
