/*
 * Defines the Vales tab, which shows no photo and holds one page.
 */
namespace VelneMex.Diario
{
    class TabFaltaVales : Controles.BaseTab
    {
        public TabFaltaVales()
        {
            ConFoto = false;
            Titulo = "Vales";

            AddBase("Vales pendientes", typeof(FaltaVales),false);
        }
    }
}
