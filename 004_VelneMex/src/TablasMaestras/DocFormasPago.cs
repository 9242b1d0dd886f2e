/*
 * DetDocumentos page pointed at the PagoFormas table, with display name "Formas de pago".
 */
using VelneMex.Documentos;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    class DocFormasPago : DetDocumentos
    {
        public DocFormasPago() : base()
        {
            DocTabla = "PagoFormas";
            DocNombre = "Formas de pago";
        }
    }
}
