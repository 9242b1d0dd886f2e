/*
 * DetDocumentos page pointed at the GrupoClientes table, with no display name set.
 */
using VelneMex.Documentos;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    class DocGrupoClientes : DetDocumentos
    {
        public DocGrupoClientes() : base()
        {
            DocTabla = "GrupoClientes";
        }
    }
}
