/*
 * Keeps a set of boolean option flags in drForm consistent with the procedure the user picks, so
 * sub-options of other procedures are cleared. CargaInicial gives every sub-option flag a false
 * value and loads OcultaConsignaVoluntaria from ConfigLocal before subscribing to row changes. The
 * radio-button and click handlers then rewrite flags on each choice, and the Unloaded handler
 * writes OcultaConsignaVoluntaria back. All handlers share the same drForm row and rely on
 * CargaInicial having run first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using System.Threading.Tasks;

namespace VelneMex.Impresion
{
	[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = false)]
	public partial class FormTramitesConductores : BaseForm
    {
        public FormTramitesConductores()
        {
            InitializeComponent();
            // Pairs with the ConfigLocal.Read in CargaInicial so the OcultaConsignaVoluntaria
            // choice carries over to the next time the form is used.
            this.Unloaded += FormTramitesConductores_Unloaded;
        }
        public async override Task CargaInicial()
        {
            await base.BaseLoaded();
            // Every flag later read with a (bool) cast gets a value here; if left as DBNull, those
            // casts would throw. Duplicado, Canje and Sustitucion themselves are not reset.
            drForm["DuExtravio"] = false;
            drForm["DuDeterioro"] = false;
            drForm["DuSusTraccion"] = false;
            drForm["NombreApellido"] = false;
            drForm["DniNif"] = false;
            drForm["Otros"] = false;
            drForm["UnionEuropea"] = false;
            drForm["OtrosPaises"] = false;
            drForm["Militar"] = false;
            drForm["Policia"] = false;
            drForm["SusExtravio"] = false;
            drForm["SusDeterioro"] = false;
            drForm["SusSusTraccion"] = false;
            drForm["Empadronamiento"] = false;
            drForm["Identidad"] = false;
            drForm["Residencia"] = false;
            // Read from ConfigLocal under GrupoReportesCfg with true as the third argument; the
            // Unloaded handler writes back to the same key.
            drForm["OcultaConsignaVoluntaria"] = ConfigLocal.Read(GrupoReportesCfg, "OcultaConsignaVoluntaria", true);

            // Subscribed after the resets so they don't raise the row-changed handler.
            dtForm.RowChanged += DtForm_RowChanged;
        }
        protected async override Task BaseLoaded()
        {
            await base.BaseLoaded();
        }
        /// <summary>
        /// Sets Duplicado and clears NombreApellido, DniNif, Otros and every Canje and Sustitucion
        /// sub-option, leaving the three Du reasons as they were.
        /// </summary>
        private void RadioButton_Duplicado_Checked(object sender, EventArgs e)
        {
            if (((RadioButton)sender).IsChecked == true)
            {
                drForm["Duplicado"] = true;
                drForm["NombreApellido"] = false;
                drForm["DniNif"] = false;
                drForm["Otros"] = false;
                drForm["UnionEuropea"] = false;
                drForm["OtrosPaises"] = false;
                drForm["Militar"] = false;
                drForm["Policia"] = false;
                drForm["SusExtravio"] = false;
                drForm["SusDeterioro"] = false;
                drForm["SusSusTraccion"] = false;
            }
        }
        /// <summary>
        /// Sets Canje and clears the Duplicado and Sustitucion sub-options, keeping UnionEuropea,
        /// OtrosPaises, Militar and Policia.
        /// </summary>
        private void RadioButton_Canje_Checked(object sender, EventArgs e)
        {
            if (((RadioButton)sender).IsChecked == true)
            {
                drForm["Canje"] = true;
                drForm["DuExtravio"] = false;
                drForm["DuDeterioro"] = false;
                drForm["DuSusTraccion"] = false;
                drForm["NombreApellido"] = false;
                drForm["DniNif"] = false;
                drForm["Otros"] = false;
                drForm["SusExtravio"] = false;
                drForm["SusDeterioro"] = false;
                drForm["SusSusTraccion"] = false;
            }
        }
        /// <summary>
        /// Sets Sustitucion and clears the Duplicado and Canje sub-options, keeping the three Sus
        /// reasons.
        /// </summary>
        private void RadioButton_Sustitucion_Checked(object sender, EventArgs e)
        {
            if (((RadioButton)sender).IsChecked == true)
            {
                drForm["Sustitucion"] = true;
                drForm["DuExtravio"] = false;
                drForm["DuDeterioro"] = false;
                drForm["DuSusTraccion"] = false;
                drForm["NombreApellido"] = false;
                drForm["DniNif"] = false;
                drForm["Otros"] = false;
                drForm["UnionEuropea"] = false;
                drForm["OtrosPaises"] = false;
                drForm["Militar"] = false;
                drForm["Policia"] = false;
            }
        }
        /// <summary>
        /// Dispatches on the radio button's Name. Unlike the three handlers above, it does not set
        /// the procedure flag itself; instead it fills in defaults for that procedure's
        /// sub-options.
        /// </summary>
        private void RadioButton_Tramite_Checked(object sender, EventArgs e)
        {
            RadioButton rb = (RadioButton)sender;

            if (rb.IsChecked == true)
            {
                // For these five names, all thirteen sub-option flags are cleared.
                if (rb.Name == "Prorroga" || rb.Name == "Notificacion" 
                    || rb.Name == "Solicitud" || rb.Name == "Inscripcion" || rb.Name == "Renovacion")
                {
                    drForm["DuExtravio"] = false;
                    drForm["DuDeterioro"] = false;
                    drForm["DuSusTraccion"] = false;
                    drForm["NombreApellido"] = false;
                    drForm["DniNif"] = false;
                    drForm["Otros"] = false;
                    drForm["UnionEuropea"] = false;
                    drForm["OtrosPaises"] = false;
                    drForm["Militar"] = false;
                    drForm["Policia"] = false;
                    drForm["SusExtravio"] = false;
                    drForm["SusDeterioro"] = false;
                    drForm["SusSusTraccion"] = false;
                }
                if (rb.Name == "Duplicado")
                {
                    // The data-change options and the Du reasons exclude each other. If
                    // NombreApellido, DniNif or Otros is set, the reasons are cleared; otherwise,
                    // when no reason is set, DuExtravio becomes the default. For example, with
                    // every flag false, only DuExtravio ends true.
                    if ((bool)drForm["NombreApellido"] || (bool)drForm["DniNif"] || (bool)drForm["Otros"])
                    {
                        drForm["DuExtravio"] = false;
                        drForm["DuDeterioro"] = false;
                        drForm["DuSusTraccion"] = false;
                    }
                    else if (!(bool)drForm["DuExtravio"] && !(bool)drForm["DuDeterioro"] && !(bool)drForm["DuSusTraccion"])
                    {
                        drForm["DuExtravio"] = true;
                    }
                    drForm["UnionEuropea"] = false;
                    drForm["OtrosPaises"] = false;
                    drForm["Militar"] = false;
                    drForm["Policia"] = false;
                    drForm["SusExtravio"] = false;
                    drForm["SusDeterioro"] = false;
                    drForm["SusSusTraccion"] = false;
                }
                if (rb.Name == "Canje")
                {
                    // UnionEuropea becomes the default only when none of the four Canje options is
                    // set; an existing choice is kept.
                    if (!(bool)drForm["UnionEuropea"] && !(bool)drForm["OtrosPaises"]
                                && !(bool)drForm["Militar"] && !(bool)drForm["Policia"])
                    {
                        drForm["UnionEuropea"] = true;
                    }
                    drForm["DuExtravio"] = false;
                    drForm["DuDeterioro"] = false;
                    drForm["DuSusTraccion"] = false;
                    drForm["NombreApellido"] = false;
                    drForm["DniNif"] = false;
                    drForm["Otros"] = false;
                    drForm["SusExtravio"] = false;
                    drForm["SusDeterioro"] = false;
                    drForm["SusSusTraccion"] = false;
                }
                if (rb.Name == "Sustitucion")
                {
                    // SusExtravio becomes the default only when no Sus reason is set yet.
                    if (!(bool)drForm["SusExtravio"] && !(bool)drForm["SusDeterioro"] && !(bool)drForm["SusSusTraccion"])
                    {
                        drForm["SusExtravio"] = true;
                    }
                    drForm["DuExtravio"] = false;
                    drForm["DuDeterioro"] = false;
                    drForm["DuSusTraccion"] = false;
                    drForm["NombreApellido"] = false;
                    drForm["DniNif"] = false;
                    drForm["Otros"] = false;
                    drForm["UnionEuropea"] = false;
                    drForm["OtrosPaises"] = false;
                    drForm["Militar"] = false;
                    drForm["Policia"] = false;
                }
            }
        }
        private void FormTramitesConductores_Unloaded(object sender, RoutedEventArgs e)
        {
            // The cast requires a bool in the row, which CargaInicial provides.
            ConfigLocal.Write(GrupoReportesCfg, "OcultaConsignaVoluntaria", (bool)drForm["OcultaConsignaVoluntaria"]);
        }

        /// <summary>
        /// Compared with RadioButton_Tramite_Checked for Duplicado, this clears all three Du
        /// reasons without choosing a default and leaves NombreApellido, DniNif and Otros
        /// untouched.
        /// </summary>
        private void CheckDuplicado_Click(object sender, RoutedEventArgs e)
        {
            drForm["Duplicado"] = true;
            drForm["DuExtravio"] = false;
            drForm["DuDeterioro"] = false;
            drForm["DuSusTraccion"] = false;
            drForm["UnionEuropea"] = false;
            drForm["OtrosPaises"] = false;
            drForm["Militar"] = false;
            drForm["Policia"] = false;
            drForm["SusExtravio"] = false;
            drForm["SusDeterioro"] = false;
            drForm["SusSusTraccion"] = false;
        }
    }
}
