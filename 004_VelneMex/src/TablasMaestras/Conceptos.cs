/*
 * Points the shared tracking and document-detail base classes at the Conceptos table through
 * DocTabla, set on construction.
 */
using VelneMex.Documentos;

namespace VelneMex.TablasMaestras
{
    internal class SegConceptos : BaseSeguimiento
    {
        public SegConceptos()
        {
            DocTabla = "Conceptos";
        }
    }

    internal class DocConceptos : DetDocumentos
    {
        public DocConceptos()
        {
            DocTabla = "Conceptos";
        }
    }
}
