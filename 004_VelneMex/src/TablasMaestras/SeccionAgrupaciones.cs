/*
 * Sets up the SeccionAgrupaciones table the same way: document and follow-up subclasses set
 * DocTabla to that table name, and a tab class registers list, detail, follow-up and document
 * pages with ConFoto set to false.
 */
using VelneMex.Controles;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    class DocSeccionAgrupaciones : VelneMex.Documentos.DetDocumentos
    {
        public DocSeccionAgrupaciones()
        {
            DocTabla = "SeccionAgrupaciones";
        }
    }

    class SegSeccionAgrupaciones : VelneMex.Documentos.BaseSeguimiento
    {
        public SegSeccionAgrupaciones()
        {
            DocTabla = "SeccionAgrupaciones";
        }
    }
    class TabSeccionAgrupaciones : BaseTab
    {
        public TabSeccionAgrupaciones()
        {
            ConFoto = false;
            Titulo = "Grupos de secciones";
            AddBase("Listado", typeof(BusSeccionAgrupaciones), false);
            // Unlike the relation-types tab, Detalles passes false here, and there is no group
            // page.
            AddBase("Detalles", typeof(DetSeccionAgrupaciones), false);
            AddBase("Seguimientos", typeof(SegSeccionAgrupaciones), false);
            AddBase("Documentos", typeof(DocSeccionAgrupaciones), false);

        }
    }
}
