/*
 * Prepares a transfer print form that names a representative user, without a tasa. It fills the
 * holder combo and picks the representative from the section director or a value saved in local
 * config. It then places that user's row in the form's DataSet. Form row changes reload that table
 * and refresh the preview, and unloading saves the representative choices back to local config.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.Impresion
{
	/// <summary>
	/// Lógica de interacción para FormTrasladoExpedienteSinTasa.xaml
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
	public partial class FormTrasladoExpedienteSinTasa : BaseForm
	{
		public FormTrasladoExpedienteSinTasa()
		{
			InitializeComponent();
			this.Unloaded += FormTrasladoExpedienteSinTasa_Unloaded;
		}

		
		public override async Task CargaInicial()
		{
			// BaseLoaded runs before the combos and tables are filled.
			await base.BaseLoaded();

            var dt = await DbCore.getComboUsuariosAsync(true, true, true, true);
            ComboUtils.CargaCombo(ComboTitular, dt, true, true);

			Guid RepresentanteUsuId = Guid.Empty;

			if (DbCore.Cache.drSeccion != null && DbCore.Cache.drSeccion["SecUsuIdDirector"] != DBNull.Value)
				RepresentanteUsuId = (Guid)DbCore.Cache.drSeccion["SecUsuIdDirector"];
			// Precedence runs from an empty Guid, to the section's director when set, to the
			// ConfigLocal value for this report group with the previous value as its fallback.
			RepresentanteUsuId = TorleLio.ConfigLocal.Read(this.GrupoReportesCfg, "RepresentanteUsuId", RepresentanteUsuId);

			drForm["RepresentanteUsuId"] = RepresentanteUsuId;
			drForm["RepresentanteConcepto"] = TorleLio.ConfigLocal.Read(this.GrupoReportesCfg, "RepresentanteConcepto", "Autoescuela del alumno");

			// The representative values must be in drForm first, because CargaTablas reads
			// RepresentanteUsuId.
			await CargaTablas();
			await base.CargaInicial();
		}

		private async Task CargaTablas()
		{
			// A DBNull or non-Guid representative falls back to Guid.Empty.
			var dt = await DbCore.getTable("vistaUsuarios", drForm["RepresentanteUsuId"] as Guid? ?? Guid.Empty);
			dt.TableName = "UsuRepresentante";
			// DataSet.Tables.Add throws on a duplicate name, and this runs on every row change, so
			// the old table is removed first.
			if (dsForm.Tables.Contains("UsuRepresentante"))
				dsForm.Tables.Remove("UsuRepresentante");
			DbCore.TrataDNIs(dt);
			dsForm.Tables.Add(dt);
		}

		private void FormTrasladoExpedienteSinTasa_Unloaded(object sender, RoutedEventArgs e)
		{
			// DBNull cannot be cast to Guid, so it is skipped; a DBNull concept is saved as an
			// empty string.
			if (drForm["RepresentanteUsuId"] != DBNull.Value)
				TorleLio.ConfigLocal.Write(this.GrupoReportesCfg, "RepresentanteUsuId", (Guid)drForm["RepresentanteUsuId"]);
			TorleLio.ConfigLocal.Write(this.GrupoReportesCfg, "RepresentanteConcepto", drForm["RepresentanteConcepto"].ToString());
		}

        protected async override void DtForm_RowChanged(object sender, System.Data.DataRowChangeEventArgs e)
        {
			await CargaTablas();
			mPreImpresion.Refresh();
        }
    }
}
