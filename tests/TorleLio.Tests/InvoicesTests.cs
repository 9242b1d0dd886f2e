using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using TorleLio;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class InvoicesTests
    {
        private static readonly XNamespace Ns = "https://tempuri.org/";

        internal static string Tabla(params (string Columna, Type Tipo, object Valor)[] campos)
        {
            var dt = new DataTable("T");
            foreach (var c in campos) dt.Columns.Add(c.Columna, c.Tipo);
            if (campos.Any(c => c.Valor != null)) dt.Rows.Add(campos.Select(c => c.Valor).ToArray());
            var ds = new DataSet();
            ds.Tables.Add(dt);
            var sw = new StringWriter();
            ds.WriteXml(sw, XmlWriteMode.WriteSchema);
            return sw.ToString();
        }

        /// <summary>A dbAccess that reaches the SQL web service at the given url (its constructor would open the server socket).</summary>
        internal static dbAccess Db(FakeSqlWs servicio)
        {
            WebRequest.DefaultWebProxy = null;
            var db = (dbAccess)FormatterServices.GetUninitializedObject(typeof(dbAccess));
            typeof(dbAccess).GetField("connectionString", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(db, "Server=ws");
            db.ConexionForzada(servicio.Url);
            return db;
        }

        [Fact]
        public async Task PickedCustomerOrSupplierGivesItsNameTaxIdAndAddressId()
        {
            Guid dirId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => sql.Contains("FROM Clientes")
                ? Tabla(("CliId", typeof(Guid), null))
                : Tabla(("DirId", typeof(Guid), dirId), ("DirNombre", typeof(string), "Autos Sur SL"), ("DirDni", typeof(string), "B12345678"))))
            {
                DatosFacturacion datos = await Db(servicio).getDatosFacturacion(dirId, true);

                Assert.Equal(dirId, datos.DirId);
                Assert.Equal(DBNull.Value, datos.CliId);
                Assert.Equal("Autos Sur SL", datos.Nombre);
                Assert.Equal("B12345678", datos.Cif);
                var direccion = servicio.Llamadas.Single(l => l.Sql.Contains("FROM Direcciones"));
                Assert.Equal(dirId.ToString(), direccion.Parametros["DirId"]);
            }
        }

        [Fact]
        public void ChargesOfTheInvoiceAreLinkedThroughParameters()
        {
            Guid fraId = Guid.NewGuid(), car1 = Guid.NewGuid(), car2 = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => "2"))
            {
                int filas = Db(servicio).SetAlumnosCargosSinFacturar(fraId, "'" + car1 + "', '" + car2 + "'");

                Assert.Equal(2, filas);
                var llamada = servicio.Llamadas.Single();
                Assert.Equal("UPDATE Cargos SET CarFraId = @FraId WHERE CarFraId IS NULL AND CarId IN (@Car0,@Car1)", llamada.Sql);
                Assert.Equal(car1.ToString(), llamada.Parametros["Car0"]);
                Assert.Equal(car2.ToString(), llamada.Parametros["Car1"]);
                Assert.Equal(fraId.ToString(), llamada.Parametros["FraId"]);
            }
        }

        [Fact]
        public async Task UnpaidAndIncomeCustomerFiltersFindInvoicesWithNoPaymentFormOrClient()
        {
            using (var servicio = new FakeSqlWs((op, sql) => Tabla(("FraId", typeof(Guid), null))))
            {
                await Db(servicio).getBusFacturas(true, true, null, new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), null, null, Guid.Empty, Guid.Empty, null, null, null, null, null, null, null, null, null, true, true);

                var llamada = servicio.Llamadas.Last();
                Assert.Contains(" AND FraCliId IS NULL AND FraFPaId IS NULL", llamada.Sql);
                Assert.False(llamada.Parametros.ContainsKey("TipId"));
                Assert.False(llamada.Parametros.ContainsKey("FPaId"));
            }
        }

        [Fact]
        public async Task ReceiptPaymentsComeWithTheViewsLineColumnsAndTheirDateAndForm()
        {
            using (var servicio = new FakeSqlWs((op, sql) => Tabla(("PagId", typeof(Guid), null))))
            {
                await Db(servicio).getAlumnosPagosSinRecibo(Guid.NewGuid());

                Assert.StartsWith("SELECT CP.*, P.PagFecha, P.PagFPaId FROM Pagos P INNER JOIN vistaCargosPagos CP ON CP.PagId = P.PagId", servicio.Llamadas.Single().Sql);
            }
        }

        [Fact]
        public async Task MonthlyInvoicingLeavesVoidedChargesOut()
        {
            var ds = new DataSet();
            for (int i = 0; i < 6; i++) ds.Tables.Add(new DataTable("T" + i) { Columns = { { "CarCliId", typeof(Guid) } } });
            var sw = new StringWriter();
            ds.WriteXml(sw, XmlWriteMode.WriteSchema);
            using (var servicio = new FakeSqlWs((op, sql) => sw.ToString()))
            {
                dbAccess db = Db(servicio);
                typeof(dbAccess).GetField("sqlFormatter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(db, new CommonHelpers());
                await db.GetFraMensual(Guid.NewGuid(), Guid.NewGuid(), DateTime.Today, DateTime.Today, false, null);

                Assert.Contains(" WHERE CarFraId IS NULL AND Cargos.Activo = 1 AND MovSecId = @SecId", servicio.Llamadas.Single().Sql);
            }
        }

        [Fact]
        public async Task SectionOfTheInvoicesAndPhonesOfTheAddressAreTheOnesAskedFor()
        {
            Guid secId = Guid.NewGuid(), dirId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => Tabla(("SeSId", typeof(Guid), null))))
            {
                dbAccess db = Db(servicio);
                await db.getSecciones(secId);
                Assert.Equal(secId.ToString(), servicio.Llamadas.Last().Parametros["SecId"]);

                await db.getTelefonos(dirId);
                Assert.Equal(dirId.ToString(), servicio.Llamadas.Last().Parametros["OrigenId"]);
            }
        }
    }
}
