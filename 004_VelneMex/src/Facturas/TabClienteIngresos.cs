/*
 * The client subtab. It sets the shared address kind to Cliente_Ingresos before adding views,
 * since the detail, follow-up and document views read it when built. "Clientes" replaces the title
 * SetDrTCode set.
 */
using VelneMex.Controles;

namespace VelneMex.Facturas
{
	internal class TabClienteIngresos : BaseTab
	{
		public TabClienteIngresos()
		{
			SetDrTCode(Direcciones.DireccionTipos.Cliente_Ingresos);
			base.Titulo = "Clientes";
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
