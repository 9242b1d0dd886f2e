/*
 * Whenever an instance is constructed, sets the shared static BaseSeguimiento.DocTabla to the
 * "Presupuestos" table.
 */
using VelneMex.Documentos;

namespace VelneMex.Alumnos
{
    internal class SegPresupuestos : BaseSeguimiento
    {
        public SegPresupuestos()
        {
            BaseSeguimiento.DocTabla = "Presupuestos";
        }
    }
}
