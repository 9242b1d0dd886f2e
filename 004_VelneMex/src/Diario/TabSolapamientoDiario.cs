/*
 * Defines a tab without a photo that adds two pages in order, Profesores then Vehículos, each
 * backed by its own type.
 */
namespace VelneMex.Diario
{
    class TabSolapamientoDiario : Controles.BaseTab
    {
        public TabSolapamientoDiario()
        {
            ConFoto = false;
            Titulo = "Solapamiento de diario";

            this.AddBase("Profesores", typeof(SolapamientoDiario),false);
            this.AddBase("Vehículos", typeof(SolapamientoVehiculos),false);
        }
    }
}
