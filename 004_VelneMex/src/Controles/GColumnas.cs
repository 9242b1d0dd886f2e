using System.Windows.Controls;
using System.Windows.Data;

namespace VelneMex.Controles
{
    /// <summary>
    /// Columnas de GDataGrid: Nombre es el campo enlazado, Titulo la cabecera y el tipo de campo
    /// da el ancho que aplica GDataGrid.AplicaTipoCampos.
    /// </summary>
    public class GColText : DataGridTextColumn
    {
        public string Nombre { get => (Binding as Binding)?.Path?.Path; set => Binding = new Binding(value); }
        public string Titulo { get => Header?.ToString(); set => Header = value; }
        protected TipoCampos TipoCampo { set => DataGridColumnHelper.SetTipoCampo(this, value); }
    }

    public class GColTelefono : GColText { }

    public class GColEmail : GColText { public GColEmail() { TipoCampo = TipoCampos.Largo; } }

    public class GColFecha : GColText { public GColFecha() { TipoCampo = TipoCampos.Fecha; } }

    public class GColHora : GColText { public GColHora() { TipoCampo = TipoCampos.Hora; } }

    public class GColEntero : GColText { public GColEntero() { TipoCampo = TipoCampos.Enano; } }

    public class GColNumero : GColText { public GColNumero() { TipoCampo = TipoCampos.Enano; } }

    public class GColText2 : GColText { public GColText2() { TipoCampo = TipoCampos.Largo; } }

    public class GColBool : DataGridCheckBoxColumn
    {
        public GColBool() { DataGridColumnHelper.SetTipoCampo(this, TipoCampos.Icono); }
        public string Nombre { get => (Binding as Binding)?.Path?.Path; set => Binding = new Binding(value); }
        public string Titulo { get => Header?.ToString(); set => Header = value; }
    }
}
