/*
 * Builds the user profile tab without a photo and with four pages in order: list, details,
 * follow-ups and documents, each registered by type through AddBase.
 */
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    class TabUsuarioPerfiles : BaseTab
    {
        public TabUsuarioPerfiles()
        {
            ConFoto = false;
            Titulo = "Perfiles de usuarios";

            AddBase("Listado", typeof(BusUsuarioPerfiles), false);
            AddBase("Detalles", typeof(DetUsuarioPerfiles), false);
            AddBase("Seguimientos", typeof(SegUsuarioPerfiles), false);
            AddBase("Documentos", typeof(DocUsuarioPerfiles), false);
        }
    }
}
