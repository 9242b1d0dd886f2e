/*
 * Builds and runs SQL against the application database to fill lookup tables for combo boxes, and
 * to read and write vouchers (vales), classes and the automatic diary charge. Each method creates
 * its own IDbAccess with NewAccess or CreateDbAccess. It then either adds SQL text with AddSql and
 * fills the numbered markers with FormatSql, or uses named parameters through AddParam, and runs a
 * select that returns a DataTable or a write. Most combo queries alias their key column as _KEY
 * and their display column as _VALUE, so callers can bind any of them the same way.
 * DiarioCargoAuto, SetMovimiento, SetCargo and SettleVoucherEntries together keep a Clases row's
 * ClaDiarioMId in step with its state code: they create a movement and charge when the class
 * becomes occupied, and undo or credit them when it stops being occupied or its concept changes.
 */
using System;
using System.Threading.Tasks;

using Dal;
using System.Data;
using System.Data.SqlClient;

namespace TorleLio
{
	public partial class dbAccess
	{
		/// <summary>
		/// Returns ConCTiCode, ConId and ConDescEspa of concepts whose ConCTiCode equals a
		/// PerMasterConcepto value. That value comes from the Permisos and PermisosDetalle join for
		/// the permit whose PerId is Permiso, limited to rows with t3.PerMasterConcepto = 1. One
		/// fixed ConId is always left out.
		/// </summary>
		public async Task<DataTable> getConceptosParaDiario(bool Activo, bool Defecto, int PTiCode, string ConCTiCode, Guid Permiso)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ConCTiCode, ConId, ConDescEspa");
			dbaccess.AddSql("  FROM Conceptos AS t1 INNER JOIN");
			dbaccess.AddSql("    (SELECT PerMasterConcepto");
			dbaccess.AddSql("    FROM Permisos AS t2 INNER JOIN");
			dbaccess.AddSql("           PermisosDetalle AS t3 ON t3.PerCode = t2.PerCode");
			dbaccess.AddSql("    WHERE  t2.PerId = ģ1ĥ AND");
			dbaccess.AddSql("           t3.PerMasterConcepto = 1) AS t4 ON t4.PerMasterConcepto = t1.ConCTiCode");
			dbaccess.AddSql(" WHERE t1.ConId<>'B08D2CBF-9367-4F60-A5D6-8A0A9FE649E6'");

			// Each optional filter adds one AND clause to the fixed WHERE, so false flags, a
			// PTiCode of 0 or less, and an empty ConCTiCode leave that column unfiltered.
			if ( Activo == true )
				dbaccess.AddSql("   AND ConActivo=1");
			if (Defecto == true)
				dbaccess.AddSql("   AND ConDepoDefecto=1");
			if (PTiCode > 0)
				dbaccess.AddSql("   AND ConPTiCode=ģ2ĥ");
			// A null ConCTiCode is not equal to string.Empty, so null also adds this filter.
			if (ConCTiCode != string.Empty)
				dbaccess.AddSql("   AND ConCTiCode=ģ3ĥ");
			dbaccess.AddSql(" ORDER BY ConCTiCode");
			// All three values are passed even when markers 2 and 3 were never added. Arguments
			// match the markers by position, so Permiso must stay first.
			dbaccess.FormatSql(sqlFormatter.ToSql(Permiso), sqlFormatter.ToSql(PTiCode), sqlFormatter.ToSql(ConCTiCode));

			return await dbaccess.SqlSelectDTAsync();
		}	
		/// <summary>
		/// Permits not dropped (PerBaja = 0), optionally only active or default ones, ordered by
		/// PerId. The columns keep their own names PerId and PerEDesc, not _KEY/_VALUE.
		/// </summary>
		public async Task<DataTable> getComboPermisosParaDiario(bool Activo, bool Defecto)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT     PerId, PerEDesc");
			dbaccess.AddSql("  FROM Permisos");
			dbaccess.AddSql(" WHERE (PerBaja = 0)");
			if ( Activo == true )
				dbaccess.AddSql("   AND (PerActivo = 1)");
			if (Defecto == true)
				dbaccess.AddSql("   AND (PerDefecto = 1)");
			dbaccess.AddSql(" ORDER BY PerId");

