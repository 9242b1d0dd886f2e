/*
 * Ties the document and follow-up views of the base classes to the "Arqueos" table by setting
 * DocTabla in each constructor.
 */
using VelneMex.Documentos;

namespace VelneMex.Cajas
{
    class DocArqueos : DetDocumentos
    {
        public DocArqueos()
        {
            DocTabla = "Arqueos";
        }
    }

    class SegArqueos : BaseSeguimiento
    {
        public SegArqueos()
        {
            DocTabla = "Arqueos";
        }
    }
}
