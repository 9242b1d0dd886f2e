/*
 * Maintenance tab for sections, with ConFoto off. It always registers the listing, details, email
 * configuration, corporate colour and corporate image pages. The remaining pages depend on
 * DbCore.EsSuper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabSecciones : BaseTab
    {
        public TabSecciones()
        {
            ConFoto = false;

            Titulo = "Secciones";

            AddBase("Listado", typeof(BusSecciones));
            AddBase("Detalles", typeof(DetSecciones));
            AddBase("Config email", typeof(DetConfigEmail));
            AddBase("Color corporativo", typeof(DetSeccionesColor), true);
            AddBase("Imagen corporativa", typeof(DetSeccionImagenes));
            // When EsSuper is false, three more pages are added: the DGT procedures, follow-ups
            // and documents.
            if (!Controles.Base.DbCore.EsSuper)
            {
                AddBase("Tramites DGT", typeof(DetCartulina));
                AddBase("Seguimientos", typeof(SegSecciones));
                AddBase("Documentos", typeof(DocSecciones));
            }

            // When EsSuper is true, those three pages are left out, and a top margin of -80 moves
            // the tab 80 units upward.
            if (Controles.Base.DbCore.EsSuper)
            {
                Margin = new Thickness(0, -80, 0, 0);
            }
        }
    }
}
