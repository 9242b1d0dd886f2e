/*
 * Prepares the permit A circulation form. It selects the section's zone and restores the two
 * comma-separated vehicle lists from local preferences. On each data load it flags which listed
 * clients already hold an A1 or A2 permit, splits the vehicle lists into fixed-width tables and
 * adds the zone's teachers, all into the preview's data set. The lists are saved back on Unloaded.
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
	public partial class FormCirculaPerA : BaseForm
	{
		public FormCirculaPerA()
		{
			InitializeComponent();

			Unloaded += FormCirculaPerA1A2_Unloaded;
		}

		private void FormCirculaPerA1A2_Unloaded(object sender, RoutedEventArgs e)
		{
			ConfigLocal.Write(GrupoReportesCfg, "VehiculosAcom", drForm["VehiculosAcom"].ToString());
			ConfigLocal.Write(GrupoReportesCfg, "Vehiculos", drForm["Vehiculos"].ToString());
		}

		public override async Task CargaInicial()
		{
			await BaseLoaded();

			ComboUtils.CargaCombo(ComboZona, await DbCore.getComboZonas(true), true, true);
			ComboZona.SelectedValue = (Guid)await DbCore.GetCampo("Secciones", "SecZonId", DbCore.SecIdSeleccionada);

			drForm["VehiculosAcom"] = ConfigLocal.Read(GrupoReportesCfg, "VehiculosAcom", "");
			drForm["Vehiculos"] = ConfigLocal.Read(GrupoReportesCfg, "Vehiculos", "");

			await CargaDatos();

			dtForm.RowChanged += DtForm_RowChanged;
		}

		public override async Task CargaDatos()
		{
			await base.CargaDatos();

			//Que clientes a fecha personalizar ya tienen el PERMISO A
			DataTable rc = mPreImpresion.ds.Tables["RelacionClientes"];
			// The flag column is added once and reused on later reloads; a row without CliId keeps
			// DBNull in it.
			if (!rc.Columns.Contains("ConFechaPermisoA")) rc.Columns.Add("ConFechaPermisoA", typeof(bool));
			foreach (DataRow r in rc.Rows)
			{
				if (r["CliId"] != DBNull.Value)
				{
					// The left join keeps the client row even without a matching permit, so a
					// non-null PerId means the client holds an A1 or A2 permit.
					DataRow PerCli = DbCore.getTableNoAsync("Clientes", (Guid)r["CliId"],
						"left join Permisos on PerId = CliPoseePerId and (PerAbreviatura = 'A1' or PerAbreviatura = 'A2')").Rows[0];
					r["ConFechaPermisoA"] = PerCli["PerId"] != DBNull.Value;
				}
			}

			//Matriculas
			foreach (string CampoMatriculas in new string[] { "Vehiculos", "VehiculosAcom" })
			{
				int MaxColumns = 4;

				//Lista de vehículos
				int i = 1;
				var Vehiculos = drForm[CampoMatriculas].ToString().Split(',');

				DataTable dt = new DataTable(CampoMatriculas);
				for (int n = 1; n <= MaxColumns; n++)
					dt.Columns.Add("Matricula" + n);
				DataRow drv = dt.NewRow();
				dt.Rows.Add(drv);
				foreach (var v in Vehiculos)
				{
					// Four plates per row: with six entries, the first row gets entries one to
					// four and a new row gets entries five and six.
					if (i == MaxColumns + 1)
					{
						i = 1;
						drv = dt.NewRow();
						dt.Rows.Add(drv);
					}
					drv["Matricula" + i] = v.Trim();
					i++;
				}
				while (dt.Rows.Count == 0 || dt.Rows.Count % 3 != 0) dt.Rows.Add(dt.NewRow());
				if (mPreImpresion.ds.Tables.Contains(dt.TableName))
					mPreImpresion.ds.Tables.Remove(dt.TableName);
				mPreImpresion.ds.Tables.Add(dt);
			}

			//Profesores
			var ProfesoresPersonalizados = await DbCore.getZonaUsuariosConA((Guid)ComboZona.SelectedValue);
			while (ProfesoresPersonalizados.Rows.Count == 0 || ProfesoresPersonalizados.Rows.Count % 5 != 0) ProfesoresPersonalizados.Rows.Add(ProfesoresPersonalizados.NewRow());
			if (mPreImpresion.ds.Tables.Contains(ProfesoresPersonalizados.TableName))
				mPreImpresion.ds.Tables.Remove(ProfesoresPersonalizados.TableName);
			mPreImpresion.ds.Tables.Add(ProfesoresPersonalizados);
		}
	}
}
