using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dal;
using Dal.Password;
using Xunit;

namespace Dal.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void EncryptThenDecryptWithKeyAndIvGivesTheText()
        {
            byte[] key = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray();
            byte[] iv = Enumerable.Range(50, 8).Select(i => (byte)i).ToArray();
            string cifrado = Encryption.Encryption.EncryptData(key, iv, "Documentos/AE001");
            Assert.NotEqual("Documentos/AE001", cifrado);
            Assert.Equal("Documentos/AE001", Encryption.Encryption.DecryptData(cifrado, key, iv));
        }
    }

    public class PassPolicityTests
    {
        [Fact]
        public void ValidatePassAppliesThePolicyRules()
        {
            var p = new PassPolicity();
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
            var p = new PassPolicity();
            p.LoadPolicity("FallosPasoEspera=1,TiempoEsperaBase=60");
            string guardada = PassPolicity.GetCheckSum("Secreto1");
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
        public void CheckSumIsTheSaltedMd5InUpperHex()
        {
            Assert.Equal("0CA3A66554DF024106C999874891421D", PassPolicity.GetCheckSum("Secreto1"));
        }
    }

    public class DataSetManagerTests
    {
        [Fact]
        public void SendsInBatchesAndReportsProgress()
        {
            var tamaños = new List<int>();
            var fake = new FakeDb((m, a) => { tamaños.Add(((DataSet)a[0]).Tables[0].Rows.Count); return 1; });
            var dt = new DataTable("Clientes");
            dt.Columns.Add("CliId", typeof(int));
            for (int i = 0; i < 2500; i++) dt.Rows.Add(i);
            var ds = new DataSet();
            ds.Tables.Add(dt);
            var progreso = new List<int>();
            var manager = new DataSetManager(fake.Db) { nRegPorEnvio = 1000 };
            manager.Progreso = (s, actual, total, msg) => progreso.Add(actual);

            Assert.Equal(3, manager.setDataSet(ds));
            Assert.Equal(new[] { 1000, 1000, 500 }, tamaños);
            Assert.Equal(new[] { 999, 1999, 2499, 2500 }, progreso);
        }
    }

    public class DbBaseTests
    {
        private class Base : DbBase
        {
            public Base() : base("Data Source=.") { }
            public string Sql => spSql.ToString();
            public List<object> Valores => spParamValuesComun;
            public int Gestiona(IDbAccess db, DataTable dt, bool elimina) => ExecDataTableManager(db, dt, elimina);
        }

        [Fact]
        public void FormatSqlPassesDefParAsParametersAndTextAsIs()
        {
            var b = new Base();
            b.AddSql("SELECT * FROM Clientes WHERE CliId = {0} AND CliNombre = {1}");
            b.FormatSql(new DefPar(7), "'Ana'");
            Assert.Equal("SELECT * FROM Clientes WHERE CliId = @pf0 AND CliNombre = 'Ana' ", b.Sql);
            Assert.Equal(new object[] { 7 }, b.Valores);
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
        public void HashChangesWithTheDataAndDropsForeignColumns()
        {
            var dt = new DataTable("Clientes");
            dt.Columns.Add("CliId", typeof(int));
            dt.Columns.Add("CliNombre");
            dt.Columns.Add("PobNombre");
            dt.Rows.Add(1, "Ana", "Soria");
            var ds = new DataSet();
            ds.Tables.Add(dt);
            string antes = DbBase.GetHash(ds, "", false);
            Assert.Equal(antes, DbBase.GetHash(ds, "", false));
            dt.Rows[0]["CliNombre"] = "Eva";
            Assert.NotEqual(antes, DbBase.GetHash(ds, "", false));

            DbBase.QuitarCamposDiferentePrefijo(ds);
            Assert.Equal(new[] { "CliId", "CliNombre" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        }

        [Fact]
        public void GzipRoundTripsADataTable()
        {
            var dt = new DataTable("T");
            dt.Columns.Add("A");
            dt.Rows.Add("x");
            var copia = (DataTable)Dal.Utilidades.Gzip.DesserielizeObject(Dal.Utilidades.Gzip.SerielizeObject(dt));
            Assert.Equal("x", copia.Rows[0]["A"]);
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
