/*
 * Sets up the "Apariencia" tab with search and photo turned off, registering SelColor and SelFondo
 * through AddBase.
 */
namespace VelneMex.Herramientas
{
    class TabApariencia : VelneMex.Controles.BaseTab
    {
        public TabApariencia()
        {
            ConBusqueda = false;
            ConFoto = false;
            Titulo = "Apariencia";
            AddBase("Color", typeof(SelColor), true);
            AddBase("Fondo", typeof(SelFondo), true);
        }
    }
}
