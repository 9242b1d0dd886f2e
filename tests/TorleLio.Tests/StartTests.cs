using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The tests share the settings file under the test host's home (test.runsettings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleLio.Tests
{
    public class StartTests
    {
        /// <summary>Runs Prueba in a domain whose appSettings hold ConCheckSum (ConfigLocal needs it) and returns its "r" value.</summary>
        private static object EnDominioConfigurado(CrossAppDomainDelegate Prueba)
        {
            string dir = Path.Combine(Path.GetTempPath(), "velnemex-start-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "app.config");
            File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"ConCheckSum\" value=\"clave-pruebas\"/></appSettings></configuration>");
            AppDomain d = AppDomain.CreateDomain("start", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                d.SetData("dir", dir);
                d.DoCallBack(Prueba);
                return d.GetData("r");
            }
            finally { AppDomain.Unload(d); }
        }

        private static dbAccess ModoServicioWeb()
        {
            File.Delete(ConfigLocal.Fichero);
            var db = (dbAccess)FormatterServices.GetUninitializedObject(typeof(dbAccess));
            db.EsSqlWS = true;
            db.BBDD = string.Empty;
            return db;
        }

        [Fact]
        public void WebServiceModeAnswersFromTheSavedSchools()
        {
            string r = (string)EnDominioConfigurado(() =>
            {
                dbAccess db = ModoServicioWeb();
                bool sinNinguna = db.HayBBDDLocal().Result;
                ConfigLocal.Write("configBBDD", "BBDD2", "AE007", ConCheckSum.Si);
                bool conUna = db.HayBBDDLocal().Result;
                db.BBDD = "AE007";
                bool laSeleccionada = db.HayBBDDLocal().Result;
                db.BBDD = "AE999";
                bool otra = db.HayBBDDLocal().Result;
                AppDomain.CurrentDomain.SetData("r", string.Join(",", sinNinguna, conUna, laSeleccionada, otra));
            });
            Assert.Equal("False,True,True,False", r);
        }

        [Fact]
        public void InstalledSchoolsListHoldsEverySavedSchoolWhicheverScreenSavedIt()
        {
            string r = (string)EnDominioConfigurado(() =>
            {
                dbAccess db = ModoServicioWeb();
                ConfigLocal.Write("configBBDD", "BBDD1", "AE001", ConCheckSum.Si);
                // Instalación (BusAutoescuelas) saves and checks the slots with Encrypt.
                ConfigLocal.Write("configBBDD", "BBDD3", "AE003", ConCheckSum.Encrypt);
                DataTable dt = db.GetBBDDLocal().Result;
                AppDomain.CurrentDomain.SetData("r", string.Join(",", dt.Rows.Cast<DataRow>().Select(x => x["Value"]))
                    + " " + ConfigLocal.Read("configBBDD", "BBDD1", string.Empty, ConCheckSum.Encrypt));
            });
            Assert.Equal("AE001,AE003 AE001", r);
        }

        [Fact]
        public async Task WaitingRowIsSentAsATableTheServiceCanRead()
        {
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            Task<string> peticion = Task.Run(() =>
            {
                using (TcpClient c = escucha.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    var leido = new StringBuilder();
                    byte[] b = new byte[65536];
                    while (!leido.ToString().Contains("Envelope>"))
                        leido.Append(Encoding.UTF8.GetString(b, 0, s.Read(b, 0, b.Length)));
                    string cuerpo = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><sincronizadorEnviarResponse xmlns=\"https://tempuri.org/\"><sincronizadorEnviarResult>true</sincronizadorEnviarResult></sincronizadorEnviarResponse></s:Body></s:Envelope>";
                    byte[] resp = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + Encoding.UTF8.GetByteCount(cuerpo) + "\r\nConnection: close\r\n\r\n" + cuerpo);
                    s.Write(resp, 0, resp.Length);
                    return leido.ToString();
                }
            });

            var dtTxn = new DataTable();
            dtTxn.Columns.Add("LsyLdtTabla", typeof(string));
            dtTxn.Columns.Add("LsyLdtRegistro", typeof(string));
            dtTxn.Rows.Add("f", "hash-de-tablas");
            // System.ServiceModel is not referenced by the test project: the client is built and called by reflection.
            const string wcf = ", System.ServiceModel, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
            object cliente = Activator.CreateInstance(typeof(dbAccess).Assembly.GetType("TorleLio.WS.VelneMexSoapClient"),
                Activator.CreateInstance(Type.GetType("System.ServiceModel.BasicHttpBinding" + wcf)),
                Activator.CreateInstance(Type.GetType("System.ServiceModel.EndpointAddress" + wcf), "http://127.0.0.1:" + ((IPEndPoint)escucha.LocalEndpoint).Port + "/"));
            object[] args = { dtTxn.Rows[0], Guid.NewGuid(), "AE001", Guid.NewGuid(), DateTime.Now, new byte[] { 1 }, new Guid[0], new int[0] };

            bool enviado = (bool)cliente.GetType().GetMethod("sincronizadorEnviar", args.Select(a => a.GetType()).ToArray()).Invoke(cliente, args);

            Assert.True(enviado);
            Assert.Contains("hash-de-tablas", await peticion);
            escucha.Stop();
        }
    }
}
