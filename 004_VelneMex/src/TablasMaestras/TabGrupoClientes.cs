/*
 * Maintenance tab for student groups, with ConFoto off. It registers four named pages, each backed
 * by its control type, for the listing, details, follow-ups and documents.
 */
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabGrupoClientes : BaseTab
    {
        public TabGrupoClientes()
        {
            ConFoto = false;

            Titulo = "Grupo de alumnos";

            AddBase("Listado", typeof(BusGrupoClientes));
            AddBase("Detalles", typeof(DetGrupoClientes));
            AddBase("Seguimientos", typeof(SegGrupoClientes));
            AddBase("Documentos", typeof(DocGrupoClientes));
        }
    }
}
