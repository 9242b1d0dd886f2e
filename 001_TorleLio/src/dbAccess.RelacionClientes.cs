/*
 * Reads and updates client relation rows (RelacionClientes) against relation terms
 * (RelacionesTerminos), groupings (RelacionAgrupaciones) and clients. Each method takes a fresh
 * accessor from GetAccess(false), appends SQL text with AddSql, fills {n} placeholders through
 * FormatSql with sqlFormatter.ToSql values, and then runs it. Several methods run more than one
 * statement on the same accessor, one after another. Each async method first awaits Task.Yield, so
 * the caller gets control back before the database work runs; many then just call their NoAsync
 * twin. GetProxPruebaCliente walks an ordered term table with FindRowAfter, FindRowById and
 * ToProxPrueba to pick the client's next test term.
 */
using System;
using System.Data;
using System.Text;
using Dal;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Globalization;

namespace TorleLio {
    public partial class dbAccess {
        /// <summary>
        /// Returns the highest ReCOrden for grouping ReAId; ISNULL turns the no-rows case into 0.
        /// The (int) unboxing needs the returned value to be a boxed int.
        /// </summary>
        public async Task<int> MaxOrdenRelacionClientes(Guid ReAId) {
            await Task.Yield();
            IDbAccess Acceso = GetAccess(false);
            Acceso.AddSql("SELECT ISNULL(MAX(ReCOrden),0) AS Orden");
            Acceso.AddSql("FROM RelacionClientes");
            Acceso.AddSql("WHERE ReAId = {0}");
            Acceso.FormatSql(sqlFormatter.ToSql(ReAId));
            object RetVal = Acceso.SqlOneField();
            return (int)RetVal;
        }

        /// <summary>
        /// Builds an UPDATE of the RelacionClientes row with this ReCId from the added parameters.
        /// ReECode is always set, while the current local time goes into the test and auxiliary
        /// execution date columns only when Pru or PruAux is true. The result of SqlUpdate is
        /// returned as is.
        /// </summary>
        public async Task<int> SetRelacionClientesEstados(Guid ReCId, bool Pru, bool PruAux, int ReECode) {
            await Task.Yield();
            IDbAccess Acceso = GetAccess(false);
            if(Pru) Acceso.AddParam("ReCFecEjecPru",DateTime.Now);
            if (PruAux) Acceso.AddParam("ReCFecEjecPruAux", DateTime.Now);
            Acceso.AddParam("ReECode", ReECode);
            return Acceso.SqlUpdate("RelacionClientes", "ReCId = " + sqlFormatter.ToSql(ReCId));
        }

        /// <summary>
        /// Increments ReRCode, ReCOrden and ReHOrden by one in a single statement for the row with
        /// ReCId; for example, ReRCode 1 becomes 2. The result of SqlExecute is passed through.
        /// </summary>
        public async Task<int> ChangeRelacionClientesRva(Guid ReCId) {
            await Task.Yield();
            IDbAccess Acceso = GetAccess(false);
            Acceso.AddSql("UPDATE RelacionClientes");
            Acceso.AddSql("SET ReRCode = ReRCode+1, ReCOrden = RelacionClientes.ReCOrden + 1, RelacionClientes.ReHOrden = RelacionClientes.ReHOrden + 1");
            Acceso.AddSql("WHERE ReCId = {0}");

            Acceso.FormatSql(sqlFormatter.ToSql(ReCId));

            return Acceso.SqlExecute();
        }


        /// <summary>
        /// Reads the client's PTiCode. Returns -1 when the field comes back null or is not a boxed
        /// int, for example DBNull from a NULL column, so the cast below only runs on a real int.
        /// </summary>
        public int GetPTiCodeClienteNoAsync(Guid CliId) {
            IDbAccess Acceso = GetAccess(false);
            Acceso.AddSql("SELECT PTiCode");
            Acceso.AddSql("FROM Clientes");
            Acceso.AddSql("WHERE CliId = {0}");

            Acceso.FormatSql(sqlFormatter.ToSql(CliId));

            object RetVal = Acceso.SqlOneField();
            if (RetVal == null) return -1;
            if (RetVal.GetType() != typeof(int)) return -1;
            return (int)RetVal;
        }

        /// <summary>
        /// Async wrapper with the same -1 rule.
        /// </summary>
        public async Task<int> GetPTiCodeCliente(Guid CliId) {
            await Task.Yield();
            return GetPTiCodeClienteNoAsync(CliId);
        }

