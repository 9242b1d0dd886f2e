/*
 * A WPF detail form that loads, edits and saves one address record of a given kind, together with
 * its phone list, in a single DataSet. The kind is copied from the static TabDirecciones.DrTCode
 * when the form is built, and on Loaded it picks the subaccount prefix from configuration. A
 * record is loaded in one of two ways: through the base class using DbCore.IdSeleccionado when
 * ModoidSeleccion is true, or through CargaDireccion when DirId is set. DirConta is stored as
 * prefix plus number. Loading removes the first three characters for display, and PreGrabaDatos
 * puts the prefix back or assigns a new number before saving.
 */
using Dal;
using VelneMex.Controles;
using VelneMex.Documentos;
using MahApps.Metro.Controls;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using static VelneMex.Controles.Base;

namespace VelneMex.Facturas
{
	public partial class Direcciones : BaseDetalle
	{
		/// <summary>
		/// The value name, with underscores turned into spaces, becomes the tab and document title,
		/// and the plain name is the privileges key.
		/// </summary>
		public enum DireccionTipos
		{
			Agenda,
			Representante,
			Cliente_Ingresos,
			Proveedor_Gastos
		}

		/// <summary>
		/// True when the loaded row already has a subaccount, so saving only puts the prefix back.
		/// False for new rows, so saving assigns the next number.
		/// </summary>
		private bool CliContaAsignada;

		private Guid _DirId = Guid.Empty;

		/// <summary>
		/// When true, the record and phones follow DbCore.IdSeleccionado and the base load and
		/// save. When false, they follow DirId, the GrabaDatos override saves nothing, and
		/// GrabaDireccion does the saving.
		/// </summary>
		public bool ModoidSeleccion
		{
			get;
			set;
		} = true;


		/// <summary>
		/// The setter starts CargaDireccion without awaiting it, so it returns before the record
		/// and phones are loaded.
		/// </summary>
		public Guid DirId
		{
			get
			{
				return this._DirId;
			}
			set
			{
				this._DirId = value;
				CargaDireccion();
			}
		}

		public DireccionTipos DrTCode
		{
			get;
			set;
		}

		public bool ConSeccion
		{
			get;
			set;
		}

		/// <summary>
		/// The kind is read from the static tab property, so SetDrTCode must run before this form
		/// is built.
		/// </summary>
		public Direcciones()
		{
			this.DrTCode = TabDirecciones.DrTCode;
			this.InitializeComponent();
			base.Tabla = "Direcciones";
			base.PrivilegiosTabla = TabDirecciones.DrTCode.ToString();
			base.PanelCampos = this.MainPanel;
			base.Loaded += Direcciones_Loaded;
		}

		private void Direcciones_Loaded(object sender, RoutedEventArgs e)
		{
			this.ComboSeccion.Visibility = (this.ConSeccion ? Visibility.Visible : Visibility.Collapsed);
			// Agenda addresses carry no subaccount, so both subaccount fields stay hidden.
			if (this.DrTCode == DireccionTipos.Agenda)
			{
				this._CodSubcuenta.Visibility = Visibility.Collapsed;
				this._Subcuenta.Visibility = Visibility.Collapsed;
			}
			// Each kind reads its prefix from a different config key; a supplier, for example,
			// gets the DirContaProv value.
			if (this.DrTCode == DireccionTipos.Cliente_Ingresos)
			{
				this.TextBoxSubcuentaExistente.SetValue(TextBoxHelper.WatermarkProperty, Traductor.Traduce("SubCta existente en Clientes o Alumnos: "));
				this._CodSubcuenta.Text = DbCore.Privilegios.GetConfig("DirContaCli", true);
			}
			else if (this.DrTCode == DireccionTipos.Proveedor_Gastos)
			{
				this.TextBoxSubcuentaExistente.SetValue(TextBoxHelper.WatermarkProperty, Traductor.Traduce("SubCta existente en Proveedores: "));
				this._CodSubcuenta.Text = DbCore.Privilegios.GetConfig("DirContaProv", true);
			}
			else if (this.DrTCode == DireccionTipos.Representante)
			{
				this.TextBoxSubcuentaExistente.SetValue(TextBoxHelper.WatermarkProperty, Traductor.Traduce("SubCta existente en Representantes: "));
				this._CodSubcuenta.Text = DbCore.Privilegios.GetConfig("CliConta", true);
			}
			ComboUtils.CargaComboAsync(this.ComboProvincia, DbCore.getComboProvincias(true, false), null, true, null, true);
			ComboUtils.CargaComboAsync(this.ComboSeccion, DbCore.getComboSeccionesAsync(true, false, true), null, true, null, true);
		}

