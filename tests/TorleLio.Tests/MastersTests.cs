using System;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using Dal.Password;
using TorleLio;
using Xunit;

namespace TorleLio.Tests
{
    public class MastersTests
    {
        [Fact]
        public void DefaultPasswordShownOpensNewAndResetUsers()
        {
            var politica = new PassPolicity();
            politica.LoadPolicity("UseCheckSum=true,CaseSensitive=false,DefaultPass=Inicio1");
            string mostrada = politica.GetDefaultPass();

            // DetUsuarios.NuevosDatos and setUsuDefaultPass store GetDefaultPass(); the reset dialog shows it.
            Assert.True(politica.CorrectPass(mostrada, politica.GetDefaultPass(), DateTime.MaxValue, Guid.NewGuid().ToString()));
        }

        [Fact]
        public async Task ClientTypeFiltersGetTheTypeIdAndTheCodeTheirConceptsLoadBy()
        {
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("_KEY", typeof(Guid), null))))
            {
                await InvoicesTests.Db(servicio).getComboClienteTiposPTi(true);

                Assert.Equal("SELECT TipId AS _KEY, TipNombre AS _VALUE, TipPTiCode FROM ClienteTipos WHERE TipActivo = 1 ORDER BY TipNombre", servicio.Llamadas.Last().Sql.Trim());
            }
        }
    }
}
