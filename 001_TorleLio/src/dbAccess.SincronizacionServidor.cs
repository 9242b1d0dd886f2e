/*
 * Sends the pending rows of a database's HistoricoRelacion table to a web service in batches,
 * retrying each failure up to three times. It also builds a draft invoice by grouping input rows
 * into lines, and registers a login with the service. The remaining public methods are async
 * wrappers that run a synchronous query on the thread pool and hand any failure to
 * ExcepcionesDespachador.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Dal;
using Dal.Utilidades;

namespace TorleLio
{
	public partial class dbAccess
	{
		/// <summary>
		/// Loops over batches until a read comes back empty. For each row, it attaches a
		/// gzip-serialized copy of the referenced record, sends the batch to the service and then
		/// deletes the sent rows by IdRelacion. It returns true only if at least one row was sent,
		/// and false for an empty name or a null connection.
		/// </summary>
		public async Task<Boolean> ServerSincroniza(string BBDD)
		{
			try
			{
				// The counter c covers the whole batching loop, so three failures at any point,
				// waiting 5000 ms between them, end the attempt even if earlier batches succeeded.
				var intentos = 3;
				var espera = 5000;
				if (string.IsNullOrEmpty(BBDD))
					return false;
				var c = 0;
				while (c < intentos)
				{
					try
					{
						var cnBBDD = CreateSqlAccess(BBDD);
						if (cnBBDD == null)
							return false;
						try
						{
							// This is only a probe: if counting the table throws,
							// CrearUsuarioSqlServer is called and the loop goes on.
							cnBBDD.SqlOneField(@"SELECT COUNT(*) FROM [" + BBDD + @"].[dbo].[HistoricoRelacion]");
						}
						catch
						{
							CrearUsuarioSqlServer(this.BBDD);
						}
						var registrosSincronizados = 0;
						while (true)
						{
							// Names ending in "_cen" read pageSize rows per batch; all others read
							// batchSize.
							var version = batchSize;
							if (BBDD.EndsWith("_cen"))
								version = pageSize;
							// The four queued statements run together in the single SqlSelectDT
							// call below: the top-N select, an insert of a marker row whose
							// NombreTabla is 'HistoricoRelacion', a catalog statement, and a
							// delete of those marker rows.
							cnBBDD.AddSql(@"SELECT TOP " + version.ToString() + SqlTextCatalog.ResolveString(-486926566));
							cnBBDD.AddSql(@"INSERT INTO [HistoricoRelacion] ([NombreTabla],[IdentificadorRegistro],[BBDD],[TipoRegistro],[SqlQueda],[SqlDtsReg],[SqlDtsQueda],[SqlDtsPrevQueda],[Sincronizado],[SincronizadoFecha],[StWhere1],[StWhere2],[StWhere3],[StEnlace],[StCodEmpresa],[StCodFactura]) VALUES ('HistoricoRelacion','','',0,'',GETDATE(),0,0,0,0,'','','','','','')");
							cnBBDD.AddSql(SqlTextCatalog.ResolveString(-486905685));
							cnBBDD.AddSql(@"DELETE [HistoricoRelacion] WHERE [NombreTabla] = 'HistoricoRelacion'");
							var tabla = cnBBDD.SqlSelectDT();
							if (tabla.Rows.Count == 0)
								return registrosSincronizados > 0;
							registrosSincronizados += tabla.Rows.Count;
							// The byte-array column holds each row's serialized record and stays
							// null for rows whose StEnlace is true.
							tabla.Columns.Add("sqlbytes", typeof(Byte[]));
							foreach (DataRow r in tabla.Rows)
							{
								if (!(Boolean)r["StEnlace"])
								{
									cnBBDD.AddSql(SqlTextCatalog.ResolveString(-486905383));
									// The catalog query is formatted with the row's table name,
									// record identifier and relation id, and its result table is
									// what gets compressed.
									cnBBDD.FormatSql(new object[] { r["NombreTabla"], r["IdentificadorRegistro"], sqlFormatter.ToSql((object)(Guid)r["IdRelacion"]) });
									var data = cnBBDD.SqlSelectDT();
									r["sqlbytes"] = Gzip.SerielizeObject(data);
								}
							}
							// A column named by the catalog is dropped before the table is sent.
							tabla.Columns.Remove(SqlTextCatalog.ResolveString(-486808442));
							var InfoBBDD = GetInfoVersionBBDD(BBDD);
							if (tabla.Rows.Count == 0) 
								return registrosSincronizados > 0;
							// The rows are deleted only after this call completes, so a throw here
							// leaves them in place and the next attempt reads them again.
							await BaseWS.WS.SincronizadorRecibirAsync(InfoBBDD, tabla);

							var sqlDelete = new System.Text.StringBuilder();
							foreach (DataRow r in tabla.Rows)
								sqlFormatter.Concatena(ref sqlDelete, sqlFormatter.ToSql(r["IdRelacion"]), ",", true, string.Empty);
							cnBBDD.SqlDelete("HistoricoRelacion",
								@"[IdRelacion] in (" + sqlDelete.ToString() + ")");
						}
					}
					catch (TimeoutException e)
					{
						// Timeout, communication and disposed-object errors are retried silently,
						// and the third one is rethrown.
						c++;
						if (c < intentos)
							await Task.Delay(espera);
						else
							throw e;
					}
					catch (CommunicationException e)
					{
						c++;
						if (c < intentos)
							await Task.Delay(espera);
						else
							throw e;
					}
					catch (ObjectDisposedException e)
					{
						c++;
						if (c < intentos)
							await Task.Delay(espera);
						else
							throw e;
					}
					catch (Exception e)
					{
						// Every other error is logged on each attempt. After the last attempt, a
						// message containing any listed marker makes the method return false
						// instead of throwing.
						c++;
						sqlFormatter.RegistraError("S-SQL_Q?", e, this, string.Empty, true, null);
						if (c < intentos)
							await Task.Delay(espera);
						else
						{
							if (new string[] { "NombreExiste", "_Sam", "ClaveExiste", "CodigoExiste", "Usuario", "Checksum", "ClaveCorta", "SqlEsUndia", "SqlPocasHoras", "SqlTimeOut" }.Any(s => e.Message.Contains(s)))
								return false;
							throw e;
						}
					}
				}
			}
			catch (Exception e)
			{
				// Errors that escape the retry loop are logged here as well and then rethrown.
				sqlFormatter.RegistraError("S-SQL_Q?", e, this, string.Empty, true, null);
				throw;
			}
			return false;
		}

		/// <summary>
		/// Runs GetDatosLaporEmpresa on the thread pool. On failure the original exception goes to
		/// ExcepcionesDespachador, and the caller receives a new exception with an empty message.
		/// </summary>
		public async Task<DataTable> GetDatosLaporEmpresaAsync()
		{
			try
			{
				var retorno = await Task.Run(() => GetDatosLaporEmpresa());
				return retorno;
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// Uses the same wrapper pattern as GetDatosLaporEmpresaAsync, for
		/// getFacDefinicionesDelIdioma.
		/// </summary>
		public async Task<DataTable> getFacDefinicionesDelIdiomaAsync(Guid idIdioma)
		{
			try
			{
				var retorno = await Task.Run(() => getFacDefinicionesDelIdioma(idIdioma));
				return retorno;
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// Builds a draft invoice line by line and returns the number of groups it keeps, or -1 if
		/// cancelled. The batch size is a tenth of the rows, clamped to 16..256: 1000 rows give
		/// 100, 50 rows give 16, and 5000 rows give 256.
		/// </summary>
		private async Task<int> ProcessAsync(DataTable rows, Guid invoiceId, DateTime date, Guid securityId, bool filterSelected, DataTable excludedRows, EventHandler progress)
		{
			var lote = rows.Rows.Count / 10;
			if (lote > 256)
				lote = 256;
			if (lote < 16)
				lote = 16;
			// The flag is cleared here and checked after every added line, so another caller
			// setting it stops the run.
			CancelarFacturacion = false;
			var db = CreateDbAccess(false);
			var definicion = await getTable(SqlTextCatalog.ResolveString(-486808984), invoiceId, string.Empty, string.Empty);
			var procesadas = 0;
			var grupos = 0;
			decimal avance;
			var linea = new InvoiceLine
			{
				Owner = this,
				Db = db,
				InvoiceId = invoiceId,
				Code = definicion.Rows[0][SqlTextCatalog.ResolveString(-486804469)].ToString(),
				Date = date,
				SecurityId = securityId,
				UserId = UsuIdSeleccionada,
				IsDraft = true
			};
			// This group is created first and never removed. It receives every line whose price
			// times quantity is zero or whose key appears in excludedRows.
			var grupoSinCoste = Guid.NewGuid();
			linea.AddGroup(grupoSinCoste, null, null, true);
			linea.Save();
			var anterior = Guid.Empty;
			var ultimoGrupo = Guid.Empty;
			var grupoActual = Guid.Empty;
			var grupoVacio = false;
			foreach (DataRow r in rows.Rows)
			{
				// When filterSelected is true, only rows whose flag column is true are processed.
				if (!filterSelected || filterSelected && (bool)r[SqlTextCatalog.ResolveString(-486804946)])
				{
					// A new group starts whenever the key differs from the previous processed row,
					// so rows with the same key that are not adjacent end up in separate groups.
					if (anterior != (Guid)r[SqlTextCatalog.ResolveString(-486807471)])
					{
						// A group that received no costed line is removed and no longer counted.
						if (grupoVacio)
						{
							linea.RemoveGroup(ultimoGrupo);
							grupos--;
						}
						grupoActual = Guid.NewGuid();
						grupoVacio = true;
						linea.AddGroup(grupoActual, r[SqlTextCatalog.ResolveString(-486807471)], r[SqlTextCatalog.ResolveString(-486804417)], false);
						grupos++;
					}
					var grupo = grupoActual;
					var cantidad = (int)r[SqlTextCatalog.ResolveString(-486807476)] + (int)r[SqlTextCatalog.ResolveString(-486807454)];
					// For example, a price of 12.5 with a quantity of 0 gives zero, so the line
					// goes to the no-cost group. The Find call needs excludedRows to have a
					// primary key.
					if ((decimal)r[SqlTextCatalog.ResolveString(-486807459)] * cantidad == decimal.Zero || excludedRows.Rows.Find(r[SqlTextCatalog.ResolveString(-486807471)]) != null)
						grupo = grupoSinCoste;
					else
						grupoVacio = false;
					linea.AddLine(Guid.NewGuid(), grupo, (Guid)r[SqlTextCatalog.ResolveString(-486804885)], r[SqlTextCatalog.ResolveString(-486804437)].ToString(), cantidad, (decimal)r[SqlTextCatalog.ResolveString(-486807459)], r[SqlTextCatalog.ResolveString(-486804989)].ToString(), (Guid)r[SqlTextCatalog.ResolveString(-486804969)]);
					anterior = (Guid)r[SqlTextCatalog.ResolveString(-486807471)];
					ultimoGrupo = grupoActual;
					procesadas++;
					if (CancelarFacturacion)
					{
						FacEliminarBorrador(securityId, invoiceId);
						return -1;
					}
					// With a batch of 100 and 1000 rows, the 100th line saves the draft and
					// reports a progress of 0.1, passed as the sender argument.
					if (procesadas % lote == 0)
					{
						linea.Save();
						avance = (decimal)procesadas / (decimal)rows.Rows.Count;
						progress(avance, null);
					}
				}
			}
			// The last group gets the same empty check after the loop ends.
			if (grupoVacio)
			{
				linea.RemoveGroup(ultimoGrupo);
				grupos--;
			}
			linea.Save();
			progress(decimal.One, null);
			return grupos;
		}

		/// <summary>
		/// Joins four catalog fragments and formats the given id into them.
		/// </summary>
		private DataTable Fetch(Guid id)
		{
			var db = CreateDbAccess(false);
			db.AddSql(SqlTextCatalog.ResolveString(-486810168));
			db.AddSql(SqlTextCatalog.ResolveString(-486841699));
			db.AddSql(SqlTextCatalog.ResolveString(-486841671));
			db.AddSql(SqlTextCatalog.ResolveString(-486841782));
			db.FormatSql(new object[] { sqlFormatter.ToSql((object)id) });
			return db.SqlSelectDT();
		}

		/// <summary>
		/// Chooses one of two base fragments, optionally adds a filter fragment, and returns the
		/// result through the cached select.
		/// </summary>
		private DataTable Load(bool includeAll, bool includeFilter)
		{
			var db = CreateDbAccess(false);
			if (includeAll)
				db.AddSql(SqlTextCatalog.ResolveString(-486894402));
			else
				db.AddSql(SqlTextCatalog.ResolveString(-486894486));
			if (includeFilter)
				db.AddSql(SqlTextCatalog.ResolveString(-486894540));
			db.AddSql(SqlTextCatalog.ResolveString(-486894127));
			return db.SqlSelectDTCache();
		}

		/// <summary>
		/// Clears the log id and registers a new one with the service only when database, security
		/// and user are all set. It then saves immediately or after one second on another thread.
		/// Any exception is swallowed.
		/// </summary>
		private void RegisterLogin(string origin, string source, bool saveNow)
		{
			try
			{
				LogIdSeleccionada = Guid.Empty;
				if (BBDD != string.Empty && SecIdSeleccionada != Guid.Empty && UsuIdSeleccionada != Guid.Empty)
					LogIdSeleccionada = BaseWS.WS.RegistraLogin(BBDD, SecIdSeleccionada, UsuIdSeleccionada, Maquina, AppVersion.ToString(), origin, source);
				ConServer.EnviaVariables();
				if (saveNow)
					ConServer.DatosGuardados(1, new List<string> { SqlTextCatalog.ResolveString(-486921780) }, true);
				else
					LanzaEnOtroHilo(new TimeSpan(0, 0, 1), true, OnDelayedSave);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Runs the same save call as the immediate branch of RegisterLogin, once the one-second
		/// delay has passed.
		/// </summary>
		private void OnDelayedSave(object sender, EventArgs e)
		{
			ConServer.DatosGuardados(1, new List<string> { SqlTextCatalog.ResolveString(-486921780) }, true);
		}

		/// <summary>
		/// Uses the same wrapper pattern for GetConcatenatedText.
		/// </summary>
		public async Task<string> GetConcatenatedTextAsync(string code, string leftTable, string joinTable, string rightTable, string linkTable, Guid itemId)
		{
			try
			{
				var retorno = await Task.Run(() => GetConcatenatedText(code, leftTable, joinTable, rightTable, linkTable, itemId));
				return retorno;
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// Uses the same wrapper pattern for BuildBreakdown.
		/// </summary>
		public async Task<DataTable> BuildBreakdownAsync(Guid itemId, Guid groupId, Guid categoryId)
		{
			try
			{
				var retorno = await Task.Run(() => BuildBreakdown(itemId, groupId, categoryId));
				return retorno;
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// Task.Run unwraps the inner task, so the awaited result is the bool from
		/// SyncFixedTablesAsync. Unlike the other wrappers, exceptions here are not dispatched.
		/// </summary>
		public async Task<bool> RunSyncFixedTablesAsync(bool includeAll)
		{
			return await Task.Run(() => SyncFixedTablesAsync(includeAll));
		}
	}
}
