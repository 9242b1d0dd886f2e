/*
 * Shows a modal dialog that takes an amount due, shows the change for the amount the user types,
 * and selects a payment method. Abre builds the control, seeds Total and the chosen method, shows
 * it through BaseModal and reports whether it was accepted. Acceptance is blocked when Total
 * exceeds 1000 and the chosen method's text names cash.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.Alumnos
{
	/// <summary>
	/// Interaction logic for CalculoCambio.xaml
	/// </summary>
	public partial class CalculoCambio : BaseControlModal
	{
        public decimal Total;
        public CalculoCambio()
		{
			InitializeComponent();
			this.Loaded += CalculoCambio_Loaded;
        }

        /// <summary>
        /// FPaId is copied back to the caller only when the dialog was accepted.
        /// </summary>
        public static bool Abre(decimal Total, ref Guid FPaId)
        {
            var v = new CalculoCambio()
            {
                Total = Total,
                FPaId = FPaId
            };
            var m = new BaseModal();
            bool ok = m.Abre("Cambio", v) == true;

            if (ok) FPaId = v.FPaId;
            return ok;
        }

        public Guid FPaId
        {
            get
            {
                return (Guid)ComboPago.SelectedValue;
            }
            set
            {
                ComboPago.SelectedValue = value;
            }
        }

		private async void CalculoCambio_Loaded(object sender, RoutedEventArgs e)
		{
			TextBox1.Text = Total.ToString();
            TextBox2.Text = string.Empty;
            TextBox3.Text = "0";
            TextBox2.Focus();

            ComboUtils.CargaComboAsync(ComboPago, DbCore.getComboPagoFormas(true, true, false), null, true, null, true);            
        }

		private void TextBox2_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox3.Text = "0";

			try{
				// Convert.ToDecimal throws on empty or non-numeric text, and the catch leaves the
				// "0" set above. For example, with Total 45.50, typing 50 shows 4.50.
				TextBox3.Text = (Convert.ToDecimal(TextBox2.Text) - Total).ToString();
			}catch{}	
		}

		public override void Aceptar_Click(object sender, RoutedEventArgs e)
		{
			if(Total > 1000)
			{
				// The match is a substring test on the lowercased text the combo displays, so any
				// method label containing either word is blocked.
				if (ComboPago.Text.ToLowerInvariant().IndexOf("metalico") >= 0 || ComboPago.Text.ToLowerInvariant().IndexOf("efectivo") >= 0)
				{
					Alertas.Toast("La limitación para pagos en efectivo es de 1.000€", ToastTipos.Error, true);
					return;
				}
			}

			base.Aceptar_Click(sender, e);
		}
	}
}
