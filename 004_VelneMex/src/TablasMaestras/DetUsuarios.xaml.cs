/*
 * Edits one user record in a detail form, alongside a separate documents view for the same table.
 * When TabUsuarios.SoloProfesores is set, both switch their privilege table to "Profesores". In
 * that mode the form also locks the profile and management controls and presets the user-type
 * checks on new records. New records get a default password, and the address control reloads
 * phones after each base load or new record. Saving runs the address control's validation before
 * the base save, and PosGrabaDatos refreshes section and zone data for users.
 */
using System;
using System.Collections.Generic;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System.Threading.Tasks;
using TorleLio;
using VelneMex.Huellas;
using VelneMex.Enviar;
using System.Windows;

namespace VelneMex.TablasMaestras
{
    public partial class DetUsuarios : BaseDetalle
    {

        public DetUsuarios() {
            InitializeComponent();
            Tabla = "Usuarios";
            // With SoloProfesores set, the data table stays Usuarios while privileges are taken
            // from "Profesores".
            if (TabUsuarios.SoloProfesores) {
                PrivilegiosTabla = "Profesores";
            }
            PanelCampos = MainPanel;

            // The options are a fixed in-code list, not loaded from the database like the other
            // combos.
            ComboEstudios.ItemsSource = new List<string>() { "NS/NC", "Sin estudios", "ESO", "Bachillerato", "Titulado medio", "Titulado superior" };
        }

        protected override void CargarBotones() {
            Botonera.AddBoton("Registrar|huella", MahApps.Metro.IconPacks.PackIconMaterialKind.Fingerprint, RegistrarHuella_Click);
        }

        protected async override Task OnLoaded() {
            // In SoloProfesores mode the controls are locked before the base load runs, so the
            // profile and management flag cannot be changed from this form.
            if (TabUsuarios.SoloProfesores) {
                ComboPerfil.IsEnabled = false;
                CheckGestion.IsEnabled = false;
            }

            await base.OnLoaded();
            // The send action is attached only after the base load has finished; it opens
            // PreEmisor with the key "Usu".
            SetEventoEnviar(delegate { PreEmisor.Abre("Usu"); });
        }

        protected override async Task<bool> NuevosDatos() {
            // When the base refuses to create the record, nothing below runs and false is passed
            // back.
            var ok = await base.NuevosDatos();
            if (!ok) {
                return false;
            }
            // New users start with the default password from the users' password policy.
            DrBase["UsuPassword"] = DbCore.PassPolicitiesUsuarios.GetDefaultPass();
            await GDomicilio1.CargaTelefonos(this);

            // The management check is locked by OnLoaded in this mode, so it is cleared here and
            // the practical-teacher type is set, which meets the rule in EsTodoValido that at
            // least one type is ticked.
            if (TabUsuarios.SoloProfesores) {
                CheckGestion.IsChecked = false;
                CheckPracticas.IsChecked = true;
            }

            return true;
        }

        private void RegistrarHuella_Click(object sender, RoutedEventArgs e) {
            // Enrolment needs a selected record; an empty id means nothing is selected.
            if (DbCore.IdSeleccionado == Guid.Empty) {
                Alertas.Toast("No hay selección", ToastTipos.Warning);
                return;
            }
            // The change is announced under "Huellas" with a count of 1 only when the modal
            // reports success.
            if (ModalEnrollFingerprint.Abre(Tabla)) {
                NotificarDatosGuardados(1, "Huellas");
            };
        }

        protected override async Task CargaDatos() {
            await base.CargaDatos();
            await GDomicilio1.CargaTelefonos(this);
        }

        protected override bool GrabaDatos() {
            // Returns true without saving when the form is cancelled, disabled or has no current
            // row; otherwise the address control must validate first, and the base save runs only
            // if it passes.
            return Cancelado || !IsEnabled || DrBase == null || (GDomicilio1.Valida(this) && base.GrabaDatos());
        }

        protected override void PosGrabaDatos() {
            DbCore.RellenaUsuarioSecciones();
            DbCore.RellenaZonaUsuarios();
        }

