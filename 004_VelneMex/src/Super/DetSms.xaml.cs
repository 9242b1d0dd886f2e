/*
 * Edits one SmsRecargas top-up and keeps the running balance in SmRSaldo. Units can be changed on
 * new rows, or on rows whose stored SmRSaldo equals the current balance from GetSaldoSMS. On save,
 * SmRSaldo becomes the balance plus the new units minus the units the row had when it was loaded.
 * With balance 500, units at load 100 and units edited to 150, that gives 550. A new row starts
 * from 0 units, so 200 units give 700.
 */
using Dal;
using VelneMex;
using VelneMex.Controles;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Super
{
	public partial class DetSms : BaseDetalle
	{
		/// <summary>
		/// Current SMS balance, read on the first load and again whenever a top-up is loaded or created.
		/// </summary>
		private int Saldo;
		/// <summary>
		/// Units the row had when loaded; 0 for new rows, so the whole amount is added to the
		/// balance.
		/// </summary>
		private int UnidadesAlInicio;

		public DetSms()
		{
			this.InitializeComponent();
			this.Tabla = "SmsRecargas";
			this.PanelCampos = this.MainPanel;
		}

		protected override async Task OnLoaded()
		{
			if (this.PrimerLoaded)
			{
				this.Saldo = await DbCore.GetSaldoSMS("");
			}
			await base.OnLoaded();
		}

		protected override async Task<bool> NuevosDatos()
		{
			this.Saldo = await DbCore.GetSaldoSMS("");
			this.TextBoxUnidades.IsEnabled = true;
			this.UnidadesAlInicio = 0;
			this.dsBase = new DataSet();
			this.dsBase.Tables.Add(await DbCore.getDetSmsRecarga(DbCore.IdSeleccionado));
			this.CalculaHash(false);
			DataRow d = this.dsBase.Tables[0].NewRow();
			d["SmRId"] = Guid.NewGuid();
			// The top-up is tagged with the current DbCore database.
			d["SmRBBDD"] = DbCore.BBDD;
			d["SmRFecha"] = DateTime.Now;
			this.dsBase.Tables[0].Rows.Add(d);
			await this.CargaCombos();
			base.DataContext = this.dsBase.Tables[0].DefaultView[0];
			this.dsBase.Tables[0].RowChanged += (object b, DataRowChangeEventArgs c) => this.BtnCancelar.IsEnabled = true;
			return true;
		}

		protected override async Task CargaDatos()
		{
			this.dsBase = new DataSet();
			this.dsBase.Tables.Add(await DbCore.getDetSmsRecarga(DbCore.IdSeleccionado));
			if (this.dsBase.Tables[0].Rows.Count == 0)
			{
				BaseTab mPadre = this.FindParentBaseTab();
				if (mPadre != null)
				{
					mPadre.CambiarTab("Listado");
				}
				return;
			}
			this.Saldo = await DbCore.GetSaldoSMS("");
			// The cast requires SmRSaldo to hold an int; any other row leaves the units locked, so
			// its saved balance is not recomputed.
			this.TextBoxUnidades.IsEnabled = (this.Saldo == (int)this.DrBase["SmRSaldo"]);
			this.UnidadesAlInicio = (int)this.DrBase["SmRUnidades"];
			base.DataContext = this.dsBase.Tables[0].DefaultView[0];
			this.CalculaHash(false);
			await this.CargaCombos();
			this.dsBase.Tables[0].RowChanged += (object b, DataRowChangeEventArgs c) => this.BtnCancelar.IsEnabled = true;
		}

		protected override bool GrabaDatos()
		{
			if (App.Cerrando || this.Cancelado || !base.IsEnabled || this.dsBase == null)
			{
				return true;
			}
			if (DbCore != null && DbCore.BBDD != string.Empty && this.DsBaseCambiado && !this.Cancelado)
			{
				// Only editable rows get a recomputed balance; locked ones keep their stored
				// SmRSaldo.
				if (this.TextBoxUnidades.IsEnabled)
				{
					this.DrBase["SmRSaldo"] = this.Saldo + (int)this.DrBase["SmRUnidades"] - this.UnidadesAlInicio;
				}
				DbCore.setDetSmsRecarga(this.dsBase.Tables[0]);
				this.dsBase = null;
			}
			return true;
		}
	}
}
