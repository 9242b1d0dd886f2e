using System;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class ReviewAlumnosTests
    {
        [Fact]
        public async Task StudentApplicationsFilterTheAppointmentsByTheirRequestDateAndTheUserWhoRecordedThem()
        {
            Guid usuId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("CitId", typeof(Guid), Guid.NewGuid()))))
            {
                await InvoicesTests.Db(servicio).GetClienteSolicitudes(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), DBNull.Value, usuId, null);

                var llamada = servicio.Llamadas.Single();
                Assert.Contains("FROM Citas T INNER JOIN vistaClientes C ON C.CliId = T.CitCliId", llamada.Sql);
                Assert.Contains("WHERE T.CitFechaPeticionCita >= @Desde AND T.CitFechaPeticionCita < @Hasta", llamada.Sql);
                Assert.Contains("(@UsuId IS NULL OR T.CitReCUsuId = @UsuId)", llamada.Sql);
                Assert.Equal(usuId.ToString(), llamada.Parametros.Single(p => p.Key.TrimStart('@') == "UsuId").Value);
            }
        }
    }
}
