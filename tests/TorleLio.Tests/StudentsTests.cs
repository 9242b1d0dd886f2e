using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Dal;
using Xunit;

namespace TorleLio.Tests
{
    public class StudentsTests
    {
        [Fact]
        public async Task StudentSearchJoinsConditionsOnTheRecordRowAndFillsTheFilters()
        {
            var fake = new Dal.Tests.FakeDb((metodo, args) => metodo == "SqlSelectDTAsync" ? Task.FromResult(new DataTable()) : null);
            var P = new dbAccess.BusquedaClientes(fake.Db, "Aux.dbo.");
            P.AddSql("@L_Activo <0 or C.CliActivo=@L_Activo");
            P.AddSql(@"and (@P_Tipo is null or
                        exists(SELECT null from {prefijo}TipCli Z Where Z.CliId=C.CliId{0}))");
            P.AddSql("@P_Apellido1 is null or C.CliApellido1 like @P_Apellido1+'%'");
            P.AddParam(true, "@L_Activo", 1);
            P.AddParam(true, "@P_Apellido1", "Gar");

            await P.SqlSelectDTAsync();

            string sql = (string)fake.Llamadas.Single(l => l.Metodo == "SqlSelectDTAsync").Args[0];
            Assert.StartsWith(CliFichaViewModel.WPaginarFotoGrande, sql);
            Assert.Contains("FROM Clientes C WHERE 1 = 1 and (@L_Activo <0 or C.CliActivo=@L_Activo) and (@P_Tipo is null or", sql);
            Assert.Contains("from Aux.dbo.TipCli Z Where Z.CliId=C.CliId and Z.TipId=@P_Tipo))", sql);
            Assert.EndsWith("and (@P_Apellido1 is null or C.CliApellido1 like @P_Apellido1+'%')", sql);
            Assert.DoesNotContain("{", sql);
            var nulos = fake.Llamadas.Where(l => l.Metodo == "AddParam" && l.Args.Length == 2).Select(l => (string)l.Args[0]).ToList();
            Assert.Equal(new[] { "@P_Tipo" }, nulos);

            // The second search (BuscarClientes retries with a shorter DNI) gives every parameter again, with its last value.
            fake.Llamadas.Clear();
            P.AddParam("@P_Apellido1", "Ga");
            await P.SqlSelectDTAsync();
            Assert.Equal("ClearParam", fake.Llamadas[0].Metodo);
            var dados = fake.Llamadas.Where(l => l.Metodo == "AddParam").Select(l => l.Args[l.Args.Length - 2] + "=" + l.Args[l.Args.Length - 1]).ToList();
            Assert.Equal(new[] { "@L_Activo=1", "@P_Apellido1=Ga", "@P_Tipo=" }, dados);
        }
    }
}
