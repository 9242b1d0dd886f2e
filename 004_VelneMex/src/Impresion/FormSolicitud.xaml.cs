/*
 * Fills a request form from the client's "Clientes" row and, when printing from a relation, lets
 * the user pick a fee in ComboTasa1. CargaInicial reads two options from local config, then
 * CargaTablas copies the Cli columns into the form row and enables Aceptar based on CliNRecMedi.
 * On print, ImpresoCorrecto calls GrabaDatos, which writes changed values back to the client. It
 * then records use of the chosen fee and stores that fee on the relation client row. EnImpClientes
 * decides where the client id comes from and whether the fee combo appears.
 */
using TorleLio;
using static VelneMex.Controles.Base;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Impresion {
	[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
	public partial class FormSolicitud : BaseForm {
		private Guid _CliId = Guid.Empty;
		public FormSolicitud() {
			InitializeComponent();
		}

		/// <summary>
		/// With no current PreImpresion this is true while _CliId is still empty; otherwise it is
		/// true only when the report group is "Impresos oficiales".
		/// </summary>
		private bool EnImpClientes { get { return PreImpresion.Current == null ? this._CliId == Guid.Empty : PreImpresion.Current.GrupoReporte == "Impresos oficiales"; } }
		/// <summary>
		/// Outside client printing, the id comes from the first RelacionClientes row and is cached
		/// in _CliId, which keeps its last value when that table is absent.
		/// </summary>
		private Guid CliId {
			get {
				if (this.EnImpClientes)
					return DbCore.IdSeleccionado;
				else {
					if (PreImpresion.Current != null) {
						if (PreImpresion.Current.ds.Tables.Contains("RelacionClientes"))
							this._CliId = (Guid)PreImpresion.Current.ds.Tables["RelacionClientes"].Rows[0]["ReCCliId"];
					}
					return this._CliId;
				}
			}
		}

		private DataRow _DrReC;
		/// <summary>
		/// Reads the first RelacionClientes row when possible; if that table has no rows, the
		/// exception is swallowed and the previously cached row, or null, is returned.
		/// </summary>
		private DataRow DrReC {
			get {
				if (PreImpresion.Current != null) {
					if (PreImpresion.Current.ds.Tables.Contains("RelacionClientes")) {
						try {
							this._DrReC = PreImpresion.Current.ds.Tables["RelacionClientes"].Rows[0];
						} catch { }
					}
				}
				return this._DrReC;
			}
		}

		public override async Task CargaInicial() {
			await this.BaseLoaded();
			if (!this.EnImpClientes) {
				// A relation row without a fee leaves the combo editable with its first item
				// selected, while an assigned fee is loaded and the combo is locked.
				if (Fun.IsNullOrDbNull(this.DrReC["ReCTasId"])) {
					await this.ComboTasa1.Inicia(false, true);
					this.ComboTasa1.SelectedIndex = 0;
				} else {
					await this.ComboTasa1.Inicia((Guid)this.DrReC["ReCTasId"]);
					this.ComboTasa1.IsEnabled = false;
				}
			}
			this.drForm["MeOpongo"] = ConfigLocal.Read(this.GrupoReportesCfg, "MeOpongo", true, ConCheckSum.Dialogo);
			this.drForm["OcultaConsignaVoluntaria"] = ConfigLocal.Read(this.GrupoReportesCfg, "OcultaConsignaVoluntaria", true, ConCheckSum.Dialogo);
			this.ComboTasa1.Visibility = this.EnImpClientes ? Visibility.Collapsed : Visibility.Visible;
			await this.CargaTablas();
			await base.CargaInicial();
		}

		private async Task CargaTablas() {
			DataTable dtCli = DbCore.getTableNoAsync("Clientes", this.CliId);
			foreach (DataColumn dc in this.dtForm.Columns) {
				if (dc.ColumnName.StartsWith("Cli")) {
					// A column named "Col|n" holds character n of the client's 0/1 string in Col
					// as a boolean; for example, CliOtros "01000" makes "CliOtros|1" true and
					// "CliOtros|0" false.
					if (dc.ColumnName.IndexOf('|') < 0)
						this.dtForm.Rows[0][dc] = dtCli.Rows[0][dc.ColumnName];
					else {
						string[] cc = dc.ColumnName.Split('|');
						string col = cc[0];
						int iBit = Convert.ToInt32(cc[1]);
						string valor = Fun.MinLength(dtCli.Rows[0][col], iBit + 1, '0');
						this.dtForm.Rows[0][dc] = valor[iBit] == '1';
					}
				}
			}
			// When neither of the first two CliOtros options is set, the first one is checked by
			// default.
			if (!(bool)this.drForm["CliOtros|0"] && !(bool)this.drForm["CliOtros|1"])
				this.drForm["CliOtros|0"] = true;

			if (!this.EnImpClientes) this.ComboTasa1.AddTable(this.dsForm);

			if (this.drForm["CliNRecMedi"].ToString().Trim() != String.Empty &&
				this.drForm["CliNRecMedi"].ToString().Length <= 10
				) {
				this.mPreImpresion.BaseModal.BtnAceptar.IsEnabled = true;
			} else {
				this.mPreImpresion.BaseModal.BtnAceptar.IsEnabled = false;
			}
		}

		protected override void DtForm_RowChanged(object sender, DataRowChangeEventArgs e) {
			this.ComboTasa1.AddTable(this.dsForm);
			base.DtForm_RowChanged(sender, e);

			if (this.drForm["CliNRecMedi"].ToString().Trim() != String.Empty) {
				mPreImpresion.BaseModal.BtnAceptar.IsEnabled = true;
			} else {
				this.mPreImpresion.BaseModal.BtnAceptar.IsEnabled = false;
			}
		}

		public override async Task<bool> ImpresoCorrecto(string NombreReporte) {
			this.GrabaDatos();
			var _DataContext = (DataRowView)this.ComboTasa1.DataContext;

			// No fee chosen counts as success without recording any fee use, while a chosen fee
			// with no relation client row returns false.
			if (_DataContext == null || _DataContext[this.ComboTasa1.CampoTasId] == null || _DataContext[this.ComboTasa1.CampoTasId] == DBNull.Value)
				return true;
			if (this.DrReC != null) {
				Guid CliId = (Guid)this.DrReC["ReCCliId"];
				Guid ReAId = (Guid)this.DrReC["ReCReAId"];
				Guid ReCId = (Guid)this.DrReC["ReCId"];

				// The usage description is the report name followed by the client identifier and
				// the relation start date, each on its own line.
				NombreReporte = NombreReporte + Environment.NewLine + await DbCore.GetCampo("vistaClientes", "_CliIdentificador", CliId);
				var RelId = (Guid)await DbCore.GetCampo("RelacionAgrupaciones", "ReARelId", ReAId);
				NombreReporte = NombreReporte + Environment.NewLine + "Fecha relación: " + Fun.ToFechaString(await DbCore.GetCampo("Relaciones", "RelFechaIni", RelId));

				DbCore.SetUsoTasa((Guid)_DataContext[this.ComboTasa1.CampoTasId], Ahora.Now, DbCore.UsuIdSeleccionada, NombreReporte);
				this.NotificarDatosGuardados(1, new List<string> { "Tasas" }, true);
				DbCore.setCampo("RelacionClientes", ReCId, "ReCTasId", (Guid)_DataContext[this.ComboTasa1.CampoTasId]);
				return true;
			}
			return false;
		}

		private void GrabaDatos() {
			if (this.CliId != Guid.Empty) {
				DataTable dtCli = DbCore.getTableNoAsync("Clientes", this.CliId);
				if (dtCli.Rows.Count > 0) {
					bool Grabar = false;
					foreach (DataColumn dc in this.dtForm.Columns) {
						// Plain Cli columns are compared as text and copied back only when they
						// differ; the "Col|n" columns are rebuilt below.
						if (dc.ColumnName.StartsWith("Cli") && dc.ColumnName.IndexOf('|') < 0 && dtCli.Rows[0][dc.ColumnName].ToString() != this.dtForm.Rows[0][dc].ToString()) {
							dtCli.Rows[0][dc.ColumnName] = this.dtForm.Rows[0][dc];
							Grabar = true;
						}
					}
					string restricciones = String.Empty;
					// Flags are packed back in bit order; for example, true, false, true gives
					// "101".
					restricciones = (((bool)this.drForm["CliRestricciones|0"]) ? "1" : "0")
						+ (((bool)this.drForm["CliRestricciones|1"]) ? "1" : "0")
						+ (((bool)this.drForm["CliRestricciones|2"]) ? "1" : "0");
					if (dtCli.Rows[0]["CliRestricciones"].ToString() != restricciones) {
						dtCli.Rows[0]["CliRestricciones"] = restricciones;
						Grabar = true;
					}
					string otros = String.Empty;
					otros = (((bool)this.drForm["CliOtros|0"]) ? "1" : "0")
						+ (((bool)this.drForm["CliOtros|1"]) ? "1" : "0")
						+ (((bool)this.drForm["CliOtros|2"]) ? "1" : "0")
						+ (((bool)this.drForm["CliOtros|3"]) ? "1" : "0")
						+ (((bool)this.drForm["CliOtros|4"]) ? "1" : "0");
					if (dtCli.Rows[0]["CliOtros"].ToString() != otros) {
						dtCli.Rows[0]["CliOtros"] = otros;
						Grabar = true;
					}
					// When anything changed, CliNRecMedi is stored trimmed, replacing the
					// untrimmed copy made in the loop, and the row is saved only then.
					if (Grabar) {
						dtCli.Rows[0]["CliNRecMedi"] = this.drForm["CliNRecMedi"].ToString().Trim();
					}
					if (Grabar) DbCore.setDataTable(dtCli, false);

					// The two dialog options are saved on every print, changed or not, but only
					// when the client row exists.
					ConfigLocal.Write(this.GrupoReportesCfg, "MeOpongo", (bool)this.drForm["MeOpongo"], ConCheckSum.Dialogo);
					ConfigLocal.Write(this.GrupoReportesCfg, "OcultaConsignaVoluntaria", (bool)this.drForm["OcultaConsignaVoluntaria"], ConCheckSum.Dialogo);
				}
			}
		}
	}
}
