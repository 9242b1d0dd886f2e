/*
 * Tab pairing the BusSms list ("Listado") with the DetSms editor ("Detalles"), no photo, shifted
 * up 80 when DbCore.EsSuper.
 */
using VelneMex;
using VelneMex.Controles;
using System.Windows;

namespace VelneMex.Super
{
	internal class TabSms : BaseTab
	{
		public TabSms()
		{
			base.ConFoto = false;
			this.Titulo = "Sms recargas";
			base.AddBase("Listado", typeof(BusSms), false);
			base.AddBase("Detalles", typeof(DetSms), false);
			if (Base.DbCore.EsSuper)
			{
				base.Margin = new Thickness(0.0, -80.0, 0.0, 0.0);
			}
		}
	}
}
