/*
 * Lets the user pick a vehicle, a date and reasons for a report, and publishes the chosen
 * vehicle's row from Vehiculos as _Vehiculo in the shared print dataset. Fecha defaults to the end
 * date of the first Relaciones row, or Ahora.Today when that is null. Motivos comes from local
 * config and is written back on Unloaded under the key that FormPrfPracticaDateText also uses.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using TorleLio;
using static VelneMex.Controles.Base;

namespace VelneMex.Impresion
{
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
    public partial class FormVehiculoDateText
    {
        public FormVehiculoDateText() {
            InitializeComponent();
            Unloaded += FormPrfPracticaDateText_Unloaded;
        }

        public override async Task CargaInicial() {
            await BaseLoaded();

            // Inicialmente, recargamos el listado de vehiculos
            var comboEsfuerzo = ComboVehiculo;
            ComboUtils.CargaCombo(comboEsfuerzo, await DbCore.getComboVehiculos(true, false), true, true);

            // Relaciones must hold at least one row, or Rows[0] throws.
            drForm["Fecha"] = Fun.IsNullOrDbNull(mPreImpresion.ds.Tables["Relaciones"].Rows[0]["RelFechaFin"])
                ? Ahora.Today
                : (DateTime) mPreImpresion.ds.Tables["Relaciones"].Rows[0]["RelFechaFin"];
            drForm["Motivos"] = ConfigLocal.Read(GrupoReportesCfg, "Motivos");

            await CargaDatos();

            await base.CargaInicial();

            this.dtForm.RowChanged += DtForm_RowChanged;
        }
        
        public override async Task CargaDatos() {
            // Falls back to Guid.Empty when no vehicle is selected; unlike the user forms, this
            // table gets no TrataDNIs pass.
            var guId = ComboVehiculo.SelectedValue != null ? (Guid) ComboVehiculo.SelectedValue : Guid.Empty;
            var dt = await DbCore.getTable("Vehiculos", guId);

            dt.TableName = "_Vehiculo";

            if (mPreImpresion.ds.Tables.Contains(dt.TableName)) mPreImpresion.ds.Tables.Remove(dt.TableName);
            mPreImpresion.ds.Tables.Add(dt);
        }

        private void FormPrfPracticaDateText_Unloaded(object sender, RoutedEventArgs e) {
            ConfigLocal.Write(GrupoReportesCfg, "Motivos", drForm["Motivos"].ToString());
        }
    }
}
