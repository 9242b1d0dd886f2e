/*
 * Tab container titled "Días festivos" with ConFoto off. It registers BusFiestas under "Listado"
 * and DetFiestas under "Detalles", each by type.
 */
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    class TabFiestas : BaseTab
    {
        public TabFiestas()
        {
            ConFoto = false;
            Titulo = "Días festivos";
            AddBase("Listado", typeof(BusFiestas));
            AddBase("Detalles", typeof(DetFiestas));
        }
    }
}
