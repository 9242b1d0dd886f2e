/*
 * BaseSeguimiento page pointed at the Permisos table, without a display name.
 */
using VelneMex.Documentos;

namespace VelneMex.TablasMaestras
{
    class SegPermisos : BaseSeguimiento
    {
        public SegPermisos() : base()
        {
            DocTabla = "Permisos";
        }
    }
}
