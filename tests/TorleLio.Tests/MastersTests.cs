using System;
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
            PassPolicity anterior = PassPolicities.Usuarios;
            PassPolicities.Usuarios = new PassPolicity();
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
    }
}
