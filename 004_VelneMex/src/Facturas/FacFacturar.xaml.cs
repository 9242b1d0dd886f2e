/*
 * Modal that either issues the monthly invoices of one section and series (EsEmitir true) or
 * generates their drafts (false), reading SecId, FrSId, Desde and Hasta from the DataRow given to
 * Abre. Loading fills the section and series combos, shows the date range or the invoice date
 * picker depending on the mode, and lists the latest invoice, monthly billing and draft dates.
 * Accepting runs the chosen path behind a progress bar. While Aceptar is disabled, Cancelar only
 * raises a shared cancellation flag, and a negative count returned by the operation is reported as
 * a cancellation.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using VelneMex.Controles;

namespace VelneMex.Facturas
{
	public partial class FacFacturar : BaseControlModal
	{
		/// <summary>
		/// Date of the latest invoice in the series, set in FacFacturar_Loaded; it stays at
		/// DateTime.MinValue until then and is the lower bound of the issue date checked in
		/// Aceptar_Click.
		/// </summary>
		private DateTime MaxFecha = DateTime.MinValue;
		private DataRow dr;
		private bool ModoAvan;
		private bool EsEmitir;

		#region Constructores y Carga

		public FacFacturar()
		{
			InitializeComponent();

			// Iniciamos el panel de progreso oculto
			PanelProgreso.Visibility = Visibility.Collapsed;
			
			// Evento Loaded
			this.Loaded += FacFacturar_Loaded;
		}

		/// <summary>
		/// Optional filter passed through to GetFraMensual; when it is non-null, the filter button
		/// and its label are shown and the label is drawn in red.
		/// </summary>
		private object QueryFiltro { get; set; }

		public static bool Abre(string Titulo, DataRow dr, bool ModoAvan, bool EsEmitir, object QueryFiltro)
		{
			FacFacturar ctrl = new FacFacturar() { dr = dr, ModoAvan = ModoAvan, EsEmitir = EsEmitir, QueryFiltro = QueryFiltro };
			BaseModal baseModal = new BaseModal();
			var resTrue = baseModal.Abre(Titulo, ctrl);
			return (resTrue == true);
		}


		private async void FacFacturar_Loaded(object sender, RoutedEventArgs e)
		{
			// Datacontext
			Filtro.DataContext = dr.Table.DefaultView[0];

			// Combos
			ComboUtils.CargaComboAsync(ComboSeccion, Base.DbCore.getComboSeccionesAsync(true, false), (EventHandler)delegate
			{
				ComboSeccion.SelectedValue = (Guid)dr["SecId"];
			});
            ComboUtils.CargaComboAsync(ComboSerie, Base.DbCore.getComboFraSeries(true, false, false, -1), (EventHandler)delegate
            {
                ComboSerie.SelectedValue = (Guid)dr["FrSId"];
            });


            // Desde hasta (No queremos que quede vacio al ser fundamental
            GDesdeHasta1.Visibility = Base.Fun.BoolToVisibility(!this.EsEmitir);

            var MaxFechaBorrador = await Base.DbCore.getMaxFechaBorrador((Guid)dr["SecId"], (Guid)dr["FrSId"]);
            // SqlDateTime.MinValue (1 January 1753) is treated as meaning there are no drafts, so
            // in that case the label reads "Sin datos" instead of a date.
            var FechaBorradorString = (MaxFechaBorrador == System.Data.SqlTypes.SqlDateTime.MinValue.Value ? "Sin datos"
                : MaxFechaBorrador.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));

            if (EsEmitir)
			{
                //Si la fecha de borrador no existe
                FechaFacturas.SelectedDate = MaxFechaBorrador == System.Data.SqlTypes.SqlDateTime.MinValue.Value ?
                    (DateTime)dr["Hasta"] : MaxFechaBorrador; // Fecha a seleccionar en el DatePicker (última fecha de borrador o fecha fin de período a emitir
                FechaFacturas.Focus();
			}
            FechaFacturas.Visibility = Base.Fun.BoolToVisibility(EsEmitir);

            if (QueryFiltro != null)
            {
                // Queya hay filtro en notificaciones y lo marcamos en rojo
                LabelBtnFiltro.Foreground = new SolidColorBrush(Colors.Red);
                BtnFiltro.Visibility = Visibility.Visible;
                LabelBtnFiltro.Visibility = Visibility.Visible;
            }

            MaxFecha = await Base.DbCore.getMaxFechaFacturaAsync((Guid)dr["FrSId"], false, null);
			LabelUltFecha.Text = "Fecha última factura: " + MaxFecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + System.Environment.NewLine +
                                 "Fecha última facturación mensual: " + await Base.DbCore.getMaxFechaFacturaString((Guid)dr["FrSId"], true, (Guid)dr["SecId"]) + System.Environment.NewLine +
                                 "Fecha último borrador: " + FechaBorradorString;
		}


		#endregion Constructores y Carga

		#region Eventos Click

		public override async void Aceptar_Click(object sender, RoutedEventArgs e)
		{
            if (EsEmitir)
			{
				// A null date passes this check. Example: with MaxFecha 15/03 and today 20/03,
				// 14/03 and 21/03 are rejected, while 15/03 and 20/03 are accepted.
				if (FechaFacturas.SelectedDate != null && (FechaFacturas.SelectedDate.Value < MaxFecha || FechaFacturas.SelectedDate.Value > Ahora.Today))
				{
					await Base.Alertas.Aviso("Fecha factura incorrecta, rango admitido de " + MaxFecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) +
						" a " + Ahora.Today.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " incluidos.");
					return;
				}


				LabelPanelProgreso.Content = "Emitiendo facturas...";
				MasterTabIngresos.NotificaAlCerrar = true;

				// Emisión de facturas
				var IdsGenerados = 0;
				// Mostrar progreso
				PanelProgreso.Visibility = Visibility.Visible;
				Progreso.Value = 0;
				// Only Aceptar is disabled, so Cancelar stays clickable and, finding Aceptar
				// disabled, sets the cancellation flag instead of closing the modal.
				BaseModal.BtnAceptar.IsEnabled = false;


					// Emitimos
					IdsGenerados = await Base.DbCore.EmitirMensual(Base.DbCore.BBDD, (Guid)dr["SecId"], (Guid)dr["FrSId"], FechaFacturas.SelectedDate, new EventHandler(
					   (object mSender, EventArgs mE) =>
					   {
						   Base.LanzaEnUI(new EventHandler(
							   (object b, EventArgs c) =>
							   {
								   Progreso.Value = Convert.ToDouble(mSender);
							   }));
					   }));


				if (IdsGenerados >= 0)
				{
					// Only the issue path calls NotificarDatosGuardados for Fracab; the draft path
					// only shows a message.
					NotificarDatosGuardados(1, new[] { "Fracab" });
					await Base.Alertas.Aviso("Emisión finalizada, se han generado " + IdsGenerados.ToString() + "  Facturas");
				}
				else
				{
					await Base.Alertas.Aviso("Emisión cancelada por el usuario, no se han emitido Facturas");
				}
			}
			else
			{
				LabelPanelProgreso.Content = "Generando borradores de facturas...";
				MasterTabIngresos.NotificaAlCerrar = true;

				// Emisión de facturas
				var IdsGenerados = 0;
				// Mostrar progreso
				PanelProgreso.Visibility = Visibility.Visible;
				Progreso.Value = 0;
				BaseModal.BtnAceptar.IsEnabled = false;

				// Los primero cargamos los datos y luego hacemos el guardado
				var dsMensual = await Base.DbCore.GetFraMensual((Guid)dr["SecId"], (Guid)dr["FrSId"], (DateTime)dr["Desde"], (DateTime)dr["Hasta"], ModoAvan, QueryFiltro);

				// Emitimos
				IdsGenerados = await Base.DbCore.BorradorMensual(ModoAvan, dsMensual.Tables["Cargos"], dsMensual.Tables["FraClienteCero"], (Guid)dr["SecId"], (Guid)dr["FrSId"], (DateTime)dr["Hasta"], new EventHandler(
				   (object mSender, EventArgs mE) =>
				   {
					   Base.LanzaEnUI(new EventHandler(
							   (object b, EventArgs c) =>
						{
							Progreso.Value = Convert.ToDouble(mSender);
						}));
				   }));


				if (IdsGenerados >= 0)
				{
					await Base.Alertas.Aviso("Proceso finalizado, se han generado " + IdsGenerados.ToString() + " borradores de Facturas");
				}
				else
				{
					await Base.Alertas.Aviso("Proceso cancelado por el usuario, no se han generado borradores de Facturas");
				}

			}

			// Runs after either path, including a cancelled run, so the modal always closes once
			// an operation has finished.
			base.Aceptar_Click(null, null);
		}

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // Aceptar is disabled only while an operation is running, so this check tells a
            // running job apart from a plain close.
            if (!BaseModal.BtnAceptar.IsEnabled)
            {
                // Si se está ejecutando la operación modificamos la variable para que salga del bucle.
                TorleLio.dbAccess.CancelarFacturacion = true;
            } else
            {
                base.Cancelar_Click(sender, e);
            }
        }

        #endregion Eventos Click
    }
}
