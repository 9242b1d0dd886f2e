/*
 * Reuses the monthly invoicing screen with ModoAvanzado forced true.
 */
namespace VelneMex.Facturas
{
    class FacAvanzada : FacMensual
    {
        protected override bool ModoAvanzado
        {
            get { return true; }
        }
    }
}
