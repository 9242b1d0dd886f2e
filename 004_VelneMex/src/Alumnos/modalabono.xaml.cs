/*
 * Dialog that records an abono against one movement row, which may be a charge or a payment. The
 * static Abre rejects unsuitable rows before showing the dialog. On load, the row is copied into a
 * one-row grid, and its CarId decides between charge mode and payment mode. The radio handler
 * refreshes the text boxes, TextBoxImporte_KeyUp parses them into the entry fields, and
 * Aceptar_Click validates those fields before writing through DbCore.
 */
using TorleLio;
using VelneMex.Controles;
using MahApps.Metro.IconPacks;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using static VelneMex.Controles.Base;
using static VelneMex.Controles.Base.Fun;

namespace VelneMex.Alumnos {
	public partial class ModalAbono : BaseControlModal {
		/// <summary>
		/// Set to false on load when the row has no CarId; Aceptar_Click then writes a payment
		/// instead of a charge.
		/// </summary>
		private bool EsCargo=true;
		public DataRow dr;
		public decimal Saldo;
		/// <summary>
		/// Unidades and Importe come from the row. The Entrada pair holds the parsed user input,
		/// which is reset to 0 when parsing fails.
		/// </summary>
		int Unidades, UnidadesEntrada;
		decimal Importe, ImporteEntrada;

		public ModalAbono() {
			InitializeComponent();
			Loaded += ModalAbono_Loaded;
        }

		/// <summary>
		/// Returns true only when the modal result is true. The checks run in order, so an inactive
		/// row is reported before a zero or negative amount.
		/// </summary>
		public static new bool Abre(DataRow dr, decimal Saldo) {
			if(!(bool)dr["Activo"]) {
				Base.Alertas.Aviso( "No se puede abonar un movimiento anulado" );
				return false;
        }
			if(Fun.ToDecimal(dr["Importe"])==0) {
				Base.Alertas.Aviso( "No se puede abonar un movimiento sin importe" );
				return false;
        }

			if(Fun.ToDecimal(dr["Importe"])<0) {
				Base.Alertas.Aviso( "No se puede abonar un abono" );
				return false;
        }


			ModalAbono ma = new() { dr = dr, Saldo = Saldo };

			BaseModal m = new();
            bool? bo = m.Abre( "Abono", ma, null);

            return bo == true;
        }

		private async void ModalAbono_Loaded(object sender, RoutedEventArgs e) {
			if(PrimerLoaded) {
				RadioImporte.Content=Traduce(RadioImporte.Content.ToString());
				RadioUnidades.Content=Traduce(RadioUnidades.Content.ToString());
			}

			// Clone copies only the schema, so the row's values are added to a separate one-row
			// table shown in DataGrid2.
			DataTable dt = dr.Table.Clone();
			dt.Rows.Add( dr.ItemArray );
            DataGrid2.DataContext = dt.DefaultView;

            Unidades= Fun.ToInt(dr["Unidades"]);
            RadioUnidades.IsChecked = Unidades>1;
            if(dr["CarId"]!=DBNull.Value) {
				// The stored value is converted directly, without depending on the decimal separator
				// of the current culture.
				Importe = Fun.ToDecimal( dr["Importe"] );
				// When any Vales row has a ValMovId equal to this movement, only a units-based
				// abono is offered, and the amount controls are hidden.
				bool conVales = (int)DbCore.GetCampoNoAsync( "Vales", "count(0)", (Guid)dr["MovId"], "ValMovId" )>0;

				LabelAbono.Content = conVales? Traduce("Abono de cargo y vales") : Traduce( "Abono de cargo" );
				if(conVales) {
					RadioUnidades.IsChecked = true;
					RadioImporte.Visibility = Visibility.Hidden;
					TextBoxImporte.Visibility = Visibility.Hidden;
					TextBoxTotal.Visibility = Visibility.Hidden;
                }
            } else {
				EsCargo=false;
				LabelAbono.Content = Traduce( "Abono de pago" );
				Importe= Fun.ToDecimal( dr["Pago"] );
				Unidades=1;
				TextBoxUnidades.Visibility = Visibility.Hidden;
				TextBoxTotal.Visibility = Visibility.Hidden;
				RadioImporte.Content = Traduce("Abono de pago");
				RadioImporte.IsChecked=true;
				RadioUnidades.Visibility = Visibility.Hidden;

            }
			RadioImporte.IsChecked=!(bool)RadioUnidades.IsChecked;

            RadioImporte_Click(null, null);
        }

