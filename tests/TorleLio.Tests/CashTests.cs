using System;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class CashTests
    {
        [Fact]
        public void ZCountClosesTheEarlierCashEntriesOfItsSectionAndUserWithItsId()
        {
            Guid arq = Guid.NewGuid(), sec = Guid.NewGuid(), usu = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => "2"))
            {
                dbAccess db = LessonsTests.Db(servicio);
                db.IdSeleccionado = arq;

                Assert.Equal(6, db.setArqueoZ(new DateTime(2026, 3, 4, 20, 0, 0), sec, usu));

                Assert.Equal(new[] { "Caja", "CajDoc", "CajIng" }, servicio.Llamadas.Select(l => l.Sql.Split(' ')[1]));
                foreach (var (llamada, campo) in servicio.Llamadas.Zip(new[] { "CajId", "DocId", "CirId" }, (l, c) => (l, c)))
                {
                    Assert.Equal(arq.ToString(), Assert.Single(llamada.Parametros).Value);
                    Assert.True(llamada.Parametros.ContainsKey(campo));
                    Assert.Contains("SecId = '" + sec + "'", llamada.Sql);
                    Assert.Contains("UsuId = '" + usu + "'", llamada.Sql);
                }
            }
        }

        [Fact]
        public async Task MovementsAskTheServiceWithTheScreensFiltersInTheirPlaces()
        {
            // Mono's WCF client does not complete an operation declared only as Task<T>: the service answers with a fault,
            // so this checks the request the member sends, not the four tables the screen shows.
            Guid secMovi = Guid.NewGuid(), cli = Guid.NewGuid();
            using (var ws = new FakeVelneMexWs(op => new InvalidOperationException("sin datos")))
            {
                await Assert.ThrowsAnyAsync<Exception>(() => LessonsTests.Db().getCajasMovimientos(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), true, false, false, true,
                    secMovi, DBNull.Value, null, null, null, null, null, null, false, null, cli, true));

                var llamada = ws.Ultima("getCajasMovimientos");
                Assert.StartsWith("2026-03-31", llamada["Hasta"]);
                Assert.Equal("false", llamada["Pago"]);
                Assert.Equal("true", llamada["GPago"]);
                Assert.Equal(secMovi.ToString(), llamada["SecIdMovi"]);
                Assert.Equal("", llamada["SecId"]);
                Assert.Equal(cli.ToString(), llamada["CliId"]);
            }
        }
    }
}
