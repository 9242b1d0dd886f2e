/*
 * This form sets up the document for cancelling an exam summons and keeps its choices between
 * sessions. CargaInicial fills the user combo and the fee combo. It seeds drForm from the section
 * and the local report settings, then builds the representative table before the base load runs.
 * Each row change rebuilds that table and refreshes the preview. On unload, the chosen values are
 * written back to the local settings.
 */
using TorleLio;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VelneMex.Impresion
{
    [Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
    public partial class FormAnulacionCitacionExamen : BaseForm
    {
        public FormAnulacionCitacionExamen()
        {
            InitializeComponent();

            Unloaded += FormAnulacionCitacionExamen_Unloaded;
        }

        public async override Task CargaInicial()
        {
            await BaseLoaded();

            ComboBox cbUsu = ComboTitular;
            DataTable dtUsuarios = await DbCore.getComboUsuariosAsync(true, true, true, true);
            ComboUtils.CargaCombo(cbUsu, dtUsuarios);

            // Seleccionamos por defecto la impresión de un representante, según la configuración
            Guid RepresentanteUsuId = new Guid();

            if (DbCore.Cache.drSeccion != null && DbCore.Cache.drSeccion["SecUsuIdDirector"] != DBNull.Value)
            {
                RepresentanteUsuId = (Guid)DbCore.Cache.drSeccion["SecUsuIdDirector"];
            }
            RepresentanteUsuId = ConfigLocal.Read(GrupoReportesCfg,
                "RepresentanteUsuId", RepresentanteUsuId);

            // Carga las tasas
            await ComboTasa1.Inicia(true, true);

            // Documento
            drForm["RepresentanteUsuId"] = RepresentanteUsuId;
            drForm["RepresentanteConcepto"] = ConfigLocal.Read(GrupoReportesCfg,
                "RepresentanteConcepto", "Autoescuela del alumno");
            // Today's date is used only when no date is stored yet.
            drForm["Fecha"] = ConfigLocal.Read(GrupoReportesCfg,
                "Fecha", Ahora.Today);

            drForm["TeoOrd"] = false;
            drForm["TeoPapel"] = false;
            drForm["Maniobra"] = false;
            drForm["Circulacion"] = false;
            drForm["Causas"] = ConfigLocal.Read(GrupoReportesCfg,
                "Causas", "");
            drForm["Documentacion"] = ConfigLocal.Read(GrupoReportesCfg,
                "Documentacion", "");


            // The representative table must exist in dsForm before the base load, because the base
            // load may render the document.
            await CargaTablas();
            await base.CargaInicial();
        }

        /// <summary>
        /// This method rebuilds the UsuRepresentante table from the currently selected user. A
        /// DBNull id fails the "as Guid?" test and falls back to Guid.Empty.
        /// </summary>
        async Task CargaTablas()
        {
            // Carga el representante si se ha seleccionado...
            var dtRepresentante = await DbCore.getTable("vistaUsuarios", drForm["RepresentanteUsuId"] as Guid? ?? Guid.Empty);
            dtRepresentante.TableName = "UsuRepresentante";
            // The old table is removed first because a DataSet rejects a second table with the
            // same name.
            if (dsForm.Tables.Contains("UsuRepresentante")) dsForm.Tables.Remove("UsuRepresentante");
            DbCore.TrataDNIs(dtRepresentante);
            dsForm.Tables.Add(dtRepresentante);

            ComboTasa1.AddTable(dsForm);
        }

        /// <summary>
        /// The DBNull checks guard the unboxing casts, which would throw on an empty value. The
        /// text fields use ToString, so an empty value is stored as an empty string.
        /// </summary>
        private void FormAnulacionCitacionExamen_Unloaded(object sender, RoutedEventArgs e)
        {
            if (drForm["RepresentanteUsuId"] != DBNull.Value)
            {
                ConfigLocal.Write(GrupoReportesCfg,
                    "RepresentanteUsuId", (Guid)drForm["RepresentanteUsuId"]);
            }
            ConfigLocal.Write(GrupoReportesCfg,
                "RepresentanteConcepto", drForm["RepresentanteConcepto"].ToString());
            if (drForm["Fecha"] != DBNull.Value)
            {
                ConfigLocal.Write(GrupoReportesCfg,
                    "Fecha", (DateTime)drForm["Fecha"]);
            }
            ConfigLocal.Write(GrupoReportesCfg,
                "Causas", drForm["Causas"].ToString());
            ConfigLocal.Write(GrupoReportesCfg,
                "Documentacion", drForm["Documentacion"].ToString());
        }

        /// <summary>
        /// Whether the print was correct is decided entirely by the fee combo.
        /// </summary>
        public override async Task<bool> ImpresoCorrecto(String NombreReporte)
        {
            return await ComboTasa1.ImpresoCorrecto(NombreReporte);
        }

        /// <summary>
        /// The tables are rebuilt before the preview refreshes, so the preview shows the newly
        /// chosen representative.
        /// </summary>
        protected override async void DtForm_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            await CargaTablas();
            mPreImpresion.Refresh();
        }

    }
}
