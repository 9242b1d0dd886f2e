/*
 * Maintenance tab for permissions, with ConFoto off. It registers four named pages, each backed by
 * its control type, for the listing, details, follow-ups and documents.
 */
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabPermisos : BaseTab
    {
        public TabPermisos()
        {
            ConFoto = false;

            Titulo = "Permisos";

            AddBase("Listado", typeof(BusPermisos));
            AddBase("Detalles", typeof(DetPermisos));
            AddBase("Seguimientos", typeof(SegPermisos));
            AddBase("Documentos", typeof(DocPermisos));
        }
    }
}
