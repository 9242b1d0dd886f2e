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
    }
}
