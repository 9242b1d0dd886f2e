using System;
using System.Data;
using System.Data.SqlTypes;
using System.Threading.Tasks;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.Alumnos
{
    /// <summary>
    /// Pestaña "Consultado por" de la ficha: quién ha consultado al alumno seleccionado.
    /// </summary>
    public partial class Consultado : BaseDetalle
    {
        public Consultado()
        {
            InitializeComponent();
            Tabla = "Clientes"; // Forzamos el alumno
        }

        protected override async Task CargaDatos()
        {
            dsBase = new DataSet();
            DataTable tabla = await DbCore.HisClienteConsultado(SqlDateTime.MinValue.Value, Ahora.Today, null, null, DbCore.IdSeleccionado);
            dsBase.Tables.Add(tabla);
            DataContext = tabla.DefaultView;
        }

        protected override bool GrabaDatos()
        {
            return true;
        }
    }
}
