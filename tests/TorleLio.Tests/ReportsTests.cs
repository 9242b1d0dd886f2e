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
        public void EveryReportGetsTheStudentsRecordAndRelationsUnderTheFixedTableNames()
        {
            Guid cli = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("CliId", typeof(Guid), cli))))
            {
                // PreImpresion registers these tables in the report (the report engine is a stand-in).
                List<DataTable> tablas = InvoicesTests.Db(servicio).GetClienteDTReportesNoAsync(cli, true, false);

                Assert.Equal(new[] { "_Clientes", "_Relaciones" }, tablas.Select(t => t.TableName));
                Assert.Equal(cli, tablas[0].Rows[0]["CliId"]);
                Assert.Contains("WHERE CliId = @CliId", servicio.Llamadas[0].Sql);
                Assert.Contains("WHERE RelacionClientes.ReCCliId = @CliId", servicio.Llamadas[1].Sql);
                Assert.All(servicio.Llamadas, l => Assert.Equal(cli.ToString(), l.Parametros["CliId"]));
            }
        }
    }
}
