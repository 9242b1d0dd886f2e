using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PasarelaTcp;
using Xunit;

namespace TorleLio.Tests
{
    public class PasarelaTests
    {
        private class Pasarela : Server
        {
            public Pasarela() : base(0) { }
            protected override Task<string> Mrz(PasarelaAltaDoc ParamMrz) => Task.FromResult("mrz " + ParamMrz.TipoDoc + " " + ParamMrz.Foto1.Length);
            protected override Task<string> AltaDoc(PasarelaAltaDoc mAltaDoc) => Task.FromResult("alta " + (mAltaDoc.Foto2 == null));
            protected override Task<string> IntroVale(string NVale) => throw new System.InvalidOperationException("vale " + NVale + " usado");
            protected override Task<string> SendCamera(byte[] mFrame) => Task.FromResult(mFrame.Length.ToString());
            protected override string EnAlta(int TipoDoc) => "tipo " + TipoDoc;
            protected override string EnDetallesFoto() => "detalles";
            protected override string EnDocumentos() => "documentos";
            protected override string EnVales() => "vales";
        }

        private static async Task<string> Pide(NetworkStream s, string comando, byte[] datos)
        {
            await Server.EscribeTrama(s, comando, datos);
            byte[] trama = await Server.LeeTrama(s);
            return Encoding.UTF8.GetString(trama);
        }

        [Fact]
        public async Task PhoneCommandsAreAnsweredOverTcp()
        {
            using (var pasarela = new Pasarela())
            using (var telefono = new TcpClient())
            {
                await telefono.ConnectAsync("127.0.0.1", pasarela.Puerto);
                NetworkStream s = telefono.GetStream();
                byte[] doc = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new PasarelaAltaDoc { TipoDoc = 3, Foto1 = new byte[] { 1, 2, 3 } }));

                Assert.Equal("Mrz\nmrz 3 3", await Pide(s, "Mrz", doc));
                Assert.Equal("AltaDoc\nalta True", await Pide(s, "AltaDoc", doc));
                Assert.Equal("EnAlta\ntipo 4", await Pide(s, "EnAlta", Encoding.UTF8.GetBytes("4")));
                Assert.Equal("SendCamera\n100000", await Pide(s, "SendCamera", new byte[100000]));
                Assert.Equal("IntroVale\nvale 12 usado", await Pide(s, "IntroVale", Encoding.UTF8.GetBytes("12")));
                Assert.Equal("Borrar\nComando desconocido: Borrar", await Pide(s, "Borrar", new byte[0]));
            }
        }
    }
}
