/*
 * Documents view for UsuarioPerfiles, set through the static DocTabla shared by every
 * DetDocumentos.
 */
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
	class DocUsuarioPerfiles : Documentos.DetDocumentos
	{
		public DocUsuarioPerfiles()
		{
			Documentos.DetDocumentos.DocTabla = "UsuarioPerfiles";
		}
	}
}
