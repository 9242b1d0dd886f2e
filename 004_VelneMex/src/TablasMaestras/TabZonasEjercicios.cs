/*
 * Tab for exercise zones without a photo, holding only a listing page and a detail page.
 */
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    class TabZonasEjercicios : BaseTab
    {
        public TabZonasEjercicios()
        {
            ConFoto = false;
            Titulo = "Zonas de ejercicios";
            AddBase("Listado", typeof(BusZonasEjercicios), false);
            AddBase("Detalles", typeof(DetZonasEjercicios), true);
        }
    }
}