		private void RadioImporte_Click(object sender, RoutedEventArgs e) {
			TextBoxImporte.IsEnabled = RadioImporte.IsChecked == true;
			TextBoxUnidades.IsEnabled = RadioUnidades.IsChecked == true;
			TextBoxImporte.Text = Importe.ToString();
			TextBoxUnidades.Text = Unidades.ToString();
			// In amount mode the units are forced to 1, so the total equals the typed amount.
			if(RadioImporte.IsChecked == true) TextBoxUnidades.Text = "1";

			GTextBox TextBoxAbono = RadioImporte.IsChecked == true ? TextBoxImporte : TextBoxUnidades;
			TextBoxImporte_KeyUp(null, null);
			LanzaEnOtroHilo( new EventHandler( (b, c) => {
				TextBoxAbono.Focus();
				TextBoxAbono.SelectionStart = 0;
				TextBoxAbono.SelectionLength = TextBoxAbono.Text.Length;
				DataGrid2.SelectedIndex =0;
			} ) );
		}

		public override void Aceptar_Click(object sender, RoutedEventArgs e) {
			TextBoxImporte_KeyUp(null, null);
			if(UnidadesEntrada<=0 || ImporteEntrada<=0) {
				Base.Alertas.Aviso( "No se admite 0 o inferior" );
				return;
            }
			if(UnidadesEntrada>Unidades) {
				Base.Alertas.Aviso( "Las unidades a abonar no pueden ser mayores que las unidades del movimiento" );
				return;
            }
			// For example, a row with Importe 10 and Unidades 3 allows an amount of up to 30.
			if(ImporteEntrada>Importe*Unidades) {
				Base.Alertas.Aviso( "El importe a abonar no pueden ser mayor que el importe del movimiento" );
				return;
            }

			if(EsCargo) {
				decimal cargosEntrada = UnidadesEntrada * ImporteEntrada;
				// Saldo is the balance passed to Abre. With Saldo -20 and an entry of 2 units at
				// 15, -20 + 30 is above 0, so the abono is refused.
				if(Saldo+ cargosEntrada > 0) {
                    Base.Alertas.Aviso( "Este abono tendría como resultado pagos superiores a los cargos, abone previamente el pago" );
					return;
                }
				// Amount mode negates the amount, and units mode negates the units. Either way the
				// product stored is negative.
				if(RadioUnidades.IsChecked != true) DbCore.SetCargo( (Guid)dr["MovId"], "Abono "+dr["Nombre"].ToString(), UnidadesEntrada, ImporteEntrada*-1, Guid.Empty, Guid.Empty, Guid.Empty );
				else DbCore.SetCargo( (Guid)dr["MovId"], "Abono "+dr["Nombre"].ToString(), UnidadesEntrada*-1, ImporteEntrada, Guid.Empty, Guid.Empty, Guid.Empty );
				NotificarDatosGuardados( 1, "Cargos", "Movimientos");

            } else {
				// A payment abono is stored as a negative payment dated now, and it reuses the
				// row's FPaId.
				DbCore.SetPago( (Guid)dr["MovId"], (Guid)dr["FPaId"], "Abono "+dr["Nombre"].ToString(), ImporteEntrada*-1, DateTime.Now);
				NotificarDatosGuardados(1, "Pagos", "Movimientos");
			}

			base.Aceptar_Click(null, null);
		}
		public override void Cancelar_Click(object sender, RoutedEventArgs e) {
			base.Cancelar_Click(sender, e);
		}

		/// <summary>
		/// Unparseable input shows a total of 0 and resets the parsed values to 0.
		/// </summary>
		private void TextBoxImporte_KeyUp(object sender, KeyEventArgs e) {
			try {
				UnidadesEntrada = Convert.ToInt32(TextBoxUnidades.Text);
				// Dots become commas before conversion. The result is then parsed under the
				// current culture's number format.
				ImporteEntrada = Convert.ToDecimal( TextBoxImporte.Text.Replace( '.', ',' ) );
				TextBoxTotal.Text = (UnidadesEntrada * ImporteEntrada).ToString();

			} catch {
				UnidadesEntrada = 0;
				ImporteEntrada = 0;
				TextBoxTotal.Text = "0";
            }
        }
    }
}
