/*
 * DetDocumentos page pointed at the Permisos table, with no display name.
 */
using VelneMex.Documentos;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    class DocPermisos : DetDocumentos
    {
        public DocPermisos() : base()
        {
            DocTabla = "Permisos";
        }
    }
}
