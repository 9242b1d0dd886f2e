using System;
using System.Data;
using System.Windows;
using VelneMex.Controles;

namespace VelneMex
{
    public static class Extensiones
    {
        /// <summary>Número de filas (las filas de un DataTable no son IEnumerable&lt;T&gt;).</summary>
        public static int Count(this DataRowCollection Filas) => Filas.Count;

        public static Visibility BoolToVisibility(this bool Visible) => Base.Fun.BoolToVisibility(Visible);

        public static Guid ToGuid(this object Valor) => Base.Fun.GuidorEmpty(Valor);

        public static bool IsNullOrDbNull(this object Valor) => Base.Fun.IsNullOrDbNull(Valor);

        public static bool IsNull(this object Valor) => Base.Fun.IsNull(Valor);
    }
}
