/*
 * Prepares a transfer print form that names a representative user and a tasa. It fills the holder
 * combo and picks the representative from the section director or a value saved in local config.
 * It then places the representative's user row and the ComboTasa1 table in the form's DataSet. Any
 * change to the form row rebuilds that table and refreshes the preview, and unloading the form
 * saves the representative choices back to local config.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.Impresion
{
	/// <summary>
	/// Lógica de interacción para FormTrasladoExpediente.xaml
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
	public partial class FormTrasladoExpediente : BaseForm
	{
		public FormTrasladoExpediente()
		{
			InitializeComponent();
			this.Unloaded += FormTrasladoExpedienteSinTasa_Unloaded;
		}

		
		public override async Task CargaInicial()
		{
            var dt = await DbCore.getComboUsuariosAsync(true, true, true, true);
            ComboUtils.CargaCombo(ComboTitular, dt, true, true);

			// Precedence runs from an empty Guid, to the section's director when one is set, to
			// the value read from ConfigLocal for this report group with the previous value as its
			// fallback.
			Guid RepresentanteUsuId = Guid.Empty;

			if (DbCore.Cache.drSeccion != null && DbCore.Cache.drSeccion["SecUsuIdDirector"] != DBNull.Value)
				RepresentanteUsuId = (Guid)DbCore.Cache.drSeccion["SecUsuIdDirector"];
			RepresentanteUsuId = TorleLio.ConfigLocal.Read(this.GrupoReportesCfg, "RepresentanteUsuId", RepresentanteUsuId);

			// Inicializa el combo de tasa
			await ComboTasa1.Inicia();

			// These values must be in drForm before CargaTablas reads them, and ComboTasa1 must be
			// started before CargaTablas asks it to add its table.
			drForm["RepresentanteUsuId"] = RepresentanteUsuId;
			drForm["RepresentanteConcepto"] = TorleLio.ConfigLocal.Read(this.GrupoReportesCfg, "RepresentanteConcepto", "Autoescuela del alumno");

			await CargaTablas();
			await base.CargaInicial();
		}

		private async Task CargaTablas()
		{
			// A DBNull or non-Guid representative falls back to Guid.Empty, so the lookup still
			// runs.
			var dt = await DbCore.getTable("vistaUsuarios", drForm["RepresentanteUsuId"] as Guid? ?? Guid.Empty);
			dt.TableName = "UsuRepresentante";
			// Removing first is needed because DataSet.Tables.Add throws on a duplicate table
			// name, and this method runs again on every form row change.
			if (dsForm.Tables.Contains("UsuRepresentante"))
				dsForm.Tables.Remove("UsuRepresentante");
			DbCore.TrataDNIs(dt);
			dsForm.Tables.Add(dt);

			// Añadimos la tabla de Tasa al DataSet
			ComboTasa1.AddTable(dsForm);
		}

		/// <summary>
		/// Whether the print counts as correct is decided entirely by ComboTasa1.
		/// </summary>
		public override async Task<Boolean> ImpresoCorrecto(String NombreReporte)
		{
			// Actualizamos la tasa pasada
			return await ComboTasa1.ImpresoCorrecto(NombreReporte);
		}

		private void FormTrasladoExpedienteSinTasa_Unloaded(object sender, RoutedEventArgs e)
		{
			// DBNull is skipped since it cannot be cast to Guid; the concept is always written,
			// and a DBNull concept is saved as an empty string.
			if (drForm["RepresentanteUsuId"] != DBNull.Value)
				TorleLio.ConfigLocal.Write(this.GrupoReportesCfg, "RepresentanteUsuId", (Guid)drForm["RepresentanteUsuId"]);
			TorleLio.ConfigLocal.Write(this.GrupoReportesCfg, "RepresentanteConcepto", drForm["RepresentanteConcepto"].ToString());
		}

        /// <summary>
        /// Any change to the form row, such as a new representative, reloads the representative
        /// table before the preview is redrawn.
        /// </summary>
        protected async override void DtForm_RowChanged(object sender, System.Data.DataRowChangeEventArgs e)
        {
			await CargaTablas();
			mPreImpresion.Refresh();
        }
    }
}
