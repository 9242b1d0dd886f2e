using System;
using System.Threading.Tasks;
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
    }
}
