/*
 * Edits one Noticias row held in a new DataSet filled by getDetNoticia for DbCore.IdSeleccionado
 * and bound as the DataContext. A new row gets a fresh NotId, the current time and NotActivo
 * false. A changed dataset is saved with setDetNoticia and then dropped.
 */
using Dal;
using VelneMex;
using VelneMex.Controles;
using VelneMex.Inicio;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Super
{
	public partial class DetNoticias : BaseDetalle
	{
		public DetNoticias()
		{
			this.InitializeComponent();
			this.Tabla = "Noticias";
			this.PanelCampos = this.MainPanel;
			this.conBtnImprimir = false;
		}

		protected override async Task OnLoaded()
		{
			await base.OnLoaded();
		}

		protected override async Task<bool> NuevosDatos()
		{
			// New rows also query with the current IdSeleccionado, and the returned table supplies
			// the columns for NewRow.
			this.dsBase = new DataSet();
			this.dsBase.Tables.Add(await DbCore.getDetNoticia(DbCore.IdSeleccionado));
			// Here the hash is taken before the new row is added.
			this.CalculaHash(false);
			DataRow d = this.dsBase.Tables[0].NewRow();
			d["NotId"] = Guid.NewGuid();
			d["NotFecha"] = DateTime.Now;
			d["NotActivo"] = false;
			this.dsBase.Tables[0].Rows.Add(d);
			await this.CargaCombos();
			base.DataContext = this.dsBase.Tables[0].DefaultView[0];
			this.dsBase.Tables[0].RowChanged += (object b, DataRowChangeEventArgs c) => this.BtnCancelar.IsEnabled = true;
			return true;
		}

		protected override async Task CargaDatos()
		{
			this.dsBase = new DataSet();
			this.dsBase.Tables.Add(await DbCore.getDetNoticia(DbCore.IdSeleccionado));
			// No row found sends the parent tab back to the list.
			if (this.dsBase.Tables[0].Rows.Count == 0)
			{
				BaseTab mPadre = this.FindParentBaseTab();
				if (mPadre != null)
				{
					mPadre.CambiarTab("Listado");
				}
				return;
			}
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
				DbCore.setDetNoticia(this.dsBase.Tables[0]);
				// Clearing dsBase makes later GrabaDatos calls return at the first guard.
				this.dsBase = null;
			}
			return true;
		}
	}
}