		/// <summary>
		/// Builds a fresh DataSet for either DbCore.IdSeleccionado or DirId. If no row is found, it
		/// creates one keyed by DirId, taking the kind, the current section and the active flag.
		/// </summary>
		private async Task CargaDireccion()
		{
			this.dsBase = new DataSet();
			if (this.ModoidSeleccion)
			{
				DataTableCollection tables = this.dsBase.Tables;
				DataTable item = await DbCore.getTable("Direcciones", DbCore.IdSeleccionado, "", "");
				tables.Add(item);
			}
			else
			{
				DataTableCollection tables2 = this.dsBase.Tables;
				DataTable item2 = await DbCore.getTable("Direcciones", this.DirId, "", "");
				tables2.Add(item2);
				this._CodSubcuenta.Visibility = Visibility.Visible;
				this._Subcuenta.Visibility = Visibility.Visible;
			}
			// A new row has no subaccount number until it is saved, so the fields are hidden and
			// CliContaAsignada stays false.
			if (this.dsBase.Tables[0].Rows.Count == 0)
			{
				this.CliContaAsignada = false;
				this._CodSubcuenta.Visibility = Visibility.Collapsed;
				this._Subcuenta.Visibility = Visibility.Collapsed;
				DataRow dataRow = this.dsBase.Tables[0].NewRow();
				dataRow[0] = this.DirId;
				dataRow["DirDrTCode"] = this.DrTCode;
				dataRow["DirSecId"] = DbCore.SecIdSeleccionada;
				dataRow["DirActivo"] = true;
				this.dsBase.Tables[0].Rows.Add(dataRow);
			}
			else
			{
				// The length check keeps Remove from failing. With a three-character prefix,
				// "4301234" is shown as "1234", while a value shorter than three characters is
				// left as it is.
				if (this.DrTCode != DireccionTipos.Agenda && base.DrBase["DirConta"].ToString().Length >= 3)
				{
					base.DrBase["DirConta"] = base.DrBase["DirConta"].ToString().Remove(0, 3);
				}
				this.CliContaAsignada = true;
			}
			base.DataContext = this.dsBase.Tables[0].DefaultView[0];
			base.AplicaMaximos();
			CalculaHash(false);
			// Rows without a creation date take the current time.
			if (base.DrBase["DirFAlta"] == DBNull.Value)
			{
				base.DrBase["DirFAlta"] = Ahora.Now;
			}
			// Phones are loaded last, as a second table in the same DataSet.
			await this.CargaTelefonos();
		}

		/// <summary>
		/// The save path for DirId mode. Invalid phones stop it before anything is written. The
		/// "Direcciones" change is announced only when data changed and the key is not empty, and
		/// then base.GrabaDatos runs directly.
		/// </summary>
		public bool GrabaDireccion()
		{
			if (!this.Telefono1.Valida(this.dsBase.Tables["Telefonos"]))
			{
				return false;
			}
			if (base.DsBaseCambiado && (Guid)base.DrBase[0] != Guid.Empty)
			{
				NotificarDatosGuardados(1, new string[] { "Direcciones" });
			}
			return base.GrabaDatos();
		}

		/// <summary>
		/// After the base creates the row, this clears the subaccount state so that saving assigns
		/// a fresh number, and fills in the defaults.
		/// </summary>
		protected async override Task<bool> NuevosDatos()
		{
			bool flag = await base.NuevosDatos();
			bool result;
			if (!flag)
			{
				result = false;
			}
			else
			{
				this._CodSubcuenta.Visibility = Visibility.Collapsed;
				this._Subcuenta.Visibility = Visibility.Collapsed;
				this.CliContaAsignada = false;
				base.DrBase["DirDrTCode"] = this.DrTCode;
				base.DrBase["DirSecId"] = DbCore.SecIdSeleccionada;
				base.DrBase["DirActivo"] = true;
				base.DrBase["DirFAlta"] = Ahora.Now;
				await this.CargaTelefonos();
				result = true;
			}
			return result;
		}

