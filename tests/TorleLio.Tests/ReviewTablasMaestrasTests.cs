using System;
using System.Data;
using System.Linq;
using System.Reflection;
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

        [Fact]
        public async Task TariffTitleReadsTheTariffNameColumn()
        {
            using (var servicio = new FakeSqlWs((op, sql) => sql.Contains("tabla40") ? InvoicesTests.Tabla(("TablaClave", typeof(string), "TarId")) : FakeSqlWs.Fila("Tarifa B")))
            {
                var db = InvoicesTests.Db(servicio);
                db.IdSeleccionado = Guid.NewGuid();
                FieldInfo formato = typeof(dbAccess).GetField("sqlFormatter", BindingFlags.NonPublic | BindingFlags.Instance);
                formato.SetValue(db, Activator.CreateInstance(formato.FieldType, true));

                Assert.Equal("Tarifa B", await db.GetCampoSeleccionado("Tarifas", "Nombre"));
                Assert.StartsWith("SELECT TarNombre FROM Tarifas WHERE TarId = ", servicio.Llamadas.Last().Sql);
            }
        }
    }
}
