using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class ReviewRelacionesTests
    {
        /// <summary>Answers a SELECT with an empty table whose columns follow its select list (A.* being the grouping's own).</summary>
        private static string SegunSelect(string sql)
        {
            var dt = new DataTable("T");
            string lista = sql.Substring(7, sql.IndexOf(" FROM ", StringComparison.Ordinal) - 7);
            foreach (string campo in lista.Split(',').Select(c => c.Trim()))
            {
                if (campo == "A.*")
                {
                    foreach (string c in new[] { "ReAId", "ReARelId", "ReASecId", "ReAPrfUsuId" }) dt.Columns.Add(c, typeof(Guid));
                    dt.Columns.Add("ReAOrden", typeof(int));
                    continue;
                }
                string nombre = campo.Substring(campo.LastIndexOf(" AS ", StringComparison.Ordinal) + 4);
                dt.Columns.Add(nombre, nombre == "Activo" ? typeof(bool) : nombre == "Display" ? typeof(string) : typeof(Guid));
            }
            dt.Rows.Add(dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName == "Value" ? (object)Guid.NewGuid() : c.ColumnName == "Activo" ? (object)false : DBNull.Value).ToArray());
            var ds = new DataSet();
            ds.Tables.Add(dt);
            var sw = new System.IO.StringWriter();
            ds.WriteXml(sw, XmlWriteMode.WriteSchema);
            return sw.ToString();
        }

        [Fact]
        public async Task GroupingsOfAnExamListKeepTheirOwnColumnsWhenTheDetailSavesThem()
        {
            Guid relId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => SegunSelect(sql)))
            {
                DataTable dt = await InvoicesTests.Db(servicio).GetRelacionAgrupaciones(false, relId);
                Guid secId = (Guid)dt.Rows[0]["Value"];

                Dal.DbBase.QuitarCamposDiferentePrefijo(dt);

                Assert.Equal("ReAId", dt.Columns[0].ColumnName);
                Assert.All(dt.Columns.Cast<DataColumn>(), c => Assert.StartsWith("ReA", c.ColumnName));
                Assert.Equal(relId, dt.Rows[0]["ReARelId"]);
                Assert.Equal(secId, dt.Rows[0]["ReASecId"]);
            }
        }

        [Fact]
        public async Task ClassesOfAnExamListAreReadFromTheTableTheDetailSavesThemTo()
        {
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("ReClId", typeof(Guid), null))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                db.IdSeleccionado = Guid.NewGuid();

                DataTable dt = await db.GetRelacionesClasesSeleccionadoAsync();

                Assert.Contains("FROM " + dt.TableName + " ", servicio.Llamadas.Single().Sql);
                Assert.Equal(db.IdSeleccionado.ToString(), servicio.Llamadas.Single().Parametros["RelId"]);
            }
        }

        [Fact]
        public void FeeWizardOpensOnlyOnUnusedFeesOfTheTypeTheUserHolds()
        {
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("TasId", typeof(Guid), Guid.NewGuid()))))
            {
                dbAccess db = InvoicesTests.Db(servicio);

                Assert.True(db.HayTasasDisponiblesNoAsync("2.1"));

                var llamada = servicio.Llamadas.Single();
                Assert.Equal("SELECT * FROM Tasas WHERE UsuId = @UsuId AND TasTCode = @Codigo AND ISNULL(Usada, 0) = 0", llamada.Sql.Trim());
                Assert.Equal("2.1", llamada.Parametros["Codigo"]);
                Assert.Equal(db.UsuIdSeleccionada.ToString(), llamada.Parametros["UsuId"]);
            }
        }

        [Fact]
        public async Task ExamListDatesComeNumberedFirstAndGroupingsByTheIdTheirStudentsLoadBy()
        {
            Guid relId = Guid.NewGuid(), tipo = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("Value", typeof(Guid), null))))
            {
                dbAccess db = InvoicesTests.Db(servicio);

                await db.GetRelacionesFechas(1, DBNull.Value, new DateTime(2026, 3, 4), tipo, 3);
                var fechas = servicio.Llamadas.Last();
                Assert.StartsWith("SELECT ROW_NUMBER() OVER (ORDER BY RelFechaIni) AS _nRow, RelId, RelFechaIni, RelFechaFin, ReGId, ", fechas.Sql);
                Assert.Equal(tipo.ToString(), fechas.Parametros["ReTId"]);
                Assert.Equal("3", fechas.Parametros["nReg"]);
                Assert.False(fechas.Parametros.ContainsKey("RelJptId"));

                await db.GetRelacionAgrupacionesRelacion(true, relId);
                var agrupaciones = servicio.Llamadas.Last();
                Assert.StartsWith("SELECT A.ReAId AS Value, ", agrupaciones.Sql);
                Assert.Contains("A.ReAPrfUsuId AS OrigenId", agrupaciones.Sql);
                Assert.Equal(relId.ToString(), agrupaciones.Parametros["RelId"]);
            }
        }

        [Fact]
        public async Task FeesListNamesItsThreeTablesAndGivesTheUseDateAsTasFUso()
        {
            var tres = new DataSet();
            for (int i = 0; i < 3; i++) tres.Tables.Add(new DataTable("T" + i) { Columns = { { "X", typeof(int) } } });
            var sw = new System.IO.StringWriter();
            tres.WriteXml(sw, XmlWriteMode.WriteSchema);
            using (var servicio = new FakeSqlWs((op, sql) => sw.ToString()))
            {
                DataSet ds = await InvoicesTests.Db(servicio).GetTasasListado(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), true, false, "10", DBNull.Value, DBNull.Value, "", "");

                Assert.Equal(new[] { "Tasas", "Resumen", "Total" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
                var llamada = servicio.Llamadas.Last();
                Assert.StartsWith("SELECT T.*, T.FechaUso AS TasFUso FROM Tasas AS T WHERE 1 = 1 AND ISNULL(T.Usada, 0) = 0 AND T.NTasa = @TaTCode ", llamada.Sql);
                Assert.Equal("10", llamada.Parametros["TaTCode"]);
            }
        }

        [Fact]
        public void RelationsOfATermReadTheLimitsOfThatTermsGroup()
        {
            Guid reTId = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("ReAId", typeof(Guid), Guid.NewGuid()), ("ReALimPrf", typeof(bool), false), ("ReALimPrfAux", typeof(bool), false))))
            {
                LessonsTests.Db(servicio).GetRelaciones_EnClientesNoAsync(reTId, Guid.NewGuid());

                Assert.Contains("WHERE RE1.ReTId = '" + reTId + "'", servicio.Llamadas[0].Sql);
            }
        }

        [Fact]
        public void TermsAreChosenByADateThatReadsTheSameInAnyDateFormat()
        {
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("ReAId", typeof(Guid), null))))
            {
                dbAccess db = LessonsTests.Db(servicio);

                db.GetRelacionesNoAsync(1, DBNull.Value, new DateTime(2026, 3, 13), DBNull.Value, 2);
                Assert.Contains("T.ReTRevFecha <= '2026-03-13T00:00:00.000'", servicio.Llamadas.Last().Sql);

                db.GetRelacionesProxNoAsync(Guid.NewGuid(), 1, Guid.NewGuid(), new DateTime(2026, 3, 13), Guid.NewGuid(), true, Guid.NewGuid());
                Assert.Contains("where '2026-03-13T00:00:00.000' between", servicio.Llamadas.Last().Sql);
            }
        }
    }
}
