/*
 * Sets the shared static follow-up table and name to the current address kind.
 */
using VelneMex.Documentos;

namespace VelneMex.Facturas
{
	internal class SegDirecciones : BaseSeguimiento
	{
		public SegDirecciones()
		{
			BaseSeguimiento.DocTabla = "Direcciones";
			BaseSeguimiento.DocNombre = TabDirecciones.DrTCode.ToString().Replace('_', ' ');
		}
	}
}
