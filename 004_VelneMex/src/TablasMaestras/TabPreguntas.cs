/*
 * Maintenance tab for student questions, with ConFoto off. It registers only two pages, the
 * listing and details, each backed by its control type.
 */
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabPreguntas : BaseTab
    {
        public TabPreguntas()
        {
            ConFoto = false;

            Titulo = "Pregunta de alumnos";

            AddBase("Listado", typeof(BusPreguntas));
            AddBase("Detalles", typeof(DetPreguntas));
        }
    }
}
