/*
 * Shows a modal that either copies the relations of one date to another date (alta mode) or edits
 * the relations of one date in place. Abre builds the control, fills its pickers and observation
 * text, locks the dates in edit mode and shows it through BaseModal, returning true only when the
 * modal result is true. On accept, a DbCore call chosen by EsAlta returns a count. The values -1
 * and 0 show a notice and return early, while a positive count notifies the saved tables and
 * closes the modal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using VelneMex.Controles;
using MahApps.Metro.IconPacks;
using TorleLio;
using static VelneMex.Controles.Base;
using Controles = VelneMex.Controles;
using DevComponents.WPF.Controls;
using MahApps.Metro.IconPacks;
using static VelneMex.Controles.Base.InicioBase;

namespace VelneMex.Relaciones
{
	public partial class MultiAlta: BaseControlModal
	{
		public bool EsAlta = false;

		public int PTiCode = 0;
		public Guid JptId = Guid.Empty;

		#region Varios
		//Método para abrir la ventana
		public static bool Abre(bool EsAlta, int PTiCode, Guid JptId, DateTime FechaIni, object FechaFin, string Obs)
        {
			MultiAlta c = new MultiAlta() { EsAlta = EsAlta };

			c.FechaDupli.SelectedDate = FechaIni;
			// In alta mode the target date defaults to one week after the source, so a source on
			// the 3rd proposes the 10th.
			c.FechaIni.SelectedDate = FechaIni.AddDays(7);
			c.JptId = JptId;
			c.PTiCode = PTiCode;
			c.Obs.Text = Obs;

			if (!EsAlta)
			{
				c.FechaIni.SelectedDate = FechaIni;
				c.FechaIni.IsEnabled = false;
				c.FechaDupli.IsEnabled = false;

				// FechaFin may come from a database row as DBNull, and in that case the end picker
				// stays empty.
				if (FechaFin != null && FechaFin != DBNull.Value)
				{
					c.FechaFin.SelectedDate = (DateTime)FechaFin;
				}

				c.text1.Text = c.text1.Text.Replace("duplicaran", "modificaran");
				c.text2.Text = "Se modificaran como :";
			}

			BaseModal h = new BaseModal();
			return h.Abre((EsAlta ? "Alta multiple" : "Edición multiple"), c, null, "Aceptar", "Cancelar", PackIconMaterialKind.Check, PackIconMaterialKind.Close) == true;
		}
		#endregion

		public MultiAlta()
		{
			InitializeComponent();

			Loaded += MultiAlta_Loaded;
		}

		/// <summary>
		/// EsAlta is assigned by Abre's object initializer after the constructor runs, so it is
		/// only reliable here on Loaded and not in the constructor.
		/// </summary>
		private async void MultiAlta_Loaded(object sender, RoutedEventArgs e)
		{
			if (!EsAlta)
			{
				FechaDupli.SelectedDateChanged += (b, c) =>
				{
					// In edit mode this keeps the shown target date equal to the source date.
					FechaIni.SelectedDate = FechaDupli.SelectedDate;
				};
			}
		}

		public override void Aceptar_Click(object sender, RoutedEventArgs e)
		{
			int Agrupaciones;

			if (EsAlta)
			{
				if (FechaDupli.SelectedDate == null || FechaIni.SelectedDate == null)
				{
					Alertas.Toast("Fecha origen y destino son obligatorias", ToastTipos.Info);
					return;
				}

				// Comparing the nullable dates gives a full date-and-time equality, so two days
				// that differ only in time count as different.
				if (FechaDupli.SelectedDate == FechaIni.SelectedDate)
				{
					Alertas.Toast("Fecha origen y destino tienen que ser diferentes", ToastTipos.Info);
					return;
				}
			}

			if (EsAlta) Agrupaciones = DbCore.RelacionAltaMulti(PTiCode, JptId, FechaDupli.SelectedDate.Value, FechaIni.SelectedDate.Value, FechaFin.SelectedDate, Obs.Text);
			else Agrupaciones = DbCore.RelacionEditMulti(PTiCode, JptId, FechaDupli.SelectedDate.Value, FechaFin.SelectedDate, Obs.Text);

			if (Agrupaciones == -1)
			{
				Alertas.Toast("En la fecha destino no puede haber ninguna relación", ToastTipos.Info);
				return;
			}
			else if (Agrupaciones == 0)
			{
				Alertas.Toast("No hay ninguna relación en esa fecha", ToastTipos.Info);
				return;
			}
			else if (Agrupaciones > 0)
			{
				if (EsAlta) NotificarDatosGuardados(1, new String[] { "Relaciones", "RelacionAgrupaciones" });
				else NotificarDatosGuardados(1, new String[] { "Relaciones" });

				Alertas.Toast(Agrupaciones.ToString() + Traduce(" relaciones creadas"), ToastTipos.Info, false);
			}

			base.Aceptar_Click(null, null);
		}

		public override void Cancelar_Click(object sender, RoutedEventArgs e)
		{
			base.Cancelar_Click(sender, e);
		}
	}
}