			return await dbaccess.SqlSelectDTAsync();			
		}
		/// <summary>
		/// Resolves the SecId of the section with this AE and section number. If no row matches it
		/// throws, so callers get either a Guid or an exception, never Guid.Empty. With several
		/// matches, the first row of an unordered result is used. Seccion goes to FormatSql as a
		/// plain int, not through ToSql.
		/// </summary>
		public async Task<Guid> GetSecId(string AE, int Seccion)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT        SecId");
			dbaccess.AddSql("FROM Secciones");
			dbaccess.AddSql("WHERE  SecAE=ģ1ĥ AND SecSeccion=ģ2ĥ");
			dbaccess.FormatSql(sqlFormatter.ToSql(AE), Seccion);
			DataTable dt = await dbaccess.SqlSelectDTAsync();
			if (dt.Rows.Count == 0)
				throw new Exception("AE "+AE+" no configurado");
			else
				return (Guid) dt.Rows[0][0];
		}
		/// <summary>
		/// All Clases columns of the class with ClaVale = Vale in section SecId that is not
		/// dropped. The voucher number is part of the join condition, so an unknown section or
		/// voucher gives an empty table.
		/// </summary>
		public async Task<DataTable> GetIntroVale(Guid SecId, int Vale)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT        Clases.*");
			dbaccess.AddSql("FROM Secciones INNER JOIN Clases ON Secciones.SecId = Clases.ClaSecId AND ģ1ĥ = ClaVale");
			dbaccess.AddSql("WHERE SecId=ģ2ĥ");
            dbaccess.AddSql("AND ClaBaja = 0");
            dbaccess.FormatSql(Vale, sqlFormatter.ToSql(SecId));

			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// Writes row 0 of dt into Clases. With an empty ClaId, SqlSelectInto runs with no prior
		/// SELECT and extra columns for a new row are added. Otherwise the existing row is selected
		/// by ClaId first. After SqlInsertExec, a row that still has no ClaId is looked up by
		/// section, voucher and ClaBaja, and the id is written back into dt. Any other rows of dt
		/// are ignored, and an empty dt throws at Rows[0]. Success always returns 1.
		/// </summary>
		public async Task<int> SetIntroVale(DataTable dt)
		{
			IDbAccess dbaccess = NewAccess();

			try
			{
				// DBNull.ToString() gives an empty string, so a null ClaId is handled exactly like
				// an empty one.
				string ClaId = dt.Rows[0]["ClaId"].ToString();
				if (ClaId == string.Empty )
				{
					dbaccess.SqlSelectInto("Clases");
				}
				else
				{
					dbaccess.AddSql("SELECT * FROM Clases WHERE ClaId=ģ1ĥ");
					dbaccess.FormatSql(sqlFormatter.ToSql(ClaId));
					dbaccess.SqlSelectInto("Clases");
				}
				dbaccess.SqlInsertFields(dt.Rows[0], "ClaId", "ClaAENombre", "ClaAEDomic", "ClaAEPobla", "ClaAEProvin", "ClaAECodPos", "ClaAEPaisIso2", "ClaAENacionalidad", "ClaAEFecha", "ClaAEDocIden", "ClaAETipDocIden");
				// These four values go through ToString(), so a DBNull in the row is written as an
				// empty string, not as NULL.
				dbaccess.AddParam("ClaAEGenero", dt.Rows[0]["ClaAEGenero"].ToString());
				dbaccess.AddParam("ClaAEMovTipo", dt.Rows[0]["ClaAEMovTipo"].ToString());
				dbaccess.AddParam("ClaAEMedioCod", dt.Rows[0]["ClaAEMedioCod"].ToString());
				dbaccess.AddParam("ClaAEMedFpago", dt.Rows[0]["ClaAEMedFpago"].ToString());
				dbaccess.SqlInsertFields(dt.Rows[0], "ClaCEsCode", "ClaEAltaFactLin", "ClaEObservaciones");
                dbaccess.AddParam("ClaAEAuxCliId", dt.Rows[0]["ClaAEAuxCliId"]);
                dbaccess.AddParam("ClaAEAuxEntrada2Id", dt.Rows[0]["ClaAEAuxEntrada2Id"]);
				dbaccess.AddParam("ClaAEAuxSalida2Id", dt.Rows[0]["ClaAEAuxSalida2Id"]);
				// ClaDatoAdic is the exception: a null value stays null instead of becoming an
				// empty string.
				if (!dbaccess.IsNull(dt.Rows[0]["ClaDatoAdic"]))
					dbaccess.AddParam("ClaDatoAdic", dt.Rows[0]["ClaDatoAdic"].ToString());
				else
					dbaccess.AddParam("ClaDatoAdic", null);
                dbaccess.AddParam("ClaAEMotSalida", dt.Rows[0]["ClaAEMotSalida"]);
				
				// Section, voucher, start time, creator fields and ClaBaja = 0 are set only for a
				// new row, so an existing class keeps those values.
				if ( ClaId == string.Empty )
				{
					dbaccess.AddParam("ClaSecId", dt.Rows[0]["ClaSecId"]);
					dbaccess.AddParam("ClaVale", dt.Rows[0]["ClaVale"]);
					// The start time comes from ToSqlDateTimeNow at the moment of writing. Any
					// ClaFInicio in dt is not used.
					dbaccess.AddParam("ClaFInicio", dbaccess.ToSqlDateTimeNow());
					dbaccess.AddParam("ClaSecIdAlta", dt.Rows[0]["ClaSecIdAlta"]);
					dbaccess.AddParam("ClaUsuIdAlta", dt.Rows[0]["ClaUsuIdAlta"]);
					dbaccess.AddParam("ClaBaja", 0);
				}
                dbaccess.SqlInsertExec();

				// ClaId is read again because only a row that still has no id needs the lookup
				// below.
				ClaId = dt.Rows[0]["ClaId"].ToString();
				if (ClaId == string.Empty )
				{
					// Finds the new row by ClaSecId, ClaVale and ClaBaja = false, the same values
					// the insert path just wrote. If nothing is found, the method throws with the
					// voucher and section in the message.
					object oClaId=dbaccess.SqlValor("SELECT ClaId FROM Clases WHERE ClaSecId=ģ1ĥ AND ClaVale=ģ2ĥ AND ClaBaja=ģ3ĥ", dt.Rows[0]["ClaSecId"], dt.Rows[0]["ClaVale"], false);
					if ( dbaccess.IsNull(oClaId) )
						throw new Exception("Error al grabar vale["+dt.Rows[0]["ClaVale"].ToString()+"] AE["+dt.Rows[0]["ClaSecId"].ToString()+"]");
					dt.Rows[0]["ClaId"] = oClaId;
					// AcceptChanges clears the row state after ClaId is filled in, so the id set
					// here is not seen as a pending edit.
					dt.AcceptChanges();
				}

				return 1;
			}
			catch(Exception ee)
			{
				throw ee;
			}
		}
		/// <summary>
		/// Classes joined to ComboViasHabitaciones through CliViaId/ViaId, for one VihId and
		/// PrfUsuId, that belong to CliId or are ClaId itself. Columns are renamed to ClaE… names,
		/// for example ClaAENombre becomes ClaEApellido1. The voucher number comes back twice: as
		/// text in ClaVale and as a number in ClaVale2.
		/// </summary>
		public async Task<DataTable> GetIntroValeClases(Guid PrfUsuId, Guid VihId, DateTime Fecha, Guid CliId, Guid ClaId)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT      t1.VihId AS ViaId, ClaId, t1.ClaCEsCode AS ClaCEsCode, ClaFInicio AS ClaEAltaFecha, ClaEAltaFactLin AS ClaEAltaFactLin, ClaFOcupacion AS ClaEOcupFecha, ClaEObservaciones AS ClaEObservaciones, ClaAENombre AS ClaEApellido1, ClaAEDocIden AS ClaEDocIdenNumero, ClaAEDomic, ClaAEPobla, ClaAEProvin, ClaAECodPos, ClaAEPaisIso2, ClaAENacionalidad, ClaAEFecha,");
			dbaccess.AddSql("                    ClaAETipDocIden, ClaAEMedioCod AS ClaEMedPCod, ClaAEMedFpago AS ClaEMedFpCod, ClaAEMotSalida AS ClaEMotSal, CONVERT(varchar(20), ClaVale) AS ClaVale, ClaVale AS ClaVale2, ClaAEGenero,");
            dbaccess.AddSql("                    ClaAEMovTipo AS ClaEMovTipo, ClaAEAuxCliId AS ClaEAuxCliId, ClaAEAuxEntrada2Id AS ClaEAuxEntrada2Id, ClaAEAuxSalida2Id AS ClaEAuxSalida2Id, Clases.ClaDatoAdic,");
			// ConIdPorDefecto is a concept with ConPTiCode 6 whose three digit columns match the
			// first three characters of ClaAEMedioCod. For example, "123" needs CVeDig1 '1',
			// CVeDig2 '2' and CVeDig3 '3'. TOP 1 has no ORDER BY, so with several matches any one
			// of them may be returned.
			dbaccess.AddSql("                    (SELECT TOP 1 ConceptosVenta.ConId");
			dbaccess.AddSql("                      FROM ConceptosVenta INNER JOIN Conceptos AS Conceptos_1 ON ConceptosVenta.ConId = Conceptos_1.ConId");
			dbaccess.AddSql("                      WHERE SUBSTRING(ClaAEMedioCod, 1, 1) = ConceptosVenta.CVeDig1") ;
			dbaccess.AddSql("                        AND SUBSTRING(ClaAEMedioCod, 2, 1) = ConceptosVenta.CVeDig2");
			dbaccess.AddSql("                        AND SUBSTRING(ClaAEMedioCod, 3, 1) = ConceptosVenta.CVeDig3");
			dbaccess.AddSql("                        AND Conceptos_1.ConPTiCode = 6) AS ConIdPorDefecto,");
			// ConId2PorDefecto checks the same class's ClaEMedFpCod and ClaEMedPCod against
			// CVeDig1 and CVeDig2, limited to concepts with ConPTiCode 9.
			dbaccess.AddSql("                    (SELECT TOP 1 ConceptosVenta.ConId") ;
			dbaccess.AddSql("                      FROM         Clases AS Clases_1 INNER JOIN ConceptosVenta ON Clases_1.ClaEMedFpCod = ConceptosVenta.CVeDig1 AND Clases_1.ClaEMedPCod = ConceptosVenta.CVeDig2 INNER JOIN Conceptos ON ConceptosVenta.ConId = Conceptos.ConId AND Conceptos.ConPTiCode = 9");
			dbaccess.AddSql("                      WHERE Clases_1.ClaId = Clases.ClaId) AS ConId2PorDefecto,");
			dbaccess.AddSql("                   ClaDatos, ClaCEsCodeIni AS ClaCEsCodeRel, ClaCEsCode AS ClaCEsCodeRel2, ClaAEAuxFacSerId AS ClaEAuxFacSerId, ClaAEAuxFacId AS ClaEAuxFacId");
			dbaccess.AddSql("  FROM         Clases INNER JOIN");
			dbaccess.AddSql("               ComboViasHabitaciones AS t1 ON Clases.CliViaId = t1.ViaId");
			dbaccess.AddSql(" WHERE t1.VihId=ģ1ĥ");

			dbaccess.AddSql("   AND t1.PrfUsuId=ģ2ĥ");
			dbaccess.AddSql("   AND (Clases.CliId=ģ3ĥ OR Clases.ClaId=ģ4ĥ)");
			dbaccess.AddSql("   AND t1.ClaBaja=0");
			// The four values fill markers 1 to 4 in this order: VihId, PrfUsuId, CliId, ClaId.
			dbaccess.FormatSql(sqlFormatter.ToSql(VihId), sqlFormatter.ToSql(PrfUsuId), sqlFormatter.ToSql(CliId), sqlFormatter.ToSql(ClaId));
			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// Vale SecId/Vale (Vales.ValNSerie) para la entrada de vales: su primera línea activa sin clase (si no la hay, la usada),
		/// con CliId, ConId, VLiId, VImReImp (NULL si nunca se imprimió), y Profesor y ClaFecha de la clase que ya la usa.
		/// _NVale, Resultado y ClaCEsCode los rellena la pantalla.
		/// </summary>
		public async Task<DataTable> GetIntroValeLinea(Guid SecId, int Vale)
		{
			// Uses named parameters, not FormatSql. The ORDER BY puts lines with no class
			// (P.ClaFecha NULL) first and then sorts by VLiId, so TOP 1 returns a used line only
			// when every active line is used. VImReImp counts rows in ValesImpresiones: 0 gives
			// NULL, 1 gives 0 and 2 or more gives 1. The screen columns are typed through CONVERT
			// so they come back as string or int columns.
			IDbAccess db = CreateDbAccess(false);
			db.AddParam("@SecId", SecId);
			db.AddParam("@Vale", Vale);
			DataTable dt = await db.SqlSelectDTAsync("SELECT TOP 1 CONVERT(nvarchar(max), '') AS _NVale, L.VLiId, V.CliId, L.VLiConId AS ConId, P.Profesor, P.ClaFecha,"
				+ " CASE WHEN I.Veces = 0 THEN NULL ELSE CONVERT(bit, CASE WHEN I.Veces > 1 THEN 1 ELSE 0 END) END AS VImReImp, CONVERT(nvarchar(max), NULL) AS Resultado, CONVERT(int, NULL) AS ClaCEsCode"
				+ " FROM Vales AS V INNER JOIN ValesLineas AS L ON L.ValId = V.ValId"
				+ " OUTER APPLY (SELECT COUNT(*) AS Veces FROM ValesImpresiones WHERE VImVLiId = L.VLiId) AS I"
				+ " OUTER APPLY (SELECT TOP 1 ISNULL(U._UsuIdentificador, '') AS Profesor, Cl.ClaFecha FROM Clases AS Cl LEFT JOIN vistaUsuarios AS U ON U.UsuId = Cl.ClaPrfUsuId WHERE Cl.ClaVLiId = L.VLiId) AS P"
				+ " WHERE V.SecId = @SecId AND V.ValNSerie = @Vale AND L.Activo = 1 ORDER BY CASE WHEN P.ClaFecha IS NULL THEN 0 ELSE 1 END, L.VLiId");
			// ReadOnly is cleared on every column, including the computed ones, so the caller can
			// write into any of them.
			foreach (DataColumn c in dt.Columns) c.ReadOnly = false;
			return dt;
		}

		/// <summary>
		/// Clases del día Fecha del profesor PrfUsuId, del vehículo VehId, del alumno CliId o la clase ClaId (Guid.Empty no filtra),
		/// con el vale que ya tienen (_NVale AE/sección/número, vacío si no tienen).
		/// </summary>
		public async Task<DataTable> GetIntroValeClasesDia(Guid PrfUsuId, Guid VehId, DateTime Fecha, Guid CliId, Guid ClaId)
		{
			// WHERE 1 = 1 lets the date range and each RelFiltro call start with AND, whichever
			// filters apply.
			IDbAccess db = CreateDbAccess(false);
			System.Text.StringBuilder sql = new System.Text.StringBuilder("SELECT C.ClaId, C.ClaFecha, C.ClaCliId AS CliId, A._CliIdentificador AS Alumno, C.ClaConId AS ConId, Co.ConNombre, C.ClaCEsCode, C.ClaVLiId,"
				+ " ISNULL(S.SecAE + '/' + CONVERT(nvarchar(10), S.SecSeccion) + '/' + CONVERT(nvarchar(20), V.ValNSerie), '') AS _NVale"
				+ " FROM Clases AS C LEFT JOIN vistaClientes AS A ON A.CliId = C.ClaCliId LEFT JOIN Conceptos AS Co ON Co.ConId = C.ClaConId"
				+ " LEFT JOIN ValesLineas AS L ON L.VLiId = C.ClaVLiId LEFT JOIN Vales AS V ON V.ValId = L.ValId LEFT JOIN Secciones AS S ON S.SecId = V.SecId WHERE 1 = 1");
			// Covers the whole day of Fecha as a half-open range. For example, Fecha at 10:30 on a
			// day gives midnight of that day as @Desde and midnight of the next day as @Hasta,
			// which is excluded.
			sql.Append(" AND C.ClaFecha >= @Desde AND C.ClaFecha < @Hasta");
			db.AddParam("@Desde", Fecha.Date);
			db.AddParam("@Hasta", Fecha.Date.AddDays(1));
			RelFiltro(db, sql, "C.ClaPrfUsuId", PrfUsuId);
			RelFiltro(db, sql, "C.ClaVehId", VehId);
			RelFiltro(db, sql, "C.ClaCliId", CliId);
			RelFiltro(db, sql, "C.ClaId", ClaId);
			// _NVale joins AE, section and serial with '/'; for example SecAE 'X', section 2 and
			// serial 15 give "X/2/15". A class with no voucher line has NULL in every part, so the
			// concatenation is NULL and ISNULL turns it into ''.
			DataTable dt = await db.SqlSelectDTAsync(sql.Append(" ORDER BY C.ClaFecha").ToString());
			foreach (DataColumn c in dt.Columns) c.ReadOnly = false;
			return dt;
		}

		/// <summary>Graba en Clases el vale (ClaVLiId), el estado y el concepto de las clases con vale; devuelve cuántas.</summary>
		public async Task<int> SetIntroValeClases(DataTable dt)
		{
			// Rows whose ClaVLiId is DBNull are skipped, so classes without a voucher are not
			// written. Each remaining row gets its own IDbAccess and one UPDATE by ClaId. n adds
			// up the affected-row counts, so a ClaId missing from Clases adds 0 instead of 1.
			int n = 0;
			foreach (DataRow dr in dt.Rows)
			{
				if (dr["ClaVLiId"] == DBNull.Value) continue;
				IDbAccess db = CreateDbAccess(false);
				db.AddParam("@ClaId", dr["ClaId"]);
				db.AddParam("@VLiId", dr["ClaVLiId"]);
				db.AddParam("@CEsCode", dr["ClaCEsCode"]);
				db.AddParam("@ConId", dr["ConId"]);
				// Task.Run moves the synchronous SqlExecNonQuery onto the thread pool. The loop
				// awaits each row before starting the next.
				n += await Task.Run(() => db.SqlExecNonQuery("UPDATE Clases SET ClaVLiId = @VLiId, ClaCEsCode = @CEsCode, ClaConId = @ConId WHERE ClaId = @ClaId"));
			}
			return n;
		}

		/// <summary>
		/// Undoes or credits the child movements of master movement MovId. If none of them is
		/// invoiced (MovFacturado = 1), each charge is removed along with its deposits. Otherwise
		/// one credit is posted for the total and the deposits are moved back to account. In both
		/// cases orphaned split rows are cleared at the end. The same IDbAccess runs each query in
		/// turn.
		/// </summary>
		void SettleVoucherEntries(Guid MovId)
		{
			IDbAccess dbaccess = NewAccess(false);

			dbaccess.AddSql("SELECT COUNT(*)");
			dbaccess.AddSql("  FROM Movimientos");
			dbaccess.AddSql(" WHERE MovMasterId=ģ1ĥ AND MovFacturado=1");
			dbaccess.FormatSql(sqlFormatter.ToSql(MovId));
			// COUNT(*) comes back as int, so this cast holds. SinFacturar is true only when no
			// child movement has MovFacturado = 1.
			bool SinFacturar = (int) dbaccess.SqlOneField() == 0;

			dbaccess.AddSql("SELECT MovId AS CarId, MovClaId AS CarMovId, MovCantidad, MovPrecio, MovConcepto");
			dbaccess.AddSql("  FROM Movimientos");
			dbaccess.AddSql(" WHERE MovMasterId=ģ1ĥ");
			dbaccess.FormatSql(sqlFormatter.ToSql(MovId));
			DataTable dtCargos = dbaccess.SqlSelectDT();

			if ( SinFacturar == true )
			{
				foreach( DataRow drCargo in dtCargos.Rows )
				{
					// Deposits tied to this charge through MovClaId. Deposits with automatic
					// payment go back to the client's account through PasoPagoACuenta; the others
					// are removed by deleting their Movimientos rows.
					dbaccess.AddSql("SELECT MovId, CliId, CVePPagoAuto FROM ViewDepositosCliente WHERE MovClaId=ģ1ĥ");
					dbaccess.FormatSql(sqlFormatter.ToSql((Guid) drCargo["CarId"]));
					foreach( DataRow drPago in dbaccess.SqlSelectDT().Rows )
					{
						if ( (bool) drPago["CVePPagoAuto"] == true )
						{
							PasoPagoACuenta((Guid) drPago["MovId"], (Guid) drPago["CliId"]);
						}
						else
						{// borrar pagos anticipados
							dbaccess.SqlDelete("Movimientos", "MovMasterId='67DD7DE9-0FD7-48EB-943C-CFD1B674BAEC' AND MovClaId=" + sqlFormatter.ToSql((Guid) drPago["MovId"]));
						}
					}
					try
					{
						// After the charge row is deleted, the split rows of invoices whose
						// FacMovido is this charge are deleted. FacId<>NewId() is true for every
						// existing FacId, because a freshly generated id matches none. Any deleted
						// count other than exactly 1, including 0, throws with the charge id.
						dbaccess.SqlDelete("Movimientos", "MovId=" + sqlFormatter.ToSql((Guid) drCargo["CarId"]));
						if ( dbaccess.SqlExecNonQuery("DELETE FROM MovimientosSplit WHERE MSpIdFac IN (SELECT FacId FROM Facturas WHERE FacMovido=" + sqlFormatter.ToSql((Guid) drCargo["CarId"]) + " AND FacId<>NewId())") != 1 )
							throw new Exception("Error al anular el cargo[" + sqlFormatter.ToSql((Guid) drCargo["CarId"]) + "]");
					}
					catch( Exception ee )
					{
						throw ee;
					}
				}
			}
			else
			{
				decimal Importe = 0;
				string Concepto = string.Empty;
				foreach( DataRow drCargo in dtCargos.Rows )
				{
					// Unboxing needs MovCantidad stored as int and MovPrecio as decimal; any other
					// stored type throws InvalidCastException. Worked example: rows (2, 10.00,
					// "Clase") and (1, 5.00, "Abono: x") give Importe 25.00.
					Importe += (int) drCargo["MovCantidad"] * (decimal) drCargo["MovPrecio"];
					// Concept text: the first row sets it, and any later row replaces it unless
					// its text starts with "Abono". In the example above, Concepto stays "Clase".
					if ( Concepto == string.Empty || drCargo["MovConcepto"].ToString().StartsWith("Abono") == false )
						Concepto = drCargo["MovConcepto"].ToString();
				}
				// A credit is posted only for a positive total. A zero or negative sum posts
				// nothing, but the deposits below are still moved to account.
				if ( Importe > 0 )
				{
					Guid CargoId = Guid.NewGuid();
					try
					{
						// Posts the credit against MovId with the text "Abono: " plus the chosen
						// concept, -1 and the summed Importe.
						CargoId = SetCargo(MovId, "Abono: " + Concepto, -1, Importe, Guid.Empty, Guid.Empty, Guid.Empty);
					}
					catch( Exception ee )
					{
						dbaccess.SqlDelete("Movimientos", "MovMasterId='67DD7DE9-0FD7-48EB-943C-CFD1B674BAEC' AND MovClaId=" + sqlFormatter.ToSql(CargoId));
						throw ee;
					}
				}
				// Every deposit tied to the master movement itself is moved to the client's
				// account, whatever its payment setting.
				dbaccess.AddSql("SELECT MovId, CliId FROM ViewDepositosCliente WHERE MovClaId=ģ1ĥ");
				dbaccess.FormatSql(sqlFormatter.ToSql(MovId));
				foreach( DataRow drPago in dbaccess.SqlSelectDT().Rows )
				{
					PasoPagoACuenta((Guid) drPago["MovId"], (Guid) drPago["CliId"]);
				}
			}
			// Deletes split rows whose invoice no longer exists. The IS NOT NULL filter matters: a
			// NULL in a NOT IN list makes the test unknown for every row, and then nothing would
			// be deleted.
			dbaccess.SqlExecNonQuery("DELETE FROM MovimientosSplit WHERE MSpIdFac NOT IN (SELECT FacId FROM Facturas WHERE FacId IS NOT NULL)");
		}
		/// <summary>
		/// Returns an empty string when the work is done or nothing is needed. It returns "No hay
		/// puntos de venta definidos" when no ConceptosVenta row matches, and "VAC" when the class
		/// is not occupied and has no recorded movement. The method returns at once when IsSinVales
		/// is false or the class does not exist. An occupied class gets a new movement and charge.
		/// A class that is no longer occupied has its movement settled.
		/// </summary>
		public string DiarioCargoAuto(Guid ClaId, int ClaCEsCode, bool SecSaldAut, int CEsCodePrimigenio = -1)
		{ // -1 no se pasa (mirarlo en BD)
			// > 0 informado
			if ( IsSinVales == false )
				return string.Empty;

			IDbAccess dbaccess = NewAccess(false);
			// ClaCEsCode.. estado actual de la habitación
			// dr["ClaCEsCode"]... estado anterior de la habitación (si existe en BD)

			DataTable dt = dbaccess.SqlSelectDT("SELECT * FROM Clases WHERE ClaId=" + sqlFormatter.ToSql(ClaId));
			if ( dt.Rows.Count == 0 )
				return string.Empty;

			// Only state codes 1 and 4 count as occupied. CEsCodePrimigenio 0 or another
			// non-negative code counts as not occupied before. Only a negative value makes the
			// previous state come from whether ClaDiarioMId is set.
			bool IsOcupada = ClaCEsCode == 1 || ClaCEsCode == 4; // OP o OR
			DataRow dr = dt.Rows[0];
			bool IsOcupadaBD = CEsCodePrimigenio == 1 || CEsCodePrimigenio == 4; // mirarlo en la BD
			if ( CEsCodePrimigenio < 0 )
				IsOcupadaBD = dr["ClaDiarioMId"] != DBNull.Value;

			if ( IsOcupada == true )
			{
				// When a movement is already recorded and its MovConId differs from
				// ClaDiarioConId, the old movement is settled and a new one is built below. If the
				// concept is unchanged and the class was already occupied, nothing is done. If it
				// was not occupied before, a new movement is built anyway.
				if ( dr["ClaDiarioMId"] != DBNull.Value )
				{
					// comprobar que no han cambiado los parámetros
					object oConId = dbaccess.SqlOneField("SELECT MovConId FROM Movimientos WHERE MovId=" + sqlFormatter.ToSql(dr["ClaDiarioMId"]));
					if ( sqlFormatter.IsNull( oConId ) == false && sqlFormatter.IsNull(dr["ClaDiarioConId"]) == false && !oConId.Equals(dr["ClaDiarioConId"]) )
					{ // cambia el concepto (cambia el medio de pago en lo automático)
						// The link is cleared in Clases before settling. dr was read before this
						// update, so it still holds the old movement id that SettleVoucherEntries
						// needs.
						dbaccess.AddParam("ClaDiarioMId", DBNull.Value);
						dbaccess.SqlUpdate("Clases", "ClaId=" + sqlFormatter.ToSql(ClaId));
						SettleVoucherEntries((Guid)dr["ClaDiarioMId"]);
					}
					else if ( IsOcupada == IsOcupadaBD )
						return string.Empty;
				}				

				// Looks up the sale point whose three digits match the first three characters of
				// ClaAEMedioCod and whose ConId is ClaDiarioConId. Only classes that are not
				// dropped and have no ClaClaIdRel qualify. The cast needs ClaDiarioConId to be
				// set; a DBNull there throws.
				dbaccess.AddSql("SELECT ConceptosVenta.CVeCode, ConceptosVenta.CVePrecio");
				dbaccess.AddSql("  FROM Clases INNER JOIN ConceptosVenta ON SUBSTRING(ClaAEMedioCod, 1, 1) = ConceptosVenta.CVeDig1 AND SUBSTRING(ClaAEMedioCod, 2, 1) = ConceptosVenta.CVeDig2 AND SUBSTRING(ClaAEMedioCod, 3, 1) = ConceptosVenta.CVeDig3");
				dbaccess.AddSql(" WHERE Clases.ClaId=ģ1ĥ AND Clases.ClaBaja=0 AND Clases.ClaClaIdRel IS NULL");// solo para los que no están relacionados
				dbaccess.AddSql("   AND ConceptosVenta.ConId=ģ2ĥ");
				dbaccess.FormatSql(sqlFormatter.ToSql(dr["ClaId"]), sqlFormatter.ToSql((Guid)dr["ClaDiarioConId"]));
				DataTable drAux = dbaccess.SqlSelectDT();
				if ( drAux.Rows.Count > 0 )
				{
					DataRow drCVe = drAux.Rows[0];
					Guid MovId = Guid.Empty;
					Guid PId = Guid.Empty;
					try
					{
						// Order: create the movement, create a charge under it dated ClaFInicio
						// with the sale point's code, 1 and its price, optionally pay it, and only
						// then store MovId in ClaDiarioMId. The class is linked only after every
						// step has worked. SecIdSeleccionada and UsuIdSeleccionada come from the
						// instance.
						MovId = SetMovimiento((Guid)dr["ClaId"], (Guid)dr["ClaDiarioConId"], Guid.Empty);

						PId = SetCargo((DateTime) dr["ClaFInicio"], MovId, drCVe["CVeCode"].ToString(), 1, sqlFormatter.ToDecimal(drCVe["CVePrecio"], 0), SecIdSeleccionada, UsuIdSeleccionada, Guid.Empty, Guid.Empty, Guid.Empty);
                
						// With SecSaldAut, the rows from GetdtACuenta for this class are passed to
						// PagoConACuenta together with the new charge id.
						if ( SecSaldAut == true )
						{
							DataTable dtPagos = GetdtACuenta((Guid)dr["ClaId"]);
							PagoConACuenta(PId, dtPagos, null);
						}
						dbaccess.AddParam("ClaDiarioMId", MovId);
						dbaccess.SqlUpdate("Clases", "ClaId=" + sqlFormatter.ToSql(ClaId));
						return string.Empty;
					}
					catch( Exception ee )
					{
						// On any failure, ClaDiarioMId is cleared, the payments tied to the charge
						// PId and the split rows of invoices moved to MovId are deleted, and the
						// exception is rethrown to the caller.
						dbaccess.AddParam("ClaDiarioMId", DBNull.Value);
						dbaccess.SqlUpdate("Clases", "ClaId=" + sqlFormatter.ToSql(ClaId));
						dbaccess.AddParam("ClaDiarioMId", DBNull.Value);
						dbaccess.SqlUpdate("Clases", "MovId=" + sqlFormatter.ToSql(MovId));
						dbaccess.SqlDelete("Movimientos", "MovMasterId='67DD7DE9-0FD7-48EB-943C-CFD1B674BAEC' AND MovClaId=" + sqlFormatter.ToSql(PId));						
						dbaccess.SqlExecNonQuery("DELETE FROM MovimientosSplit WHERE MSpIdFac IN (SELECT FacId FROM Facturas WHERE FacMovido=" + sqlFormatter.ToSql(MovId) + " AND FacId<>NewId())");
						throw ee;
					}
				}
				else
					return "No hay puntos de venta definidos";
			}
			else 
			{
                // ¿Estaba OCUPADA? y ahora está LIBRE?
                if (dr["ClaDiarioMId"] == DBNull.Value)
                    return "VAC";
				
                // The link is cleared before the old movement is settled. If settling throws, the
                // class is already unlinked.
                dbaccess.AddParam("ClaDiarioMId", DBNull.Value);
				dbaccess.SqlUpdate("Clases", "ClaId=" + sqlFormatter.ToSql(ClaId));
				SettleVoucherEntries((Guid)dr["ClaDiarioMId"]);
			}
			return string.Empty;
		}
		/// <summary>
		/// A synchronous version of getComboTasa with no section filter. _ASIGNABLE starts as bit 0
		/// on every row. With no rates, the only row is "?Sin Tarifa?", which is assignable and has
		/// a null _KEY. Otherwise, with Asigna the first rate becomes assignable, and "??Todas??"
		/// is added on top with _ASIGNABLE = !Asigna. For example, Asigna true with rates A and B
		/// gives Todas (false), A (true), B (false).
		/// </summary>
		public DataTable getComboTasaNoAsing(string TaTCode, bool Asigna)
		{
			IDbAccess dbaccess = NewAccess(false);

			dbaccess.AddSql("SELECT TasId AS _KEY, TasNombre AS _VALUE, TasFechaIni As _FECHAINI, TasFechaFin As _FECHAFIN, TasFijo As _FIJO, TasCEsCode AS _ESTANCIA, TasTCode As _TIPO");
			dbaccess.AddSql("     , CONVERT(bit, 0) AS _ASIGNABLE");
			dbaccess.AddSql(" FROM Tasas");
			dbaccess.AddSql(" WHERE TasTCode = " + sqlFormatter.ToSql(TaTCode));
			dbaccess.AddSql(" ORDER BY TasNombre");
			
			DataTable dt = dbaccess.SqlSelectDT();
			if ( dt.Rows.Count == 0 )
			{
				// Rows added here only set _VALUE and _ASIGNABLE, so their other columns, _KEY
				// included, stay DBNull.
				DataRow dr = dt.NewRow();
				dr["_VALUE"] = "?Sin Tarifa?";
				dr["_ASIGNABLE"] = true;
				dt.Rows.InsertAt(dr, 0);
			}
			else
			{
				if ( Asigna == true )
					dt.Rows[0]["_ASIGNABLE"] = true;
				DataRow dr = dt.NewRow();
				dr["_VALUE"] = "??Todas??";
				dr["_ASIGNABLE"] = !Asigna;
				dt.Rows.InsertAt(dr, 0);
			}
			return dt;
		}
		/// <summary>
		/// Same shape and extra rows as getComboTasaNoAsing. When SoloSecIdSel is true, it also
		/// keeps only rates with no TasSecId or with TasSecId equal to SecIdSeleccionada.
		/// </summary>
		async public Task<DataTable> getComboTasa(string TaTCode, bool Asigna, bool SoloSecIdSel = true)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT TasId AS _KEY, TasNombre AS _VALUE, TasFechaIni As _FECHAINI, TasFechaFin As _FECHAFIN, TasFijo As _FIJO, TasCEsCode AS _ESTANCIA, TasTCode As _TIPO");
			dbaccess.AddSql("     , CONVERT(bit, 0) AS _ASIGNABLE");
			dbaccess.AddSql(" FROM Tasas");
			dbaccess.AddSql(" WHERE TasTCode = " + sqlFormatter.ToSql(TaTCode));
			if (SoloSecIdSel)
				dbaccess.AddSql("AND ((TasSecId IS NULL) OR (TasSecId = " + sqlFormatter.ToSql(SecIdSeleccionada) + "))");

			dbaccess.AddSql(" ORDER BY TasNombre");
			DataTable dt = await dbaccess.SqlSelectDTAsync();
			if ( dt.Rows.Count == 0 )
			{
				DataRow dr = dt.NewRow();
				dr["_VALUE"] = "?Sin Tarifa?";
				dr["_ASIGNABLE"] = true;
				dt.Rows.InsertAt(dr, 0);
			}
			else
			{
				if ( Asigna == true )
					dt.Rows[0]["_ASIGNABLE"] = true;
				DataRow dr = dt.NewRow();
				dr["_VALUE"] = "??Todas??";
				dr["_ASIGNABLE"] = !Asigna;
				dt.Rows.InsertAt(dr, 0);
			}
			return dt;
		}
		/// <summary>
		/// Returns the single rate with this TasId, with no _ASIGNABLE column and no extra rows, so
		/// an unknown id gives an empty table.
		/// </summary>
		async public Task<DataTable> getComboTasaSoloUna(Guid TasId)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT TasId AS _KEY, TasNombre AS _VALUE, TasFechaIni As _FECHAINI, TasFechaFin As _FECHAFIN, TasFijo As _FIJO, TasCEsCode AS _ESTANCIA, TasTCode As _TIPO");
			dbaccess.AddSql(" FROM Tasas");
			dbaccess.AddSql(" WHERE TasId = " + sqlFormatter.ToSql(TasId));
			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// Both _VALUE and TTiDescEspa hold the first Len characters of the description. Len 0
		/// gives empty text, and a negative Len makes SQL Server reject SUBSTRING.
		/// </summary>
		async public Task<DataTable> getComboTasaTipos(bool Activo, int Len)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT TTiCode AS _KEY, SUBSTRING(TTiDescEspa,1," + Len.ToString() + ") AS _VALUE, SUBSTRING(TTiDescEspa,1," + Len.ToString() + ") AS TTiDescEspa, CVeCtaCode AS CVeCtaCode");
			dbaccess.AddSql("  FROM TasasTipos");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Activo == true )
				dbaccess.AddSql("   AND TTiActivo=1");
			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Provinces from ViewDGTProvincias, keyed by ProvId and shown by ProvCodDgt.
		/// </summary>
		async public Task<DataTable> getComboDGTProvincias()
		{
			IDbAccess dbaccess = NewAccess();
			dbaccess.AddSql("SELECT ProvId AS _KEY, ProvCodDgt AS _VALUE");
			dbaccess.AddSql("  FROM ViewDGTProvincias");
			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Only permits that are flagged as conductor, active and not dropped, shown by PerCodDGT.
		/// </summary>
		async public Task<DataTable> getComboDGTPermisos()
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT PerId AS _KEY, PerCodDGT AS _VALUE");
			dbaccess.AddSql("  FROM Permisos");
			dbaccess.AddSql(" WHERE PerConductor = 1");
			dbaccess.AddSql("   AND PerActivo = 1");
			dbaccess.AddSql("   AND PerBaja = 0");
			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Builds the two charge levels without a table. The two SELECTs are always joined into one
		/// result; ConNulos picks UNION rather than UNION ALL.
		/// </summary>
		async public Task<DataTable> getComboTarifaCargos(bool ConNulos = false)
		{
			IDbAccess dbaccess = NewAccess();

			// Two rows, one for SEMANAS and one for MESES, with {0} and {1} filled by FormatSql. A
			// UNION takes its column names from the first SELECT, so the third column is named
			// TacNivelSemana2 for both rows.
			dbaccess.AddSql("SELECT {0} AS _KEY, " + ((int)ETarifaCargoNivel.SEMANAS).ToString() + " AS _VALUE, {0} AS TacNivelSemana2");
			if ( ConNulos == true )
				dbaccess.AddSql("    UNION");
			else
				dbaccess.AddSql("    UNION ALL");
			dbaccess.AddSql("SELECT {1} AS _KEY, " + ((int)ETarifaCargoNivel.MESES).ToString() + " AS _VALUE, {1} AS TacNivelMeses2");
			dbaccess.FormatSql((int)ETarifaCargoNivel.SEMANAS, (int)ETarifaCargoNivel.MESES);
			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Two fixed rows, LIQUIDAR and CARGAR, whose enum values are written as text in both _KEY
		/// and _VALUE, each with its own Spanish description in MceNombre.
		/// </summary>
		async public Task<DataTable> getComboMetodoExperto()
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT '" + ((int)EMetodoCobroExperto.LIQUIDAR).ToString() + "' AS _KEY, '" + ((int)EMetodoCobroExperto.LIQUIDAR).ToString() + "' AS _VALUE, 'Reservas marcadas como experto liquidan a la salida' AS MceNombre");
			dbaccess.AddSql("    UNION SELECT '" + ((int)EMetodoCobroExperto.CARGAR).ToString() + "' AS _KEY, '" + ((int)EMetodoCobroExperto.CARGAR).ToString() + "' AS _VALUE, 'Reservas marcadas como experto cargan a la salida' AS MceNombre");
			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Concepts except Guid.Empty; the display text is the SqlIdiomaField column for ConDesc.
		/// CTiCodes is a comma list turned by DevuelveConComasCadena into the IN list. ConIngGas
		/// only switches the sort from ConCTiCode to _KEY.
		/// </summary>
		async public Task<DataTable> getComboConceptos(bool Activo, bool Defecto, int ConPTiCode, string CTiCodes = "", bool ConIngGas = false)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT ConId AS _KEY, " + sqlFormatter.SqlIdiomaField("ConDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("ConDesc", "ConDesc") + ", ConCTiCode");
			dbaccess.AddSql(" FROM Conceptos");
			dbaccess.AddSql(" WHERE ConId<>"+sqlFormatter.ToSql(Guid.Empty));
			if ( Activo == true )
				dbaccess.AddSql("   AND ConActivo=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND ConDepoDefecto=1");
			if ( ConPTiCode > 0 )
				dbaccess.AddSql("   AND ConPTiCode="+sqlFormatter.ToSql(ConPTiCode));
			if ( CTiCodes != string.Empty )
				dbaccess.AddSql("   AND ConCTiCode IN (" + sqlFormatter.DevuelveConComasCadena(CTiCodes) + ")");

			if ( ConIngGas == false )
				dbaccess.AddSql(" ORDER BY ConCTiCode");
			else
				dbaccess.AddSql(" ORDER BY _KEY ASC");
			
			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// Conceptos activos del tipo ConPTiCode para las líneas de tarifa, con ConTaTCode, la tasa que fija el importe de la línea.
		/// </summary>
		async public Task<DataTable> getComboConceptosTarifa(int ConPTiCode)
		{
			// Uses named parameters and returns only active concepts of that type, ordered by
			// name, leaving out Guid.Empty.
			IDbAccess dbaccess = NewAccess();
			dbaccess.AddParam("@Vacio", Guid.Empty);
			dbaccess.AddParam("@ConPTiCode", ConPTiCode);
			dbaccess.AddSql("SELECT ConId AS _KEY, ConNombre AS _VALUE, ConTaTCode FROM Conceptos WHERE ConId <> @Vacio AND ConActivo = 1 AND ConPTiCode = @ConPTiCode ORDER BY ConNombre");
			return await dbaccess.SqlSelectDTAsync();
		}
        /// <summary>
        /// Same filters as getComboConceptos. With a non-null CliId, it also keeps ConIds found as
        /// PerMasterConcepto along the path Clientes → Tarifas (TarId) → Permisos (PerId) →
        /// PermisosDetalle (PerCode) for that client.
        /// </summary>
        async public Task<DataTable> getComboConceptosFacturas(bool Activo, bool Defecto, int ConPTiCode, string CTiCodes = "", bool ConIngGas = false, object CliId = null)
        {
            IDbAccess dbaccess = NewAccess();

            dbaccess.AddSql("SELECT ConId AS _KEY, " + sqlFormatter.SqlIdiomaField("ConDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("ConDesc", "ConDesc") + ", ConCTiCode");
            dbaccess.AddSql(" FROM Conceptos");
            dbaccess.AddSql(" WHERE ConId<>" + sqlFormatter.ToSql(Guid.Empty));
            if (Activo == true)
                dbaccess.AddSql("   AND ConActivo=1");
            if (Defecto == true)
                dbaccess.AddSql("   AND ConDepoDefecto=1");
            if (ConPTiCode > 0)
                dbaccess.AddSql("   AND ConPTiCode=" + sqlFormatter.ToSql(ConPTiCode));
            if (CTiCodes != string.Empty)
                dbaccess.AddSql("   AND ConCTiCode IN (" + sqlFormatter.DevuelveConComasCadena(CTiCodes) + ")");
            if (!sqlFormatter.IsNull(CliId))
                dbaccess.AddSql("   AND ConId IN ( SELECT PerMasterConcepto FROM Permisos AS P INNER JOIN PermisosDetalle AS PD ON P.PerCode = PD.PerCode INNER JOIN Tarifas AS T ON T.PerId = P.PerId INNER JOIN Clientes AS C ON C.TarId = T.TarId WHERE C.CliId = " + sqlFormatter.ToSql(CliId) +")");

            if (ConIngGas == false)
                dbaccess.AddSql(" ORDER BY ConCTiCode");
            else
                dbaccess.AddSql(" ORDER BY _KEY ASC");

            return await dbaccess.SqlSelectDTAsync();
        }
        /// <summary>
        /// Concepts with ConCTiCode 10 or 8 whose ConPorId is ConId and whose ConPTiCode matches,
        /// leaving out Guid.Empty.
        /// </summary>
        async public Task<DataTable> getComboConceptosCompatibles(int ConPTiCode, Guid ConId)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ConId AS _KEY, " + sqlFormatter.SqlIdiomaField("ConDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("ConDesc", "ConDesc") + "");
			dbaccess.AddSql(" FROM Conceptos");
			dbaccess.AddSql(" WHERE ConCTiCode IN (10, 8)");
			dbaccess.AddSql("   AND ConPorId=" + sqlFormatter.ToSql(ConId));
			dbaccess.AddSql("   AND ConPTiCode=" + sqlFormatter.ToSql(ConPTiCode));
			dbaccess.AddSql("   AND ConId<>" + sqlFormatter.ToSql(Guid.Empty));
			dbaccess.AddSql(" ORDER BY ConCTiCode");

			return await dbaccess.SqlSelectDTAsync();
		}
		async public Task<DataTable> getComboConceptosMovimientosManuales(int ConPTiCode, bool Todos)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ConId AS _KEY, " + sqlFormatter.SqlIdiomaField("ConDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("ConDesc", "ConDesc") + "");
			dbaccess.AddSql(" FROM Conceptos");
			dbaccess.AddSql(" WHERE ConActivo=1");
			if ( Todos == false )
			{
				dbaccess.AddSql("   AND ConCTiCode IN (" + sqlFormatter.DevuelveConComasCadena(string.Join(",", ConstsAgora.CUENTA_MANUAL)) + ")");
			}
			dbaccess.AddSql("   AND ConId<>" + sqlFormatter.ToSql(Guid.Empty));
			if ( ConPTiCode > 0 )
				dbaccess.AddSql("   AND ConPTiCode=" + sqlFormatter.ToSql(ConPTiCode));
			dbaccess.AddSql(" ORDER BY ConCTiCode");

			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// Los conceptos de getComboConceptosMovimientosManuales con lo que lee el cargo manual: Aviso (concepto de vales),
		/// ConIvaId, y el Importe y Personalizable de su línea en la tarifa del alumno CliId (NULL si no la tiene).
		/// </summary>
		public Task<DataTable> getComboConceptosMovimientosManualesAlumno(int ConPTiCode, bool Todos, Guid CliId, bool Personalizable)
		{
			IDbAccess dbaccess = NewAccess();
			dbaccess.AddParam("@CliId", CliId);
			dbaccess.AddParam("@Personalizable", Personalizable);
			dbaccess.AddParam("@Vacio", Guid.Empty);
			dbaccess.AddParam("@PTiCode", ConPTiCode);
			string tipos = string.Empty;
			int[] codigos = ConstsAgora.CUENTA_MANUAL;
			for (int i = 0; i < codigos.Length; i++)
			{
				dbaccess.AddParam("@CTi" + i, codigos[i]);
				tipos += (i == 0 ? "@CTi" : ",@CTi") + i;
			}
			// OUTER APPLY keeps concepts that have no tariff line for the client, and TOP 1 picks
			// one line when there are several. Aviso is 1 only when ConVale = 1, so a NULL ConVale
			// gives 0. Personalizable is NULL without a line; with a line it is the flag passed
			// in.
			string sql = "SELECT ConId AS _KEY, " + sqlFormatter.SqlIdiomaField("ConDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("ConDesc", "ConDesc")
				+ ", CONVERT(bit, CASE WHEN ConVale = 1 THEN 1 ELSE 0 END) AS Aviso, ConIvaId, L.CTLImporte AS Importe,"
				+ " CASE WHEN L.CTLId IS NULL THEN NULL ELSE CONVERT(bit, @Personalizable) END AS Personalizable FROM Conceptos"
				+ " OUTER APPLY (SELECT TOP 1 CTLId, CTLImporte FROM ClienteTarifaLineas WHERE CTLCliId = @CliId AND CTLConId = ConId) L WHERE ConActivo=1"
				+ (Todos ? string.Empty : " AND ConCTiCode IN (" + tipos + ")")
				+ " AND ConId<>@Vacio" + (ConPTiCode > 0 ? " AND ConPTiCode=@PTiCode" : string.Empty) + " ORDER BY ConCTiCode";
			return dbaccess.SqlSelectDTAsync(sql);
		}
		/// <summary>
		/// Every concept except Guid.Empty, optionally only active ones, ordered by ConCTiCode.
		/// </summary>
		async public Task<DataTable> getComboConceptosTodos(bool Activo)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ConId AS _KEY, " + sqlFormatter.SqlIdiomaField("ConDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("ConDesc", "ConDesc") + ", ConCTiCode");
			dbaccess.AddSql(" FROM Conceptos");
			dbaccess.AddSql(" WHERE ConId<>" + sqlFormatter.ToSql(Guid.Empty));
			if ( Activo == true )
				dbaccess.AddSql("   AND ConActivo=1");
			dbaccess.AddSql(" ORDER BY ConCTiCode");
			
			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// Permisos is joined to itself on PerCode, so the concepts cover the PerMasterConcepto of
		/// every permit that shares PerId's code. A concept can appear once for each matching
		/// permit row.
		/// </summary>
		async public Task<DataTable> getComboConceptosPermiso(bool Activo, bool Defecto, Guid PerId)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT ConId AS _KEY, " + sqlFormatter.SqlIdiomaField("ConDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("ConDesc", "ConDesc") + ", ConPTiCode AS _PRODUCTOTIPO, ConCTiCode");
			dbaccess.AddSql(" FROM Conceptos AS t1 INNER JOIN");
			dbaccess.AddSql("      (SELECT t22.PerMasterConcepto");
			dbaccess.AddSql("         FROM Permisos AS t21 INNER JOIN Permisos AS t22 ON t21.PerCode = t22.PerCode");
			dbaccess.AddSql("        WHERE t21.PerId = ģ1ĥ) AS t4 ON t4.PerMasterConcepto = t1.ConCTiCode");
			dbaccess.AddSql(" WHERE ConId<>"+sqlFormatter.ToSql(Guid.Empty));
			if ( Activo == true )
				dbaccess.AddSql("   AND ConActivo=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND ConDepoDefecto=1");
			dbaccess.AddSql(" ORDER BY ConCTiCode");
			dbaccess.FormatSql(sqlFormatter.ToSql(PerId));

			return await dbaccess.SqlSelectDTAsync();
		}	
		/// <summary>
		/// The allowed codes are the union of three sources: the client's tariff permit, the common
		/// permit ConstsAgora.PERMISO_CONCEPTO_COMUN, and the PerCode of every conductor permit.
		/// UNION removes duplicate codes, so each matching concept appears once.
		/// </summary>
		async public Task<DataTable> getComboConceptosCliente(bool Activo, bool Defecto, Guid CliId, string CTiCodes = "")
		{
			IDbAccess dbaccess = NewAccess();

			string Sql_ConceptosComunes = "      SELECT PerMasterConcepto AS CTiCode";
			Sql_ConceptosComunes += " FROM Permisos AS t2";
			Sql_ConceptosComunes += " WHERE t2.PerId =" + sqlFormatter.ToSql(ConstsAgora.PERMISO_CONCEPTO_COMUN);
			
			dbaccess.AddSql("SELECT t1.ConId AS _KEY, " + sqlFormatter.SqlIdiomaField("t1.ConDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("t1.ConDesc", "ConDesc") + ", t1.ConPTiCode AS _PRODUCTOTIPO, t1.ConCTiCode");
			dbaccess.AddSql(" FROM Conceptos AS t1 INNER JOIN");
			dbaccess.AddSql(" ( SELECT t21.PerMasterConcepto AS CTiCode FROM Clientes AS t1 INNER JOIN Tarifas AS t11 ON t11.TarId = t1.TarId INNER JOIN Permisos AS t21 ON t21.PerId = t11.PerId WHERE t1.CliId = " + sqlFormatter.ToSql(CliId));
            dbaccess.AddSql(" UNION " + Sql_ConceptosComunes);
			dbaccess.AddSql(" UNION SELECT PerCode AS CTiCode FROM Permisos WHERE PerConductor=1) AS t4 ON t4.CTiCode = t1.ConCTiCode");
            dbaccess.AddSql(" WHERE ConId<>" + sqlFormatter.ToSql(Guid.Empty));
			if ( Activo == true )
				dbaccess.AddSql("   AND ConActivo=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND ConDepoDefecto=1");
			if ( CTiCodes != string.Empty )
				dbaccess.AddSql("   AND ConCTiCode IN (" + sqlFormatter.DevuelveConComasCadena(CTiCodes) + ")");
			dbaccess.AddSql(" ORDER BY ConCTiCode");
			
			return await dbaccess.SqlSelectDTAsync();
		}	
		/// <summary>
		/// Client groups ordered by code, optionally only active or default ones.
		/// </summary>
		async public Task<DataTable> getComboGrupoClientes(bool Activo, bool Defecto)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT GClCode AS _KEY, " + sqlFormatter.SqlIdiomaField("GClDescEspa") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("GClDescEspa", "GClDescEspa") + "");
			dbaccess.AddSql(" FROM GruposClientes");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Activo == true )
				dbaccess.AddSql("   AND GClActivo=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND GClDepoDefecto=1");
			dbaccess.AddSql(" ORDER BY GClCode");

			return await dbaccess.SqlSelectDTAsync();
		}	
		/// <summary>
		/// With Alta, a question qualifies if it is allowed at sign-up or already has rows in
		/// PreguntasRespuestas. Each language's text is also returned in its own column, and rows
		/// are ordered by PrgOrden.
		/// </summary>
		async public Task<DataTable> getComboPreguntas(bool Activo, bool Alta)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT PrgPregId AS _KEY, " + sqlFormatter.SqlIdiomaField("PrgPregunta") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("PrgPregunta", "PrgPregunta") + ", PrgPregunta AS Pregunta_ES, PrgPregunta_en AS Pregunta_EN, PrgPregunta_pt AS Pregunta_PT, PrgPregunta_it AS Pregunta_IT, PrgPregunta_fr AS Pregunta_FR");
			dbaccess.AddSql("  FROM Preguntas");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Activo == true )
                dbaccess.AddSql("   AND PrgActivo=1");
            if (Alta == true)
                dbaccess.AddSql("   AND (PrgPermisoAlta=1 OR PrgPregId IN (SELECT PReSPreId FROM PreguntasRespuestas))");

            dbaccess.AddSql(" ORDER BY PrgOrden");

			return await dbaccess.SqlSelectDTAsync();
		}	
		/// <summary>
		/// Answers to one question. Active answers sort before inactive ones (PrRActivo DESC), then
		/// by text.
		/// </summary>
		async public Task<DataTable> getComboPreguntaRespuestas(bool Activo, Guid PrRPrgId)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT PrRId AS _KEY, " + sqlFormatter.SqlIdiomaField("PrRRespuesta") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("PrRRespuesta", "PrRRespuesta") + "");
			dbaccess.AddSql("  FROM PreguntasRespuestas");
			dbaccess.AddSql(" WHERE PrRPrgId=ģ1ĥ");
			if ( Activo == true )
				dbaccess.AddSql("   AND PrRActivo=1");
			dbaccess.AddSql(" ORDER BY PrRActivo DESC, PrRRespuesta");
			dbaccess.FormatSql(sqlFormatter.ToSql(PrRPrgId));

			return await dbaccess.SqlSelectDTAsync();
		}	
		/// <summary>
		/// A PerTweencode of 'N' is returned as '0'. A null or empty PerSelected gives plain PerId
		/// order. Otherwise, the row whose PerId equals PerSelected sorts as 0 and goes first, and
		/// the rest sort as 1 by PerId.
		/// </summary>
		async public Task<DataTable> getComboPermisos(bool Activo, bool Defecto, Guid TipId, string PerSelected = null)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT PerId AS _KEY, " + sqlFormatter.SqlIdiomaField("PerEDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("PerEDesc", "PerEDesc") + ", TipId, CASE WHEN PerTweencode='N' THEN '0' ELSE PerTweencode END AS _PRODUCTO, PerCode AS _PRODUCTOPERCODE, PsEnabled");
			dbaccess.AddSql(" FROM Permisos AS t1 INNER JOIN MultiProductoTipos AS t2 ON t2.TipCode=t1.PerProdTipCode ");
			dbaccess.AddSql(" WHERE PsBaja=0");
			dbaccess.AddSql("   AND TipId=" + sqlFormatter.ToSql(TipId));
			if ( Activo == true )
				dbaccess.AddSql("   AND PsEnabled=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND PsDefecto=1");
			if ( PerSelected == null )
				dbaccess.AddSql(" ORDER BY PerId");
			else if ( PerSelected == string.Empty)
				dbaccess.AddSql(" ORDER BY PerId");
			else
				dbaccess.AddSql(" ORDER BY CASE PerId WHEN " + sqlFormatter.ToSql(PerSelected) + " THEN 0 ELSE 1 END, PerId");

			return await dbaccess.SqlSelectDTAsync();
		}	
	
		/// <summary>
		/// Unlike most methods here, the test is &gt;= 0, so PTiCode 0 is a real filter and only a
		/// negative value such as -1 leaves the product type open.
		/// </summary>
		async public Task<DataTable> getComboPermisos(bool Activo, bool Defecto, int PTiCode)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT PerId AS _KEY, " + sqlFormatter.SqlIdiomaField("PerEDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("PerEDesc", "PerEDesc") + ", TipId, CASE WHEN PerTweencode='N' THEN '0' ELSE PerTweencode END AS _PRODUCTO, PerCode AS _PRODUCTOPERCODE, PsProdTipCode AS PerProdTipCode");
			dbaccess.AddSql(" FROM Permisos AS t1 INNER JOIN MultiProductoTipos AS t2 ON t2.TipCode=t1.PerProdTipCode ");
			dbaccess.AddSql(" WHERE PsBaja=0");
			if ( Activo == true )
				dbaccess.AddSql("   AND PsEnabled=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND PsDefecto=1");
			if (PTiCode >= 0)
				dbaccess.AddSql("   AND PsProdTipCode=" + sqlFormatter.ToSql(PTiCode));
			
			dbaccess.AddSql(" ORDER BY PerId");

			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// No join to MultiProductoTipos, so every permit comes back and PerTweencode is returned
		/// as stored.
		/// </summary>
		async public Task<DataTable> getComboPermisosTodos(bool Activo)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT PerId AS _KEY, " + sqlFormatter.SqlIdiomaField("PerEDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("PerEDesc", "PerEDesc") + ", TipId, PerTweencode AS _PRODUCTO, PerProdTipCode AS _PRODUCTOTIPO");
			dbaccess.AddSql(" FROM Permisos ");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Activo == true )
				dbaccess.AddSql("   AND PerActivo=1");
			dbaccess.AddSql(" ORDER BY PerId");

			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// The inner join on TipId leaves out permits whose TipId has no MultiProductoTipos row.
		/// </summary>
		async public Task<DataTable> getComboPermisosConTipos(bool Activo)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT t1.PerId AS _KEY, " + sqlFormatter.SqlIdiomaField("PerEDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("PerEDesc", "PerEDesc") + ", t1.TipId, PerTweencode AS _PRODUCTO, PerProdTipCode AS _PRODUCTOTIPO");
			dbaccess.AddSql("  FROM Permisos AS t1 INNER JOIN");
			dbaccess.AddSql("          MultiProductoTipos AS t2 ON t2.TipId = t1.TipId");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Activo == true )
				dbaccess.AddSql("   AND PerActivo=1");
			dbaccess.AddSql(" ORDER BY t1.PerId");
			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// The Guid.Empty type is left out unless InclusoCero is true. Rows are ordered by
		/// description.
		/// </summary>
		async public Task<DataTable> getComboPermisoTipos(bool Activo, bool InclusoCero = false)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT TipId AS _KEY, " + sqlFormatter.SqlIdiomaField("TipDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("TipDesc", "TipDesc") + "");
			dbaccess.AddSql(" FROM MultiProductoTipos");
			if ( InclusoCero == false )
				dbaccess.AddSql(" WHERE TipId<>" + sqlFormatter.ToSql(Guid.Empty));
			dbaccess.AddSql(" ORDER BY TipDesc");

			return await dbaccess.SqlSelectDTAsync();
		}
		/// <summary>
		/// _PRODUCTO repeats PTiCode on every row, or -99 when it is negative. Only a PTiCode above
		/// 0 adds the IN filter: ConstsAgora.FILTRO_IN is filled by FormatSql with the list from
		/// GetComboClienteTipos. For example, PTiCode 0 gives _PRODUCTO 0 with every type.
		/// </summary>
		async public Task<DataTable> getComboClienteTipos(bool Activo, bool Defecto, int PTiCode = -1)
		{
			IDbAccess dbaccess = NewAccess();
			dbaccess.AddSql("SELECT " + (PTiCode >= 0 ? PTiCode.ToString() : "-99") + " AS _PRODUCTO, CTiCode AS _KEY, " + sqlFormatter.SqlIdiomaField("CTiDescEspa") + " AS _VALUE, CTiFactura AS _FREE, " + sqlFormatter.SqlIdiomaFieldAs("CTiDescEspa", "CTiDescEspa") + "");
			dbaccess.AddSql(" FROM ClientesTipos");
			dbaccess.AddSql(" WHERE 1=1");

			if ( Activo == true )
				dbaccess.AddSql("   AND CTiActivo=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND CTiDepoDefecto=1");
			if (PTiCode > 0)
			{
				dbaccess.AddSql("   AND CTiCode " + ConstsAgora.FILTRO_IN);
				dbaccess.FormatSql(ConstsAgora.ClientesTipos.GetComboClienteTipos(PTiCode));
			}
			dbaccess.AddSql(" ORDER BY CTiCode");
			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Tipos de cliente (ClienteTipos) con su TipPTiCode, el código con que los filtros cargan los conceptos del tipo;
		/// con PTiCode mayor que 0, solo los de ese tipo de producto.
		/// </summary>
		async public Task<DataTable> getComboClienteTiposPTi(bool Activo, int PTiCode = -1)
		{
			// @PTiCode is always added, but it is used only when PTiCode is above 0. Activo adds
			// TipActivo = 1, and rows are ordered by TipNombre.
			IDbAccess dbaccess = NewAccess();
			dbaccess.AddParam("@PTiCode", PTiCode);
			dbaccess.AddSql("SELECT TipId AS _KEY, TipNombre AS _VALUE, TipPTiCode FROM ClienteTipos WHERE 1 = 1" + (Activo ? " AND TipActivo = 1" : "") + (PTiCode > 0 ? " AND TipPTiCode = @PTiCode" : "") + " ORDER BY TipNombre");
			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Countries keyed by ISO2. With Comun, only rows that have no PaiMasterId are returned.
		/// </summary>
		async public Task<DataTable> getComboPaises(bool Comun)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ISO2 AS _KEY, " + sqlFormatter.SqlIdiomaField("Nombre") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("Nombre", "Nombre") + "");
			dbaccess.AddSql(" FROM Paises");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Comun == true )
				dbaccess.AddSql("   AND PaiMasterId IS NULL");
			dbaccess.AddSql(" ORDER BY Nombre");

			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Same rows as getComboPaises, but shown and sorted by the nationality text.
		/// </summary>
		async public Task<DataTable> getComboNacionalidad(bool Comun)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ISO2 AS _KEY, " + sqlFormatter.SqlIdiomaField("Nacionalidad") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("Nacionalidad", "Nacionalidad") + "");
			dbaccess.AddSql(" FROM Paises");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Comun == true )
				dbaccess.AddSql("   AND PaiMasterId IS NULL");
			dbaccess.AddSql(" ORDER BY Nacionalidad");

			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Keyed by ISO3. ISO3&lt;&gt;'' also drops rows whose ISO3 is NULL, because comparing NULL
		/// is never true.
		/// </summary>
		async public Task<DataTable> getComboPaisesAUES(bool Comun)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ISO3 AS _KEY, " + sqlFormatter.SqlIdiomaField("Nombre") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("Nombre", "Nombre") + "");
			dbaccess.AddSql(" FROM Paises");
			dbaccess.AddSql(" WHERE ISO3<>''");
			if ( Comun == true )
				dbaccess.AddSql("   AND PaiMasterId IS NULL");
			dbaccess.AddSql(" ORDER BY Nombre");

			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// ISO3-keyed nationalities, with the same ISO3 and Comun rules as getComboPaisesAUES.
		/// </summary>
		async public Task<DataTable> getComboNacionalidadAUES(bool Comun)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ISO3 AS _KEY, " + sqlFormatter.SqlIdiomaField("Nacionalidad") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("Nacionalidad", "Nacionalidad") + "");
			dbaccess.AddSql(" FROM Paises");
			dbaccess.AddSql(" WHERE ISO3<>''");
			if ( Comun == true )
				dbaccess.AddSql("   AND PaiMasterId IS NULL");
			dbaccess.AddSql(" ORDER BY Nacionalidad");

			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Street types shown by ViaDescA; the three flags each add their own AND clause.
		/// </summary>
		async public Task<DataTable> getComboTipoViasAUES(bool Activo, bool Defecto, bool Comun)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ViaCode AS _KEY, " + sqlFormatter.SqlIdiomaField("ViaDescA") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("ViaDescA", "ViaDescA") + "");
			dbaccess.AddSql(" FROM ViasTipos");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Activo == true )
				dbaccess.AddSql("   AND ViaActivo=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND ViaDepoDefecto=1");
			if ( Comun == true )
				dbaccess.AddSql("   AND ViaMasterId IS NULL");
			dbaccess.AddSql(" ORDER BY ViaDescA");

			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Same filters as getComboTipoViasAUES, but shown and sorted by ViaDescEspa.
		/// </summary>
		async public Task<DataTable> getComboTipoVias(bool Activo, bool Defecto, bool Comun)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT ViaCode AS _KEY, " + sqlFormatter.SqlIdiomaField("ViaDescEspa") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("ViaDescEspa", "ViaDescEspa") + "");
			dbaccess.AddSql(" FROM ViasTipos");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Activo == true )
				dbaccess.AddSql("   AND ViaActivo=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND ViaDepoDefecto=1");
			if ( Comun == true )
				dbaccess.AddSql("   AND ViaMasterId IS NULL");
			dbaccess.AddSql(" ORDER BY ViaDescEspa");

			return await dbaccess.SqlSelectDTAsync();
		}

		/// <summary>
		/// Activo adds TarEDsbl=1. A non-empty PerId keeps that permit's tariffs, plus those with
		/// PerId Guid.Empty when ActivoSoloConPrivilegios is true. TipId is always filtered, even
		/// when it is Guid.Empty. Unless TarifaCliente is true, client tariffs (TarCliente = 1 or
		/// other non-zero values) are left out.
		/// </summary>
		async public Task<DataTable> getComboTarifas(bool Activo, bool Defecto, Guid PerId, Guid TipId, bool TarifaCliente = false, bool ActivoSoloConPrivilegios = true)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT TarId AS _KEY, " + sqlFormatter.SqlIdiomaField("TarEDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("TarEDesc", "TarEDesc") + ", TipId");
			dbaccess.AddSql(" FROM Tarifas");
			dbaccess.AddSql(" WHERE 1=1");
			if ( Activo == true )
				dbaccess.AddSql("   AND TarEDsbl=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND TarDefecto=1");

			if ( PerId != Guid.Empty )
				dbaccess.AddSql("   AND (PerId=" + sqlFormatter.ToSql(PerId) + ((ActivoSoloConPrivilegios == true )?" OR PerId=" + sqlFormatter.ToSql(Guid.Empty) +")":")"));

			dbaccess.AddSql("   AND TipId=" + sqlFormatter.ToSql(TipId));
			if ( TarifaCliente == false )
			dbaccess.AddSql("   AND TarCliente=0");

			dbaccess.AddSql(" ORDER BY TarEDesc");

			return await dbaccess.SqlSelectDTAsync();
		}	
		/// <summary>
		/// Filters by the tariff's own CliId only when CliId is not Guid.Empty. The other flags
		/// work as in the overload above.
		/// </summary>
		async public Task<DataTable> getComboTarifas(bool Activo, bool Defecto, Guid CliId, bool TarifaCliente = false)
		{
			IDbAccess dbaccess = NewAccess();
			
			dbaccess.AddSql("SELECT TarId AS _KEY, " + sqlFormatter.SqlIdiomaField("TarEDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("TarEDesc", "TarEDesc") + "");
			dbaccess.AddSql(" FROM Tarifas");
			dbaccess.AddSql(" WHERE 1=1");
			if ( CliId != Guid.Empty )
				dbaccess.AddSql("   AND CliId=" + sqlFormatter.ToSql(CliId));
			if ( Activo == true )
				dbaccess.AddSql("   AND TarEDsbl=1");
			if ( Defecto == true )
				dbaccess.AddSql("   AND TarDefecto=1");

			if ( TarifaCliente == false )
				dbaccess.AddSql("   AND TarCliente=0");

			dbaccess.AddSql(" ORDER BY TarEDesc");
			
			return await dbaccess.SqlSelectDTAsync();
		}	
		/// <summary>
		/// Active restrictions of one tariff, optionally only default ones, in TRsOrden order.
		/// </summary>
		async public Task<DataTable> getComboTarifaOpciones(bool Defecto, Guid TarId)
		{
			IDbAccess dbaccess = NewAccess();

			dbaccess.AddSql("SELECT TRsId AS _KEY, " + sqlFormatter.SqlIdiomaField("TRsDesc") + " AS _VALUE, " + sqlFormatter.SqlIdiomaFieldAs("TRsDesc", "TRsDesc") + "");
			dbaccess.AddSql(" FROM TarifasRestricciones");
			dbaccess.AddSql(" WHERE TRsActivo = 1 AND TRsTarId=ģ1ĥ");
			if ( Defecto == true )
				dbaccess.AddSql("   AND TRsDepoDefecto=1");
			dbaccess.AddSql(" ORDER BY TRsOrden");
			dbaccess.FormatSql(sqlFormatter.ToSql(TarId)); //Guid
			return await dbaccess.SqlSelectDTAsync();
		}	
	}
}
