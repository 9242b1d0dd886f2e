/*
 * Builds and runs database queries for the dbAccess class and checks synchronisation state between
 * databases. Most loader classes keep their inputs in public fields and expose a Load method: it
 * creates a fresh IDbAccess, appends SQL fragments taken from SqlTextCatalog, fills placeholders
 * through FormatSql with values converted by the owner's sqlFormatter, and returns a DataTable or
 * DataSet. The public async methods run other loaders on the thread pool and send any failure to
 * ExcepcionesDespachador before throwing a new, empty-message exception.
 * GetTablasErrorPropagacionAsync finds rows whose synchronisation failed, either from server-side
 * propagation flags or by comparing local row checksums, re-propagates them and returns the
 * affected table names separated by spaces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
	public partial class dbAccess
	{
		private sealed partial class ModeTableLoader
		{
			/// <summary>
			/// Builds one of two queries depending on Mode and fills two placeholders. In the first
			/// of those modes, each result row is then completed from SourceTable and some rows are
			/// dropped before the table is returned.
			/// </summary>
			internal DataTable Load()
			{
				IDbAccess dba = this.Owner.CreateDbAccess(false);
				// This single flag selects both the SQL shape and the later post-processing, so
				// the query always returns the columns that the SourceTable copy writes into.
				bool blConOrigen = this.Mode == SqlTextCatalog.ResolveString(-486824352) || this.Mode == SqlTextCatalog.ResolveString(-486824336);
				if (blConOrigen)
				{
					dba.AddSql(SqlTextCatalog.ResolveString(-486859613));
					dba.AddSql(SqlTextCatalog.ResolveString(-486859660));
					dba.AddSql(SqlTextCatalog.ResolveString(-486859743));
					dba.AddSql(SqlTextCatalog.ResolveString(-486859290));
					dba.AddSql(SqlTextCatalog.ResolveString(-486859043));
					dba.AddSql(SqlTextCatalog.ResolveString(-486859179));
					dba.AddSql(SqlTextCatalog.ResolveString(-486859185));
					dba.AddSql(SqlTextCatalog.ResolveString(-486859235));
					dba.AddSql(SqlTextCatalog.ResolveString(-486858805));
				}
				else
				{
					dba.AddSql(SqlTextCatalog.ResolveString(-486858781));
					dba.AddSql(SqlTextCatalog.ResolveString(-486859290));
					dba.AddSql(SqlTextCatalog.ResolveString(-486858923));
					dba.AddSql(SqlTextCatalog.ResolveString(-486859002));
					dba.AddSql(SqlTextCatalog.ResolveString(-486858805));
				}
				// When sqlFormatter treats SecondFilter as null, a different catalog fragment is
				// used instead of prefix plus value, so the second placeholder always receives a
				// string.
				string strSegundoFiltro = !this.Owner.sqlFormatter.IsNull(this.SecondFilter)
					? SqlTextCatalog.ResolveString(-486824546) + this.Owner.sqlFormatter.ToSql(this.SecondFilter)
					: SqlTextCatalog.ResolveString(-486862599);
				// Placeholder order is FirstFilter first and then the second-filter text, and the
				// fragments added above must refer to them in that order.
				dba.FormatSql(new object[]
				{
					this.Owner.sqlFormatter.ToSql(this.FirstFilter),
					strSegundoFiltro
				});
				DataTable dt = dba.SqlSelectDT();
				dt.TableName = SqlTextCatalog.ResolveString(-486862614);
				if (blConOrigen)
				{
					foreach (DataRow dr in dt.Rows)
					{
						// DataTable.Select takes a filter expression built from this row's key
						// value; a DBNull key converts to an empty string instead of throwing.
						// When several source rows match, only the first one is used.
						DataRow[] encontrados = this.SourceTable.Select(SqlTextCatalog.ResolveString(-486862689) + dr[SqlTextCatalog.ResolveString(-486862711)]?.ToString() + SqlTextCatalog.ResolveString(-486824904));
						// Rows with no match in SourceTable keep the values the query returned.
						if (encontrados.Length != 0)
						{
							dr[SqlTextCatalog.ResolveString(-486862662)] = encontrados[0][SqlTextCatalog.ResolveString(-486858144)];
							dr[SqlTextCatalog.ResolveString(-486862679)] = encontrados[0][SqlTextCatalog.ResolveString(-486858216)];
						}
					}
					// The rows to remove are collected into an array first and removed afterwards,
					// because removing rows while enumerating dt.Rows would break the enumeration.
					DataRow[] sobrantes = dt.Select(SqlTextCatalog.ResolveString(-486862758));
					for (int i = 0; i < sobrantes.Length; i++)
					{
						dt.Rows.Remove(sobrantes[i]);
					}
				}
				// Marks the copied values as original, so callers receive a table with no pending
				// changes.
				dt.AcceptChanges();
				return dt;
			}
		}

		/// <summary>
		/// The query is keyed by the owner's IdSeleccionado and ExtraId. When IncludeInactive is
		/// false, one extra fragment is inserted between the opening and closing text.
		/// </summary>
		private sealed class ParamQueryArgs
		{
			public dbAccess Owner;
			public bool IncludeInactive;
			public int ExtraId;

			internal DataTable Load()
			{
				IDbAccess dba = this.Owner.CreateDbAccess(false);
				string strSql = SqlTextCatalog.ResolveString(-486899689);
				if (!this.IncludeInactive)
				{
					strSql += SqlTextCatalog.ResolveString(-486899050);
				}
				strSql += SqlTextCatalog.ResolveString(-486899592);
				dba.AddSql(strSql);
				dba.FormatSql(new object[]
				{
					this.Owner.sqlFormatter.ToSql((object)this.Owner.IdSeleccionado),
					this.Owner.sqlFormatter.ToSql((object)this.ExtraId)
				});
				return dba.SqlSelectDTCache();
			}
		}

		/// <summary>
		/// The GUID is written inline through GuidToSql rather than passed through FormatSql
		/// placeholders.
		/// </summary>
		private sealed class DataTableGuidArgs
		{
			public dbAccess Owner;
			public Guid RecordGuid;

			internal DataTable Load()
			{
				IDbAccess dba = this.Owner.CreateDbAccess(false);
				dba.AddSql(SqlTextCatalog.ResolveString(-486881825));
				dba.AddSql(SqlTextCatalog.ResolveString(-486881812) + this.Owner.sqlFormatter.GuidToSql(this.RecordGuid) + SqlTextCatalog.ResolveString(-486881860));
				dba.AddSql(SqlTextCatalog.ResolveString(-486881957));
				return dba.SqlSelectDT();
			}
		}

		/// <summary>
		/// Produces a DataSet of five tables: three built by the loop below and two from
		/// GetModelo347.
		/// </summary>
		private sealed class DataSetParams
		{
			public dbAccess Owner;
			public bool Grouped;
			public object FromDate;
			public bool Detailed;
			public object ToDate;
			public int Year;

			internal DataSet Load()
			{
				IDbAccess dba = this.Owner.CreateDbAccess(false);
				DataSet ds = new DataSet();
				string[] nombresTablas = new string[]
				{
					SqlTextCatalog.ResolveString(-486931221),
					SqlTextCatalog.ResolveString(-486931304),
					SqlTextCatalog.ResolveString(-486931280)
				};
				// These are catalog keys, not column names; each one is resolved for every row
				// when the totals are computed.
				int[] camposImporte = new int[] { -486808450, -486808470, -486808555, -486808576, -486876411 };
				DataTable dt;
				// Pass 1 and pass 2 use queries with a line section (blConLineas) and pass 3 does
				// not. All three passes share the same dba and the same optional Grouped and
				// Detailed blocks.
				for (int intTipo = 1; intTipo <= 3; intTipo++)
				{
					bool blConLineas = intTipo == 1 || intTipo == 2;
					if (intTipo == 1)
					{
						dba.AddSql(SqlTextCatalog.ResolveString(-486931291));
						dba.AddSql(SqlTextCatalog.ResolveString(-486931441));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930984));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930961));
						dba.AddSql(SqlTextCatalog.ResolveString(-486931016));
						dba.AddSql(SqlTextCatalog.ResolveString(-486931127));
						dba.AddSql(SqlTextCatalog.ResolveString(-486931173));
						dba.AddSql(SqlTextCatalog.ResolveString(-486931164));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930699));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930811));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930855));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930834));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930911));
					}
					if (intTipo == 2)
					{
						dba.AddSql(SqlTextCatalog.ResolveString(-486931291));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930444));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930545));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930622));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930667));
						dba.AddSql(SqlTextCatalog.ResolveString(-486930648));
						dba.AddSql(SqlTextCatalog.ResolveString(-486926109));
						dba.AddSql(SqlTextCatalog.ResolveString(-486926154));
						dba.AddSql(SqlTextCatalog.ResolveString(-486926263));
						dba.AddSql(SqlTextCatalog.ResolveString(-486926308));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925865));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925847));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925917));
					}
					if (intTipo == 3)
					{
						dba.AddSql(SqlTextCatalog.ResolveString(-486931291));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925963));
					}
					// Grouped and Detailed each append their own block, and both can be present
					// together. The FromDate condition exists only in the Grouped block and the
					// ToDate condition only in the Detailed block, and each is added only when
					// that date is not null.
					if (this.Grouped)
					{
						dba.AddSql(SqlTextCatalog.ResolveString(-486926074));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925571));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925697));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925716));
						if (blConLineas)
						{
							dba.AddSql(SqlTextCatalog.ResolveString(-486925320));
						}
						if (!this.Owner.sqlFormatter.IsNull(this.FromDate))
						{
							dba.AddSql(SqlTextCatalog.ResolveString(-486925410));
						}
						dba.AddSql(SqlTextCatalog.ResolveString(-486925385));
						dba.AddSql(SqlTextCatalog.ResolveString(-486808233));
					}
					if (this.Detailed)
					{
						// The Detailed block starts with a different fragment depending on whether
						// the Grouped block came before it.
						if (!this.Grouped)
						{
							dba.AddSql(SqlTextCatalog.ResolveString(-486925480));
						}
						else
						{
							dba.AddSql(SqlTextCatalog.ResolveString(-486925519));
						}
						dba.AddSql(SqlTextCatalog.ResolveString(-486925571));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925697));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925073));
						if (blConLineas)
						{
							dba.AddSql(SqlTextCatalog.ResolveString(-486925320));
						}
						if (!this.Owner.sqlFormatter.IsNull(this.ToDate))
						{
							dba.AddSql(SqlTextCatalog.ResolveString(-486925189));
						}
						dba.AddSql(SqlTextCatalog.ResolveString(-486925385));
						dba.AddSql(SqlTextCatalog.ResolveString(-486808233));
					}
					dba.AddSql(SqlTextCatalog.ResolveString(-486925204));
					dba.AddSql(SqlTextCatalog.ResolveString(-486924853));
					dba.AddSql(SqlTextCatalog.ResolveString(-486925697));
					if (blConLineas)
					{
						dba.AddSql(SqlTextCatalog.ResolveString(-486808233));
						dba.AddSql(SqlTextCatalog.ResolveString(-486924926));
						dba.AddSql(SqlTextCatalog.ResolveString(-486924938));
						dba.AddSql(SqlTextCatalog.ResolveString(-486925697));
					}
					dba.AddSql(SqlTextCatalog.ResolveString(-486924994));
					dba.AddSql(SqlTextCatalog.ResolveString(-486924579));
					// Every pass uses the same placeholder order: FromDate, ToDate, Year. A null
					// date still goes through ToSql.
					dba.FormatSql(new object[]
					{
						this.Owner.sqlFormatter.ToSql(this.FromDate),
						this.Owner.sqlFormatter.ToSql(this.ToDate),
						(object)this.Year
					});
					dt = dba.SqlSelectDT();
					dt.TableName = nombresTablas[intTipo - 1];
					if (blConLineas)
					{
						// For passes 1 and 2, the last returned row is dropped before totals are
						// computed.
						dt.Rows.RemoveAt(dt.Rows.Count - 1);
					}
					DataRow drTotal = null;
					// The loop walks backwards, so each row whose boolean column is true becomes
					// the target for the rows above it until the next such row. For rows A, B, T1,
					// C, T2, row C is added into T2, and rows B and A are added into T1.
					for (int i = dt.Rows.Count - 1; i >= 0; i--)
					{
						DataRow dr = dt.Rows[i];
						if ((bool)dr[SqlTextCatalog.ResolveString(-486924556)])
						{
							drTotal = dr;
						}
						else
						{
							// The sign is +1 when the column equals the catalog value and -1
							// otherwise. A value of 100 on a row with a different value therefore
							// lowers the total by 100.
							decimal decSigno = dr[SqlTextCatalog.ResolveString(-486924570)].ToString() == SqlTextCatalog.ResolveString(-486924654) ? 1m : -1m;
							foreach (int intCampo in camposImporte)
							{
								string strCampo = SqlTextCatalog.ResolveString(intCampo);
								// Null amounts are skipped, so they neither change the total nor
								// reach the decimal cast.
								if (!this.Owner.sqlFormatter.IsNull(dr[strCampo]))
								{
									drTotal[strCampo] = (object)((decimal)drTotal[strCampo] + (decimal)dr[strCampo] * decSigno);
								}
							}
						}
					}
					// Accepting the changes makes the accumulated totals look like original data.
					dt.AcceptChanges();
					ds.Tables.Add(dt);
				}
				// The same year is used twice, with false and then true, and each table is given
				// its own name.
				dt = this.Owner.GetModelo347(this.Year, false);
				dt.TableName = SqlTextCatalog.ResolveString(-486924669);
				ds.Tables.Add(dt);
				dt = this.Owner.GetModelo347(this.Year, true);
				dt.TableName = SqlTextCatalog.ResolveString(-486924620);
				ds.Tables.Add(dt);
				return ds;
			}
		}

		/// <summary>
		/// The first two and first three characters of Code are spliced into the SQL text, so Code
		/// must have at least three characters or Substring throws.
		/// </summary>
		private sealed class DateRangeTableLoader
		{
			public dbAccess Owner;
			public string Code;
			public DateTime FromDate;
			public DateTime ToDate;
			public bool IncludeDebit;
			public bool IncludeCredit;
			public Guid UserGuid;

			internal DataTable Load()
			{
				IDbAccess dba = this.Owner.CreateDbAccess(false);
				string strPrefijo2 = this.Code.Substring(0, 2);
				string strPrefijo3 = this.Code.Substring(0, 3);
				// Dates use a catalog format string and the invariant culture, so the SQL text
				// does not depend on the thread's culture.
				string strFormatoFecha = SqlTextCatalog.ResolveString(-486824852);
				string strSql = string.Concat(new string[]
				{
					SqlTextCatalog.ResolveString(-486817417), strPrefijo2,
					SqlTextCatalog.ResolveString(-486862434), strPrefijo2,
					SqlTextCatalog.ResolveString(-486856898), strPrefijo3,
					SqlTextCatalog.ResolveString(-486862452), strPrefijo2,
					SqlTextCatalog.ResolveString(-486862423), strPrefijo2,
					SqlTextCatalog.ResolveString(-486862493), strPrefijo2,
					SqlTextCatalog.ResolveString(-486862561), strPrefijo2,
					SqlTextCatalog.ResolveString(-486862544), strPrefijo2,
					SqlTextCatalog.ResolveString(-486862550), this.Code
				});
				dba.AddSql(strSql);
				dba.AddSql(string.Concat(new string[]
				{
					SqlTextCatalog.ResolveString(-486817060), strPrefijo2,
					SqlTextCatalog.ResolveString(-486862113), this.FromDate.ToString(strFormatoFecha, CultureInfo.InvariantCulture),
					SqlTextCatalog.ResolveString(-486810757), this.ToDate.ToString(strFormatoFecha, CultureInfo.InvariantCulture),
					SqlTextCatalog.ResolveString(-486814447)
				}));
				// A restriction is added only when exactly one of IncludeDebit and IncludeCredit
				// is set. When both are true or both are false, no fragment is added.
				if (!(this.IncludeDebit & this.IncludeCredit))
				{
					if (this.IncludeDebit)
					{
						dba.AddSql(SqlTextCatalog.ResolveString(-486862096) + strPrefijo2 + SqlTextCatalog.ResolveString(-486862083));
					}
					if (this.IncludeCredit)
					{
						dba.AddSql(SqlTextCatalog.ResolveString(-486862096) + strPrefijo2 + SqlTextCatalog.ResolveString(-486862191));
					}
				}
				// UserGuid is converted with ToSql and embedded directly in the text instead of
				// using a placeholder.
				dba.AddSql(string.Concat(new string[]
				{
					SqlTextCatalog.ResolveString(-486862202), strPrefijo2,
					SqlTextCatalog.ResolveString(-486856898), strPrefijo3,
					SqlTextCatalog.ResolveString(-486862158), this.Owner.sqlFormatter.ToSql((object)this.UserGuid),
					SqlTextCatalog.ResolveString(-486862146), strPrefijo2,
					SqlTextCatalog.ResolveString(-486862164)
				}));
				return dba.SqlSelectDT();
			}
		}

		private sealed class FilterRunContext
		{
			public dbAccess Owner;
			public bool IncludeAll;
			public bool FilterByName;
			public string Name;
			public Guid SecurityGuid;

			/// <summary>
			/// IncludeAll adds one fragment. FilterByName adds a five-fragment name filter when
			/// Name has text, and a different single fragment when Name is null or empty.
			/// </summary>
			internal DataTable Load()
			{
				IDbAccess dba = this.Owner.CreateDbAccess(false);
				dba.AddSql(SqlTextCatalog.ResolveString(-486898147));
				if (this.IncludeAll)
				{
					dba.AddSql(SqlTextCatalog.ResolveString(-486898135));
				}
				if (this.FilterByName && !string.IsNullOrEmpty(this.Name))
				{
					// Single quotes in Name are doubled so that a name containing an apostrophe
					// stays inside its SQL string literal.
					dba.AddSql(SqlTextCatalog.ResolveString(-486897739) + this.Name.Replace("'", "''") + SqlTextCatalog.ResolveString(-486897751));
					dba.AddSql(SqlTextCatalog.ResolveString(-486897830));
					dba.AddSql(SqlTextCatalog.ResolveString(-486897802));
					dba.AddSql(SqlTextCatalog.ResolveString(-486897902));
					dba.AddSql(SqlTextCatalog.ResolveString(-486897896));
				}
				else if (this.FilterByName)
				{
					dba.AddSql(SqlTextCatalog.ResolveString(-486897906));
				}
				dba.AddSql(SqlTextCatalog.ResolveString(-486897878));
				dba.AddSql(SqlTextCatalog.ResolveString(-486893314));
				dba.AddSql(SqlTextCatalog.ResolveString(-486893422));
				dba.AddSql(SqlTextCatalog.ResolveString(-486893479));
				dba.AddSql(SqlTextCatalog.ResolveString(-486893467));
				dba.AddSql(SqlTextCatalog.ResolveString(-486893103));
				dba.AddSql(SqlTextCatalog.ResolveString(-486893158));
				dba.AddSql(SqlTextCatalog.ResolveString(-486893150));
				dba.AddSql(SqlTextCatalog.ResolveString(-486893296));
				dba.AddSql(SqlTextCatalog.ResolveString(-486892806));
				// Placeholder order is the owner's SecIdSeleccionada, then UsuIdSeleccionada, then
				// SecurityGuid.
				dba.FormatSql(new object[]
				{
					this.Owner.sqlFormatter.ToSql((object)this.Owner.SecIdSeleccionada),
					this.Owner.sqlFormatter.ToSql((object)this.Owner.UsuIdSeleccionada),
					this.Owner.sqlFormatter.ToSql((object)this.SecurityGuid)
				});
				return dba.SqlSelectDTCache();
			}
		}

		private sealed class GuidRecordTableLoader
		{
			public dbAccess Owner;
			public Guid RecordGuid;

			/// <summary>
			/// The GUID is appended inline through GuidToSql, after four fixed fragments and before
			/// the closing one.
			/// </summary>
			internal DataTable Load()
			{
				IDbAccess dba = this.Owner.CreateDbAccess(false);
				dba.AddSql(SqlTextCatalog.ResolveString(-486875852));
				dba.AddSql(SqlTextCatalog.ResolveString(-486875398));
				dba.AddSql(SqlTextCatalog.ResolveString(-486875498));
				dba.AddSql(SqlTextCatalog.ResolveString(-486875488));
				dba.AddSql(SqlTextCatalog.ResolveString(-486875531) + this.Owner.sqlFormatter.GuidToSql(this.RecordGuid));
				dba.AddSql(SqlTextCatalog.ResolveString(-486875600));
				return dba.SqlSelectDT();
			}
		}

		/// <summary>
		/// Runs the loader on the thread pool. On failure, the original exception goes only to
		/// ExcepcionesDespachador, and the caller sees a new exception with an empty message.
		/// </summary>
		public async Task<DataTable> GetEvaluationPointsAsync(string strKey)
		{
			EvaluationPointsLoader loader = new EvaluationPointsLoader();
			loader.Owner = this;
			loader.Key = strKey;
			try
			{
				return await Task.Run(new Func<DataTable>(loader.GetEvaluationPoints));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}

		public async Task<DataTable> GetSyncTableAsync(string strTabla)
		{
			SyncTableContext context = new SyncTableContext();
			context.Owner = this;
			context.Name = strTabla;
			try
			{
				return await Task.Run(new Func<DataTable>(context.SearchByName));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}

		public async Task<DataTable> GetChecksumTableAsync(string strTabla, string strCampoClave, string strCampoValor)
		{
			ChecksumTableRequest request = new ChecksumTableRequest();
			request.Owner = this;
			request.TableName = strTabla;
			request.KeyName = strCampoClave;
			request.ValueName = strCampoValor;
			try
			{
				return await Task.Run(new Func<DataTable>(request.GetChecksumTable));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// There is no catch here, so an exception from SyncTable reaches the caller unchanged
		/// through the awaited task.
		/// </summary>
		public async Task SyncTableAsync()
		{
			await Task.Run(new Action(this.SyncTable));
		}

		public async Task<string> GetTablasErrorPropagacionAsync(bool blServidor)
		{
			string text = string.Empty;
			try
			{
				System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
				if (blServidor)
				{
					// Row details are fetched only when at least one table name was returned.
					List<string> source = await this.GetNombreTablasErrorSincronizado();
					if (source.Count > 0)
					{
						DataTable dt = await this.GetIdsTablasErrorSincronizado(source);
                        foreach (System.Data.DataRow dr in dt.Rows)
						{
							// Every row's table is listed, whether or not any propagation follows
							// for that row.
							if (!list.Contains((string)dr["TABLA"]))
							{
								list.Add((string)dr["TABLA"]);
							}
							// PROPAGABAJA alone deletes the local row. PROPAGARRIBA alone
							// re-propagates the row through the web service. Both flags
							// re-propagate only when ERROR is also set. Any other combination does
							// nothing beyond listing the table.
							if ((bool)dr["PROPAGABAJA"] && !(bool)dr["PROPAGARRIBA"])
							{
								await this.delRow((string)dr["TABLA"], (Guid)dr["GUID"], string.Empty);
							}
							else if ((!(bool)dr["PROPAGABAJA"] && (bool)dr["PROPAGARRIBA"]))
							{
								BaseWS.WS.PropagaGuid(this.BBDD, (Guid)dr["GUID"], (string)dr["TABLA"]);
							}
							else if (((bool)dr["PROPAGABAJA"] && (bool)dr["PROPAGARRIBA"]) && (bool)dr["ERROR"])
							{
								BaseWS.WS.PropagaGuid(this.BBDD, (Guid)dr["GUID"], (string)dr["TABLA"]);
							}
						}
					}
				}
				else
				{
					IDbAccess dba = this.CreateDbAccess(false);
					// With an empty DbLdbId the local check is skipped, and the method returns an
					// empty string.
					if (this.DbLdbId != Guid.Empty)
					{
						DataTable dt2 = await BaseWS.WS.getDataTableChecksumLast1HChangesAsync(this.BBDD, this.DbLdbId);
                        foreach (System.Data.DataRow drow in dt2.Rows)
						{
							// Computes a CHECKSUM over all columns of the local row, with the
							// table and key column names bracket-quoted by DelimitaIdentificador,
							// so it can be compared with the checksum the web service reported.
							object objSum = dba.SqlOneField(string.Concat(new string[]
							{
								"select checksum(*) from ",
								DelimitaIdentificador(drow["tabla"]?.ToString()),
								" with (nolock) where ",
								DelimitaIdentificador(drow["idinternarowevent"]?.ToString()),
								"=",
								this.sqlFormatter.ToSql((object)drow["guid"])
							}));
							// A null result, such as a row missing locally, does not count as a
							// mismatch. Only a differing checksum lists the table and
							// re-propagates the row.
							if (objSum != null && (int)objSum != (int)drow["checksum"])
							{
								if (!list.Contains((string)drow["tabla"]))
								{
									list.Add((string)drow["tabla"]);
								}
								this.PropagaGuid((string)drow["tabla"], (Guid)drow["guid"], false);
							}
						}
					}
				}
				// Each distinct table name is passed to Concatena with a space separator, and the
				// result is trimmed on return.
				if (list.Count > 0)
				{
					using (List<string>.Enumerator enumerator2 = list.GetEnumerator())
					{
						while (enumerator2.MoveNext())
						{
							string s = enumerator2.Current;
							this.sqlFormatter.Concatena(ref text, s, " ", true, string.Empty);
						}
					}
				}
				return text.Trim();
			}
			catch
			{
				return text;
			}
		}

		/// <summary>
		/// Splits the name on dots, removes existing brackets from each trimmed part and turns "]]"
		/// back into "]", then re-wraps each part and escapes "]". For example, "dbo.[My]]Tab]"
		/// becomes "[dbo].[My]]Tab]", and null becomes "[]".
		/// </summary>
		private static string DelimitaIdentificador(string strNombre)
		{
			string[] partes = (strNombre ?? string.Empty).Split('.');
			for (int i = 0; i < partes.Length; i++)
			{
				string parte = partes[i].Trim();
				if (parte.Length >= 2 && parte.StartsWith("[") && parte.EndsWith("]"))
				{
					parte = parte.Substring(1, parte.Length - 2).Replace("]]", "]");
				}
				partes[i] = "[" + parte.Replace("]", "]]") + "]";
			}
			return string.Join(".", partes);
		}
	}
}
