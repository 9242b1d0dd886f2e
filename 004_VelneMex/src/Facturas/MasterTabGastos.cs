/*
 * The top-level expenses tab. It translates its title, hides the master combo and adds the
 * Proveedores, Albaranes and Facturas subtabs, then selects the second tab through
 * Base.LanzaEnOtroHilo.
 */
using VelneMex.Controles;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace VelneMex.Facturas
{
	internal class MasterTabGastos : BaseMasterTab
	{
		private class Item
		{
			public string Nombre;

			public Type Tipo;

			public Item(string Nombre, Type Tipo)
			{
				this.Nombre = Nombre;
				this.Tipo = Tipo;
			}
		}

		public MasterTabGastos()
		{
			base.Titulo = "Gastos";
			base.Titulo = Traduce(base.Titulo);
			base.ComboMaster.Visibility = Visibility.Collapsed;
			CargaMenu();
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		public void CargaMenu()
		{
			base.ConVacio = false;
			Clear();
			// Set before the subtabs are added, so TabAlbaranes takes the Albaran variant.
			TabFacturas.EsIngresos = false;
			AddBase("Proveedores", typeof(TabClienteGastos));
			AddBase("Albaranes", typeof(TabAlbaranes));
			AddBase("Facturas", typeof(TabFacturas));
			Base.LanzaEnOtroHilo(delegate
			{
				base.TabControl1.SelectedIndex = 1;
			});
		}
	}
}
