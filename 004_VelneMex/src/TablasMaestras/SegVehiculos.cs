/*
 * Follow-up page bound to the Vehiculos table through DocTabla.
 */
namespace VelneMex.TablasMaestras
{
    class SegVehiculos : Documentos.BaseSeguimiento
    {
        public SegVehiculos()
        {
            DocTabla = "Vehiculos";
        }
    }
}
