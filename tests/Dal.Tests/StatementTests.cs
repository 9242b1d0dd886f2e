using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dal;
using Dal.Password;
using Xunit;

namespace Dal.Tests
{
    /// <summary>What the first-commit statements of 001_TorleLio hand to IDbAccess, and what reaches the server.</summary>
    public class StatementTests
    {
        private class Base : DbBase
        {
            public Base() : base("Data Source=.") { }
            public List<object> Valores => spParamValuesComun;
            public int Gestiona(IDbAccess db, DataTable dt) => ExecDataTableManager(db, dt, false);
        }

        private static string Responde(string operacion, string sql) => operacion == "SqlSelectDS" ? FakeSqlWs.Fila(new DateTime(2026, 1, 2)) : "1";

        [Fact]
        public void OneBasedMarkersAreFilledLikeNumberedOnes()
        {
            var b = new Base();
            b.AddSql("WHERE CliId = {0} AND SecAE=ģ2ĥ AND SecSeccion=ģ3ĥ");
            b.FormatSql(new DefPar(7), "'AE1'", 3);
            Assert.Equal("WHERE CliId = @pf0 AND SecAE='AE1' AND SecSeccion=3 ", b.Sql);

            Guid secId = Guid.NewGuid();
            using (var ws = new FakeSqlWs((op, sql) => FakeSqlWs.Fila(Guid.NewGuid())))
            {
                ws.Db.SqlValor("SELECT ClaId FROM Clases WHERE ClaSecId=ģ1ĥ AND ClaVale=ģ2ĥ AND ClaBaja=ģ3ĥ", secId, 12, false);
                var llamada = ws.Llamadas.Single();
                Assert.Equal("SELECT ClaId FROM Clases WHERE ClaSecId=@pf0 AND ClaVale=@pf1 AND ClaBaja=@pf2 ", llamada.Sql);
                Assert.Equal(new[] { secId.ToString(), "12", "False" }, new[] { "pf0", "pf1", "pf2" }.Select(n => llamada.Parametros[n]));
            }
        }

        [Fact]
        public void GatheredFieldsAndTheServerTimeGoIntoOneInsert()
        {
            var dt = new DataTable("Clases");
            dt.Columns.Add("ClaId", typeof(Guid));
            dt.Columns.Add("ClaAENombre");
            dt.Columns.Add("ClaCEsCode", typeof(int));
            dt.Rows.Add(DBNull.Value, "Ana", 2);
            using (var ws = new FakeSqlWs(Responde))
            {
                IDbAccess db = ws.Db;
                db.SqlSelectInto("Clases");
                db.SqlInsertFields(dt.Rows[0], "ClaId", "ClaAENombre");
                db.AddParam("ClaAEGenero", "M");
                db.SqlInsertFields(dt.Rows[0], "ClaCEsCode");
                db.AddParam("ClaFInicio", db.ToSqlDateTimeNow());
                Assert.Equal(1, db.SqlInsertExec());

                Assert.Equal(new[] { "SqlSelectDS", "SqlExecNonQuery" }, ws.Llamadas.Select(l => l.Operacion));
                Assert.Equal("INSERT INTO Clases ([ClaId], [ClaAENombre], [ClaAEGenero], [ClaCEsCode], [ClaFInicio]) VALUES (@ClaId, @ClaAENombre, @ClaAEGenero, @ClaCEsCode, @ClaFInicio)", ws.Llamadas[1].Sql);
                Assert.Equal(new[] { "", "Ana", "M", "2" }, new[] { "ClaId", "ClaAENombre", "ClaAEGenero", "ClaCEsCode" }.Select(n => ws.Llamadas[1].Parametros[n]));
                Assert.StartsWith("01/02/2026", ws.Llamadas[1].Parametros["ClaFInicio"]);
            }
        }

        [Fact]
        public void PasswordChangeOverTheWebServiceKeepsTheWhereGiven()
        {
            using (var ws = new FakeSqlWs(Responde))
            {
                Assert.Equal(string.Empty, new PassPolicy().SetPass(ws.Db, "Usuarios", "UsuPassword", "UsuFechaPass", "WHERE UsuId = 5", "Secreto1", false));
                var update = ws.Llamadas.Last();
                Assert.Equal("UPDATE Usuarios SET [UsuPassword] = @UsuPassword, [UsuFechaPass] = @UsuFechaPass WHERE UsuId = 5", update.Sql);
                Assert.Equal(PassPolicy.GetCheckSum("Secreto1"), update.Parametros["UsuPassword"]);
            }
        }

        [Fact]
        public void EmptyByteColumnIsBoundAsBinary()
        {
            var fake = new FakeDb((m, a) => m.StartsWith("Sql") ? (object)1 : null);
            var dt = new DataTable("Documentos");
            dt.Columns.Add("DocId", typeof(int));
            dt.Columns.Add("DocFichero", typeof(byte[]));
            dt.Rows.Add(1, DBNull.Value);

            new Base().Gestiona(fake.Db, dt);
            var param = fake.Llamadas.Single(l => l.Metodo == "AddParam" && (string)l.Args[0] == "DocFichero");
            Assert.Equal(new object[] { "DocFichero", DBNull.Value, SqlDbType.VarBinary }, param.Args);
        }

        [Fact]
        public void UnmetConditionGivesTheNoFilterValueOfTheNamePrefix()
        {
            var b = new Base();
            b.AddParam(false, "@L_Activo", 1);
            b.AddParam(false, "@I_TuAuto", 1);
            b.AddParam(false, "@B_Solo50", true);
            b.AddParam(false, "@P_Dni", "123");
            b.AddParam(true, "@L_SoloCode", 4);
            Assert.Equal(new object[] { -1, -1, false, DBNull.Value, 4 }, b.Valores);
        }

        [Fact]
        public void ProcedureNameWithAnArgumentListRunsAsTheProcedureCall()
        {
            using (var ws = new FakeSqlWs(Responde))
            {
                IDbAccess db = ws.Db;
                db.AddParam("TraId", 7);
                db.SqlUpdate("Tra", @" SP_INSERT_GALIBO9", @"(@TraId,null,'00')");
                var llamada = ws.Llamadas.Single();
                Assert.Equal("EXEC SP_INSERT_GALIBO9 @TraId,null,'00'", llamada.Sql);
                Assert.Equal("7", llamada.Parametros["TraId"]);
            }
        }
    }
}
