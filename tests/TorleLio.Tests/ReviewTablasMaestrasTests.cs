using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class ReviewTablasMaestrasTests
    {
        [Fact]
        public async Task PrivilegeRequestGoesOnlyToUsersWhoseProfileGrantsThatKind()
        {
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("UsuId", typeof(Guid), null), ("_UsuIdentificador", typeof(string), null), ("Chat", typeof(bool), null))))
            {
                DataTable dt = await InvoicesTests.Db(servicio).getChatUsuariosConexionesPrivilegios("Facturas", TiposPrivilegio.Editar.ToString());

                Assert.True(dt.Columns.Contains("Conectado"));
                var llamada = servicio.Llamadas.Single();
                Assert.Contains("WHERE UPPPriCode = @PriCode AND UPPEditar = 1)", llamada.Sql);
                Assert.Equal("Facturas", llamada.Parametros["PriCode"]);
            }
        }
    }
}
