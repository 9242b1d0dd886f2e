/*
 * Confirmation modal that generates credit invoices for a list of invoice ids. The static Abre
 * builds the control, hands it to a BaseModal and returns true only when the modal ends with a
 * true result. On load it shows how many invoices will be generated. On accept it shows the
 * progress panel, disables both buttons, awaits FacturarAbonarDeudaFactura while passing progress
 * reports to Progreso through Base.LanzaEnUI, then shows a summary and closes through the base
 * accept handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using VelneMex.Controles;

namespace VelneMex.Facturas
{
	public partial class FacAbonar : BaseControlModal
	{
		/// <summary>
		/// Ids of the invoices to credit; Abre replaces this empty list through the object
		/// initializer before the control is loaded.
		/// </summary>
		private List<Guid> FraIds = new List<Guid>();

		#region Constructores y Carga

		public FacAbonar()
		{
			InitializeComponent();

			// Iniciamos el panel de progreso oculto
			PanelProgreso.Visibility = Visibility.Collapsed;

			// Evento Loaded
			this.Loaded += FacAbonar_Loaded;
		}

		public static bool Abre(string Titulo, List<Guid> FraIds)
		{
			FacAbonar ctrl = new FacAbonar() { FraIds = FraIds };
			BaseModal baseModal = new BaseModal();
			var resTrue = baseModal.Abre(Titulo, ctrl);
			return (resTrue == true);
		}

		private void FacAbonar_Loaded(object sender, RoutedEventArgs e)
		{
			LabelResultado.Text = "Se van a generar " + FraIds.Count.ToString() + " facturas de abono.";
			LabelResultado2.Text = "No es posible deshacer esta acción.";
		}

		#endregion Constructores y Carga

		#region Eventos Click

		public override async void Aceptar_Click(object sender, RoutedEventArgs e)
		{
			LabelPanelProgreso.Content = "Generando facturas de abono...";
			MasterTabIngresos.NotificaAlCerrar = true;

			// Mostrar progreso y desactivar botones
			PanelProgreso.Visibility = Visibility.Visible;
			Progreso.Value = 0;
			BaseModal.BtnAceptar.IsEnabled = false;
			BaseModal.BtnCancelar.IsEnabled = false;

			// Emitimos
			await Base.DbCore.FacturarAbonarDeudaFactura(FraIds, new EventHandler(
			   (object mSender, EventArgs mE) =>
			   {
				   Base.LanzaEnUI(new EventHandler(
					   (object b, EventArgs c) =>
						{
							Progreso.Value = Convert.ToDouble(mSender);
					   }));
			   }));

			if (FraIds.Count >= 0)
			{
				await Base.Alertas.Aviso("Proceso finalizado, se han generado " + FraIds.Count.ToString() + "  facturas de abono.");
			}

			base.Aceptar_Click(null, null);
		}


		#endregion Eventos Click
	}
}
