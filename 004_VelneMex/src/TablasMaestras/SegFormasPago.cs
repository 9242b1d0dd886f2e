/*
 * BaseSeguimiento page pointed at the PagoFormas table, labelled "Formas de pago".
 */
using VelneMex.Documentos;

namespace VelneMex.TablasMaestras
{
    class SegFormasPago : BaseSeguimiento
    {
        public SegFormasPago() : base()
        {
            DocTabla = "PagoFormas";
            DocNombre = "Formas de pago";
        }
    }
}
