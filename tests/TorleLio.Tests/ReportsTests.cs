using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class ReportsTests
    {
        [Fact]
        public void EveryReportGetsTheStudentsRecordRelationsAndLessonsUnderTheFixedTableNames()
        {
            Guid cli = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("CliId", typeof(Guid), cli))))
            {
                // PreImpresion registers these tables in the report; FormFichaTeorico and FormFichaPractica select from "_Relaciones" and "_Clases".
                List<DataTable> tablas = InvoicesTests.Db(servicio).GetClienteDTReportesNoAsync(cli, true, false);

                Assert.Equal(new[] { "_Clientes", "_Relaciones", "_Clases" }, tablas.Select(t => t.TableName));
                Assert.Equal(cli, tablas[0].Rows[0]["CliId"]);
                Assert.Contains("WHERE CliId = @CliId", servicio.Llamadas[0].Sql);
                Assert.Contains("RA.ReAId = RC.ReCReAId INNER JOIN vistaRelaciones AS R ON R.RelId = RA.ReARelId WHERE RC.ReCCliId = @CliId", servicio.Llamadas[1].Sql);
                foreach (string col in new[] { "C.*", "Co.ConCTiCode", "Co.ConPTiCode", "AS _ClaKMIni", "AS _ClaKMFin", "AS _ClaZoENombre", "AS _ClaEjTCodigo", "WHERE C.ClaCliId = @CliId" })
                    Assert.Contains(col, servicio.Llamadas[2].Sql);
                Assert.All(servicio.Llamadas, l => Assert.Equal(cli.ToString(), l.Parametros["CliId"]));
            }
        }
    }
}