        /// <summary>
        /// Runs two queries on one accessor. The first reads the grouping ReAId and its two limit
        /// flags for term ReTId. The second lists the active clients of that grouping whose
        /// domiciliation DtoId equals ReTId and that have no FacId or DesId, with test states and
        /// dates defaulted.
        /// </summary>
        public DataTable GetRelaciones_EnClientesNoAsync(Guid ReTId, Guid CliId) {
            IDbAccess Acceso = GetAccess(false);
            Acceso.AddSql("SELECT RA.ReAId, RA.ReALimPrf, RA.ReALimPrfAux FROM RelacionesTerminos AS RE1");
            Acceso.AddSql("INNER JOIN RelacionesTerminos AS RE2 ON RE2.ReAId = RE1.ReAId");
            Acceso.AddSql("INNER JOIN RelacionAgrupaciones AS RA ON RA.ReAId = RE1.ReAId");
            Acceso.AddSql("WHERE RE1.ReTId = {0}");
            Acceso.FormatSql(sqlFormatter.ToSql(ReTId), sqlFormatter.ToSql(CliId));
            // Only the first row is used; an empty result makes Rows[0] throw.
            DataRow drRel = Acceso.SqlSelectDT().Rows[0];



            // Comprobar desbalance

            bool ReDesbalance = (bool)drRel["ReALimPrf"] && !(bool)drRel["ReALimPrfAux"];

            // COALESCE replaces missing test states with 1 and missing execution dates with a
            // fixed literal date, so these columns come back without NULLs.
            Acceso.AddSql("SELECT CliId, COALESCE(ReCEstadoPru,1) AS ReCEstadoPru, COALESCE(ReCEstadoPruAux,1) AS ReCEstadoPruAux, COALESCE(ReCFecEjecPru,'24/10/1974') AS ReCFecEjecPru, COALESCE(ReCFecEjecPruAux,'24/10/1974') AS ReCFecEjecPruAux,");
            // Orden counts the client's domiciliations whose DtoId is any term of grouping {1}.
            // Hay is the DtoId only when it equals ReTId ({0}). Otro takes one such term through
            // Top 1.
            Acceso.AddSql("(Select count(*) from ClientesDomiciliacion AS CD where CD.CliId = Clientes.CliId AND DtoId IN (SELECT RE1.ReTId FROM RelacionesTerminos AS RE1 WHERE RE1.ReAId = {1})) as Orden,");
            Acceso.AddSql("(Select CD.DtoId from ClientesDomiciliacion AS CD where CD.CliId = Clientes.CliId AND DtoId = {0} ) as Hay,");
            Acceso.AddSql("(Select Top 1 CD.DtoId from ClientesDomiciliacion AS CD where CD.CliId = Clientes.CliId AND DtoId IN (SELECT RE1.ReTId FROM RelacionesTerminos AS RE1 WHERE RE1.ReAId = {1})) as Otro");
            // The ReDesbalanceados column exists only when ReALimPrf is true and ReALimPrfAux is
            // false. It is 0 for an even ReRCode and 1 otherwise, so ReRCode 3 gives 1, and a
            // missing relation (NULL ReRCode) also falls to ELSE 1.
            if (ReDesbalance) Acceso.AddSql(", ReDesbalanceados =  CASE WHEN R.ReRCode % 2 = 0 THEN 0 ELSE 1 END");
            Acceso.AddSql("FROM Clientes ");
            Acceso.AddSql("INNER JOIN ClientesDomiciliacion AS CD ON CD.CliId = Clientes.CliId");
            Acceso.AddSql("INNER JOIN RelacionesTerminos AS RE ON RE.ReTId = CD.DtoId");
            // The outer join keeps clients that have no RelacionClientes row for this term; their
            // R columns come back NULL.
            Acceso.AddSql("LEFT OUTER JOIN RelacionClientes AS R ON R.ReCId = Clientes.CliId AND R.ReTId = {0}");
            Acceso.AddSql("WHERE RE.ReAId = {1} AND Clientes.Activo = 1 AND CD.DtoId = {0} and  CD.FacId is NULL AND CD.DesId is NULL");
            // GROUP BY folds the rows that the joins repeat for the same client and relation
            // values.
            Acceso.AddSql("group by CliId, COALESCE(ReCFecEjecPru,'24/10/1974'), COALESCE(ReCFecEjecPruAux,'24/10/1974'), CD.CliId, RE.ReAId, R.ReRCode, ReCOrden");

            // {0} is the term being processed and {1} is the grouping read by the first query.
            Acceso.FormatSql(sqlFormatter.ToSql(ReTId), sqlFormatter.ToSql(drRel["ReAId"]));

            return Acceso.SqlSelectDT();

        }

        public async Task<DataTable> GetRelaciones_EnClientes(Guid ReTId, Guid CliId) {
            await Task.Yield();
            return GetRelaciones_EnClientesNoAsync(ReTId, CliId);
        }

        public async Task<ResultadoRelaciones_ConvocatoriasDGT> GetRelaciones_ConvocatoriasDGT(Guid CliId, Guid ReTId, DataRow dr) {
            await Task.Yield();
            return GetRelaciones_ConvocatoriasDGTNoAsync(CliId, ReTId, dr);
        }

        /// <summary>
        /// Fills counters on the caller's row dr from the client's newest active relation and
        /// returns a result whose Mensaje may carry a warning line. dr must already have the
        /// columns DCVigente, PClts, Saldado, Autorizado and Dosier.
        /// </summary>
        public ResultadoRelaciones_ConvocatoriasDGT GetRelaciones_ConvocatoriasDGTNoAsync(Guid CliId, Guid ReTId, DataRow dr) {
            try {
                ResultadoRelaciones_ConvocatoriasDGT RetVal = new ResultadoRelaciones_ConvocatoriasDGT();
                IDbAccess Acceso = GetAccess(false);
                Acceso.AddSql("SELECT DCVigente, Dosier, RelacionClientes.ReTId, PClts, Saldado, Autorizado, PrfBalance, PrfBlqModBalance");
                Acceso.AddSql("FROM RelacionClientes");
                Acceso.AddSql("INNER JOIN RelacionesTerminos ON RelacionClientes.ReTId = RelacionesTerminos.ReTId AND RelacionesTerminos.Activo = 1");
                Acceso.AddSql("LEFT OUTER JOIN Terminos ON Terminos.TrmId = RelacionesTerminos.TrmId");
                Acceso.AddSql("INNER JOIN RelacionAgrupaciones ON Terminos.ReAId = RelacionAgrupaciones.ReAId");
                Acceso.AddSql("WHERE  (CliId = {0})");
                Acceso.AddSql("ORDER BY RelacionesTerminos.ReTRevFecha DESC");
                Acceso.FormatSql(sqlFormatter.ToSql(CliId));

                DataTable RelC = Acceso.SqlSelectDT();
                // The defaults are written before the empty check, so a client with no relation
                // leaves dr with DCVigente SI and 1 in every counter.
                dr["DCVigente"] = "SI";
                dr["PClts"] = 1;
                dr["Saldado"] = 1;
                dr["Autorizado"] = 1;
                dr["Dosier"] = 1;

                if (RelC.Rows.Count == 0) return RetVal;
                // Only the newest relation is used, because the query is ordered by ReTRevFecha
                // DESC.
                DataRow drRel = RelC.Rows[0];
                // NULL PClts and Saldado are replaced by 1 in the fetched row, so the (int) casts
                // below do not hit DBNull.
                if (drRel["PClts"] == DBNull.Value) drRel["PClts"] = 1;
                if (drRel["Saldado"] == DBNull.Value) drRel["Saldado"] = 1;
                // Igual tells whether that newest relation belongs to the term now being
                // processed.
                bool Igual = ReTId == (Guid)drRel["ReTId"];


                dr["DCVigente"] = Igual ? "SI" : "NO";
                dr["PClts"] = drRel["PClts"];

                // Saldado rolls over past 2. For example, a stored Saldado of 2 with the same term
                // gives 3, so PClts becomes stored PClts + 1, Saldado resets to 1 and DCVigente
                // returns to SI. With a different term, Saldado stays at 2 and nothing rolls.
                dr["Saldado"] = Igual ? (int)drRel["Saldado"] + 1 : (int)drRel["Saldado"];
                if ((int)dr["Saldado"] > 2) {
                    dr["PClts"] = (int)drRel["PClts"] + 1;
                    dr["Saldado"] = 1;
                    dr["DCVigente"] = "SI";
                }

                // Autorizado and Dosier advance by one only for the same term and only when a
                // stored value exists; otherwise they keep the default 1.
                if (Igual) {
                    if (drRel["Autorizado"] != DBNull.Value) dr["Autorizado"] = (int)drRel["Autorizado"] + 1;
                    if (drRel["Dosier"] != DBNull.Value) dr["Dosier"] = (int)drRel["Dosier"] + 1;
                }
                // When both PrfBalance and PrfBlqModBalance are NULL or 3, every increment is
                // undone. dr takes the stored values back, including DBNull for Autorizado or
                // Dosier, DCVigente becomes NO, and a warning line is appended to Mensaje.
                if (drRel["PrfBalance"] == DBNull.Value || (int)drRel["PrfBalance"] == 3) {
                    if (drRel["PrfBlqModBalance"] == DBNull.Value || (int)drRel["PrfBlqModBalance"] == 3) {
                        dr["DCVigente"] = "NO";
                        dr["PClts"] = drRel["PClts"];
                        dr["Saldado"] = drRel["Saldado"];
                        dr["Autorizado"] = drRel["Autorizado"];
                        dr["Dosier"] = drRel["Dosier"];
                        RetVal.Mensaje += "Este cliente no tiene firmado el contrato de balance." + Environment.NewLine;
                    }
                }
                return RetVal;
            } catch (Exception E) {
                // Any failure is handed to ExcepcionesDespachador.Despacha and then surfaces as a
                // new exception with an empty message, without the original as inner exception.
                ExcepcionesDespachador.Despacha(E); throw new Exception(string.Empty); 
            }

        }
        public async Task<DataTable> GetRelaciones_PermisosDGT(Guid CliId) {
            await Task.Yield();
            return GetRelaciones_PermisosDGTNoAsync(CliId);
        }

