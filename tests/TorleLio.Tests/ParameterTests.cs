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
        public async Task RowThatCannotBeDeletedIsMarkedAsLeft()
        {
            Guid id = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => sql.StartsWith("DELETE") ? "no" : sql.StartsWith("UPDATE") ? "1"
                : InvoicesTests.Tabla(("TablaClave", typeof(string), "CliId"), ("TablaCampo", typeof(string), "CliBaja"))))
            {
                // The screens delete through delRow: a row the database refuses to delete is marked as left ("Baja").
                Assert.True(await InvoicesTests.Db(servicio).delRow("Clientes", id, "CliId"));

                var borrado = servicio.Llamadas.Single(l => l.Sql.StartsWith("DELETE"));
                Assert.Equal("DELETE FROM Clientes WHERE CliId  = '" + id + "' ", borrado.Sql);
                var baja = servicio.Llamadas.Single(l => l.Sql.StartsWith("UPDATE"));
                Assert.Equal("UPDATE Clientes SET [CliBaja] = @CliBaja WHERE CliId  = '" + id + "' ", baja.Sql);
                Assert.Equal("True", baja.Parametros["CliBaja"]);
            }
        }
    }
}
