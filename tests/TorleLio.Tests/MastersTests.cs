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
        public void DefaultPasswordShownOpensResetUsers()
        {
            PassPolicy anterior = PassPolicities.Usuarios;
            PassPolicities.Usuarios = new PassPolicy();
            PassPolicities.Usuarios.LoadPolicity("UseCheckSum=true,CaseSensitive=false,DefaultPass=Inicio1");
            try
            {
                using (var servicio = new Dal.Tests.FakeSqlWs((op, sql) => "1"))
                {
                    // DetUsuarios.ReiniciaPassword shows GetDefaultPass() and resets through setUsuDefaultPass.
                    InvoicesTests.Db(servicio).setUsuDefaultPass(Guid.NewGuid());
                    string grabada = Assert.Single(servicio.Llamadas).Parametros["Pass"];
                    Assert.True(PassPolicities.Usuarios.CorrectPass(PassPolicities.Usuarios.GetDefaultPass(), grabada, DateTime.MaxValue, Guid.NewGuid().ToString()));
                }
            }
            finally { PassPolicities.Usuarios = anterior; }
        }

        [Fact]
        public async Task ClientTypeFiltersGetTheTypeIdAndTheCodeTheirConceptsLoadBy()
        {
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("_KEY", typeof(Guid), null))))
            {
                await InvoicesTests.Db(servicio).getComboClienteTiposPTi(true);

                Assert.Equal("SELECT TipId AS _KEY, TipNombre AS _VALUE, TipPTiCode FROM ClienteTipos WHERE 1 = 1 AND TipActivo = 1 ORDER BY TipNombre", servicio.Llamadas.Last().Sql.Trim());
            }
        }
    }
}
