/*
 * Builds database work for driving-test aptitude requests and an exam report, with each nested
 * class holding its inputs in public fields next to an Owner reference that must be set before its
 * method is called. Each method gets its own IDbAccess from Owner.CreaDbAccess(false), builds SQL
 * text from SqlTextCatalog fragments, and runs it. The request path binds the request's fields as
 * named parameters and runs one insert. The report path reuses one IDbAccess for a series of
 * selects, then fills and merges in-memory DataTables into a single DataSet. The other classes run
 * one query, or forward their fields to an Owner method.
 */
using Dal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;

namespace TorleLio
{
	public partial class dbAccess
	{
		private sealed partial class AptitudeRequestContext
		{
			/// <summary>
			/// Binds every field of Request, plus RequestId, Id, CenterId and the current time, as
			/// named parameters on one IDbAccess, then runs a single insert with them. Parameters
			/// are added in a fixed order, and two groups are added only when a flag is set, so the
			/// insert text has to work whether or not those optional parameters are present.
			/// </summary>
			internal void AddRequestParameters()
			{
				IDbAccess db = Owner.CreaDbAccess(false);
				db.AddParam(SqlTextCatalog.ResolveString(-486862225), RequestId);
				db.AddParam(SqlTextCatalog.ResolveString(-486862309), Id);
				// DateTime.Now gives local machine time, not UTC.
				db.AddParam(SqlTextCatalog.ResolveString(-486862332), DateTime.Now);
				db.AddParam(SqlTextCatalog.ResolveString(-486862283), Request.identificacion.doiUsuario);
				db.AddParam(SqlTextCatalog.ResolveString(-486862295), Request.identificacion.codigoSecAutoescuela);
				db.AddParam(SqlTextCatalog.ResolveString(-486861877), Request.tramitabilidad.documento);
				db.AddParam(SqlTextCatalog.ResolveString(-486861832), Request.tramitabilidad.fechaNacimiento);
				db.AddParam(SqlTextCatalog.ResolveString(-486861929), Request.tramitabilidad.tipoPermiso);
				db.AddParam(SqlTextCatalog.ResolveString(-486861942), Request.generaJustificante);
				// Address parameters are bound only when FlagA is set; otherwise
				// Request.solicitud.datosDomicilio is never read.
				if (FlagA)
				{
					db.AddParam(SqlTextCatalog.ResolveString(-486861914), Request.solicitud.datosDomicilio.tipoViaINE);
					db.AddParam(SqlTextCatalog.ResolveString(-486861990), Request.solicitud.datosDomicilio.nombreVia);
					db.AddParam(SqlTextCatalog.ResolveString(-486862001), Request.solicitud.datosDomicilio.numero);
					db.AddParam(SqlTextCatalog.ResolveString(-486861953), Request.solicitud.datosDomicilio.km);
					db.AddParam(SqlTextCatalog.ResolveString(-486861973), Request.solicitud.datosDomicilio.hm);
					db.AddParam(SqlTextCatalog.ResolveString(-486862057), Request.solicitud.datosDomicilio.bloque);
					db.AddParam(SqlTextCatalog.ResolveString(-486862073), Request.solicitud.datosDomicilio.portal);
					db.AddParam(SqlTextCatalog.ResolveString(-486862025), Request.solicitud.datosDomicilio.escalera);
					db.AddParam(SqlTextCatalog.ResolveString(-486862043), Request.solicitud.datosDomicilio.planta);
					db.AddParam(SqlTextCatalog.ResolveString(-486861611), Request.solicitud.datosDomicilio.puerta);
					db.AddParam(SqlTextCatalog.ResolveString(-486861627), Request.solicitud.datosDomicilio.codigoPostal);
					db.AddParam(SqlTextCatalog.ResolveString(-486861569), Request.solicitud.datosDomicilio.poblacion);
					db.AddParam(SqlTextCatalog.ResolveString(-486861588), Request.solicitud.datosDomicilio.provincia);
					db.AddParam(SqlTextCatalog.ResolveString(-486861695), Request.solicitud.datosDomicilio.municipio);
				}
				db.AddParam(SqlTextCatalog.ResolveString(-486861642), Request.solicitud.datosPersonales.nombre);
				db.AddParam(SqlTextCatalog.ResolveString(-486861658), Request.solicitud.datosPersonales.primerApellido);
				db.AddParam(SqlTextCatalog.ResolveString(-486861730), Request.solicitud.datosPersonales.segundoApellido);
				db.AddParam(SqlTextCatalog.ResolveString(-486861707), Request.solicitud.datosPersonales.sexo);
				db.AddParam(SqlTextCatalog.ResolveString(-486861721), Request.solicitud.datosPersonales.pais);
				db.AddParam(SqlTextCatalog.ResolveString(-486861807), Request.solicitud.datosPersonales.nacionalidad);
				db.AddParam(SqlTextCatalog.ResolveString(-486861813), Request.solicitud.datosPersonales.correoElectronico);
				db.AddParam(SqlTextCatalog.ResolveString(-486861792), Request.solicitud.datosPersonales.numeroTelefono);
				db.AddParam(SqlTextCatalog.ResolveString(-486861352), Request.solicitud.datosSolicitud.tasa);
				db.AddParam(SqlTextCatalog.ResolveString(-486861366), Request.solicitud.datosSolicitud.idioma);
				db.AddParam(SqlTextCatalog.ResolveString(-486861318), Request.solicitud.datosSolicitud.cambioMarchas);
				db.AddParam(SqlTextCatalog.ResolveString(-486861421), Request.solicitud.datosSolicitud.tieneC1);
				db.AddParam(SqlTextCatalog.ResolveString(-486861438), Request.solicitud.datosSolicitud.tieneAM);
				// When FlagB is set, the professor and vehicle values are always bound, but the
				// two Guid ids are bound only when sqlFormatter.IsNull says they hold a value; the
				// cast to Guid runs only after that check.
				if (FlagB)
				{
					if (!Owner.sqlFormatter.IsNull(TeacherId))
					{
						db.AddParam(SqlTextCatalog.ResolveString(-486861391), (Guid)TeacherId);
					}
					db.AddParam(SqlTextCatalog.ResolveString(-486861406), Request.solicitud.datosSolicitud.profesor);
					if (!Owner.sqlFormatter.IsNull(ValueB))
					{
						db.AddParam(SqlTextCatalog.ResolveString(-486861488), (Guid)ValueB);
					}
					db.AddParam(SqlTextCatalog.ResolveString(-486861503), Request.solicitud.datosSolicitud.vehiculo);
				}
				db.AddParam(SqlTextCatalog.ResolveString(-486861449), CenterId);
				// Each document gets three parameters whose names end in its 1-based position, so
				// three documents give suffixes 1, 2 and 3, and the parameter count grows with
				// Request.documentos.
				int documentIndex = 1;
				foreach (WS.documento documento in Request.documentos)
				{
					db.AddParam(SqlTextCatalog.ResolveString(-486861472) + documentIndex.ToString(), documento.tipoDocumento);
					db.AddParam(SqlTextCatalog.ResolveString(-486861543) + documentIndex.ToString(), documento.nombreArchivo);
					db.AddParam(SqlTextCatalog.ResolveString(-486861518) + documentIndex.ToString(), documento.tipoArchivo);
					documentIndex++;
				}
				// The insert runs only after all parameters, including every per-document one,
				// have been added.
				db.SqlInsert(SqlTextCatalog.ResolveString(-486861531));
			}
		}

