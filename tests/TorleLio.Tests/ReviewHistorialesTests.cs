using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class ReviewHistorialesTests
    {
        [Fact]
        public async Task RelationsHistoryLeadsWithTheStudentAndReturnsTheColumnsTheGridShows()
        {
            using (var ws = new SqlWsLocal())
            {
                object n = DBNull.Value;
                await ws.Db.HisRelacion("RelFechaIni", new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), n, n, n, n, n, n, n, n, n, n, n, n, "0", 0, n, n, n, n, n, n, n);
                string sql = ws.Ultima.Sql;
                Assert.StartsWith("SELECT RC.ReCCliId AS CliId, RC.*", sql);
                foreach (string col in new[] { "P.PerNombre", "AS _ProfesorSeccion", "AS _Usuario", "Ta.TasNumero" }) Assert.Contains(col, sql);

                await ws.Db.HisRelacion("RelFechaFin", new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), n, n, n, n, n, n, n, n, n, n, n, n, "0", 2, n, n, n, n, n, n, n);
                sql = ws.Ultima.Sql;
                Assert.StartsWith("SELECT CAST(NULL AS uniqueidentifier) AS CliId", sql);
                Assert.Contains("CAST(R.RelFechaFin AS date) AS RelFechaFin", sql);
                Assert.Contains("R.ReTNombre, COUNT(*) AS Numero", sql);
            }
        }

        [Fact]
        public async Task MovementsHistoryOrdersAsTheScreenAsksAndLeadsWithTheStudent()
        {
            using (var ws = new SqlWsLocal())
            {
                object n = DBNull.Value;
                await ws.Db.HisMovimientos(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), n, n, n, n, n, n, n, "0,2", n, 4);
                Assert.StartsWith("SELECT M.MovCliId AS CliId", ws.Ultima.Sql);
                Assert.EndsWith("ORDER BY M.MovUsuId, M.MovEEs, M.MovFecha", ws.Ultima.Sql);
                await ws.Db.HisMovimientos(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), n, n, n, n, n, n, n, "0,2", n, 0);
                Assert.EndsWith("ORDER BY M.MovEEs, M.MovFecha, M.MovConcepto", ws.Ultima.Sql);
            }
        }

        [Fact]
        public async Task PrintedBudgetIsStoredWithWhatTheHistoryFiltersOnUnderTheNamesItReads()
        {
            Guid sec = Guid.NewGuid(), g = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => op == "SqlExecNonQuery" ? "1" : InvoicesTests.Tabla(("Id", typeof(Guid), null))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                db.SecIdSeleccionada = sec;
                db.SetPresupuestoImpresos();
                var insert = servicio.Llamadas.Last();
                await db.HisPresupuestoImpresos(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), g, g, g, g, g);
                string lectura = servicio.Llamadas.Last().Sql;

                Assert.StartsWith("INSERT INTO PresupuestoImpresos (", insert.Sql);
                Assert.Contains("FROM PresupuestoImpresos AS P", lectura);
                var leidas = Regex.Matches(lectura, @"P\.(PrI\w+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
                Assert.Equal(6, leidas.Count);
                foreach (string col in leidas) Assert.Contains(col, insert.Sql.Substring(0, insert.Sql.IndexOf(')')));
                Assert.Contains("P.PreTipId, T.TarPerId, P.PreTarId FROM Presupuestos P LEFT JOIN Tarifas T ON T.TarId = P.PreTarId", insert.Sql);
                Assert.Equal(sec.ToString(), insert.Parametros["SecId"]);
            }
        }

        [Fact]
        public async Task ClockHistoryReadsTheRecordsTheClockWritesForStudentsAndUsers()
        {
            using (var servicio = new FakeSqlWs((op, sql) => op == "SqlExecNonQuery" ? "1" : InvoicesTests.Tabla(("Id", typeof(Guid), null))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                Guid sec = Guid.NewGuid();
                await db.HisControlHorario(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), true, false, sec, true, false);
                var lectura = servicio.Llamadas.Last();
                Assert.EndsWith(" AND H.Entrada = 1 AND H.CliId IS NOT NULL ORDER BY H.Fecha", lectura.Sql);
                Assert.Equal(sec.ToString(), lectura.Parametros["H_SecId"]);
                foreach (string tabla in new[] { "Clientes", "Usuarios" })
                {
                    db.SetRecord(tabla, Guid.NewGuid(), true, new DateTime(2026, 3, 2));
                    Assert.Contains("FROM " + tabla + "Registros AS R", lectura.Sql);
                    foreach (string col in servicio.Llamadas.Last().Parametros.Keys.Where(k => !k.EndsWith("RId")))
                        Assert.Contains("R." + col, lectura.Sql);
                }
            }
        }
    }
}