        /// <summary>
        /// Reads the client's counters and grouping data through the relation stored in
        /// Clientes.RelacionDGT. The outer joins keep the client row even when that relation, its
        /// term or its grouping is missing, leaving those columns NULL.
        /// </summary>
        public DataTable GetRelaciones_PermisosDGTNoAsync(Guid CliId) {
            IDbAccess Acceso = GetAccess(false);
            Acceso.AddSql("SELECT PClts, Reingresos, CAC, CDC");
            Acceso.AddSql(", Volumen, Autorizado");
            Acceso.AddSql(", Dosier, Saldado");
            Acceso.AddSql(", Rvas");
            Acceso.AddSql("FROM Clientes");
            Acceso.AddSql("LEFT OUTER JOIN RelacionesTerminos ON Clientes.RelacionDGT = RelacionesTerminos.ReTId");
            Acceso.AddSql("LEFT OUTER JOIN Terminos ON RelacionesTerminos.TrmId = Terminos.TrmId");
            Acceso.AddSql("LEFT OUTER JOIN RelacionAgrupaciones ON Terminos.ReAId = RelacionAgrupaciones.ReAId");
            Acceso.AddSql("WHERE CliId = {0}");
            Acceso.FormatSql(sqlFormatter.ToSql(CliId));
            return Acceso.SqlSelectDT();
        }

        /// <summary>
        /// Builds a SET clause and a counter for SetCargosAuto from the processed row dr and the
        /// term row drRet. Only when drRet.ReRCode is 1 to 3 (CambioRel) does it read the client's
        /// stored relation for dr's term; otherwise it passes the bare SET text and a counter of 1.
        /// Returns false without calling SetCargosAuto when that stored relation has NULL or 3 in
        /// both PrfBalance and PrfBlqModBalance.
        /// </summary>
        public bool SetRelacion_Cargos(DataRow dr, DataRow drRet, bool SecSaldAut, Guid SecId, Guid UsuId) {

            IDbAccess Acceso = GetAccess(false);
            Guid CliId = (Guid)dr["CliId"];
            Boolean CambioRel = (int)drRet["ReRCode"] >= 1 && (int)drRet["ReRCode"] <= 3;
            StringBuilder strValores = new StringBuilder("SET");
            // Both counters start at 1; the larger of the two is what gets passed on.
            int PClts = 1;
            int TPClts = 1;

            if (CambioRel) {
                Acceso.AddSql("SELECT * FROM RelacionClientes WHERE CliId = {0} AND ReTId = {1}");
                Acceso.FormatSql(sqlFormatter.ToSql(CliId), sqlFormatter.ToSql((Guid)dr["ReTId"]));
                DataTable tbAC = Acceso.SqlSelectDT();
                DataRow drPClts = null;
                if (tbAC.Rows.Count > 0) drPClts = tbAC.Rows[0];

                if (drPClts != null) {
                    // The stored counters are used only when drRet's term equals the stored row's
                    // term; a different term leaves both counters at 1.
                    if ((Guid)drRet["ReTId"] == (Guid)drPClts["ReTId"]) {
                        if (drPClts["PrfBalance"] == DBNull.Value || (int)drPClts["PrfBalance"] == 3) {
                            if (drPClts["PrfBlqModBalance"] == DBNull.Value || (int)drPClts["PrfBlqModBalance"] == 3) {
                                return false;
                            }
                        }
                        // Each counter is one past its stored value. For example, stored
                        // Autorizado 2 and Dosier 4 give PClts 3 and TPClts 5, so 5 is passed on.
                        if (drPClts["Autorizado"] != DBNull.Value) PClts = (int)drPClts["Autorizado"] + 1;
                        if (drPClts["Dosier"] != DBNull.Value) TPClts = (int)drPClts["Dosier"] + 1;

                        if (dr["PrfBalance"] != DBNull.Value && dr["PrfBalance"] != DBNull.Value) {
                            PClts = Math.Max(PClts, TPClts);
                        }

                        if (dr["PrfBalance"] == DBNull.Value && dr["PrfBalance"] != DBNull.Value) {
                            PClts = TPClts;
                        }

                    }
                }
                else {
                    // With no stored relation for this term, Saldado = 1 is added to the SET text.
                    sqlFormatter.Concatena(ref strValores, "Saldado = 1", ",", true, string.Empty);
                }

                // Rvas grows by 2 for ReRCode 1 and by 3 for ReRCode 2 or 3.
                int Rvas = (int)drRet["ReRCode"];
                if (Rvas == 1) {
                    sqlFormatter.Concatena(ref strValores, "Rvas=Rvas + 2", ",", true, string.Empty);
                }

                if (Rvas == 2) {
                    sqlFormatter.Concatena(ref strValores, "Rvas=Rvas + 3", ",", true, string.Empty);
                }

                if (Rvas == 3) {
                    sqlFormatter.Concatena(ref strValores, "Rvas=Rvas + 3", ",", true, string.Empty);
                }

                // Volumen = 0 is added whatever DCVigente holds.
                sqlFormatter.Concatena(ref strValores, dr["DCVigente"].ToString() == "SI" ? "Volumen = 0" : "Volumen = 0", ",", true, string.Empty);
                // Reingresos = 0 is added only when DCVigente is SI and PClts is above 1;
                // otherwise an empty string goes to Concatena.
                sqlFormatter.Concatena(ref strValores, dr["DCVigente"].ToString() == "SI" && (int)dr["PClts"]>1 ? "Reingresos = 0" : string.Empty, ",", true, string.Empty);
            }

            // Without CambioRel both counters are 1, so 1 is passed.
            return SetCargosAuto(CliId, strValores.ToString(), (Guid)dr["ReTId"], SecSaldAut, SecId, UsuId, Math.Max(PClts, TPClts));
        }

