/*
 * Two subclasses whose constructors point the tracking base and the document base at the
 * "Clientes" table through DocTabla.
 */
using System.Windows;

namespace VelneMex.Alumnos
{
    class SegAlumnos : VelneMex.Documentos.BaseSeguimiento
    {
        public SegAlumnos()
        {
            DocTabla = "Clientes";
        }
    }



    class DocAlumnos : VelneMex.Documentos.DetDocumentos
    {
        public DocAlumnos()
        {
            DocTabla = "Clientes";
        }


    }

}
