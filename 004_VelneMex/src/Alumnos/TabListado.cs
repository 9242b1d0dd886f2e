/*
 * Two-page tab: Filtro (BusListado) builds the search and Listado (DetListado) shows the results.
 * The pages switch by name through CambiarTab.
 */
using VelneMex.Controles;

namespace VelneMex.Alumnos
{
    class TabListado : BaseTab
    {
        public TabListado()
        {
            ConFoto = false;
            Titulo = "Cartas y listados condicionados";

            AddBase("Filtro", typeof(BusListado));
            AddBase("Listado", typeof(DetListado), false);
        }

    }
}
