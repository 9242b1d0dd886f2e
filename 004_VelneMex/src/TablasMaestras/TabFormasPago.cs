/*
 * Maintenance tab for payment methods, with ConFoto off. It registers four named pages for the
 * listing, details, follow-ups and documents, and passes the extra true argument on Detalles.
 */
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabFormasPago : BaseTab
    {
        public TabFormasPago()
        {
            ConFoto = false;

            Titulo = "Formas de pago";

            AddBase("Listado", typeof(BusFormasPago));
            AddBase("Detalles", typeof(DetFormasPago), true);
            AddBase("Seguimientos", typeof(SegFormasPago));
            AddBase("Documentos", typeof(DocFormasPago));
        }
    }
}
