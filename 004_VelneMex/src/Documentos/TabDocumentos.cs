/*
 * Defines the documents tab, a BaseTab without photo titled "Documentos", with a listing view
 * followed by a details view.
 */
using VelneMex.Controles;
using VelneMex.Principal;

namespace VelneMex.Documentos
{
    class TabDocumentos : BaseTab
    {
        public TabDocumentos()
        {
            ConFoto = false;
            Titulo = "Documentos";
            AddBase("Listado", typeof(BusDocumentos), false);
            AddBase("Detalles", typeof(DetDocumentos), false);
        }
    }
}
