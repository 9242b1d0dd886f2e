using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using TorleLio.WS;
using Xunit;

namespace TorleLio.Tests
{
    public class ChargesAndAnswersTests
    {
        [Fact]
        public void DgtAnswersUpdateTheRequestTheyAnswer()
        {
            Guid solId = Guid.NewGuid(), traId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => "1"))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                typeof(dbAccess).GetField("sqlFormatter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(db, new CommonHelpers());

                db.SetRespuestaSolicitudNoAsync(solId, new respuestaPruebaAptitud(), 1, 2, Guid.Empty);
                db.SetRespuestaTrasladoNoAsync(traId, new respuestaTrasladoExpediente());

                Assert.EndsWith(" WHERE SolId='" + solId + "'", servicio.Llamadas[0].Sql);
                Assert.EndsWith(" WHERE TraId='" + traId + "'", servicio.Llamadas[1].Sql);
            }
        }

        [Fact]
        public async Task VoucherPurchaseFromTheTariffLinesChargesUnitsTimesPriceOnCargos()
        {
            Guid conId = Guid.NewGuid(), tarId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => op == "SqlSelectDS"
                ? InvoicesTests.Tabla(("ConId", typeof(Guid), conId), ("Nombre", typeof(string), "Bono 10"), ("Unidades", typeof(int), 10), ("Importe", typeof(decimal), 12.5m))
                : "1"))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                DataRow tarifa = (await db.GetClienteVales(Guid.Empty, tarId)).Rows[0];
                db.SetClientesVales(Guid.NewGuid(), conId, "Bono 10", tarId, (int)tarifa["Unidades"], (decimal)tarifa["Importe"], false);

                Assert.Contains("FROM TarifaLineas T INNER JOIN Conceptos Co ON Co.ConId = T.TaLConId", servicio.Llamadas[0].Sql);
                var cargo = servicio.Llamadas.Single(l => l.Sql.StartsWith("INSERT INTO Cargos"));
                Assert.Equal("10", cargo.Parametros["CarUnidades"]);
                Assert.Equal("12.5", cargo.Parametros["CarImporte"]);
                Assert.Equal("Bono 10", cargo.Parametros["CarNombre"]);
                Assert.True(cargo.Parametros.ContainsKey("CarFecha"));
                Assert.Equal(10, servicio.Llamadas.Count(l => l.Sql.StartsWith("INSERT INTO ValesLineas")));
            }
        }

        [Fact]
        public void FreeingAClassDeletesTheChargeMovementOfItsUninvoicedDailyEntry()
        {
            Guid claId = Guid.NewGuid(), movId = Guid.NewGuid(), carId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => op == "SqlExecNonQuery" ? "1"
                : sql.Contains("FROM Clases") ? InvoicesTests.Tabla(("ClaId", typeof(Guid), claId), ("ClaDiarioMId", typeof(Guid), movId))
                : sql.Contains("COUNT(*)") ? InvoicesTests.Tabla(("N", typeof(int), 0))
                : sql.Contains("AS CarId") ? InvoicesTests.Tabla(("CarId", typeof(Guid), carId), ("CarMovId", typeof(Guid), null))
                : InvoicesTests.Tabla(("MovId", typeof(Guid), null))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                var privado = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                typeof(dbAccess).GetField("sqlFormatter", privado).SetValue(db, new CommonHelpers());
                db.Privilegios = new Privilegios();
                ((System.Collections.Generic.Dictionary<string, string>)typeof(Privilegios).GetField("config", privado).GetValue(db.Privilegios))["SinVales"] = "1";

                Assert.Equal(string.Empty, db.DiarioCargoAuto(claId, 0, false));

                Assert.Contains(servicio.Llamadas, l => l.Sql.StartsWith("DELETE FROM Movimientos WHERE MovId='" + carId + "'"));
            }
        }

        [Fact]
        public async Task MovingAStudentListsTheExamListsFromTodayOnWithTheirIdsAndDates()
        {
            Guid relId = Guid.NewGuid(), reTId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("RelId", typeof(Guid), relId), ("RelFechaIni", typeof(DateTime), DateTime.Today), ("RelFechaFin", typeof(DateTime), DateTime.Today))))
            {
                DataTable dt = await InvoicesTests.Db(servicio).BusRelaciones(2, null, reTId, null, DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), null);

                Assert.Equal(relId, dt.Rows.Cast<DataRow>().Single()["RelId"]);
                var llamada = servicio.Llamadas.Single();
                Assert.Contains("CONVERT(date, RelFechaIni) >= @IniDesde", llamada.Sql);
                Assert.Equal(DateTime.Today, DateTime.Parse(llamada.Parametros["IniDesde"], CultureInfo.InvariantCulture));
                Assert.Equal("", llamada.Parametros["IniHasta"]);
                Assert.Equal("", llamada.Parametros["JptId"]);
                Assert.Equal(reTId.ToString(), llamada.Parametros["ReTId"]);
            }
        }

        [Fact]
        public async Task MoneyOnAccountAndAPaymentPassedToItGoOnANewOnAccountMovementOfTheStudent()
        {
            Guid conId = Guid.NewGuid(), cliId = Guid.NewGuid(), pagId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => sql.Contains("ConACuenta = 1") ? InvoicesTests.Tabla(("ConId", typeof(Guid), conId)) : "1"))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                db.SetPagoACuenta(cliId, Guid.Empty, "A cuenta", 50m, DateTime.Today);
                await db.PasoPagoACuentaAsync(pagId, cliId);

                var movimientos = servicio.Llamadas.Where(l => l.Sql.StartsWith("INSERT INTO Movimientos")).ToList();
                Assert.Equal(2, movimientos.Count);
                Assert.All(movimientos, m => Assert.Equal(new[] { conId.ToString(), cliId.ToString() }, new[] { m.Parametros["MovConId"], m.Parametros["MovMasterId"] }));
                Assert.Equal(movimientos[0].Parametros["MovId"], servicio.Llamadas.Single(l => l.Sql.StartsWith("INSERT INTO Pagos")).Parametros["PagMovId"]);
                var paso = servicio.Llamadas.Single(l => l.Sql.StartsWith("UPDATE Pagos"));
                Assert.Equal(new[] { movimientos[1].Parametros["MovId"], pagId.ToString() }, new[] { paso.Parametros["PagMovId"], paso.Parametros["PagId"] });
            }
        }

        [Fact]
        public async Task ManualChargeConceptsCarryTheVoucherWarningVatAndTheStudentsTariffLine()
        {
            Guid cliId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("_KEY", typeof(Guid), null))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                typeof(dbAccess).GetField("sqlFormatter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(db, new CommonHelpers());
                await db.getComboConceptosMovimientosManualesAlumno(0, true, cliId, true);

                var llamada = servicio.Llamadas.Single();
                Assert.Contains("CONVERT(bit, CASE WHEN ConVale = 1 THEN 1 ELSE 0 END) AS Aviso, ConIvaId, L.CTLImporte AS Importe,", llamada.Sql);
                Assert.Contains("FROM ClienteTarifaLineas WHERE CTLCliId = @CliId AND CTLConId = ConId) L WHERE ConActivo=1 AND ConId<>@Vacio ORDER BY ConCTiCode", llamada.Sql);
                Assert.Equal(new[] { cliId.ToString(), "True" }, new[] { llamada.Parametros["CliId"], llamada.Parametros["Personalizable"] });
            }
        }

        [Fact]
        public void InvoicedAndCashedUpChecksOfAPaymentLookUpThePaymentNotACharge()
        {
            Guid pagId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => FakeSqlWs.Fila(0)))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                typeof(dbAccess).GetField("sqlFormatter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(db, new CommonHelpers());

                Assert.True(db.IsFacturadoPago(pagId));
                Assert.True(db.IsArqueadoPago(pagId));
                Assert.All(servicio.Llamadas, l => Assert.StartsWith("Select count(*) from srPagAlbaran where PagId ='" + pagId + "' and ", l.Sql));
            }
        }

        [Fact]
        public void MarkingAMessageReadCountsTheReadFunctionOnTheUsersRole()
        {
            Guid mensajesId = Guid.NewGuid(), usuId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => op == "SqlExecNonQuery" ? "1" : sql.Contains("count(*)") ? FakeSqlWs.Fila(1) : InvoicesTests.Tabla(("MensajesId", typeof(Guid), null))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                typeof(dbAccess).GetField("sqlFormatter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(db, new CommonHelpers());
                db.UsuIdSeleccionada = usuId;
                var dt = new DataTable { Columns = { { "MensajesId", typeof(Guid) } } };
                dt.Rows.Add(mensajesId);

                db.PonerTodosLeidos(dt);

                Assert.Equal(usuId.ToString(), servicio.Llamadas.Single(l => l.Sql.Contains("count(*)")).Parametros["UsuId"]);
                Assert.Equal("True", servicio.Llamadas.Single(l => l.Sql.StartsWith("INSERT INTO uniTablaMensajesUsuariosRecibidos")).Parametros["MensajesUsuariosRecibidosSN"]);
            }
        }
    }
}
