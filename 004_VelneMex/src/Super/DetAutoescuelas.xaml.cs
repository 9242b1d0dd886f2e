/*
 * Edits one Autoescuelas row through a DataSet whose first table is bound as the DataContext,
 * keyed by the shared static BusAutoescuelas.AutId. Existing rows load from getDTDetAutoescuelas,
 * and the vales checkbox reads and writes the DiarioCargoAuto setting through the web service. A
 * new row gets defaults and generated passwords. Saving it starts a background thread that creates
 * the row's databases under a five-minute open timeout, then returns to the previous screen and
 * refreshes the list. The EnvioEmail flag makes the save open the email prompt first.
 */
using Dal;
using VelneMex;
using VelneMex.Controles;
using VelneMex.Inicio;
using MahApps.Metro.IconPacks;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Super
{
	public partial class DetAutoescuelas : BaseDetalle
	{
		/// <summary>
		/// Set for every new row and whenever passwords are regenerated; GrabaDatos then runs
		/// Email_Click before saving.
		/// </summary>
		private bool EnvioEmail;

		public override bool SinControlPrivilegios()
		{
			return true;
		}

		public DetAutoescuelas()
		{
			this.InitializeComponent();
			this.Tabla = "Autoescuelas";
			this.PanelCampos = this.MainPanel;
		}

		protected override async Task OnLoaded()
		{
			// Only on the first load and only while a partner is selected (code above zero) are
			// these fields locked.
			if (this.PrimerLoaded && DbCore.SUsParCodeSeleccionada > 0)
			{
				this.ComboPartner.IsEnabled = false;
				this.ComboEntorno.IsEnabled = false;
				this.ComboTipo.IsEnabled = false;
				this.ComboPartner.IsEnabled = false;
				this.ComboPartner.IsEnabled = false;
				this.DatePickerAlta.IsEnabled = false;
				this.DatePickerContrato.IsEnabled = false;
				this.DatePickerBaja.IsEnabled = false;
				this.TextBoxMsg.IsEnabled = false;
				this.TextBoxBBDD.IsEnabled = false;
				this.TextBoxPassword.IsEnabled = false;
				this.TextBoxAppPassword.IsEnabled = false;
			}
			await base.OnLoaded();
		}

		protected override void CargarBotones()
		{
			base.Botonera.AddBoton("Enviar Email", (PackIconMaterialKind)2315, new RoutedEventHandler(this.Email_Click), false, false, false);
		}

		/// <summary>
		/// The new Guid goes into the static BusAutoescuelas.AutId, and the dataset fetched for it
		/// supplies the table used for NewRow plus the lookup tables CargaCombos reads.
		/// </summary>
		protected override async Task<bool> NuevosDatos()
		{
			this.EnvioEmail = true;
			this.TextBoxPassword.IsEnabled = false;
			this.TextBoxAppPassword.IsEnabled = false;
			this.CheckVales.Visibility = Visibility.Hidden;
			BusAutoescuelas.AutId = Guid.NewGuid();
			this.dsBase = await DbCore.getDTDetAutoescuelas(BusAutoescuelas.AutId);
			this.dsBase.Tables[0].TableName = this.Tabla;
			DataRow d = this.dsBase.Tables[0].NewRow();
			d["AutId"] = BusAutoescuelas.AutId;
			// The database name comes from the web service and is later passed to CrearBBDDAsync
			// and SeccionesBBDD when the row is saved.
			d["AutBBDD"] = TorleLio.BaseWS.WS.ProximaBBDD();
			d["AutFAlta"] = DateTime.Today;
			// For example, a row created on 31 December gets AutFBaja on the last day of February,
			// because AddMonths clamps to the month's end.
			d["AutFBaja"] = DateTime.Today.AddMonths(2);
			d["AutATiCode"] = 10;
			d["AutEntCode"] = "Pro";
			d["AutSUsId"] = DbCore.SUsIdSeleccionada;
			d["AutAppLic"] = 0;
			d["AutNumSigned"] = 0;
			// Without a selected partner, AutParCode is left at the column's default.
			if (DbCore.SUsParCodeSeleccionada > 0)
			{
				d["AutParCode"] = DbCore.SUsParCodeSeleccionada;
			}
			d["AutDatePass"] = new DateTime(1900, 1, 1);
			this.dsBase.Tables[0].Rows.Add(d);
			// The hash is taken before GenerarPass_Click writes both passwords into the row.
			this.CalculaHash(false);
			await this.CargaCombos();
			this.GenerarPass_Click(null, null);
			base.DataContext = this.dsBase.Tables[0].DefaultView[0];

			// Any change to the row enables the Cancel button.
			this.dsBase.Tables[0].RowChanged += (object b, DataRowChangeEventArgs c) => this.BtnCancelar.IsEnabled = true;

			return true;
		}

		protected override async Task CargaDatos()
		{
			// The database name and both passwords stay read-only for existing rows.
			this.TextBoxBBDD.IsEnabled = false;
			this.TextBoxPassword.IsEnabled = false;
			this.TextBoxAppPassword.IsEnabled = false;
			this.dsBase = await DbCore.getDTDetAutoescuelas(BusAutoescuelas.AutId);

			this.dsBase.Tables[0].TableName = Tabla;
			// An empty result means the row is gone, so the parent tab switches back to the list
			// and loading stops.
			if (this.dsBase.Tables[0].Rows.Count == 0)
			{
				BaseTab mPadre = this.FindParentBaseTab();
				if (mPadre != null)
				{
					mPadre.CambiarTab("Listado");
				}
				return;
			}
			// The checkbox is inverted: ticked means automatic daily charges are off.
			this.CheckVales.IsChecked = new bool?(!(await DiarioCargoAutoAsync(DrBase["AutBBDD"].ToString())));
			base.DataContext = this.dsBase.Tables[0].DefaultView[0];
			this.CalculaHash(false);
			await this.CargaCombos();
			this.dsBase.Tables[0].RowChanged += (object b, DataRowChangeEventArgs c) => this.BtnCancelar.IsEnabled = true;
			// A row named "Maestra" disables the whole field panel.
			if (this.DrBase["AutNombre"].ToString() == "Maestra")
			{
				this.MainPanel.IsEnabled = false;
			}
		}

		/// <summary>
		/// Each combo reads a named table of dsBase, so dsBase must be loaded first; with no
		/// awaits, the method completes synchronously.
		/// </summary>
		protected override async Task CargaCombos()
		{
			ComboUtils.CargaCombo(this.ComboProvincia, this.dsBase.Tables["Provincias"], true, true);
			ComboUtils.CargaCombo(this.ComboPartner, this.dsBase.Tables["Partners"], true, true);
			ComboUtils.CargaCombo(this.ComboTipo, this.dsBase.Tables["AutoescuelaTipos"], true, true);
			ComboUtils.CargaCombo(this.ComboEntorno, this.dsBase.Tables["Entornos"], true, true);
			ComboUtils.CargaCombo(this.ComboSuperUsuario, this.dsBase.Tables["SuperUsuarios"], true, true);
		}

		private async void Email_Click(object sender, RoutedEventArgs e)
		{
			// A null result means the prompt was closed without a choice, and nothing is sent.
			object obj = ModalCombo.Abre("Enviar email", DbCore.getComboEnvioEmail(), null);
			if (obj != null)
			{
				Guid EMaId = (Guid)obj;
				DataTable dataTable = await DbCore.getEnvioEmail();
				string str = "EMaId='";
				Guid eMaId = EMaId;
				// The chosen EMaId is matched with a filter such as "EMaId='<guid>'", and the
				// first match supplies EMaNombre.
				DataRow dataRow = (dataTable.Select(str + eMaId.ToString() + "'"))[0];
				DbCore.EnviarEmail(EMaId, dataRow["EMaNombre"].ToString(), this.DrBase["AutReponsableEmail"].ToString(), this.DrBase.Table);
			}
		}

		protected override bool GrabaDatos()
		{
			// Every path returns true; this guard skips saving while closing, after cancel, when
			// disabled or when there is no data.
			if (App.Cerrando || this.Cancelado || !base.IsEnabled || this.dsBase == null)
			{
				return true;
			}
			if (DbCore != null && DbCore.BBDD != string.Empty && this.DsBaseCambiado && !this.Cancelado)
			{
				if (this.EnvioEmail)
				{
					this.Email_Click(null, null);
				}
				// Captured before the background work, whose finally block sets dsBase to null.
				string str = this.DrBase["AutBBDD"].ToString();
				if (this.EsNuevo)
				{
					// New rows are saved with false as the last argument and existing ones with
					// true.
					DbCore.setDetAutoescuelas(this.dsBase.Tables[0], str, false);
					// The full-screen title stays until the finally block calls BackNavegacion.
					MainWindow.Current.AddNavegacion(new TituloPantallaCompleta("Creando BBDD..."), false, null, null);
					Base.LanzaEnOtroHilo(100, false, new EventHandler(async (object b, EventArgs c) => {
						// Keeps the old timeout so the finally block can restore it after the
						// five-minute override.
						TimeSpan openTimeout = TorleLio.BaseWS.OpenTimeout;
						try
						{
							TorleLio.BaseWS.OpenTimeout = new TimeSpan(0, 5, 0);

							// Awaited in order: first with an empty suffix, then with "Aux", and
							// then the sections are set up using the row's name.
							await TorleLio.BaseWS.WS.CrearBBDDAsync(str, "");
							await TorleLio.BaseWS.WS.CrearBBDDAsync(str, "Aux");
							// This reads DrBase, so it has to run before the finally block clears
							// dsBase.
							TorleLio.BaseWS.WS.SeccionesBBDD(str, this.DrBase["AutNombre"].ToString());
						}
						finally
						{
							this.dsBase = null;
							TorleLio.BaseWS.OpenTimeout = openTimeout;
							// The finally block runs even on failure; back on the UI thread it
							// leaves the title screen and refreshes the list after a 1000 delay.
							Base.LanzaEnUI(new EventHandler((object f, EventArgs o) => {
								MainWindow.Current.BackNavegacion(true);
								Base.LanzaEnOtroHilo(1000, new EventHandler((object d, EventArgs e) => BusAutoescuelas.Current.Refresca()));
							}));
						}
					}));
				}
				else
				{
					DbCore.setDetAutoescuelas(this.dsBase.Tables[0], str, true);
					this.dsBase = null;
				}
			}
			return true;
		}

		private void GenerarPass_Click(object sender, RoutedEventArgs e)
		{
			// Each password is the first eight characters of a new Guid string, so
			// "3f2504e0-4f89-..." gives "3f2504e0".
			this.DrBase["AutPassword"] = Guid.NewGuid().ToString().Substring(0, 8);
			this.DrBase["AutAppPassword"] = Guid.NewGuid().ToString().Substring(0, 8);
			this.EnvioEmail = true;
		}

		private void CheckVales_Click(object sender, RoutedEventArgs e)
		{
			// Ticked means automatic charges off, so a ticked box calls SetVales with false.
			if (this.CheckVales.IsChecked == true)
			{
				this.SetVales(this, false);
				return;
			}
			this.SetVales(this, true);
		}

		/// <summary>
		/// Marks the setting as configured ("S"), then stores "S" or an empty string for
		/// DiarioCargoAuto, and finally notifies that "Config" was saved.
		/// </summary>
		public async void SetVales(Base mBase, bool ConCargoAuto)
		{
			string mBBDD = this.DrBase["AutBBDD"].ToString();
			TorleLio.BaseWS.OpenTimeout = new TimeSpan(0, 5, 0);
			await TorleLio.BaseWS.WS.setConfigAsync(mBBDD, "DiarioCargoAutoConfigurado", "S");
			await TorleLio.BaseWS.WS.setConfigAsync(mBBDD, "DiarioCargoAuto", ConCargoAuto ? "S" : "");
			mBase.NotificarDatosGuardados(1, new List<string>
			{
				"Config"
			}, true);
		}

		public async Task<bool> DiarioCargoAutoAsync(string mBBDD)
		{
			// Any non-empty stored value counts as on, and an empty one as off.
			return (await TorleLio.BaseWS.WS.getConfigAsync(mBBDD, "DiarioCargoAuto")) != "";
		}
	}
}
