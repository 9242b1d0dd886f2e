using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    /// <summary>The SQL web service on a local port, answering an empty table; Ultima is the last statement with its parameters.</summary>
    public sealed class SqlWsLocal : IDisposable
    {
        private readonly FakeSqlWs ws = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("Id", typeof(Guid), null)));
        public readonly dbAccess Db;

        public SqlWsLocal()
        {
            ConfigLocal.Write("Admin", "CadenaConexion", "Server=" + ws.Url + ";Password=x");
            ConfigLocal.Write("Admin", "UrlWebSocket", "ws" + ws.Url.Substring(4));
            Db = new dbAccess(new Version(1, 0));
        }

        public (string Sql, Dictionary<string, string> Parametros) Ultima => (ws.Llamadas.Last().Sql, ws.Llamadas.Last().Parametros);

        public void Dispose() => ws.Dispose();
    }

    public class DiaryTests
    {
        [Fact]
        public async Task DiaryPrintReturnsTheColumnsThePrintReadsWithTheMarkersFilled()
        {
            using (var ws = new SqlWsLocal())
            {
                Guid prf = Guid.NewGuid();
                await ws.Db.Diario(new List<Guid> { prf }, null, new DateTime(2026, 3, 4), new DateTime(2026, 3, 4), true);
                string sql = ws.Ultima.Sql;
                Assert.DoesNotContain("{prefijo}", sql);
                foreach (string col in new[] { "ClaPrfUsuId", "ClaVehId", "ClaFecha", "_ClaDiaSem", "_CliNombreCompleto", "ClaMinutos", "ClaObs" })
                    Assert.Contains(" " + col, sql);
                Assert.Contains(prf.ToString(), sql);

                await ws.Db.DiarioProfesores(new List<Guid> { prf });
                Assert.DoesNotContain("{prefijo}", ws.Ultima.Sql);
                Assert.True(ws.Ultima.Parametros.ContainsKey("SecId"));
            }
        }

        [Fact]
        public async Task VoucherShortfallFiltersByEveryArgumentAndReturnsTheConceptName()
        {
            using (var ws = new SqlWsLocal())
            {
                Guid tip = Guid.NewGuid(), con = Guid.NewGuid();
                await ws.Db.ValesPendientes(1, DBNull.Value, DBNull.Value, new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), tip, DBNull.Value, con, DBNull.Value, true, false, 1);
                var (sql, par) = ws.Ultima;
                Assert.Contains("Co.ConNombre", sql);
                Assert.Contains("K.UltimaClase >= @Desde", sql);
                Assert.DoesNotContain("V.UltimoVale >= @Desde", sql);
                Assert.Contains("V.Vales - K.Clases < 0", sql);
                Assert.Equal(tip.ToString(), par["C_CliTipId"]);
                Assert.Equal(con.ToString(), par["Co_ConId"]);
                Assert.Equal("True", par["C_CliActivo"]);
                Assert.False(par.ContainsKey("C_CliSecId"));
            }
        }

        [Fact]
        public async Task VoucherHistoryMarksReprintsAndKeepsOnlyTheTickedPrintStates()
        {
            using (var ws = new SqlWsLocal())
            {
                Guid cli = Guid.NewGuid();
                await ws.Db.ValesDetalles(1, Guid.Empty, Guid.Empty, cli, DBNull.Value, 7, new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, true, false, true);
                var (sql, par) = ws.Ultima;
                Assert.Contains("AS VImReImp", sql);
                Assert.Contains("I.VImFecha >= @Desde", sql);
                Assert.Contains("(I.Veces = 0 OR I.Veces > 1)", sql);
                Assert.Equal(cli.ToString(), par["V_CliId"]);
                Assert.Equal("7", par["V_ValNSerie"]);
                Assert.False(par.ContainsKey("V_ValId"));
            }
        }

        [Fact]
        public async Task DiaryHistoryGroupsByTeacherAndDayCountingTheLessons()
        {
            using (var ws = new SqlWsLocal())
            {
                Guid prf = Guid.NewGuid(), gru = Guid.NewGuid();
                await ws.Db.HisDiario(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), prf, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, gru, DBNull.Value, "0,11", DBNull.Value, 3);
                var (sql, par) = ws.Ultima;
                Assert.StartsWith("SELECT CAST(NULL AS uniqueidentifier) AS CliId", sql);
                Assert.Contains("COUNT(*) AS Numero", sql);
                Assert.Contains("CAST(Cl.ClaFecha AS date) AS Fecha", sql);
                Assert.Contains("P.PerOrden", sql);
                Assert.Contains("Cl.ClaCEsCode IN (@Cl_ClaCEsCode0, @Cl_ClaCEsCode1)", sql);
                Assert.Equal("11", par["Cl_ClaCEsCode1"]);
                Assert.Equal(prf.ToString(), par["Cl_ClaPrfUsuId"]);
                Assert.Equal(gru.ToString(), par["C_CliGruId"]);
            }
        }

        [Fact]
        public async Task OverlapsFilterByTeacherOrVehicleAndPendingIgnoresTheHiddenFilters()
        {
            using (var ws = new SqlWsLocal())
            {
                Guid veh = Guid.NewGuid();
                await ws.Db.SolapamientoDiario(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), DBNull.Value, veh, DBNull.Value, true, false);
                var (sql, par) = ws.Ultima;
                foreach (string col in new[] { "ClaPrfUsuId", "_PrfUsuIdentificador", "ClaSolapado", "_ClaFecha", "ClaCEsCode", "ClaVehId", "_VehNombre" })
                    Assert.Contains(col, sql);
                Assert.Contains("Z.ClaNV <", sql);
                Assert.Equal(veh.ToString(), par["Z_VehId"]);

                await ws.Db.SolapamientoDiario(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), Guid.NewGuid(), DBNull.Value, DBNull.Value, false, true);
                Assert.Contains("Z.L_Autorizado = 0", ws.Ultima.Sql);
                Assert.Empty(ws.Ultima.Parametros);
            }
        }

        [Fact]
        public async Task VoucherEntryFindsTheVoucherBySectionAndNumberAndSavesOnlyClassesGivenOne()
        {
            using (var servicio = new FakeSqlWs((op, sql) => sql.StartsWith("UPDATE") ? "1" : InvoicesTests.Tabla(("VLiId", typeof(Guid), null))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                Guid sec = Guid.NewGuid(), cla = Guid.NewGuid(), lin = Guid.NewGuid(), con = Guid.NewGuid();
                await db.GetIntroValeLinea(sec, 125);
                var vale = servicio.Llamadas.Last();
                Assert.Contains("WHERE V.SecId = @SecId AND V.ValNSerie = @Vale", vale.Sql);
                Assert.Equal(sec.ToString(), vale.Parametros["SecId"]);
                Assert.Equal("125", vale.Parametros["Vale"]);

                var clases = new DataTable();
                foreach (string c in new[] { "ClaId", "ClaVLiId", "ConId" }) clases.Columns.Add(c, typeof(Guid));
                clases.Columns.Add("ClaCEsCode", typeof(int));
                Assert.Equal(0, await db.SetIntroValeClases(clases));
                clases.Rows.Add(Guid.NewGuid(), DBNull.Value, con, 0);
                clases.Rows.Add(cla, lin, con, 1);
                int antes = servicio.Llamadas.Count;
                Assert.Equal(1, await db.SetIntroValeClases(clases));
                var grabada = servicio.Llamadas.Last();
                Assert.Equal("UPDATE Clases SET ClaVLiId = @VLiId, ClaCEsCode = @CEsCode, ClaConId = @ConId WHERE ClaId = @ClaId", grabada.Sql);
                Assert.Equal(cla.ToString(), grabada.Parametros["ClaId"]);
                Assert.Equal(lin.ToString(), grabada.Parametros["VLiId"]);
                Assert.Equal(antes + 1, servicio.Llamadas.Count);
            }
        }

        [Fact]
        public async Task MainChatLoadsBeforeAnyMessageAsksForANotice()
        {
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("ChatIdComun", typeof(int), null))))
            {
                var respuesta = await LessonsTests.Db(servicio).getChatPrincipalAsync(20);
                Assert.Equal(new[] { 0, 0 }, new[] { respuesta.ChatComun, respuesta.ChatUsuario });
            }
        }
    }
}
