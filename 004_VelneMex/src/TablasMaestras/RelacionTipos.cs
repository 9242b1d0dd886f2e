/*
 * Sets up a tabbed view for the RelacionTipos table. The document and follow-up subclasses set
 * DocTabla to that table name for their base classes, and the tab class registers them next to the
 * list, detail and group pages.
 */
using VelneMex.Controles;
using System.Windows.Controls;


namespace VelneMex.TablasMaestras
{
    class DocRelacionTipos : VelneMex.Documentos.DetDocumentos
    {
        public DocRelacionTipos()
        {
            DocTabla = "RelacionTipos";
        }
    }
    class SegRelacionTipos : VelneMex.Documentos.BaseSeguimiento
    {
        public SegRelacionTipos()
        {
            DocTabla = "RelacionTipos";
        }
    }
    class TabRelacionTipos : BaseTab
    {
        public TabRelacionTipos()
        {
            ConFoto = false;
            Titulo = "Tipos de relación";
            // Pages are added in this order, and only Detalles passes true as the last argument.
            AddBase("Listado", typeof(BusRelacionTipos), false);
            AddBase("Detalles", typeof(DetRelacionTipos), true);
            AddBase("Grupos de relación", typeof(GrpRelacionTipos), false);
            AddBase("Seguimientos", typeof(SegRelacionTipos), false);
            AddBase("Documentos", typeof(DocRelacionTipos), false);

        }
    }
}
