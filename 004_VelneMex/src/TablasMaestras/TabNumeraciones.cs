/*
 * Maintenance tab for numberings, with ConFoto off. It registers only two pages, the listing and
 * details, each backed by its control type.
 */
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabNumeraciones : BaseTab
    {
        public TabNumeraciones()
        {
            ConFoto = false;

            Titulo = "Numeraciones";

            AddBase("Listado", typeof(BusNumeraciones));
            AddBase("Detalles", typeof(DetNumeraciones));
        }
    }
}
