/*
 * DetDocumentos page pointed at the Jefaturas table, with no display name.
 */
using VelneMex.Documentos;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    class DocJefaturas : DetDocumentos
    {
        public DocJefaturas() : base()
        {
            DocTabla = "Jefaturas";
        }
    }
}
