/*
 * The supplier subtab. It sets the shared address kind to Proveedor_Gastos before adding views,
 * since the detail, follow-up and document views read it when built. "Proveedores" replaces the
 * title SetDrTCode set.
 */
using VelneMex.Controles;

namespace VelneMex.Facturas
{
	internal class TabClienteGastos : BaseTab
	{
		public TabClienteGastos()
		{
			SetDrTCode(Direcciones.DireccionTipos.Proveedor_Gastos);
			base.Titulo = "Proveedores";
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
