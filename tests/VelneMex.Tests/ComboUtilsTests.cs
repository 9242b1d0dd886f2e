using System;
using System.Data;
using System.Reflection;
using Xunit;

namespace VelneMex.Tests
{
    public class ComboUtilsTests
    {
        // ComboUtils is internal; only its DataTable members are called, none touches a WPF type.
        private static object Llama(string metodo, Type[] tipos, params object[] args)
        {
            Type tipo = typeof(VelneMex.Invocador).Assembly.GetType("VelneMex.ComboUtils");
            return tipo.GetMethod(metodo, BindingFlags.Public | BindingFlags.Static, null, tipos, null).Invoke(null, args);
        }

        [Fact]
        public void Empty_combos_take_text_codes_and_Todas_rows_need_no_Activo()
        {
            // HisMovimientos' state totals: text codes in DtVacio().
            var dt = (DataTable)Llama("DtVacio", Type.EmptyTypes);
            Llama("AddTodt", new[] { typeof(string), typeof(object), typeof(DataTable), typeof(bool) }, "Mov. Saldado", "0", dt, false);
            Assert.Equal("0", dt.Rows[0]["Value"]);

            // FormPrfTeorica's section combo: a combo query's table without Activo gets "Todas" on top.
            var secciones = new DataTable();
            secciones.Columns.Add("Value", typeof(Guid));
            secciones.Columns.Add("Display", typeof(string));
            secciones.Rows.Add(Guid.NewGuid(), "Centro");
            Llama("AddComboTodas", new[] { typeof(DataTable), typeof(string), typeof(object) }, secciones, "Todas", Guid.Empty);
            Assert.Equal(Guid.Empty, secciones.Rows[0]["Value"]);
        }
    }
}