        /// <summary>
        /// Decides the client's next test term. dtUltRel holds the client's relation rows for its
        /// PTiCode, dtRels holds its relations on active terms, and for PTiCode 1 dr holds the
        /// check flags of the DGT relation. Returns null when the PTiCode lookup throws or dtUltRel
        /// is empty; otherwise it returns a ProxPruebaCliente from ToProxPrueba, where Finalizado
        /// marks that no next term remains.
        /// </summary>
        public ProxPruebaCliente GetProxPruebaCliente(Guid CliId) {
            IDbAccess Acceso = GetAccess(false);

            int PTiCode;
            // Only a thrown exception ends the method here; a -1 PTiCode is used as is in the
            // filter below.
            try {
                PTiCode = GetPTiCodeClienteNoAsync(CliId);
            }
            catch {
                return null;
            }
                
            // ReTId must stay the first column, because FindRowById, FindRowAfter and ToProxPrueba
            // read it by position as dr[0].
            Acceso.AddSql("SELECT ReTId, ReRCode, PrfBalance, PrfBlqModBalance");
            Acceso.AddSql("FROM Clientes INNER JOIN RelacionClientes ON Clientes.CliId = RelacionClientes.ReCId");
            // PTiCode is an int, so it is appended directly instead of going through FormatSql.
            Acceso.AddSql("WHERE PTiCode = " + PTiCode.ToString());
            Acceso.AddSql("AND Clientes.CliId = {0}");
            Acceso.FormatSql(sqlFormatter.ToSql(CliId));
            DataTable dtUltRel = Acceso.SqlSelectDT();

            if (dtUltRel.Rows.Count == 0) return null;
            DataRow dr = null;

            // Only PTiCode 1 loads dr with the ReRChk flags; for any other code dr stays null and
            // the flag checks below are skipped. Rows[0] throws if the client row is missing.
            if(PTiCode == 1) {
                Acceso.AddSql("SELECT PClts, Reingresos, CAC, CDC");
                Acceso.AddSql(", RelacionesTerminos.ReTId, ReRCode, Saldado, Rvas");
                Acceso.AddSql(", Volumen, Dosier, Autorizado");
                Acceso.AddSql(", ReRChk8130, ReRChk8140, ReRChk8205, ReRChk8150");
                Acceso.AddSql("FROM Clientes");
                Acceso.AddSql("LEFT OUTER JOIN RelacionesTerminos ON Clientes.RelacionDGT = RelacionesTerminos.ReTId");
                Acceso.AddSql("LEFT OUTER JOIN Terminos ON RelacionesTerminos.TrmId = Terminos.TrmId");
                Acceso.AddSql("LEFT OUTER JOIN RelacionAgrupaciones ON Terminos.ReAId = RelacionAgrupaciones.ReAId");
                Acceso.AddSql("WHERE CliId = {0}");
                Acceso.FormatSql(sqlFormatter.ToSql(CliId));
                dr = Acceso.SqlSelectDT().Rows[0];

            }


            // Relaciones del cliente

            Acceso.AddSql("SELECT RelacionClientes.ReTId, RelacionClientes.ReAId, RelacionClientes.ReRCode, PrfBalance, PrfBlqModBalance, CAC, CDC");
            Acceso.AddSql("FROM RelacionClientes");
            Acceso.AddSql("INNER JOIN RelacionesTerminos ON RelacionClientes.ReTId = RelacionesTerminos.ReTId AND RelacionesTerminos.Activo = 1"); 
            Acceso.AddSql("LEFT OUTER JOIN Terminos ON Terminos.TrmId = RelacionesTerminos.TrmId");
            Acceso.AddSql("LEFT OUTER JOIN RelacionAgrupaciones ON Terminos.ReAId = RelacionAgrupaciones.ReAId");
            Acceso.AddSql("WHERE CliId = {0}");
            Acceso.FormatSql(sqlFormatter.ToSql(CliId));
            // The last row of dtRels, in the order the query returns them, is treated as the
            // latest relation.
            DataTable dtRels = Acceso.SqlSelectDT();

            // Si no tiene relaciones, aprobadas o no
            if (dtRels.Rows.Count == 0) {
                // With no relations, a PTiCode 1 client starts at the term tied to the first flag
                // that is set, in this order: 8130 or 8140, then 8205, then 8150. Select(...)[0]
                // throws if dtUltRel lacks that term.
                if (dr != null) {
                    if ((bool)dr["ReRChk8130"] || (bool)dr["ReRChk8140"])
                        return ToProxPrueba(dtUltRel.Select("ReTId = '" + Constantes.CTE_GUID_RLX_PRF + "'")[0]);
                    if ((bool)dr["ReRChk8205"])
                        return ToProxPrueba(dtUltRel.Select("ReTId = '" + Constantes.CTE_GUID_AUX_PLUS + "'")[0]);
                    if ((bool)dr["ReRChk8150"])
                        return ToProxPrueba(dtUltRel.Select("ReTId = '" + Constantes.CTE_GUID_EMB_INF + "'")[0]);
                }
                // Without a set flag, or for other codes, the first row of dtUltRel is the
                // starting term.
                return ToProxPrueba(dtUltRel.Rows[0]);
            }

            // Siguiente
            DataRow drLast = dtRels.Rows[dtRels.Rows.Count - 1];
            // When the latest relation has NULL or 1 in both balance columns, the client moves to
            // the next term in dtUltRel. Otherwise the same term is returned again through
            // FindRowById.
            if (drLast["PrfBalance"] == DBNull.Value || (int)drLast["PrfBalance"] == 1) {
                if (drLast["PrfBlqModBalance"] == DBNull.Value || (int)drLast["PrfBlqModBalance"] == 1) {
                    if (dr == null)
                        return ToProxPrueba(FindRowAfter(dtUltRel, (Guid)drLast["ReTId"]));
                    DataRow drNext = FindRowAfter(dtUltRel, (Guid)drLast["ReTId"]);
                    // A next term with ReRCode 2 is skipped when flag 8205 is off, and one with
                    // ReRCode 3 when 8150 is off, each time by one row; ReRCode 0 ends the
                    // sequence as Finalizado. For example, with rows A(1), B(2), C(3), D(1), last
                    // relation A and both flags off, B moves to C, C moves to D, and D is
                    // returned.
                    if (drNext != null && (int)drNext["ReRCode"] == 2 && (bool)dr["ReRChk8205"] == false)
                        drNext = FindRowAfter(dtUltRel, (Guid)drNext[0]);
                    if (drNext != null && (int)drNext["ReRCode"] == 3 && (bool)dr["ReRChk8150"] == false)
                        drNext = FindRowAfter(dtUltRel, (Guid)drNext[0]);
                    if (drNext != null && (int)drNext["ReRCode"] == 0)
                        return ToProxPrueba(null);
                    return ToProxPrueba(drNext);
                }
            }

            return ToProxPrueba(FindRowById(dtUltRel, (Guid)drLast["ReTId"]));
        }

