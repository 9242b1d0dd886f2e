using VelneMex.Documentos;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Follow-up tab for the "Jefaturas" table.
    /// </summary>
    class SegJaqfaturas : BaseSeguimiento
    {
        public SegJaqfaturas() : base()
        {
            DocTabla = "Jefaturas";
        }
    }
}
