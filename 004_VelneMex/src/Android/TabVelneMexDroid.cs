/*
 * A tab titled VelneMex Droid, with no photo area, holding one Asociar section that hosts the
 * VelneMexDroid page.
 */
using VelneMex.Controles;

namespace VelneMex.Android
{
    class TabVelneMexDroid : BaseTab
    {
        public TabVelneMexDroid()
        {
            ConFoto = false;
            Titulo = "VelneMex Droid";
            AddBase("Asociar", typeof(VelneMexDroid), true);
        }
    }
}
