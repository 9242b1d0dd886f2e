using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dal.Tests;
using TorleLio.WS;
using Xunit;

namespace TorleLio.Tests
{
    /// <summary>
    /// The program's main web service (VelneMexSoap) on localhost, set as BaseWS's service: answers the clock sync
    /// (AhoraTicksUTC) and each other operation with what the function gives, serialised as WCF does (an exception as a SOAP fault); records each request.
    /// </summary>
    public sealed class FakeVelneMexWs : IDisposable
    {
        private static readonly XNamespace Ns = "https://tempuri.org/";
        public readonly List<XElement> Llamadas = new List<XElement>();
        private readonly HttpListener listener = new HttpListener();

        public FakeVelneMexWs(Func<string, object> respuesta)
        {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            string url = "http://localhost:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
            libre.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (Exception) { return; }
                    XElement op = XDocument.Load(ctx.Request.InputStream).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
                    lock (Llamadas) Llamadas.Add(op);
                    string nombre = op.Name.LocalName;
                    object valor = nombre == "AhoraTicksUTC" ? DateTime.UtcNow.Ticks : respuesta(nombre);
                    var resultado = new XDocument();
                    if (valor != null && !(valor is Exception))
                        using (var w = resultado.CreateWriter()) new DataContractSerializer(valor.GetType(), nombre + "Result", Ns.NamespaceName).WriteObject(w, valor);
                    if (valor is Exception) ctx.Response.StatusCode = 500;
                    byte[] cuerpo = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + (valor is Exception e
                        ? "<s:Fault><faultcode>s:Server</faultcode><faultstring>" + e.Message + "</faultstring></s:Fault>"
                        : new XElement(Ns + (nombre + "Response"), resultado.Root).ToString(SaveOptions.DisableFormatting)) + "</s:Body></s:Envelope>");
                    ctx.Response.ContentType = "text/xml; charset=utf-8";
                    ctx.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            WebRequest.DefaultWebProxy = null;
            ConfigLocal.Write("Admin", "UrlWebService", url);
            BaseWS.Inicia(true);
        }

        /// <summary>The last request of the operation, as its parameter elements by name.</summary>
        public Dictionary<string, string> Ultima(string Operacion)
        {
            lock (Llamadas) return Llamadas.Last(l => l.Name.LocalName == Operacion).Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
        }

        public void Dispose() => listener.Close();
    }

    public class SuperTests
    {
        [Fact]
        public async Task SuperLoginSendsTheNameWithoutItsPrefixAndItsQueriesGoToTheChosenSchool()
        {
            Guid sus = Guid.NewGuid();
            using (var ws = new FakeVelneMexWs(op => op == "AccesoSuper" ? new AccesoSuperRespuesta { SUsId = sus, SUsParCode = 3 } : null))
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("AutBBDD", typeof(string), "AE007"))))
            {
                dbAccess db = LessonsTests.Db();
                AccesoSuperRespuesta r = await db.AccesoSuper("SuperAna", "clave");

                Assert.Equal(sus, r.SUsId);
                Assert.Equal(3, r.SUsParCode);
                Assert.Equal("Ana", ws.Ultima("AccesoSuper")["Nombre"]);
                Assert.Equal("clave", ws.Ultima("AccesoSuper")["Password"]);
                await Assert.ThrowsAsync<Exception>(() => db.AccesoSuper("ana", "clave"));
                lock (ws.Llamadas) Assert.Single(ws.Llamadas, l => l.Name.LocalName == "AccesoSuper");

                // BusAutoescuelas forces the SQL web service of the chosen school; SqlRemoto's query goes there as written.
                db = InvoicesTests.Db(servicio);
                DataTable dt = await db.getSqlRemoto("SELECT AutBBDD FROM Autoescuelas");
                Assert.Equal("SqlRemoto", dt.TableName);
                Assert.Equal("AE007", dt.Rows[0][0]);
                Assert.Equal("SELECT AutBBDD FROM Autoescuelas", servicio.Llamadas.Single().Sql);
            }
        }
    }
}
