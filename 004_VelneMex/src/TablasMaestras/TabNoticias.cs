/*
 * Tab container titled "Noticias" with ConFoto off. It registers a BusNoticias listing and the
 * read-only DetNoticias detail page by type.
 */
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    class TabNoticias : BaseTab
    {
        public TabNoticias()
        {
            ConFoto = false;
            Titulo = "Noticias";
            AddBase("Listado", typeof(BusNoticias));
            AddBase("Detalles", typeof(DetNoticias));
        }
    }
}
