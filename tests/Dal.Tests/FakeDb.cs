using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Dal;

namespace Dal.Tests
{
    /// <summary>Records the calls made on an IDbAccess and answers them from a function.</summary>
    public class FakeDb : RealProxy
    {
        public readonly List<(string Metodo, object[] Args)> Llamadas = new List<(string, object[])>();
        private readonly Func<string, object[], object> respuesta;

        public FakeDb(Func<string, object[], object> respuesta) : base(typeof(IDbAccess))
        {
            this.respuesta = respuesta;
        }

        public IDbAccess Db => (IDbAccess)GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Llamadas.Add((call.MethodName, call.Args));
            return new ReturnMessage(respuesta(call.MethodName, call.Args), null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>SQL web service on localhost: records each operation's SQL and parameters (as text, and as the service reads them:
    /// xsi:nil as null, xsd:base64Binary as bytes) and answers from a function.</summary>
    public class FakeSqlWs : IDisposable
    {
        private const string Ns = "https://tempuri.org/";
        public readonly List<(string Operacion, string Sql, Dictionary<string, string> Parametros, Dictionary<string, object> Valores)> Llamadas = new List<(string, string, Dictionary<string, string>, Dictionary<string, object>)>();
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public FakeSqlWs(Func<string, string, string> respuesta)
        {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Url = "http://localhost:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
            libre.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    XElement op;
                    try { op = XDocument.Load(ctx.Request.InputStream).Descendants().First(e => e.Name.LocalName == "Body").Elements().First(); }
                    catch (System.Xml.XmlException) { ctx.Response.Close(); continue; }
                    string sql = op.Element(XName.Get("sql", Ns)).Value;
                    Llamadas.Add((op.Name.LocalName, sql, op.Descendants(XName.Get("Parametro", Ns))
                        .ToDictionary(e => e.Element(XName.Get("Nombre", Ns)).Value, e => e.Element(XName.Get("Valor", Ns)).Value),
                        op.Descendants(XName.Get("Parametro", Ns)).ToDictionary(e => e.Element(XName.Get("Nombre", Ns)).Value, e => Leido(e.Element(XName.Get("Valor", Ns))))));
                    string res = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><" + op.Name.LocalName + "Response xmlns=\"" + Ns + "\"><"
                        + op.Name.LocalName + "Result>" + SecurityElement.Escape(respuesta(op.Name.LocalName, sql)) + "</" + op.Name.LocalName + "Result></" + op.Name.LocalName + "Response></s:Body></s:Envelope>";
                    byte[] cuerpo = Encoding.UTF8.GetBytes(res);
                    ctx.Response.ContentType = "text/xml; charset=utf-8";
                    ctx.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private static object Leido(XElement Valor)
        {
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            if ((bool?)Valor.Attribute(xsi + "nil") == true) return null;
            string tipo = (string)Valor.Attribute(xsi + "type");
            return tipo != null && tipo.EndsWith(":base64Binary") ? (object)Convert.FromBase64String(Valor.Value) : Valor.Value;
        }

        public IDbAccess Db => new WSDbAccess("Data Source=.", Url, "u", "c");

        /// <summary>A one-row, one-column DataSet as the service sends it (WriteXml with schema).</summary>
        public static string Fila(object Valor)
        {
            var dt = new DataTable("T");
            dt.Columns.Add("V", Valor.GetType());
            dt.Rows.Add(Valor);
            var ds = new DataSet();
            ds.Tables.Add(dt);
            var sw = new StringWriter();
            ds.WriteXml(sw, XmlWriteMode.WriteSchema);
            return sw.ToString();
        }

        public void Dispose() => listener.Close();
    }
}
