using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Dal;
using TorleLio;
using Xunit;

namespace TorleLio.Tests
{
    public class ServiceSigningTests
    {
        [Fact]
        public void ParametersSignTheTickWithTheKeysFromSettings()
        {
            ConfigLocal.Write("ConfigWs", "ADM1", "clave-uno");
            ConfigLocal.Write("ConfigWs", "ADM2", "clave-dos");
            ConfigLocal.Write("Config", "ADM1", "fs-uno");
            ConfigLocal.Write("Config", "ADM2", "fs-dos");

            AssertFirmado(BaseWS.Parameters, "clave-uno", "clave-dos");
            AssertFirmado(BaseFS.Parameters, "fs-uno", "fs-dos");
        }

        private static void AssertFirmado(string parametros, string clave1, string clave2)
        {
            Assert.StartsWith("/?CurTick=", parametros);
            var query = HttpUtility.ParseQueryString(parametros.Substring(2));
            byte[] esperado = SHA1.Create().ComputeHash(Encoding.Unicode.GetBytes(clave1 + query["CurTick"] + clave2));
            Assert.Equal(Convert.ToBase64String(esperado), query["CurCode"]);
        }
    }

    public class SqlServerLocalInfoTests
    {
        [Fact]
        public void ReadsTheInstanceInfoInEnglishAndSpanish()
        {
            var ingles = new SqlServerLocal.Info(new[] { "Name:               CoreTelmevex", "Version:            15.0.4153.1", "Shared name:        CoreTelmevex", "Owner:              PC\\ana", "Auto-create:        No", "State:              Running" });
            Assert.Equal("CoreTelmevex", ingles.Name);
            Assert.Equal(new Version(15, 0, 4153, 1), ingles.Version);
            Assert.Equal("CoreTelmevex", ingles.SharedName);
            Assert.False(ingles.AutoCreate);
            Assert.Equal(SqlServerLocal.Info.States.Running, ingles.State);

            var espanol = new SqlServerLocal.Info(new[] { "Nombre:  CoreTelmevex", "Versión:  15.0.2000.5", "Estado:  Detenida" });
            Assert.Equal(SqlServerLocal.Info.States.Stopped, espanol.State);
            Assert.True(espanol.AutoCreate);
            Assert.Equal(SqlServerLocal.Info.States.Unknown, new SqlServerLocal.Info(new[] { "Name: X", "Version: 1.0", "State: Pausada" }).State);
        }
    }

    public class CommonHelpersTests
    {
        [Fact]
        public void ToSqlWritesSafeLiterals()
        {
            var f = new CommonHelpers();
            Assert.Equal("NULL", f.ToSql((object)null));
            Assert.Equal("NULL", f.ToSql(DBNull.Value));
            Assert.Equal("'O''Brien'", f.ToSql("O'Brien"));
            Assert.Equal("'2026-03-18T09:05:00.000'", f.ToSql(new DateTime(2026, 3, 18, 9, 5, 0)));
            Assert.Equal("12.5", f.ToSql(12.5m));
            Assert.Equal("1", f.ToSql(true));
            Assert.Equal("'00000000-0000-0000-0000-000000000000'", f.ToSql(Guid.Empty));
        }
    }

    public class DetailTableTests
    {
        /// <summary>tabla40 names the key of the table; the table itself answers with its Id column (and PPrTipo).</summary>
        private static string Responde(string op, string sql, string Clave, object Id) => op == "SqlExecNonQuery" ? "1" : sql.Contains("tabla40")
            ? InvoicesTests.Tabla(("TablaClave", typeof(string), Clave), ("TablaCampo", typeof(string), Clave), ("TablaSql", typeof(string), null))
            : InvoicesTests.Tabla((Clave, typeof(Guid), Id), ("PPrTipo", typeof(string), null));

        [Fact]
        public async Task DetailReadsTheSelectedRowByItsKey()
        {
            Guid id = Guid.NewGuid();
            using (var servicio = new Dal.Tests.FakeSqlWs((op, sql) => Responde(op, sql, "CliId", id)))
            {
                var db = InvoicesTests.Db(servicio);
                db.IdSeleccionado = id;
                var dt = await db.getTable("Clientes", db.IdSeleccionado);
                Assert.Equal("SELECT * FROM Clientes  WHERE CliId  = '" + id + "'", servicio.Llamadas.Last().Sql);
                Assert.Equal(id, dt.Rows.Cast<System.Data.DataRow>().Single()["CliId"]);
            }
        }

        [Fact]
        public async Task NewRowIsSavedToItsTable()
        {
            using (var servicio = new Dal.Tests.FakeSqlWs((op, sql) => Responde(op, sql, "PPrId", null)))
            {
                var db = InvoicesTests.Db(servicio);
                var dt = await db.getTable("PeticionPrivilegios", db.ConstanteNuevoId);
                dt.Rows[0]["PPrTipo"] = "Permitir";
                Assert.Equal(1, db.setDataTable(dt));
                Assert.StartsWith("UPDATE PeticionPrivilegios SET [PPrId] = @PPrId, [PPrTipo] = @PPrTipo", servicio.Llamadas.Last().Sql);
            }
        }
    }

    public class SyncLogTests
    {
        [Fact]
        public void MissingSyncDatesAreWrittenToTheSchoolsSyncLog()
        {
            Guid ldb = Guid.NewGuid();
            bool escrito = false;
            using (var servicio = new Dal.Tests.FakeSqlWs((op, sql) =>
            {
                if (op == "SqlExecNonQuery") { escrito = true; return "1"; }
                return InvoicesTests.Tabla(("LsyLdbId", typeof(Guid), escrito ? (object)ldb : DBNull.Value), ("LsyLsyFecha", typeof(DateTime), escrito ? (object)new DateTime(2026, 1, 1) : DBNull.Value),
                    ("ParValor", typeof(string), "5"), ("CfgValor", typeof(string), "1"));
            }))
            {
                var db = InvoicesTests.Db(servicio);
                typeof(dbAccess).GetField("installedAppVersion", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(db, new Version(1, 0));
                InfoVersionBBDD info = db.GetInfoVersionBBDD("AE001");
                Assert.Equal(new[] { "AE001..SyncLog", "AE001..SyncNextLog" }, servicio.Llamadas.Where(l => l.Operacion == "SqlExecNonQuery").Select(l => l.Sql.Split(' ')[1]));
                Assert.Equal(ldb, info.LdbId);
            }
        }
    }

    public class CacheTests
    {
        [Fact]
        public void SectionAndUserAreNullUntilLoaded()
        {
            var cache = new Cache();
            Assert.Null(cache.drSeccion);
            Assert.Null(cache.drUsuario);
        }
    }
}
