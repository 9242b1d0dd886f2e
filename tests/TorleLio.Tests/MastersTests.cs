using System;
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
    }
}
