/*
 * Maintenance tab for concepts, with ConFoto off. It registers four named pages, each backed by
 * its control type, for the listing, details, follow-ups and documents.
 */
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabConceptos : BaseTab
    {
        public TabConceptos()
        {
            ConFoto = false;

            Titulo = "Conceptos";

            AddBase("Listado", typeof(BusConceptos));
            AddBase("Detalles", typeof(DetConceptos));
            AddBase("Seguimientos", typeof(SegConceptos));
            AddBase("Documentos", typeof(DocConceptos));
        }
    }
}
