/*
 * Maintenance tab for invoice series, with ConFoto off. It registers four named pages for the
 * listing, details, follow-ups and documents, and passes the extra true argument on Detalles.
 */
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabSeriesFra : BaseTab
    {
        public TabSeriesFra()
        {
            ConFoto = false;

            Titulo = "Series de facturación";

            AddBase("Listado", typeof(BusSeriesFra));
            AddBase("Detalles", typeof(DetSeriesFra),true);
            AddBase("Seguimientos", typeof(SegSeriesFra));
            AddBase("Documentos", typeof(DocSeriesFra));
        }
    }
}
