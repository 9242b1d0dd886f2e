/*
 * Binds the shared document-detail and tracking base classes to the ClienteTipos table by setting
 * DocTabla in each constructor.
 */
using VelneMex.Documentos;

namespace VelneMex.TablasMaestras
{
    internal class DocClienteTipos : DetDocumentos
    {
        public DocClienteTipos()
        {
            DocTabla = "ClienteTipos";
        }
    }

    internal class SegClienteTipos : BaseSeguimiento
    {
        public SegClienteTipos()
        {
            DocTabla = "ClienteTipos";
        }
    }
}
