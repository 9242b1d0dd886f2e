/*
 * Builds a "_RelacionesTeorica" table in the shared print DataSet from the selected client's
 * "_Relaciones" report table. It keeps only rows with ReTNombre 'Teórica' and ReTPTiCode 1, or no
 * rows at all while the form's Vacia flag is true. CargaInicial clears Vacia before loading and
 * hooks RowChanged only afterwards, so that first write runs no handler.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;

namespace VelneMex.Impresion {
	[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
	public partial class FormFichaTeorico : BaseForm {
		public FormFichaTeorico() {
			InitializeComponent();
		}

		public override async Task CargaInicial() {
			await this.BaseLoaded();
			drForm["Vacia"] = false;
			await this.CargaDatos();
			dtForm.RowChanged += this.DtForm_RowChanged;
		}

		public async override Task CargaDatos() {
			await base.CargaDatos();

			DataSet ds = PreImpresion.Current.ds;

			#region eTeoricoAntiguo

			List<DataTable> listDt = await DbCore.GetClienteDTReportes(DbCore.IdSeleccionado);
			DataTable dtOrigenRelaciones = null;
			foreach (DataTable dt in listDt) {
				if (dt.TableName == "_Relaciones") {
					dtOrigenRelaciones = dt;
					break;
				}
			}

			// A DataSet rejects a second table with the same name, so the copy from an earlier
			// load is dropped before the new one is added.
			if (ds.Tables.Contains("_RelacionesTeorica"))
				ds.Tables.Remove("_RelacionesTeorica");

			DataTable dtRelacion = dtOrigenRelaciones.Clone();
			dtRelacion.TableName = "_RelacionesTeorica";

			if (!(bool)drForm["Vacia"]) {
				foreach (DataRow dr in dtOrigenRelaciones.Select("ReTNombre = 'Teórica' and ReTPTiCode = 1"))
					dtRelacion.Rows.Add(dr.ItemArray);
			}
			ds.Tables.Add(dtRelacion);

			#endregion eTeoricoAntiguo
		}
	}
}