        /// <summary>
        /// A null row gives a result with only Finalizado set. Estado and EstadoAux are true when
        /// the balance column holds a value whose text is not empty, so DBNull gives false.
        /// </summary>
        ProxPruebaCliente ToProxPrueba(DataRow dr) {
            if (dr == null)
                return new ProxPruebaCliente() { Finalizado = true };
            else
                return new ProxPruebaCliente() { ReTId = (Guid)dr[0], ReRCode = (int)dr["ReRCode"], Estado = dr["PrfBalance"].ToString() != string.Empty, EstadoAux = dr["PrfBlqModBalance"].ToString() != string.Empty };

        }

        /// <summary>
        /// Linear search on the first column; returns null when no row matches.
        /// </summary>
        DataRow FindRowById(DataTable dt, Guid Id) {
            foreach (DataRow dr in dt.Rows) {
                if ((Guid)dr[0] == Id)
                    return dr;
            }
            return null;
        }

        /// <summary>
        /// Returns the row right after the first row whose first column equals Id. For rows A, B,
        /// C, Id B gives C, while Id C, or an Id that is absent, gives null.
        /// </summary>
        DataRow FindRowAfter(DataTable dt, Guid Id) {
            bool SiguienteEs = false;
            foreach (DataRow dr in dt.Rows) {
                if (SiguienteEs)
                    return dr;
                if ((Guid)dr[0] == Id)
                    SiguienteEs = true;
            }
            return null;
        }

