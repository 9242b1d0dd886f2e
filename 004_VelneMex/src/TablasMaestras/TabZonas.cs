/*
 * Zone tab with no photo that adds listing, detail, follow-up and document pages, in that order.
 */
namespace VelneMex.TablasMaestras
{
    class TabZonas : Controles.BaseTab
    {
        public TabZonas()
        {
            ConFoto = false;
            Titulo = "Zonas geograficas";
            AddBase("Listado", typeof(BusZonas), false);
            AddBase("Detalles", typeof(DetZonas), false);
            AddBase("Seguimientos", typeof(SegZonas), false);
            AddBase("Documentos", typeof(DocZonas), false);
        }
    }
}