		/// <summary>
		/// Runs one select assembled from catalog fragments and returns the table from
		/// SqlSelectDTCache.
		/// </summary>
		private sealed class CachedTableLoader5
		{
			public dbAccess Owner;
			public bool IncludeHistory;

			internal DataTable LoadCachedTable()
			{
				IDbAccess db = Owner.CreaDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486892724));
				// IncludeHistory adds one extra fragment after the first; all other fragments are
				// the same either way.
				if (IncludeHistory)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486886010));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486886050));
				db.AddSql(SqlTextCatalog.ResolveString(-486892788));
				db.AddSql(SqlTextCatalog.ResolveString(-486892339));
				return db.SqlSelectDTCache();
			}
		}

		/// <summary>
		/// Holds the item id and version that BuildJoinedValues uses to fill the query's two
		/// placeholders.
		/// </summary>
		private sealed class IdLimitArgs
		{
			public dbAccess Owner;
			public Guid ItemId;
			public int Version;

			internal string BuildJoinedValues()
			{
				IDbAccess db = Owner.CreaDbAccess(false);
				db.AddSql(SqlTextCatalog.ResolveString(-486878830));
				db.AddSql(SqlTextCatalog.ResolveString(-486875398));
				db.AddSql(SqlTextCatalog.ResolveString(-486878795));
				db.AddSql(SqlTextCatalog.ResolveString(-486878854));
				db.AddSql(SqlTextCatalog.ResolveString(-486878953));
				db.AddSql(SqlTextCatalog.ResolveString(-486878931));
				// ItemId goes through sqlFormatter.ToSql, while Version is passed as the raw int,
				// in the same order as the placeholders in the assembled text.
				db.FormatSql(new object[] { Owner.sqlFormatter.ToSql((object)ItemId), Version });
				DataTable table = db.SqlSelectDT();
				// Starts empty, so a query with no rows returns string.Empty.
				string joined = string.Empty;
				foreach (DataRow row in table.Rows)
				{
					// Only the first column of each row is used; Concatena appends it to joined
					// with the catalog separator.
					Owner.sqlFormatter.Concatena(ref joined, row[0].ToString(), SqlTextCatalog.ResolveString(-486817253), true, string.Empty);
				}
				return joined;
			}
		}

		/// <summary>
		/// Holds only the owner and a tutor id.
		/// </summary>
		private sealed class TableByIdArgs2
		{
			public dbAccess Owner;
			public Guid TutorId;
		}

		/// <summary>
		/// Holds the filters for BuildReportDataSet: an exam, a candidate, a date range, an
		/// optional FilterValue, and IncludeExtra, which turns on per-rule allocation of lines.
		/// </summary>
		private sealed class DataSetArgs
		{
			public dbAccess Owner;
			public bool IncludeExtra;
			public Guid ExamId;
			public DateTime FromDate;
			public Guid CandidateId;
			public DateTime ToDate;
			public object FilterValue;

			internal DataSet BuildReportDataSet()
			{
				IDbAccess db = Owner.CreaDbAccess(false);
				// The four amount columns are copied and summed across summary, detail and totals
				// rows; only the first three are cleared on inactive details.
				string[] amountColumns = new string[]
				{
					SqlTextCatalog.ResolveString(-486808450),
					SqlTextCatalog.ResolveString(-486808470),
					SqlTextCatalog.ResolveString(-486808555),
					SqlTextCatalog.ResolveString(-486808576)
				};
				DataSet result = new DataSet();

				db.AddSql(SqlTextCatalog.ResolveString(-486808527));
				db.AddSql(SqlTextCatalog.ResolveString(-486808233));
				db.AddSql(SqlTextCatalog.ResolveString(-486808253));
				db.AddSql(SqlTextCatalog.ResolveString(-486808233));
				// IncludeExtra inserts one fragment into the middle of this statement, changing
				// the first summary query.
				db.AddSql(SqlTextCatalog.ResolveString(-486807838) + (IncludeExtra ? SqlTextCatalog.ResolveString(-486807930) : string.Empty) + SqlTextCatalog.ResolveString(-486807882));
				db.AddSql(SqlTextCatalog.ResolveString(-486808233));
				db.AddSql(SqlTextCatalog.ResolveString(-486808007));
				db.AddSql(SqlTextCatalog.ResolveString(-486808233));
				db.AddSql(SqlTextCatalog.ResolveString(-486807657));
				// Both summary tables are indexed up to row 4 later, so each query must return at
				// least five rows.
				DataTable firstSummary = db.SqlSelectDT();
				firstSummary.TableName = SqlTextCatalog.ResolveString(-486807796);
				result.Tables.Add(firstSummary);

				db.AddSql(SqlTextCatalog.ResolveString(-486808527));
				db.AddSql(SqlTextCatalog.ResolveString(-486808233));
				db.AddSql(SqlTextCatalog.ResolveString(-486808253));
				db.AddSql(SqlTextCatalog.ResolveString(-486808233));
				db.AddSql(SqlTextCatalog.ResolveString(-486807751));
				db.AddSql(SqlTextCatalog.ResolveString(-486808233));
				db.AddSql(SqlTextCatalog.ResolveString(-486803386));
				db.AddSql(SqlTextCatalog.ResolveString(-486808233));
				db.AddSql(SqlTextCatalog.ResolveString(-486807657));
				DataTable secondSummary = db.SqlSelectDT();
				secondSummary.TableName = SqlTextCatalog.ResolveString(-486803053);
				result.Tables.Add(secondSummary);

				// The details table keeps its default name; later steps use it as the rule list
				// and as the input to the totals.
				db.AddSql(SqlTextCatalog.ResolveString(-486803048) + Owner.sqlFormatter.ToSql((object)ExamId) + SqlTextCatalog.ResolveString(-486803193));
				DataTable details = db.SqlSelectDT();
				result.Tables.Add(details);

				// Unlike the other selects, this one receives its SQL as an argument.
				DataTable totals = db.SqlSelectDT(SqlTextCatalog.ResolveString(-486803138));
				totals.TableName = SqlTextCatalog.ResolveString(-486802759);
				result.Tables.Add(totals);

				db.AddSql(SqlTextCatalog.ResolveString(-486802861));
				db.AddSql(SqlTextCatalog.ResolveString(-486808774));
				db.AddSql(SqlTextCatalog.ResolveString(-486802847));
				db.AddSql(SqlTextCatalog.ResolveString(-486802932));
				db.FormatSql(new object[] { Owner.sqlFormatter.ToSql((object)ExamId) });
				// Reads one value for ExamId; it becomes the start date of the two windows that
				// follow.
				object lastDateValue = db.SqlOneField();
				DateTime startDate;
				if (!Owner.sqlFormatter.IsNull(lastDateValue))
				{
					startDate = (DateTime)lastDateValue;
				}
				else
				{
					// With no stored date, the window starts at SqlDateTime.MinValue, the earliest
					// value a SQL Server datetime column accepts.
					startDate = SqlDateTime.MinValue.Value;
				}

				// Every date below is formatted with this pattern and the invariant culture, so
				// the SQL text does not depend on the machine's culture.
				string dateFormat = SqlTextCatalog.ResolveString(-486824852);

				db.AddSql(SqlTextCatalog.ResolveString(-486802469));
				db.AddSql(SqlTextCatalog.ResolveString(-486802570) + startDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802665) + FromDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802687));
				db.AddSql(SqlTextCatalog.ResolveString(-486802640) + Owner.sqlFormatter.ToSql((object)ExamId) + SqlTextCatalog.ResolveString(-486802184) + Owner.sqlFormatter.ToSql((object)CandidateId));
				DataTable lines = db.SqlSelectDT();
				// Only row 0 of the result is read, so this query must return at least one row;
				// its four amounts go into row 0 of both summaries.
				foreach (string column in amountColumns)
				{
					firstSummary.Rows[0][column] = lines.Rows[0][column];
					secondSummary.Rows[0][column] = lines.Rows[0][column];
				}

				db.AddSql(SqlTextCatalog.ResolveString(-486802469));
				db.AddSql(SqlTextCatalog.ResolveString(-486802570) + startDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802665) + FromDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802687));
				db.AddSql(SqlTextCatalog.ResolveString(-486802285) + Owner.sqlFormatter.ToSql((object)ExamId) + SqlTextCatalog.ResolveString(-486802184) + Owner.sqlFormatter.ToSql((object)CandidateId));
				lines = db.SqlSelectDT();
				// The second window query, which differs only in its third fragment, fills row 1
				// of both summaries with the same values, so row 1 is identical in the two tables.
				foreach (string column in amountColumns)
				{
					firstSummary.Rows[1][column] = lines.Rows[0][column];
					secondSummary.Rows[1][column] = lines.Rows[0][column];
				}

				// The query result is cast straight to Guid, so it must return a Guid; ClearSql
				// then resets the buffer before the inner query is built.
				Guid groupId = (Guid)db.SqlOneField(SqlTextCatalog.ResolveString(-486802341));
				db.ClearSql();
				db.AddSql(SqlTextCatalog.ResolveString(-486802429));
				db.AddSql(SqlTextCatalog.ResolveString(-486802372));
				db.AddSql(SqlTextCatalog.ResolveString(-486802390));
				db.AddSql(SqlTextCatalog.ResolveString(-486801975));
				db.AddSql(SqlTextCatalog.ResolveString(-486801924));
				db.AddSql(SqlTextCatalog.ResolveString(-486802000));
				db.AddSql(SqlTextCatalog.ResolveString(-486802102));
				db.AddSql(SqlTextCatalog.ResolveString(-486802050));
				db.AddSql(SqlTextCatalog.ResolveString(-486802158) + Owner.sqlFormatter.ToSql((object)CandidateId));
				db.AddSql(SqlTextCatalog.ResolveString(-486801711) + ToDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802665) + FromDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802687));
				// The assembled text is captured as a string and cleared, so it can be embedded as
				// a subquery inside the outer statement below.
				string innerSql = db.Sql;

				db.ClearSql();
				db.AddSql(SqlTextCatalog.ResolveString(-486801680));
				db.AddSql(SqlTextCatalog.ResolveString(-486801903));
				db.AddSql(SqlTextCatalog.ResolveString(-486801472));
				db.AddSql(SqlTextCatalog.ResolveString(-486801499));
				db.AddSql(SqlTextCatalog.ResolveString(-486801599));
				db.AddSql(SqlTextCatalog.ResolveString(-486801563));
				db.AddSql(SqlTextCatalog.ResolveString(-486805286) + Owner.sqlFormatter.ToSql((object)groupId) + SqlTextCatalog.ResolveString(-486805322));
				db.AddSql(SqlTextCatalog.ResolveString(-486805329));
				db.AddSql(SqlTextCatalog.ResolveString(-486805499) + innerSql + SqlTextCatalog.ResolveString(-486805449));
				db.AddSql(SqlTextCatalog.ResolveString(-486805466));
				db.AddSql(SqlTextCatalog.ResolveString(-486805019));
				// FilterValue chooses between two fragments here and, when it is set, also appends
				// its ToString() text near the end.
				if (FilterValue != null)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486805058));
				}
				else
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486805125));
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486805244));
				db.AddSql(SqlTextCatalog.ResolveString(-486804780));
				db.AddSql(SqlTextCatalog.ResolveString(-486804762));
				if (FilterValue != null)
				{
					db.AddSql(SqlTextCatalog.ResolveString(-486804809) + FilterValue.ToString());
				}
				db.AddSql(SqlTextCatalog.ResolveString(-486804827));
				lines = db.SqlSelectDT();

				// Merges only adjacent rows, so the query's order decides which rows can combine.
				DataRow previous = null;
				foreach (DataRow row in lines.Rows)
				{
					// Rows merge when the three Guid keys and the decimal key all match the
					// previous row.
					if (previous != null
						&& (Guid)previous[SqlTextCatalog.ResolveString(-486804885)] == (Guid)row[SqlTextCatalog.ResolveString(-486804885)]
						&& (Guid)previous[SqlTextCatalog.ResolveString(-486804969)] == (Guid)row[SqlTextCatalog.ResolveString(-486804969)]
						&& (Guid)previous[SqlTextCatalog.ResolveString(-486807471)] == (Guid)row[SqlTextCatalog.ResolveString(-486807471)]
						&& (decimal)previous[SqlTextCatalog.ResolveString(-486807459)] == (decimal)row[SqlTextCatalog.ResolveString(-486807459)])
					{
						string textColumn = SqlTextCatalog.ResolveString(-486804989);
						// The current row absorbs the previous one: its text becomes current +
						// separator + previous, and the three counts are added, so counts 2 and 3
						// give 5. With three equal rows in a row, the last holds all three,
						// because previous then points to the merged row.
						row[textColumn] = row[textColumn]?.ToString() + SqlTextCatalog.ResolveString(-486822808) + previous[textColumn]?.ToString();
						string firstCount = SqlTextCatalog.ResolveString(-486807476);
						row[firstCount] = (int)row[firstCount] + (int)previous[firstCount];
						string secondCount = SqlTextCatalog.ResolveString(-486804978);
						row[secondCount] = (int)row[secondCount] + (int)previous[secondCount];
						string thirdCount = SqlTextCatalog.ResolveString(-486807454);
						row[thirdCount] = (int)row[thirdCount] + (int)previous[thirdCount];
						// Delete only marks the row, and AcceptChanges below removes it, so later
						// loops see only merged rows.
						previous.Delete();
					}
					previous = row;
				}
				lines.AcceptChanges();

				foreach (DataRow row in lines.Rows)
				{
					// Every remaining line adds into row 2 of the first summary.
					Owner.SumaLineaEnResumen(row, firstSummary.Rows[2]);
				}

				if (IncludeExtra)
				{
					string assignedColumn = SqlTextCatalog.ResolveString(-486804946);
					foreach (DataRow rule in details.Rows)
					{
						if ((bool)rule[SqlTextCatalog.ResolveString(-486804930)])
						{
							foreach (DataRow line in lines.Rows)
							{
								// A rule column that is empty matches any line; otherwise the
								// line's value must appear as a substring of the rule's text.
								// Because the assigned flag is checked first, each line goes only
								// to the first matching active rule in details order.
								if (!(bool)line[assignedColumn]
									&& (rule[SqlTextCatalog.ResolveString(-486804513)].ToString() == string.Empty || rule[SqlTextCatalog.ResolveString(-486804513)].ToString().IndexOf(line[SqlTextCatalog.ResolveString(-486804969)].ToString()) >= 0)
									&& (rule[SqlTextCatalog.ResolveString(-486804529)].ToString() == string.Empty || rule[SqlTextCatalog.ResolveString(-486804529)].ToString().IndexOf(line[SqlTextCatalog.ResolveString(-486804481)].ToString()) >= 0)
									&& (rule[SqlTextCatalog.ResolveString(-486804501)].ToString() == string.Empty || rule[SqlTextCatalog.ResolveString(-486804501)].ToString().IndexOf(line[SqlTextCatalog.ResolveString(-486804581)].ToString()) >= 0)
									&& (rule[SqlTextCatalog.ResolveString(-486804601)].ToString() == string.Empty || rule[SqlTextCatalog.ResolveString(-486804601)].ToString().IndexOf(line[SqlTextCatalog.ResolveString(-486804553)].ToString()) >= 0))
								{
									line[assignedColumn] = true;
									// A matched line adds into row 3 of the second summary and
									// into the rule's own detail row.
									Owner.SumaLineaEnResumen(line, secondSummary.Rows[3]);
									Owner.SumaLineaEnResumen(line, rule);
								}
							}
						}
					}
					// Lines that no active rule claimed go into row 2 of the second summary
					// instead.
					foreach (DataRow line in lines.Rows)
					{
						if (!(bool)line[assignedColumn])
						{
							Owner.SumaLineaEnResumen(line, secondSummary.Rows[2]);
						}
					}
				}

				// Groups lines by the id from LineTotals.IdDeLinea and gets one total per group
				// from LineTotals.TotalDelGrupo.
				IEnumerable<KeyValueTotal<Guid, decimal>> totalsById = lines.AsEnumerable()
					.GroupBy<DataRow, Guid>(LineTotals.IdDeLinea)
					.Select<IGrouping<Guid, DataRow>, KeyValueTotal<Guid, decimal>>(LineTotals.TotalDelGrupo);

				string idColumn = SqlTextCatalog.ResolveString(-486804573);
				string totalColumn = SqlTextCatalog.ResolveString(-486804562);
				DataTable zeroTotals = new DataTable();
				zeroTotals.Columns.Add(idColumn, typeof(Guid));
				zeroTotals.Columns.Add(totalColumn, typeof(decimal));
				// Grouping gives one entry per id, so the primary key on the id column never sees
				// a duplicate.
				zeroTotals.PrimaryKey = new DataColumn[] { zeroTotals.Columns[idColumn] };
				foreach (KeyValueTotal<Guid, decimal> item in totalsById)
				{
					// Only groups whose total is exactly zero are kept; any other total, positive
					// or negative, is skipped.
					if (item.Total() == decimal.Zero)
					{
						DataRow newRow = zeroTotals.NewRow();
						newRow[idColumn] = item.Clave();
						newRow[totalColumn] = item.Total();
						zeroTotals.Rows.Add(newRow);
					}
				}
				zeroTotals.TableName = SqlTextCatalog.ResolveString(-486804642);
				result.Tables.Add(zeroTotals);

				// Each detail's four amounts are added into totals row 0 before inactive details
				// are cleared, so the totals still include them. For example, details of 10 and 5
				// raise a column by 15.
				foreach (DataRow detail in details.Rows)
				{
					foreach (string column in amountColumns)
					{
						totals.Rows[0][column] = (decimal)totals.Rows[0][column] + (decimal)detail[column];
					}
					// Inactive details keep only their fourth amount; the first three become
					// DBNull.
					if (!(bool)detail[SqlTextCatalog.ResolveString(-486804930)])
					{
						detail[amountColumns[0]] = DBNull.Value;
						detail[amountColumns[1]] = DBNull.Value;
						detail[amountColumns[2]] = DBNull.Value;
					}
				}

				// Row 4 is the sum of the first summary's rows 0 to 2, and of the second summary's
				// rows 0, 1, 2 and 3, with row 1 read from the first summary, which holds the same
				// values.
				foreach (string column in amountColumns)
				{
					firstSummary.Rows[4][column] = (decimal)firstSummary.Rows[0][column] + (decimal)firstSummary.Rows[1][column] + (decimal)firstSummary.Rows[2][column];
					secondSummary.Rows[4][column] = (decimal)secondSummary.Rows[0][column] + (decimal)firstSummary.Rows[1][column] + (decimal)secondSummary.Rows[2][column] + (decimal)secondSummary.Rows[3][column];
				}

				// The merged lines are added last, after all summaries have been computed from
				// them.
				lines.TableName = SqlTextCatalog.ResolveString(-486817835);
				result.Tables.Add(lines);
				return result;
			}
		}

		/// <summary>
		/// Forwards its three fields unchanged to Owner.GetClienteDTReportesNoAsync and returns
		/// that list.
		/// </summary>
		private sealed class ClientReportsContext
		{
			public dbAccess Owner;
			public Guid CenterId;
			public bool IncludeCancelled;
			public bool IncludeArchived;

			internal List<DataTable> LoadClientReports()
			{
				return Owner.GetClienteDTReportesNoAsync(CenterId, IncludeCancelled, IncludeArchived);
			}
		}

		private sealed partial class FilteredListQuery
		{
			/// <summary>
			/// Holds the filters for the list query: an optional date range, pending and inactive
			/// switches, two ids and whether to add an empty row.
			/// </summary>
			public dbAccess Owner;
			public bool HasDateRange;
			public bool IncludePending;
			public bool ExcludeInactive;
			public Guid FilterId;
			public Guid EndId;
			public bool IncludeEmptyRow;
		}
	}
}
