/*
 * Lets the user pick a practice user, a date and reasons for a report, then publishes that user's
 * vistaUsuarios row as _UsuPractica in the shared print dataset. The combo is filled locally and
 * awaited before CargaDatos reads its selection. Motivos is read from local config at start and
 * written back on Unloaded under the same key that FormVehiculoDateText uses, so both forms
 * remember one shared text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using TorleLio;
using static VelneMex.Controles.Base;

namespace VelneMex.Impresion
{
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormPrfPracticaDateText
    {
        public FormPrfPracticaDateText() {
            InitializeComponent();
            Unloaded += FormPrfPracticaDateText_Unloaded;
        }

        public override async Task CargaInicial() {
            await BaseLoaded();

            // Inicialmente, recargamos el listado de usuarios con todos los datos
            var comboPractica = ComboPractica;
            //Combo en local
            ComboUtils.CargaCombo(comboPractica, await DbCore.getComboUsuariosAsync(false, false, true, true), true, true);

            // Relaciones must hold at least one row, or Rows[0] throws; a null end date falls back
            // to Ahora.Today.
            drForm["Fecha"] = Fun.IsNullOrDbNull(mPreImpresion.ds.Tables["Relaciones"].Rows[0]["RelFechaFin"])
                ? Ahora.Today
                : (DateTime) mPreImpresion.ds.Tables["Relaciones"].Rows[0]["RelFechaFin"];
            drForm["Motivos"] = ConfigLocal.Read(GrupoReportesCfg, "Motivos");

            await CargaDatos();

            await base.CargaInicial();

            this.dtForm.RowChanged += DtForm_RowChanged;
        }

        public override async Task CargaDatos() {
            // With nothing selected, the lookup is made with Guid.Empty rather than a user id
            // derived from the selected record.
            var guId = ComboPractica.SelectedValue != null ? (Guid) ComboPractica.SelectedValue : Guid.Empty;
            var dt = await DbCore.getTable("vistaUsuarios", guId);

            dt.TableName = "_UsuPractica";
            DbCore.TrataDNIs(dt);

            // Replacing the table by name keeps exactly one _UsuPractica table in the dataset on
            // every reload.
            if (mPreImpresion.ds.Tables.Contains(dt.TableName)) mPreImpresion.ds.Tables.Remove(dt.TableName);
            mPreImpresion.ds.Tables.Add(dt);
        }

        private void FormPrfPracticaDateText_Unloaded(object sender, RoutedEventArgs e) {
            ConfigLocal.Write(GrupoReportesCfg, "Motivos", drForm["Motivos"].ToString());
        }
    }
}
