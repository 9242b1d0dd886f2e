/*
 * Fills the print form for cancelling an exam summons. It loads the holder combo and seeds the
 * representative, concept, date, causes and documentation fields from stored report preferences,
 * falling back to the section's director and fixed defaults. It also clears the TeoOrd, TeoPapel,
 * Maniobra and Circulacion flags and builds a UsuRepresentante table. Unloaded saves those fields
 * back, and each row change rebuilds the table and refreshes the preview.
 */
using TorleLio;
using static VelneMex.Controles.Base;
using System;

using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Impresion
{
	[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
	public partial class FormAnulacionCitacionExamenSinTasas : BaseForm
	{
		public FormAnulacionCitacionExamenSinTasas()
		{
			InitializeComponent();
			Unloaded += FormAnulacionCitacionExamenSinTasas_Unloaded;
		}

		public override async Task CargaInicial()
		{
			await BaseLoaded();

			ComboUtils.CargaCombo(ComboTitular, await DbCore.getComboUsuariosAsync(true, true, true, true), true, true);

			// Guid.Empty stays when no section is cached or it has no director; a stored
			// preference then overrides either value.
			var RepresentanteId = Guid.Empty;
			if (DbCore.Cache.drSeccion != null && DbCore.Cache.drSeccion["SecUsuIdDirector"] != DBNull.Value)
				RepresentanteId = (Guid)DbCore.Cache.drSeccion["SecUsuIdDirector"];

			//Reescribe con preferencias
			RepresentanteId = ConfigLocal.Read(GrupoReportesCfg, "RepresentanteUsuId", RepresentanteId);

			drForm["RepresentanteUsuId"] = RepresentanteId;
			drForm["RepresentanteConcepto"] = ConfigLocal.Read(GrupoReportesCfg, "RepresentanteConcepto", "Autoescuela del alumno");
			drForm["Fecha"] = ConfigLocal.Read(GrupoReportesCfg, "Fecha", Ahora.Today);
			drForm["TeoOrd"] = false;
			drForm["TeoPapel"] = false;
			drForm["Maniobra"] = false;
			drForm["Circulacion"] = false;
			//Reescribe con preferencias
			drForm["Causas"] = ConfigLocal.Read(GrupoReportesCfg, "Causas", "");
			drForm["Documentacion"] = ConfigLocal.Read(GrupoReportesCfg, "Documentacion", "");

			await CargaTablas();

			await base.CargaInicial();
		}

		private async Task CargaTablas()
		{
			// A representative value that is not a Guid, such as DBNull, is looked up as
			// Guid.Empty.
			var usutab = await DbCore.getTable("vistaUsuarios", drForm["RepresentanteUsuId"] is Guid usuId ? usuId : Guid.Empty);
			usutab.TableName = "UsuRepresentante";
			// DataSet.Tables.Add throws on a duplicate name, so the previous copy is removed
			// first, since this runs again on every row change.
			if (dsForm.Tables.Contains("UsuRepresentante"))
				dsForm.Tables.Remove("UsuRepresentante");
			DbCore.TrataDNIs(usutab);
			dsForm.Tables.Add(usutab);
		}

		private void FormAnulacionCitacionExamenSinTasas_Unloaded(object sender, RoutedEventArgs e)
		{
			// The DBNull checks guard the casts; text fields are saved through ToString, which
			// yields an empty string for DBNull.
			if (drForm["RepresentanteUsuId"] != DBNull.Value)
				ConfigLocal.Write(GrupoReportesCfg, "RepresentanteUsuId", (Guid)drForm["RepresentanteUsuId"]);
			ConfigLocal.Write(GrupoReportesCfg, "RepresentanteConcepto", drForm["RepresentanteConcepto"].ToString());
			if (drForm["Fecha"] != DBNull.Value)
				ConfigLocal.Write(GrupoReportesCfg, "Fecha", (DateTime)drForm["Fecha"]);
			ConfigLocal.Write(GrupoReportesCfg, "Causas", drForm["Causas"].ToString());
			ConfigLocal.Write(GrupoReportesCfg, "Documentacion", drForm["Documentacion"].ToString());
		}

		protected override async void DtForm_RowChanged(object sender, DataRowChangeEventArgs e)
		{
			// Awaited before Refresh so the preview reads the rebuilt representative table.
			await CargaTablas();
			mPreImpresion.Refresh();
		}
	}
}
