/*
 * Lists sent SMS batches for a date range, user and section, with a second grid of per-phone
 * details for the selected batch and a toolbar button that refreshes delivery status through the
 * web service. PostCarga sets the default range and runs the first search. Selecting a row stores
 * its id in SmsId and loads the details. Every detail row whose state reads "Desconocido"
 * schedules a call to Estado_Click, which sends SmsId to WS.ActualizaEstadoSMS and then reloads
 * the details.
 */
using static TorleLio.BaseWS;
using VelneMex.Controles;
using static VelneMex.Controles.Alertas;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Historiales
{
	/// <summary>
	/// Lógica de interacción para HisSms.xaml
	/// </summary>
	public partial class HisSms : BaseListado
	{
		public HisSms()
		{
			InitializeComponent();
			Tabla = "Historico";
			ConBtnSoloFiltro();
		}
		protected async override Task OnLoaded()
		{
			await base.OnLoaded();
			ConAutoBusqueda = false;

			Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
			SetPostCarga(2, 100);

			ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true, null, true);
			ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, false, false), null, true, null, true);
			Botonera.AddBoton("Actualizar|Estado", PackIconOcticonsKind.DeviceMobile, Estado_Click);
		}
		/// <summary>
		/// -1 means no batch is selected: it is reset on every selection change, and Estado_Click
		/// does nothing unless the value is above zero.
		/// </summary>
		int SmsId = -1;
		protected override void PostCarga()
		{
			// The default range runs from one month before today up to today.
			GDesdeHasta1.Desde = Ahora.Today.AddMonths(-1);
			GDesdeHasta1.Hasta = Ahora.Today;
			ConAutoBusqueda = true;
			Buscar_Click(null, null);
		}
		private void Estado_Click(object sender, RoutedEventArgs e)
		{
			if (SmsId > 0)
			{
				try
				{
					WS.ActualizaEstadoSMS(DbCore.BBDD, SmsId);
				}
				catch (Exception ex)
				{
					// Muestra el texto que devuelve la página del estado porque para algunos estados es más descriptivo
					if (ex.Message.IndexOf("[msg]") > 0)
					{
						// The marker must appear after position 0, because a message that begins
						// with "[msg]" falls to the else branch. The text after the five-character
						// marker is shown with each "|" turned into a line break, so "Error
						// [msg]Sent|Pending" shows "Sent" and "Pending" on two lines.
						Base.Alertas.Toast(ex.Message.Substring(ex.Message.IndexOf("[msg]") + 5).Replace("|", Environment.NewLine), ToastTipos.Info);
					}
					else
					{
						// Walks the InnerException chain and puts one message on each line, from
						// outermost to innermost.
						string texto = string.Empty;
						do
						{
							texto += ex.Message + Environment.NewLine;
							ex = ex.InnerException;
						} while (ex != null);

						Base.Alertas.Aviso(texto);
					}

					// Skips reloading the details when the update failed.
					return;
				}
				
				// Reloads the detail grid for the same SmsId so it shows the updated states.
				CargaDetalles();
			}
		}
		protected async override void Buscar_Click(object sender, RoutedEventArgs e)
		{
			if (Filtro == null || Filtro.dtFiltro == null)
			{
				EndWait(DataGrid1);
				return;
			}

			DataRow dr = Filtro.drFiltro;

			FiltroTexto = Filtro.FiltroTexto;
			Wait(DataGrid1);

			if (GDesdeHasta1.Validate() == false)
			{
				EndWait(DataGrid1);
				return;
			}

			// A missing user or section is sent as Guid.Empty rather than DBNull.
			DataTable dt = await DbCore.GetBusSMS((DateTime)dr["Desde"], (DateTime)dr["Hasta"], dr["UsuId"] != DBNull.Value ? (Guid)dr["UsuId"] : Guid.Empty, dr["SecId"] != DBNull.Value ? (Guid)dr["SecId"] : Guid.Empty);
			DataGrid1.DataContext = dt.DefaultView;

			// Only rows with a non-null first column are counted. Rows with _SmsNumero 3 and 5
			// plus one row with a null id give "Total: 8 Sms".
			int total = 0;
			foreach (DataRow dw in dt.Rows)
				if (dw[0] != DBNull.Value)
					total += (int)dw["_SmsNumero"];
			LabelTotal.Content = "Total: " + total + " Sms";

			// Appends a tab and the current balance returned by GetSaldoSMS("").
			LabelTotal.Content = LabelTotal.Content + "	Saldo actual: " + await DbCore.GetSaldoSMS("") + " Sms";

			EndWait(DataGrid1);
			DataGridIr(DataGrid1);
		}
		protected async override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SmsId = -1;
			// Ignores deselection and items that are not DataRowView.
			if (e.AddedItems.Count == 0 || e.AddedItems[0].GetType() != typeof(DataRowView))
				return;

			DataRowView dr = (DataRowView)e.AddedItems[0];

			// A row without an id cannot stay selected; its selection is cleared in a deferred
			// call.
			if (dr[0] != DBNull.Value)
			{
				SmsId = (int)dr[0];
				DataTable dt = await CargaDetalles();

				// Each unknown-state detail row schedules its own Estado_Click, so three such rows
				// trigger three status updates.
				foreach (DataRow drD in dt.Rows)
					if (drD["SmTEstado"].ToString() == "Desconocido")
						Base.LanzaEnOtroHilo(delegate (object b, EventArgs c)
						{
							Estado_Click(null, null);
						});
			}
			else
				Base.LanzaEnOtroHilo(delegate (object b, EventArgs c)
				{
					DataGrid1.SelectedItem = null;
				});
		}
		private async Task<DataTable> CargaDetalles()
		{
			DataTable dt = await WS.getDetSMSTelefonosAsync(SmsId);
			DataGrid2.DataContext = dt.DefaultView;

			return dt;
		}
	}
}
