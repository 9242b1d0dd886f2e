using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class LessonsTests
    {
        /// <summary>A dbAccess with its SQL formatter and privileges, over the SQL web service when one is given.</summary>
        internal static dbAccess Db(FakeSqlWs servicio = null)
        {
            dbAccess db = servicio != null ? InvoicesTests.Db(servicio) : (dbAccess)FormatterServices.GetUninitializedObject(typeof(dbAccess));
            typeof(dbAccess).GetField("sqlFormatter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(db, new CommonHelpers());
            db.Privilegios = new Privilegios();
            return db;
        }

        [Fact]
        public async Task StudentLessonsComeWithTheirEvaluationAndAStateChangeIsSaved()
        {
            Guid cli = Guid.NewGuid(), cla = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => op == "SqlExecNonQuery" ? "1" : InvoicesTests.Tabla(("ClaId", typeof(Guid), cla), ("_ClaEjeEvaluacion", typeof(int), 4))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                DataTable dt = await db.GetClienteClases(cli);

                Assert.Equal("Clases", dt.TableName);
                Assert.Equal(4, dt.Rows[0]["_ClaEjeEvaluacion"]);
                Assert.Contains("WHERE C.ClaCliId = @Id", servicio.Llamadas.Last().Sql);
                Assert.Equal(cli.ToString(), servicio.Llamadas.Last().Parametros["Id"]);

                Assert.Equal(1, db.SetClaseEstado(cla, 2));
                var estado = servicio.Llamadas.Last();
                Assert.Equal("UPDATE Clases SET ClaCEsCode = @CEsCode WHERE ClaId = @ClaId", estado.Sql);
                Assert.Equal("2", estado.Parametros["CEsCode"]);
                Assert.Equal(cla.ToString(), estado.Parametros["ClaId"]);
            }
        }

        [Fact]
        public async Task TeachersTickedForAnAvailabilityAreSavedToItWithoutTheirShownName()
        {
            Guid dis = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => op == "SqlExecNonQuery" ? "1" : InvoicesTests.Tabla(("DUsId", typeof(Guid), Guid.NewGuid()),
                ("DUsDisId", typeof(Guid), dis), ("DUsUsuId", typeof(Guid), Guid.NewGuid()), ("DUsActivo", typeof(bool), false), ("Name", typeof(string), "Luis"))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                DataTable profesores = await db.getListBoxDisponibilidadUsuarios(dis);
                Assert.Equal(dis.ToString(), servicio.Llamadas.Last().Parametros["Id"]);

                // DisponibilidadDet: the ticked list goes into its DataSet, loses the fields of other prefixes and is saved.
                profesores.Rows[0]["DUsActivo"] = true;
                var ds = new DataSet();
                ds.Tables.Add(profesores);
                Dal.DbBase.QuitarCamposDiferentePrefijo(ds);
                db.setDataSet(ds);

                var grabada = servicio.Llamadas.Last();
                Assert.StartsWith("UPDATE DisponibilidadUsuarios SET", grabada.Sql);
                Assert.DoesNotContain("Name", grabada.Sql);
                Assert.Equal("True", grabada.Parametros["DUsActivo"]);
                Assert.Equal(dis.ToString(), grabada.Parametros["DUsDisId"]);
            }
        }

        [Fact]
        public async Task WaitingListIsTheWholeListInItsOrderAndANewEntryTakesTheStudentsZone()
        {
            // Moving a student up or down (ordenRow) is behind the hidden strings; this is the step before it.
            Guid cli = Guid.NewGuid(), zon = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => sql.Contains("tabla40") ? InvoicesTests.Tabla(("TablaClave", typeof(string), "CliId"))
                : sql.Contains("CliZonId") ? FakeSqlWs.Fila(zon) : InvoicesTests.Tabla(("EspCliId", typeof(Guid), cli), ("ZonNombre", typeof(string), "Centro"))))
            {
                dbAccess db = Db(servicio);
                DataTable espera = await db.GetClienteEspera(cli);

                Assert.Equal("Espera", espera.TableName);
                Assert.EndsWith("ORDER BY E.EspOrden", servicio.Llamadas.Last().Sql);
                Assert.Empty(servicio.Llamadas.Last().Parametros);
                Assert.Equal(zon, db.GetClienteZona(cli));
                Assert.Equal("SELECT CliZonId FROM Clientes WHERE CliId = '" + cli + "'", servicio.Llamadas.Last().Sql);
            }
        }

        [Fact]
        public async Task ClockShowsTheEntriesOfTheWholeLastDay()
        {
            Guid cli = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("ClRId", typeof(Guid), null))))
            {
                await InvoicesTests.Db(servicio).getRegistros(new DateTime(2026, 3, 2, 9, 0, 0), new DateTime(2026, 3, 4, 9, 0, 0), true, false, "ClientesRegistros", cli);

                var llamada = servicio.Llamadas.Single();
                Assert.Equal("SELECT * FROM [ClientesRegistros] WHERE ClRCliId = @Id AND ClRFAlta >= @Desde AND ClRFAlta < @Hasta AND ClREntrada = 1 ORDER BY ClRFAlta DESC", llamada.Sql);
                Assert.Equal(cli.ToString(), llamada.Parametros["Id"]);
                Assert.Equal(new DateTime(2026, 3, 2).ToString(CultureInfo.InvariantCulture), llamada.Parametros["Desde"]);
                Assert.Equal(new DateTime(2026, 3, 5).ToString(CultureInfo.InvariantCulture), llamada.Parametros["Hasta"]);
            }
        }
    }
}
