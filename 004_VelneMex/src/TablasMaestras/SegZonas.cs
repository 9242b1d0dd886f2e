/*
 * Follow-up page bound to the "Zonas" table through DocTabla.
 */
namespace VelneMex.TablasMaestras
{
    class SegZonas : Documentos.BaseSeguimiento
    {
        public SegZonas()
        {
            DocTabla = "Zonas";
        }
    }
}