        /// <summary>
        /// Lists client relations valid at Fecha with display columns. The newest term of JptId
        /// valid at Fecha (drTDefecto) is the reference for the R join that sets the balance flags.
        /// A non-empty JptId or SecId narrows the result; when both are empty, the user name
        /// columns are added.
        /// </summary>
        public async Task<DataTable> GetRelacionClientesFecha(DateTime Fecha, Guid JptId, Guid SecId) {
            await Task.Yield();
            IDbAccess Acceso = GetAccess(false);

            // Obtener el termino activo
            Acceso.AddSql("select TOP 1 * from RelacionesTerminos where ReTRevFecha <= " + sqlFormatter.ToSql(Fecha) + " and ReTCadFecha > " + sqlFormatter.ToSql(Fecha) + "and JptId = " + sqlFormatter.ToSql(JptId));
            Acceso.AddSql("order by ReTRevFecha desc, ReTCadFecha desc");
            DataRow drTDefecto = Acceso.SqlSelectDT().Rows[0];

            string stGET2 = "SELECT RelacionClientes.*, CargCAC, CargCDC, OfeSaldado";
            // For PTiCode 1, a relation whose term has ReARecId = 2 takes its flag from
            // R.PrfBalance and any other from R.PrfBlqModBalance; other clients use R.PrfBalance.
            // The result is a BIT that is 1 when the reference relation holds a value.
            stGET2 += ", PrfBalance = CASE WHEN Clientes.PTiCode = 1 THEN CAST(CASE WHEN RelacionClientes.ReTId IN (SELECT ReTId FROM RelacionesTerminos WHERE ReARecId = 2) THEN CASE WHEN R.PrfBalance IS NULL THEN 0 ELSE 1 END ELSE CASE WHEN R.PrfBlqModBalance IS NULL THEN 0 ELSE 1 END END AS BIT) ELSE CAST(CASE WHEN R.PrfBalance IS NULL THEN 0 ELSE 1 END AS BIT) END ";
            // Every branch of this flag reads R.PrfBlqModBalance.
            stGET2 += ", PrfBlqModBalance = CASE WHEN Clientes.PTiCode = 1 THEN CAST(CASE WHEN RelacionClientes.ReTId IN (SELECT ReTId FROM RelacionesTerminos WHERE ReARecId = 2) THEN CASE WHEN R.PrfBlqModBalance IS NULL THEN 0 ELSE 1 END ELSE CASE WHEN R.PrfBlqModBalance IS NULL THEN 0 ELSE 1 END END AS BIT) ELSE CAST(CASE WHEN R.PrfBlqModBalance IS NULL THEN 0 ELSE 1 END AS BIT) END";
            // A non-NULL TDGT switches the row to the DGT presentation: PTiCode 3, the REL. DGT
            // label, and ReTDesc2 as the name.
            stGET2 += ", CliCodigo, CASE WHEN TDGT IS NULL THEN Clientes.PTiCode ELSE 3 END AS PTiCode";
            stGET2 += ", CASE WHEN TDGT IS NULL THEN PTiDescripcion ELSE 'REL. DGT' END AS PTiDescripcion";
            stGET2 += ", CASE WHEN TDGT IS NULL THEN JptNombre ELSE ReTDesc2 END AS JptNombre";
            stGET2 += ", COALESCE(TDGT,ReTCodExt,ReTDesc1) AS ReTDesc";
            stGET2 += ", 1 As Activo";
            if (JptId == Guid.Empty && SecId == Guid.Empty) stGET2 += " ,UsuNombreNick, UsuNombre";
            stGET2 += " FROM RelacionClientes";
            stGET2 += " INNER JOIN Clientes ON RelacionClientes.ReAId = Clientes.ReAId AND RelacionClientes.ReCId = Clientes.CliId";
            stGET2 += " INNER JOIN RelacionesTerminos ON RelacionesTerminos.ReTId = RelacionClientes.ReTId AND RelacionesTerminos.Activo = 1";
            // The term must be active and contain Fecha in its window; BETWEEN includes both ends.
            stGET2 += " AND " + sqlFormatter.ToSql(Fecha) + " BETWEEN ReTRevFecha AND ReTCadFecha";
            stGET2 += " LEFT OUTER JOIN Terminos ON Terminos.TrmId = RelacionesTerminos.TrmId";
            stGET2 += " INNER JOIN RelacionAgrupaciones ON Terminos.ReAId = RelacionAgrupaciones.ReAId AND RelacionClientes.ReAId = RelacionAgrupaciones.ReAId ";
            stGET2 += " INNER JOIN  ProvsTiendasRelacAgrupac ON RelacionAgrupaciones.JptId = ProvsTiendasRelacAgrupac.JptId";
            stGET2 += " LEFT OUTER JOIN RelacionClientes AS R ON Clientes.CliId = R.ReCId AND R.ReTId = " + sqlFormatter.ToSql(drTDefecto["ReTId"]);
            stGET2 += " LEFT OUTER JOIN";
            stGET2 += " (SELECT * FROM Cargos) AS C ON C.CliId = RelacionClientes.ReCId AND C.JPtId = Clientes.JPtId ";
            stGET2 += " left Outer Join OfertasCliente as OC on RelacionClientes.ReOId = OC.OfeId";
            stGET2 += " LEFT OUTER JOIN Usuarios ON RelacionClientes.UsuId = Usuarios.UsuId";
            // A row passes only when this correlated count of distinct ReTRefMat values is exactly
            // 1 and TipoDGT is 9.
            stGET2 += " where (SELECT COUNT(DISTINCT ReTRefMat)";
            stGET2 += " FROM  dbo.RelacionesTerminos AS RE1";
            stGET2 += " WHERE (ReTId = RelacionClientes.ReTId) OR";
            stGET2 += " (ReTRefMat = RelacionesTerminos.ReTRefMat AND RelacionesTerminos.ReTRevFecha >=  (SELECT ReTRevFecha FROM RelacionesTerminos AS RE1 WHERE (ReTId = RelacionClientes.ReTId)))) = 1";
            stGET2 += " and TipoDGT = 9";

            // With a SecId, rows of that section or of JptId pass; a non-empty JptId then also
            // restricts the rows to that store grouping, joined with AND.
            if (SecId != Guid.Empty) {
                stGET2 += " and (SecId = " + sqlFormatter.ToSql(SecId) + " or JptId = " + sqlFormatter.ToSql(JptId) + ")";
            }

            if (JptId != Guid.Empty) {
                stGET2 += " and ProvsTiendasRelacAgrupac.JptId  = " + sqlFormatter.ToSql(JptId);
            }

            Acceso.AddSql(stGET2);

            return Acceso.SqlSelectDT();
        }
        public async Task<DataTable> GetRelacionClientes(Guid ReTId, Guid ReAIdSelected, List<string> ReAIds = null) {
            await Task.Yield();
            return GetRelacionClientesNoAsync(ReTId, ReAIdSelected, ReAIds);
        }

