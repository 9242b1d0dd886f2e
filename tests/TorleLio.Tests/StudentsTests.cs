using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class StudentsTests
    {
        [Fact]
        public async Task StudentSearchSendsTheRecordRowWithItsConditionsAndTheNoFilterValues()
        {
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("CliCode", typeof(int), 7), ("CliNombre", typeof(string), "Ana"))))
            {
                DataTable dt = await InvoicesTests.Db(servicio).BuscarClientes(-1, "Gar", null, null, null, null, null, null, null, null, 1, -1, false);

                Assert.Equal("Ana", dt.Rows.Cast<DataRow>().Single()["CliNombre"]);
                var llamada = servicio.Llamadas.Single();
                Assert.StartsWith(FichaClienteSql.SelectIdYCodigo, llamada.Sql);
                Assert.Contains("WHERE 1 = 1 and (@L_Activo <0 or C.CliActivo=@L_Activo) and (@P_Tipo is null or", llamada.Sql);
                Assert.Contains("Z.CliId=C.CliId and Z.TipId=@P_Tipo))", llamada.Sql);
                Assert.Contains("and (@P_Apellido1 is null or C.CliApellido1 like @P_Apellido1+'%')", llamada.Sql);
                Assert.DoesNotContain("{", llamada.Sql);
                Assert.Equal("Gar", llamada.Parametros["P_nombre"]);
                Assert.Equal("1", llamada.Parametros["L_Activo"]);
                Assert.Equal("-1", llamada.Parametros["L_SoloCode"]);
                Assert.Equal("-1", llamada.Parametros["I_TuAuto"]);
                Assert.Equal("", llamada.Parametros["P_Tipo"]);
            }
        }

        [Fact]
        public async Task ChargeMadeForAStudentCarriesTheStudent()
        {
            Guid cliId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => "1"))
            {
                await Task.Run(() => InvoicesTests.Db(servicio).SetCargoInteligente(cliId, Guid.NewGuid(), Guid.NewGuid(), "Matrícula", 1, 50m,
                    Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.Empty, false, DateTime.Today, Guid.Empty, Guid.Empty));

                var cargo = servicio.Llamadas.Single(l => l.Sql.StartsWith("INSERT INTO Cargos"));
                Assert.Contains("[CarCliId]", cargo.Sql);
                Assert.Equal(cliId.ToString(), cargo.Parametros["CarCliId"]);
            }
        }

        [Fact]
        public async Task BudgetListFiltersByTheTariffPermitAndTheSavedActiveColumn()
        {
            Guid perId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("PreNombre", typeof(string), "Permiso B"))))
            {
                DataTable dt = await InvoicesTests.Db(servicio).GetBusPresupuestos(perId, 1);

                Assert.Equal("Permiso B", dt.Rows.Cast<DataRow>().Single()["PreNombre"]);
                var llamada = servicio.Llamadas.Single();
                Assert.Contains("T.TarPerId = @PerId", llamada.Sql);
                Assert.Contains("P.PreActivo = 1", llamada.Sql);
                Assert.Equal(perId.ToString(), llamada.Parametros["PerId"]);
            }
        }

        [Fact]
        public async Task VoucherLinesWithTheScreensOpenRangeAreNotLimitedByDate()
        {
            Guid valId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("VLiNombre", typeof(string), "Clase práctica"))))
            {
                DataTable dt = await InvoicesTests.Db(servicio).ValesDetalles(0, valId, Guid.Empty, Guid.Empty, DBNull.Value, 0, DateTime.MinValue, DateTime.MaxValue,
                    DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, true, true, true);

                Assert.Equal("Clase práctica", dt.Rows.Cast<DataRow>().Single()["VLiNombre"]);
                var llamada = servicio.Llamadas.Single();
                Assert.DoesNotContain("@Desde", llamada.Sql);
                Assert.DoesNotContain("@Hasta", llamada.Sql);
                Assert.Equal(valId.ToString(), llamada.Parametros["V_ValId"]);
            }
        }

        [Fact]
        public async Task TariffTabMarkerLooksForNewConceptsInTheSelectedStudentsOwnTariffOption()
        {
            Guid cliId = Guid.NewGuid(), tarId = Guid.NewGuid(), taOId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => sql.StartsWith("SELECT CliTarId")
                ? InvoicesTests.Tabla(("CliTarId", typeof(Guid), tarId), ("CliTaOId", typeof(Guid), taOId))
                : InvoicesTests.Tabla(("n", typeof(int), 2))))
            {
                Assert.True(await Task.Run(() => InvoicesTests.Db(servicio).IsUpdateTarifaNoAsync(cliId, Guid.Empty, Guid.Empty)));

                var cuenta = servicio.Llamadas[1];
                Assert.Contains("NOT EXISTS (SELECT 1 FROM ClienteTarifaLineas L WHERE L.CTLCliId = @CliId", cuenta.Sql);
                Assert.Equal(cliId.ToString(), cuenta.Parametros["CliId"]);
                Assert.Equal(tarId.ToString(), cuenta.Parametros["TarId"]);
                Assert.Equal(taOId.ToString(), cuenta.Parametros["TaOId"]);
            }
        }

        [Fact]
        public async Task RemovingAStudentDeletesThatStudentsSectionLinks()
        {
            Guid cliId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => op == "SqlExecNonQuery" ? "1" : InvoicesTests.Tabla(("CliTuAutoescuela", typeof(int), null))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                typeof(dbAccess).GetField("sqlFormatter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(db, new CommonHelpers());
                db.IdSeleccionado = cliId;

                Assert.True(await Task.Run(() => db.DelMovimientosAlumno(cliId, "Baja")));

                Assert.Equal("DELETE FROM SecCli WHERE CliId='" + cliId + "'", servicio.Llamadas.Single(l => l.Sql.StartsWith("DELETE FROM SecCli")).Sql);
            }
        }
    }

    public class StudentsWithAccountTests
    {
        [Fact]
        public async Task SearchWithAccountSyncsTuAutoescuelaBeforeSearchingAgain()
        {
            using (var servicio = new FakeSqlWs((op, sql) => op == "SqlExecNonQuery" ? "0" : InvoicesTests.Tabla(("CliCode", typeof(int), 7), ("Editable", typeof(int), 0))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                var privado = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                typeof(dbAccess).GetField("sqlFormatter", privado).SetValue(db, new CommonHelpers());
                db.Privilegios = new Privilegios();
                var config = (Dictionary<string, string>)typeof(Privilegios).GetField("config", privado).GetValue(db.Privilegios);
                config["tuautoescuela_email"] = "a@b.es";
                config["tuautoescuela_password"] = "clave";

                DataTable dt = await db.BuscarClientes(-1, null, null, null, null, null, null, null, null, null, -1, 1, false);

                Assert.Equal(7, dt.Rows.Cast<DataRow>().Single()["CliCode"]);
                Assert.Equal(new[] { "SqlSelectDS", "SqlExecNonQuery", "SqlSelectDS" }, servicio.Llamadas.Select(l => l.Operacion));
                Assert.StartsWith("UPDATE CliEntes SET CliFoto = 'FotoCarnet.jpg' WHERE CliId IN (SELECT CliId FROM CliTuAutoescuela);", servicio.Llamadas[1].Sql);
                Assert.Contains("Update CarGas set CargDesactualizado = 1", servicio.Llamadas[1].Sql);
            }
        }

        [Fact]
        public void ConceptInTariffSetsTheStudentsTariffBeforeCountingAndTakesTheIdsAsParameters()
        {
            Guid cliId = Guid.NewGuid(), conId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => FakeSqlWs.Fila(1)))
            {
                Assert.True(InvoicesTests.Db(servicio).IsConceptoEnTarifa(cliId, conId));

                var llamada = servicio.Llamadas.Single();
                Assert.StartsWith("DECLARE @TarId uniqueidentifier SELECT @TarId = CliIdTarifa FROM CliEntes Where CliId=@CliId", llamada.Sql);
                Assert.Equal(new[] { cliId.ToString(), conId.ToString() }, new[] { llamada.Parametros["CliId"], llamada.Parametros["ConId"] });
            }
        }
    }
}
