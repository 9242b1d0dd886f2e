/*
 * Document page bound to the "Zonas" table through DocTabla.
 */
namespace VelneMex.TablasMaestras
{
    class DocZonas : Documentos.DetDocumentos
    {
        public DocZonas()
        {
            DocTabla = "Zonas";
        }
    }
}
