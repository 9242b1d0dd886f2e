/*
 * Tab for vehicles without a photo, holding listing, detail, follow-up and document pages. The
 * last three are bound to the Vehiculos table.
 */
using VelneMex.Controles;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    class TabVehiculos : BaseTab
    {
        public TabVehiculos()
        {
            ConFoto = false;
            Titulo = "Vehículos";
            AddBase("Listado", typeof(BusVehiculos), false);
            AddBase("Detalles", typeof(DetVehiculos), false);
            AddBase("Seguimientos", typeof(SegVehiculos), false);
            AddBase("Documentos", typeof(DocVehiculos), false);
        }
    }
}
