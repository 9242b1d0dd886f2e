using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dal;
using Dal.Password;
using Xunit;

namespace Dal.Tests
{
    public class PassPolicyTests
    {
        [Fact]
        public void ValidatePassAppliesThePolicyRules()
        {
            var p = new PassPolicy();
            Assert.Equal(string.Empty, p.ValidatePass("Secreto1"));
            string corta = p.ValidatePass("ab");
            Assert.Contains("mínimo de 6", corta);
            Assert.Contains("dígito", corta);
            Assert.Contains("mayúscula", corta);
            Assert.Contains("confirmación", p.ValidatePass("Secreto1", "Secreto2"));
            Assert.Contains("por defecto", p.ValidatePass(p.GetDefaultPass(false)));
        }

        [Fact]
        public void CorrectPassLocksAfterTooManyFailures()
        {
            var p = new PassPolicy();
            p.LoadPolicity("FallosPasoEspera=1,TiempoEsperaBase=60");
            string guardada = PassPolicy.GetCheckSum("Secreto1");
            string id = Guid.NewGuid().ToString();
            Assert.True(p.CorrectPass("Secreto1", guardada, null, id));
            Assert.False(p.CorrectPass("Mala1", guardada, null, id));
            Assert.False(p.Locked(id));
            Assert.False(p.CorrectPass("Mala2", guardada, null, id));
            Assert.True(p.Locked(id));
            Assert.False(p.CorrectPass("Secreto1", guardada, null, id));
            Assert.Contains("intentos", p.LastInvalidAccess);
        }

        [Fact]
        public void CorrectPassAcceptsPlainTextStoredWithoutCheckSum()
        {
            var p = new PassPolicy();
            p.LoadPolicity("UseCheckSum=false");
            Assert.True(p.CorrectPass("Secreto1", "Secreto1", null, Guid.NewGuid().ToString()));
        }

        [Fact]
        public void CheckSumIsTheSaltedMd5InUpperHex()
        {
            Assert.Equal("0CA3A66554DF024106C999874891421D", PassPolicy.GetCheckSum("Secreto1"));
        }
    }

    public class DbBaseTests
    {
        private class Base : DbBase
        {
            public Base() : base("Data Source=.") { }
            public int Gestiona(IDbAccess db, DataTable dt, bool elimina) => ExecDataTableManager(db, dt, elimina);
        }

        [Fact]
        public void TableManagerUpsertsByFirstColumnAndDeletesTheMissing()
        {
            var existentes = new DataTable();
            existentes.Columns.Add("CliId", typeof(int));
            existentes.Rows.Add(1);
            existentes.Rows.Add(9);
            var fake = new FakeDb((m, a) => m == "SqlSelectDT" ? existentes : (object)(m.StartsWith("Sql") ? 1 : null));
            var dt = new DataTable("Clientes");
            dt.Columns.Add("CliId", typeof(int));
            dt.Columns.Add("CliNombre");
            dt.Rows.Add(1, "Ana");
            dt.Rows.Add(2, "Luis");

            Assert.Equal(3, new Base().Gestiona(fake.Db, dt, true));
            var upserts = fake.Llamadas.Where(l => l.Metodo == "SqlUpdateInsert").ToList();
            Assert.Equal(2, upserts.Count);
            Assert.Equal("[CliId] = @CliId", upserts[0].Args[1]);
            var borrado = fake.Llamadas.Single(l => l.Metodo == "SqlDelete");
            var param = fake.Llamadas.Last(l => l.Metodo == "AddParam" && fake.Llamadas.IndexOf(l) < fake.Llamadas.IndexOf(borrado));
            Assert.Equal(9, param.Args[1]);
        }

        [Fact]
        public void HashChangesWithTheData()
        {
            var dt = new DataTable("Clientes");
            dt.Columns.Add("CliId", typeof(int));
            dt.Columns.Add("CliNombre");
            dt.Rows.Add(1, "Ana");
            var ds = new DataSet();
            ds.Tables.Add(dt);
            string antes = DbBase.GetHash(ds, "", false);
            Assert.Equal(antes, DbBase.GetHash(ds, "", false));
            dt.Rows[0]["CliNombre"] = "Eva";
            Assert.NotEqual(antes, DbBase.GetHash(ds, "", false));
        }
    }

    public class WebServiceValuesTests
    {
        [Fact]
        public void SavedBytesAndNullReachTheServiceApartFromText()
        {
            var dt = new DataTable("Imagenes");
            dt.Columns.Add("ImaId", typeof(Guid));
            dt.Columns.Add("ImaImagen", typeof(byte[]));
            dt.Columns.Add("ImaNotas");
            dt.Columns.Add("ImaTitulo");
            dt.Rows.Add(Guid.NewGuid(), new byte[] { 0, 1, 254 }, DBNull.Value, "");
            using (var ws = new FakeSqlWs((op, sql) => "1"))
            {
                Assert.Equal(1, ws.Db.DataTableManager(dt, false));
                var valores = ws.Llamadas.Single().Valores;
                Assert.Equal(new byte[] { 0, 1, 254 }, (byte[])valores["ImaImagen"]);
                Assert.Null(valores["ImaNotas"]);
                Assert.Equal("", valores["ImaTitulo"]);
            }
        }
    }
}
