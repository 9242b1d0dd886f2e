/*
 * Documents page bound to the Vehiculos table through DocTabla.
 */
namespace VelneMex.TablasMaestras
{
    class DocVehiculos : Documentos.DetDocumentos
    {
        public DocVehiculos()
        {
            DocTabla = "Vehiculos";
        }
    }
}
