/*
 * Registers a single "Configuración" page backed by the TuAutoescuela control, with ConFoto off.
 */
using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    class TabTuAutoescuela : BaseTab
    {
        public TabTuAutoescuela()
        {
            ConFoto = false;

            Titulo = "TuAutoescuela.Net";

            AddBase("Configuración", typeof(TuAutoescuela));
        }
    }
}
