/*
 * BaseSeguimiento page pointed at the GrupoClientes table, without a display name.
 */
using VelneMex.Documentos;

namespace VelneMex.TablasMaestras
{
    class SegGrupoClientes : BaseSeguimiento
    {
        public SegGrupoClientes() : base()
        {
            DocTabla = "GrupoClientes";
        }
    }
}