		protected async override Task CargaDatos()
		{
			// In DirId mode, loading is left entirely to CargaDireccion.
			if (this.ModoidSeleccion)
			{
				await base.CargaDatos();
				if (this.DrTCode != DireccionTipos.Agenda && base.DrBase != null && base.DrBase["DirConta"].GetType() != typeof(DBNull))
				{
					// Removes the three prefix characters whenever DirConta is not null, so only
					// the number is edited.
					base.DrBase["DirConta"] = base.DrBase["DirConta"].ToString().Remove(0, 3);
				}
				await this.CargaTelefonos();
			}
		}

		/// <summary>
		/// Runs before saving, so the full subaccount has to be rebuilt here.
		/// </summary>
		protected override void PreGrabaDatos()
		{
			this.SetDirContaAsignada(base.DrBase);
			if (base.DrBase["DirFAlta"] == DBNull.Value)
			{
				base.DrBase["DirFAlta"] = Ahora.Now;
			}
		}

		protected override bool GrabaDatos()
		{
			// In DirId mode this returns true without saving.
			if (this.ModoidSeleccion)
			{
				if (!this.Telefono1.Valida(this.dsBase.Tables["Telefonos"]))
				{
					return false;
				}
				if (!base.GrabaDatos())
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Agenda rows are left unchanged. A first save compares the highest Clientes.CliConta and
		/// Direcciones.DirConta for the prefix, using 0 for non-numeric values, and asks MaxConta
		/// with argument 1 from the table that is higher. For example, Clientes 15 and Direcciones
		/// 20 picks Direcciones, and a tie picks Clientes.
		/// </summary>
		private void SetDirContaAsignada(DataRow dr)
		{
			if (this.DrTCode != DireccionTipos.Agenda)
			{
				if (!this.CliContaAsignada)
				{
					this.CliContaAsignada = true;
					dr["DirConta"] = ((Fun.ToInt(DbCore.MaxConta("Clientes", "CliConta", this._CodSubcuenta.Text, 0), 0) < Fun.ToInt(DbCore.MaxConta("Direcciones", "DirConta", this._CodSubcuenta.Text, 0), 0)) ? DbCore.MaxConta("Direcciones", "DirConta", this._CodSubcuenta.Text, 1) : DbCore.MaxConta("Clientes", "CliConta", this._CodSubcuenta.Text, 1));
				}
				else
				{
					// Undoes the removal done on load: prefix "430" and shown "1234" give
					// "4301234".
					dr["DirConta"] = this._CodSubcuenta.Text + dr["DirConta"].ToString();
				}
			}
		}

		private async Task CargaTelefonos()
		{
			// The table is named "Telefonos" so that the phone validation in both save paths can
			// find it by name.
			DataTable table = await DbCore.getTelefonos(this.ModoidSeleccion ? DbCore.IdSeleccionado : this.DirId);
			table.TableName = "Telefonos";
			this.Telefono1.OriId = this.DirId;
			this.Telefono1.DataContext = table.DefaultView;
			table.DefaultView.Sort = "TelOrden";
			this.dsBase.Tables.Add(table);
			CalculaHash(false);
		}

		private void MaskedTextBoxSubcuenta_LostFocus(object sender, RoutedEventArgs e)
		{
			ChequearSubcuenta();
		}

		private void MaskedTextBoxSubcuenta_GotFocus(object sender, RoutedEventArgs e)
		{
			ChequearSubcuenta();
		}

		/// <summary>
		/// Checks the full prefixed code against both address and client views, leaving out this
		/// DirId. Both results are joined, and the box is shown only when the joined text is not
		/// empty.
		/// </summary>
		private async void ChequearSubcuenta()
		{
			if (base.DrBase != null)
			{
				TextBoxSubcuentaExistente.Text = (await DbCore.CheckSubcuentaDuplicada(this._CodSubcuenta.Text + base.DrBase["DirConta"].ToString(), (Guid)base.DrBase["DirId"], "vistaDirecciones", "DirConta", "DirId", "CONCAT(DirNombre,' / ',DirDni)")) + (await DbCore.CheckSubcuentaDuplicada(this._CodSubcuenta.Text + base.DrBase["DirConta"].ToString(), (Guid)base.DrBase["DirId"], "vistaClientes", "CliConta", "CliId", "_CliIdentificador"));
				this.TextBoxSubcuentaExistente.Visibility = ((this.TextBoxSubcuentaExistente.Text != string.Empty) ? Visibility.Visible : Visibility.Collapsed);
			}
		}
	}
}
