/*
 * Documents page that sets the base class's DocTabla to Presupuestos.
 */
using VelneMex.Documentos;

namespace VelneMex.Alumnos
{
    class DocPresupuestos : DetDocumentos
    {
        public DocPresupuestos()
        {
            DocTabla = "Presupuestos";
        }

    }
}
