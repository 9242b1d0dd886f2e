using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dal.Tests;
using Xunit;

namespace TorleLio.Tests
{
    public class DocumentsTests
    {
        [Fact]
        public async Task DocumentFoldersGetTheirRecordsNameAndFoldersOfMissingRecordsGo()
        {
            Guid veh = Guid.NewGuid(), otro = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => sql.Contains("tabla40")
                ? InvoicesTests.Tabla(("TablaClave", typeof(string), "VehId"), ("TablaCampo", typeof(string), "VehMatricula"))
                : InvoicesTests.Tabla(("Id", typeof(Guid), veh), ("Nombre", typeof(string), "1234ABC"), ("_Activo", typeof(int), 1))))
            {
                // BusDocumentos: one row per "<table> <id>" folder, named by the records of the table.
                var dirs = new DataTable("Dirs");
                dirs.Columns.Add("Id", typeof(Guid));
                dirs.Columns.Add("Nombre", typeof(string));
                dirs.Rows.Add(veh, null);
                dirs.Rows.Add(otro, null);

                DataTable dt = await InvoicesTests.Db(servicio).BusDocumentos(dirs, 1, "Vehiculos");

                Assert.Equal(veh, dt.Rows.Cast<DataRow>().Single()["Id"]);
                Assert.Equal("1234ABC", dt.Rows[0]["Nombre"]);
                Assert.Equal("SELECT VehId AS Id, LTRIM(CONCAT(VehMatricula, '')) AS Nombre, CAST(1 AS int) AS _Activo FROM Vehiculos", servicio.Llamadas.Last().Sql);
            }
        }

        [Fact]
        public async Task TransferDocumentsOfAStudentComeFromTablesWithDistinctAliases()
        {
            Guid cli = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("Code", typeof(string), "TRAS"), ("NOMBRE", typeof(string), "Traslado"))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                typeof(dbAccess).GetField("sqlFormatter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(db, new CommonHelpers());
                DataTable dt = await db.getTableTraslados(cli);

                Assert.Equal("ficheros", dt.TableName);
                Assert.Equal("Traslado", dt.Rows[0]["NOMBRE"]);
                Assert.True(dt.Columns.Contains("CARPETA") && dt.Columns.Contains("TIPO"));
                // SQL Server compares aliases without case on a case-insensitive database.
                var alias = System.Text.RegularExpressions.Regex.Match(servicio.Llamadas.Last().Sql, @"ficheros (\w+), \S*EnlacesFicherosPlantillas (\w+)");
                Assert.True(alias.Success);
                Assert.NotEqual(alias.Groups[1].Value.ToLowerInvariant(), alias.Groups[2].Value.ToLowerInvariant());
                Assert.Contains(cli.ToString(), servicio.Llamadas.Last().Sql);
            }
        }

        [Fact]
        public async Task FollowUpsOfARecordAndTheDueAlarms()
        {
            Guid id = Guid.NewGuid();
            using (var servicio = new FakeSqlWs((op, sql) => InvoicesTests.Tabla(("SegConcepto", typeof(string), "Llamar"))))
            {
                dbAccess db = InvoicesTests.Db(servicio);
                DataTable dt = await db.getSeguimientos("Vehiculos", id);

                Assert.Equal("Llamar", dt.Rows[0]["SegConcepto"]);
                var llamada = servicio.Llamadas.Last();
                Assert.Contains("WHERE S.SegTabla = @Tabla AND S.SegOrigenId = @Id", llamada.Sql);
                Assert.Equal(new Dictionary<string, string> { ["Tabla"] = "Vehiculos", ["Id"] = id.ToString() }, llamada.Parametros);

                await db.GetBusSeguimientos(true);
                Assert.Contains("WHERE @Avisos = 0 OR (S.SegAvisar = 1 AND S.SegAlarma <= GETDATE())", servicio.Llamadas.Last().Sql);
                Assert.Equal("True", servicio.Llamadas.Last().Parametros["Avisos"]);
            }
        }
    }
}
