/*
 * Tab pairing the BusNoticias list ("Listado") with the DetNoticias editor ("Detalles"), no photo,
 * shifted up 80 when DbCore.EsSuper.
 */
using VelneMex;
using VelneMex.Controles;
using System.Windows;

namespace VelneMex.Super
{
	internal class TabNoticias : BaseTab
	{
		public TabNoticias()
		{
			base.ConFoto = false;
			this.Titulo = "Noticias";
			base.AddBase("Listado", typeof(BusNoticias), false);
			base.AddBase("Detalles", typeof(DetNoticias), false);
			if (Base.DbCore.EsSuper)
			{
				base.Margin = new Thickness(0.0, -80.0, 0.0, 0.0);
			}
		}
	}
}
