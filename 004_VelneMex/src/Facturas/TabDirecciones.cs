/*
 * The address-book tab with kind Agenda. Its static DrTCode holds the one address kind shared by
 * every address view, and the client and supplier tabs overwrite it. The title is the kind name
 * with spaces in place of underscores.
 */
using VelneMex.Controles;

namespace VelneMex.Facturas
{
	internal class TabDirecciones : BaseTab
	{
		public static Direcciones.DireccionTipos DrTCode
		{
			get;
			set;
		}

		public TabDirecciones()
		{
			SetDrTCode(Direcciones.DireccionTipos.Agenda);
			base.ConFoto = false;
			AddBase("Listado", typeof(BusDirecciones));
			AddBase("Detalles", typeof(Direcciones));
			AddBase("Seguimientos", typeof(SegDirecciones));
			AddBase("Documentos", typeof(DocDirecciones));
		}

		public void SetDrTCode(Direcciones.DireccionTipos DireccionTipo)
		{
			TabDirecciones.DrTCode = DireccionTipo;
			base.Titulo = TabDirecciones.DrTCode.ToString().Replace('_', ' ');
		}
	}
}