        public DataTable GetRelacionClientesNoAsync(Guid ReTId, Guid ReAIdSelected, List<string> ReAIds = null) {
            try {
                IDbAccess Acceso = GetAccess(false);

                Acceso.AddSql("select ReAId, ReTId");
                Acceso.AddSql("from RelacionesTerminos where ReTId = {0}");
                Acceso.AddSql("and ReTRevFecha <= getdate() and ReTCadFecha > getdate()");
                Acceso.AddSql("order by ReTRevFecha desc, ReTCadFecha desc");
                Acceso.FormatSql(sqlFormatter.ToSql(ReTId));
                // When ReTId is not valid now, Rows[0] throws and the catch below rethrows an
                // empty exception.
                DataRow drTDefecto = Acceso.SqlSelectDT().Rows[0];


                Acceso.AddSql("DECLARE @TABLE TABLE(ReCId uniqueidentifier, CliCodigo int, CliNombre nvarchar(72), ReTId uniqueidentifier, ReTDesc nvarchar(255), ReTDesc1 nvarchar(80), CliCP char(5), CliPoblacion nvarchar(22), JTpNombre nvarchar(20), ReECode int, ReTFecha DateTime, PrfBalance BIT, PrfBlqModBalance BIT, CAC smallint, CDC smallint)");
                Acceso.AddSql("DECLARE @TABLE2 TABLE(ReCId uniqueidentifier, CliCodigo int, CliNombre nvarchar(72), ReTId uniqueidentifier, ReTDesc nvarchar(255), ReTDesc1 nvarchar(80), CliCP char(5), CliPoblacion nvarchar(22), JTpNombre nvarchar(20), ReECode int, ReTFecha DateTime, PrfBalance BIT, PrfBlqModBalance BIT, CAC smallint, CDC smallint)");
                Acceso.AddSql("DECLARE @ReCId uniqueidentifier");
                Acceso.AddSql("DECLARE @CliCodigo int");
                Acceso.AddSql("DECLARE @CliNombre nvarchar(72)");
                Acceso.AddSql("DECLARE @TermId uniqueidentifier");
                Acceso.AddSql("DECLARE @Term nvarchar(255)");
                Acceso.AddSql("DECLARE @Term1 nvarchar(80)");
                Acceso.AddSql("DECLARE @CliCP char(5)");
                Acceso.AddSql("DECLARE @CliPoblacion nvarchar(22)");
                Acceso.AddSql("DECLARE @JTpNombre nvarchar(20)");
                Acceso.AddSql("DECLARE @ReECode int");
                Acceso.AddSql("DECLARE @ReFecha DateTime");
                Acceso.AddSql("DECLARE @OrdenLin int");
                Acceso.AddSql("DECLARE @PrfBalance BIT");
                Acceso.AddSql("DECLARE @PrfBlqModBalance BIT");
                Acceso.AddSql("DECLARE @ReCOrden int");
                Acceso.AddSql("DECLARE @ReTId uniqueidentifier");
                Acceso.AddSql("DECLARE @ReAId uniqueidentifier");
                Acceso.AddSql("DECLARE @CAC smallint");
                Acceso.AddSql("DECLARE @CDC smallint");
                Acceso.AddSql("DECLARE @IdAnterior uniqueidentifier");

                // A ReAIds list with more than one entry selects clients from any of those
                // groupings, through an IN list built by Concatena; a list with one entry is
                // handled like no list. In both branches {1} is the validated ReTId as plain text,
                // which is why the template quotes it.
                if (ReAIds != null && ReAIds.Count > 1) {
                    Acceso.AddSql("INSERT INTO @Table"
                        + " SELECT ReCId, CliCodigo, CliNombre, C.ReTId, COALESCE(ReTCodExt,ReTDesc1), ReTDesc1, CliDirCP, CliDirPoblacion, JptNombre, COALESCE(ReECode,1), ReCFecEjecPru, PrfBalance, PrfBlqModBalance, CAC, CDC"
                        + " FROM (SELECT Clientes.ReAId, RC.ReCId, Clientes.CliId, CliCodigo, CliNombre, RC.ReTId, DtoDireccion, DtoProvincia, DtoPoblacion, CliDirCP, CliDirPoblacion, RC.ReCEstadoPru, RC.ReCEstadoPruAux, RC.ReCFecEjecPru, RC.ReCFecEjecPruAux, RC.PrfBalance, RC.PrfBlqModBalance, RC.ReECode, CAC, CDC"
                        + " FROM Clientes"
                        + " INNER JOIN ClientesDomiciliacion ON Clientes.CliId = ClientesDomiciliacion.CliId"
                        + " INNER JOIN RelacionClientes AS RC ON Clientes.CliId = RC.ReCId"
                        + " WHERE (Clientes.Activo = N'1') AND Clientes.ReAId IN ({0})");
                    Acceso.AddSql(" AND (ClientesDomiciliacion.DtoId = '{1}') AND RC.ReTId = {2}) AS A"
                        + " INNER JOIN RelacionesTerminos AS C ON C.ReTId = A.ReTId"
                        + " LEFT OUTER JOIN Terminos ON Terminos.TrmId = C.TrmId"
                        + " LEFT OUTER JOIN Provincias ON Provincias.PrvId = A.DtoProvincia"
                        + " LEFT OUTER JOIN Poblaciones ON Poblaciones.PblId = A.DtoPoblacion"
                        + " select * from @TABLE order by CliNombre");
                    Acceso.FormatSql(sqlFormatter.Concatena(ReAIds, string.Empty, ",", true), drTDefecto["ReTId"].ToString(), sqlFormatter.ToSql(ReAIdSelected));
                }
                else {
                    Acceso.AddSql("INSERT INTO @Table"
                        + " SELECT ReCId, CliCodigo, CliNombre, C.ReTId, COALESCE(ReTCodExt,ReTDesc1), ReTDesc1, CliDirCP, CliDirPoblacion, JptNombre, COALESCE(ReECode,1), ReCFecEjecPru, PrfBalance, PrfBlqModBalance, CAC, CDC"
                        + " FROM (SELECT Clientes.ReAId, RC.ReCId, Clientes.CliId, CliCodigo, CliNombre, RC.ReTId, DtoDireccion, DtoProvincia, DtoPoblacion, CliDirCP, CliDirPoblacion, RC.ReCEstadoPru, RC.ReCEstadoPruAux, RC.ReCFecEjecPru, RC.ReCFecEjecPruAux, RC.PrfBalance, RC.PrfBlqModBalance, RC.ReECode, CAC, CDC"
                        + " FROM Clientes"
                        + " INNER JOIN ClientesDomiciliacion ON Clientes.CliId = ClientesDomiciliacion.CliId"
                        + " INNER JOIN RelacionClientes AS RC ON Clientes.CliId = RC.ReCId"
                        + " WHERE (Clientes.Activo = N'1') AND Clientes.ReAId = {0}");
                    Acceso.AddSql(" AND (ClientesDomiciliacion.DtoId = '{1}') AND RC.ReTId = {2}) AS A"
                        + " INNER JOIN RelacionesTerminos AS C ON C.ReTId = A.ReTId"
                        + " LEFT OUTER JOIN Terminos ON Terminos.TrmId = C.TrmId"
                        + " LEFT OUTER JOIN Provincias ON Provincias.PrvId = A.DtoProvincia"
                        + " LEFT OUTER JOIN Poblaciones ON Poblaciones.PblId = A.DtoPoblacion"
                        + " select * from @TABLE order by CliNombre");
                    Acceso.FormatSql(sqlFormatter.ToSql(ReAIdSelected), drTDefecto["ReTId"].ToString(), sqlFormatter.ToSql(ReAIdSelected));
                }

                DataTable dtRet = Acceso.SqlSelectDT();
                dtRet.TableName = "RelacionClientes";
                return dtRet;
            }
            catch (Exception E) {
                // Same handling as in GetRelaciones_ConvocatoriasDGTNoAsync: dispatch, then an
                // empty exception.
                ExcepcionesDespachador.Despacha(E); throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetRelacionClientes_EnCliente(Guid CliId) {
            await Task.Yield();
            return GetRelacionClientes_EnClienteNoAsync(CliId);
        }

        public DataTable GetRelacionClientes_EnClienteNoAsync(Guid CliId) {
            IDbAccess Acceso = GetAccess(false);
            Acceso.AddSql("DECLARE @TABLE TABLE(ReCId uniqueidentifier, CliCodigo int, CliNombre nvarchar(72), ReTId uniqueidentifier, ReTDesc nvarchar(255), ReTDesc1 nvarchar(80), CliCP char(5), CliPoblacion nvarchar(22), JTpNombre nvarchar(20), ReECode int, ReTFecha DateTime, PrfBalance BIT, PrfBlqModBalance BIT, CAC smallint, CDC smallint)");
            // @CliCodigo holds the CliId from {0} as a uniqueidentifier and is used in the WHERE
            // below.
            Acceso.AddSql("DECLARE @CliCodigo uniqueidentifier SET @CliCodigo = {0}");
            Acceso.AddSql("DECLARE @ReCId uniqueidentifier");
            Acceso.AddSql("DECLARE @CliNombre nvarchar(72)");
            Acceso.AddSql("INSERT INTO @Table");
            Acceso.AddSql("SELECT ReCId, CliCodigo, CliNombre, C.ReTId, COALESCE(ReTCodExt,ReTDesc1), ReTDesc1, CliDirCP, CliDirPoblacion, JptNombre, COALESCE(ReECode,1), ReCFecEjecPru, PrfBalance, PrfBlqModBalance, CAC, CDC");
            Acceso.AddSql("FROM (");
            Acceso.AddSql("SELECT Clientes.ReAId, RC.ReCId, Clientes.CliId, CliCodigo, CliNombre, RC.ReTId, DtoDireccion, DtoProvincia, DtoPoblacion, CliDirCP, CliDirPoblacion, RC.ReCEstadoPru, RC.ReCEstadoPruAux, RC.ReCFecEjecPru, RC.ReCFecEjecPruAux, RC.PrfBalance, RC.PrfBlqModBalance, RC.ReECode, CAC, CDC");
            Acceso.AddSql("FROM Clientes");
            Acceso.AddSql("INNER JOIN ClientesDomiciliacion ON Clientes.CliId = ClientesDomiciliacion.CliId");
            Acceso.AddSql("INNER JOIN RelacionClientes AS RC ON Clientes.CliId = RC.ReCId");
            Acceso.AddSql("WHERE (Clientes.CliId = @CliCodigo) AND (ClientesDomiciliacion.DtoId = CAST(0x86AFA984CA11E1119418002219E5C8C3 AS uniqueidentifier))");
            Acceso.AddSql("AND ReTId IN (select ReTId from RelacionesTerminos where ReTRevFecha <= getdate() and ReTCadFecha > getdate())) AS A");
            Acceso.AddSql("INNER JOIN RelacionesTerminos AS T ON T.ReAId = A.ReAId");
            // C is kept only when the relation's term A.ReTId is among the currently valid terms
            // that share C's ReTRefMat and were revised on or after T; T and C both belong to the
            // relation's grouping.
            Acceso.AddSql("INNER JOIN RelacionesTerminos AS C ON C.ReAId = T.ReAId AND A.ReTId IN (select ReTId from RelacionesTerminos where ReTRefMat = C.ReTRefMat and ReTRevFecha>=T.ReTRevFecha and ReTRevFecha<= getdate() and ReTCadFecha> getdate())");
            Acceso.AddSql("LEFT OUTER JOIN Terminos ON Terminos.TrmId = C.TrmId");
            Acceso.AddSql("LEFT OUTER JOIN Provincias ON Provincias.PrvId = A.DtoProvincia");
            Acceso.AddSql("LEFT OUTER JOIN Poblaciones ON Poblaciones.PblId = A.DtoPoblacion");
            Acceso.AddSql("WHERE T.ReTRevFecha<= getdate() and T.ReTCadFecha> getdate()");
            Acceso.AddSql("select * from @Table order by CliNombre");
            Acceso.FormatSql(sqlFormatter.ToSql(CliId));

            return Acceso.SqlSelectDT();
        }

        public async Task<DataTable> GetRelaciones(int PTiCode, object JptId, DateTime Fecha, object ReTId, int nReg) {
            await Task.Yield();
            return GetRelacionesNoAsync(PTiCode, JptId, Fecha, ReTId, nReg);
        }

        /// <summary>
        /// Returns up to nReg grouping/term rows revised on or before Fecha plus up to nReg+1
        /// revised after it, merged and sorted ascending by revision date and ReAOrden. Pass i = 0
        /// takes the newest at or before Fecha (descending, TOP nReg), and pass i = 1 takes the
        /// earliest after it (ascending, TOP nReg+1). For example, nReg 2 gives 2 past rows and 3
        /// later rows at most.
        /// </summary>
        public DataTable GetRelacionesNoAsync(int PTiCode, object JptId, DateTime Fecha, object ReTId, int nReg) {
            IDbAccess Acceso = GetAccess(false);
            Acceso.AddSql("SELECT * FROM (");
            for (int i = 0; i <= 1; i++) {
                StringBuilder sbSql = new StringBuilder();
                sbSql.AppendLine("SELECT TOP " + (nReg + i).ToString() + " A.*, T.ReTId, T.ReTRevFecha, T.ReTCadFecha, T.ReTDesc1");
                sbSql.AppendLine("FROM RelacionAgrupaciones AS A");
                sbSql.AppendLine("INNER JOIN RelacionesTerminos AS T ON A.ReAId = T.ReAId");
                // The date is written through sqlFormatter, as in the other queries.
                sbSql.AppendLine("WHERE T.ReTRevFecha " + (i == 1 ? ">" : "<=") + " " + sqlFormatter.ToSql(Fecha));
                sbSql.AppendLine("AND A.ReAPTiCode = " + PTiCode.ToString());
                // JptId filters ReAJornada only for PTiCode 1 and only when it is neither null nor
                // DBNull.
                if (PTiCode == 1 && JptId != DBNull.Value && JptId != null) {
                    sbSql.AppendLine("AND A.ReAJornada = " + sqlFormatter.ToSql(JptId));
                }
                // Passing DBNull.Value leaves the term filter out.
                if (ReTId != DBNull.Value) {
                    sbSql.AppendLine("AND T.ReTId = " + sqlFormatter.ToSql(ReTId));
                }
                // Each half is sorted inside its own derived table, so its TOP takes the rows
                // nearest to Fecha; the outer ORDER BY then sorts the combined rows.
                sbSql.AppendLine("ORDER BY T.ReTRevFecha" + (i == 0 ? " DESC" : string.Empty) + ", T.ReTCadFecha" + (i == 0 ? " DESC" : string.Empty) + ", A.ReAOrden" + (i == 0 ? " DESC" : string.Empty));
                if (i == 1) {
                    // UNION ALL keeps both halves without removing duplicates.
                    Acceso.AddSql("UNION ALL");
                }
                Acceso.AddSql("SELECT * FROM (");
                Acceso.AddSql(sbSql.ToString());
                Acceso.AddSql(") AS R" + i.ToString());
            }
            Acceso.AddSql(") AS Q ORDER BY ReTRevFecha, ReAOrden");
            return Acceso.SqlSelectDT();
        }
    }
}
