/*
 * Budget tab whose Listado page selects budgets by permit type and permit. It is followed by
 * Detalles, Seguimientos and Documentos pages.
 */
using VelneMex.Controles;

namespace VelneMex.Alumnos
{
    class TabPresupuestos : BaseTab
    {
        public TabPresupuestos()
        {
            ConFoto = false;
            Titulo = "Presupuestos";

            AddBase("Listado", typeof(BusPresupuestos));
            AddBase("Detalles", typeof(DetPresupuestos), true);
            AddBase("Seguimientos", typeof(SegPresupuestos), false);
            AddBase("Documentos", typeof(DocPresupuestos), false);
        }
    }
}
