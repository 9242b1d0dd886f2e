/*
 * Sets the shared static document table and name to the current address kind.
 */
using VelneMex.Documentos;

namespace VelneMex.Facturas
{
	internal class DocDirecciones : DetDocumentos
	{
		public DocDirecciones()
		{
			DetDocumentos.DocTabla = "Direcciones";
			DetDocumentos.DocNombre = TabDirecciones.DrTCode.ToString().Replace('_', ' ');
		}
	}
}