        public override bool EsTodoValido() {
            // Validation is skipped and reported as passed while hidden, cancelled, disabled,
            // during a load, or before data and panel exist.
            if (!IsVisible || Cancelado || !IsEnabled || dsBase == null || PanelCampos == null || EnCargaDatos) {
                return true;
            }
            // Granting app access needs a free licence: with LicApp 5 and 5 in use, 5 <= 5 fails
            // and the check is undone.
            if (CheckTelmevexApp.IsChecked == true) {
                if (DbCore.LicApp == 0) {
                    Alertas.Aviso("Actualmente no dispone de licencias de TelmevexApp.\nContacte con soporte.");
                    CheckTelmevexApp.IsChecked = false;
                    return false;
                }
                int cuantasHay = DbCore.GetUsedLicApp();
                if (DbCore.LicApp <= cuantasHay) {
                    Alertas.Aviso("Número de licencias de TelmevexApp insuficiente. Contratadas: " + DbCore.LicApp);
                    CheckTelmevexApp.IsChecked = false;
                    return false;
                }
                // App access implies the practical-teacher type, so that check is ticked
                // automatically.
                if (CheckPracticas.IsChecked == false) {
                    CheckPracticas.IsChecked = true;
                    Alertas.Toast("Se ha marcado como profesor de prácticas al tener acceso a TelmevexApp", ToastTipos.Info, true, true);
                }
            }

            if (CheckGestion.IsChecked == false && CheckPracticas.IsChecked == false && CheckTericas.IsChecked == false) {
                Alertas.Toast("Es obligatorio marcar algun tipo de usuario", ToastTipos.Info);
                return false;
            }
            if (GDomicilio1.ValidaEmail(this) == false) {
                // Focus on the faulty field is queued through LanzaEnOtroHilo with a delay of 800
                // rather than set directly.
                LanzaEnOtroHilo(800, (object b, EventArgs c) => { GDomicilio1.Email.Focus(); });
                Alertas.Toast("Email incorrecto", ToastTipos.Info);
                return false;
            }
            if (GDomicilio1.ValidaCP(this) == false) {
                LanzaEnOtroHilo(800, (object b, EventArgs c) => { GDomicilio1.ComboCodPos.Focus(); });
                Alertas.Toast("Código postal incorrecto", ToastTipos.Info);
                return false;
            }
            // Base checks run only once every check above has passed.
            return base.EsTodoValido();
        }

        protected async override Task CargaCombos() {
            // None of these loads is awaited, so the method does not wait for the combos to fill.
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, default, true));
            ComboUtils.CargaComboAsync(ComboPerfil, DbCore.getComboUsuarioPerfiles());
            ComboUtils.CargaComboAsync(ComboIdioma, DbCore.getComboIdiomas());
            GDomicilio1.CargaCombos(this);
        }


        private void BtnPass_Click(object sender, RoutedEventArgs e) {
            ReiniciaPassword();
        }

        /// <summary>
        /// Static, so it acts on DbCore.IdSeleccionado rather than on this form's row. The dialog
        /// shows the value from PassPolicities.Usuarios.GetDefaultPass, and the reset is applied
        /// only if the user confirms.
        /// </summary>
        public async static void ReiniciaPassword() {
            var pass = PassPolicities.Usuarios.GetDefaultPass();
            if (await Alertas.Pregunta($"¿Desea reiniciar la contraseña a su valor por defecto: {pass}\n\nEs obligatorio el cambio en su primer uso") == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative) {
                DbCore.setUsuDefaultPass(DbCore.IdSeleccionado);
                await Alertas.Aviso(DbCore.PassPolicitiesUsuarios.DescripcionReinicio);
            }
        }
    }

    /// <summary>
    /// Documents view for user records, sharing the same SoloProfesores privilege switch as
    /// DetUsuarios.
    /// </summary>
    class DocUsuarios : Documentos.DetDocumentos
    {
        public DocUsuarios(){
            DocTabla = "Usuarios";
            if (TabUsuarios.SoloProfesores) {
                PrivilegiosTabla = "Profesores";
            }
        }
    }
}
