using System;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class ParameterTests
    {
        [Fact]
        public async Task RowThatCannotBeDeletedIsMarkedAsLeftWithItsIdAsParameter()
        {
            Guid id = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => sql.StartsWith("DELETE") ? "no" : sql.StartsWith("UPDATE") ? "1"
                : InvoicesTests.Tabla(("TablaClave", typeof(string), "CliId"), ("TablaCampo", typeof(string), "CliBaja"))))
            {
                Assert.True(await InvoicesTests.Db(servicio).delRowNoAsync_Old("Clientes", id, "CliId"));

                var borrado = servicio.Llamadas.Single(l => l.Sql.StartsWith("DELETE"));
                Assert.Equal("DELETE FROM Clientes WHERE [CliId] = @Id", borrado.Sql);
                Assert.Equal(id.ToString(), borrado.Parametros["Id"]);
                var baja = servicio.Llamadas.Single(l => l.Sql.StartsWith("UPDATE"));
                Assert.Equal("UPDATE Clientes SET [CliBaja] = @CliBaja WHERE [CliId] = @Id", baja.Sql);
                Assert.Equal(id.ToString(), baja.Parametros["Id"]);
                Assert.Equal("True", baja.Parametros["CliBaja"]);
            }
        }
    }
}
