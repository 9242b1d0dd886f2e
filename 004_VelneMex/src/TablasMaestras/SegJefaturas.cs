/*
 * BaseSeguimiento page pointed at the Jefaturas table, without a display name.
 */
using VelneMex.Documentos;

namespace VelneMex.TablasMaestras
{
    class SegJefaturas : BaseSeguimiento
    {
        public SegJefaturas() : base()
        {
            DocTabla = "Jefaturas";
        }
    }
}
