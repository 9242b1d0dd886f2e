/*
 * Four small classes bind Documentos.DetDocumentos and Documentos.BaseSeguimiento to the Secciones
 * or FraSeries table by setting DocTabla in their constructors.
 */
namespace VelneMex.TablasMaestras
{
    class DocSecciones : Documentos.DetDocumentos
    {
        public DocSecciones()
        {
            // DocTabla is set through the type name, so it is shared, and the most recently
            // constructed instance decides the table.
            Documentos.DetDocumentos.DocTabla = "Secciones";
        }
    }

    class SegSecciones : Documentos.BaseSeguimiento
    {
        public SegSecciones()
        {
            Documentos.BaseSeguimiento.DocTabla = "Secciones";
        }
    }

    class DocSeriesFra : Documentos.DetDocumentos
    {
        public DocSeriesFra()
        {
            Documentos.DetDocumentos.DocTabla = "FraSeries";
        }
    }

    class SegSeriesFra : Documentos.BaseSeguimiento
    {
        public SegSeriesFra()
        {
            Documentos.BaseSeguimiento.DocTabla = "FraSeries";
        }
    }

}
