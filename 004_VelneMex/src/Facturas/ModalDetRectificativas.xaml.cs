using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Facturas;
using MahApps.Metro.IconPacks;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Facturas
{
	/// <summary>
	/// Lógica de interacción para ModalDetRectificativas.xaml
	/// </summary>
	public partial class ModalDetRectificativas : Controles.BaseControlModal
	{
		public ModalDetRectificativas()
		{
			InitializeComponent();
			this.Loaded += SelDetRectificativas_Loaded;
		}
		private void SelDetRectificativas_Loaded(object sender, RoutedEventArgs e)
		{
			BaseModal.ConFoto = false;
			// Cancel is enabled only when the selected id is the new-record constant.
			BaseModal.BtnCancelar.IsEnabled = DbCore.IdSeleccionado == DbCore.ConstanteNuevoId;

			// Edit is offered only for an existing receipt; it starts disabled until privileges
			// are granted.
			if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo && DbCore.IdSeleccionado != DbCore.ConstanteNuevoId)
			{
				BaseModal.BtnEditar = BaseModal.Botonera.AddBoton("Editar", PackIconModernKind.EditAlt, Editar_Click, false, false, false);
			}

			BaseModal.BtnImprimir = BaseModal.Botonera.AddBoton("Imprimir", PackIconMaterialKind.Printer, Imprimir_Click, false, false, false);
		}

		/// <summary>
		/// Público por si desde el control principal quiero invocar el evento para que se comporte igual que cuando pulsan el botón
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public override void Aceptar_Click(object sender, RoutedEventArgs e)
		{
			if (DetRectificativas1.EsTodoValido())
			{
				base.Aceptar_Click(sender, e);
			}
		}

		/// <summary>
		/// Público por si desde el control principal quiero invocar el evento para que se comporte igual que cuando pulsan el botón
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void Imprimir_Click(object sender, RoutedEventArgs e)
		{
			if (DetRectificativas1.SoloLectura)
			{
				DetRectificativas1.Public_Imprimir_Click(sender, e);
			}
			else
			{
				// When editable, the data must validate before printing, and the dialog closes
				// after printing; in read-only mode it prints without validating and stays open.
				if (DetRectificativas1.EsTodoValido())
				{
					DetRectificativas1.Public_Imprimir_Click(sender, e);
					BaseModal.Close();
				}
			}
		}

		/// <summary>
		/// Público por si desde el control principal quiero invocar el evento para que se comporte igual que cuando pulsan el botón
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void Editar_Click(object sender, RoutedEventArgs e)
		{
			string Seccion = TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo ? "Recibos Clientes" : "Facturas Clientes";
			if (PedirPrivilegio(Seccion, TiposPrivilegio.ModificarExtendido, null))
			{
				// Once the privilege is granted, Edit is hidden so it cannot be requested again,
				// and Accept becomes available.
				BaseModal.BtnEditar.Visibility = Visibility.Collapsed;
				DetRectificativas1.SoloLectura = false;
				BaseModal.BtnAceptar.IsEnabled = true;
			}
		}

		/// <summary>
		/// Público por si desde el control principal quiero invocar el evento para que se comporte igual que cuando pulsan el botón
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public override void Cancelar_Click(object sender, RoutedEventArgs e)
		{
			// Changes are discarded before the base class closes the dialog.
			DetRectificativas1.Cancelar();

			base.Cancelar_Click(sender, e);
		}

		#region Statics
		static public Guid Abre(Guid FraId, DetFacturas.SubTiposFacturas SubTipoFactura, DataTable[] dts, DataSet dsBase)
		{
			Guid IdInicio = DbCore.IdSeleccionado;

			try
			{
				//Previamente comprobar que la serie está activa.
				DataRow rowSerie = DbCore.GetRowNoAsync("FraSeries", (Guid)dsBase.Tables["FraCab"].Rows[0]["FraFrSId"], "FrSId");

				// A missing series row counts the same as an inactive one: a warning toast and
				// Guid.Empty, and no dialog is opened.
				if (rowSerie == null || !(bool)rowSerie["FrSActivo"])
				{
					Alertas.Toast("La serie de la factura seleccionada no está activa.", ToastTipos.Warning, true, false);
					return Guid.Empty;
				}
				else
				{
					// Set before the dialog is built, because its Loaded handler reads
					// IdSeleccionado to decide the Cancel and Edit buttons.
					DbCore.IdSeleccionado = FraId;
					ModalDetRectificativas detFacturas = new ModalDetRectificativas();
					Controles.BaseModal modalFacturas = new Controles.BaseModal();
					modalFacturas.ConFoto = false;

					detFacturas.DetRectificativas1.CargaDatosDatosRectificacion(FraId, SubTipoFactura, dts, dsBase);

					bool? Acepta = modalFacturas.Abre(TabFacturas.TipoFactura.ToString() + " " + SubTipoFactura.ToString(), detFacturas, null, "Aceptar", "Cancelar", PackIconMaterialKind.ContentSave, PackIconMaterialKind.Close, false, false, true);
					// On accept the result is read from DbCore.IdSeleccionado before the finally
					// block restores it; any non-accept result, including null, yields Guid.Empty.
					return Acepta == true ? DbCore.IdSeleccionado : Guid.Empty;
				}
			}
			finally
			{
				// Restores the id that was selected before opening, on every exit path, so the
				// caller never sees the FraId set here or any id left by the dialog.
				DbCore.IdSeleccionado = IdInicio;
			}

		}
		#endregion

	}
}
