/*
 * Requests the transfer of a student's record through a web service, in two background calls shown
 * in a modal. On load it reads the client row and permit name, fills the combos and runs a
 * tramitabilidad check. That check either closes the modal with the returned errors, or fills the
 * applicant's personal and medical data, saves the medical restrictions to the client and enables
 * Accept. Accept validates the form, builds the shared request, inserts a Traslados row and sends
 * the transfer; its completion handler records the answer, marks the chosen fee as used, saves and
 * uploads the returned PDF receipt and closes the modal.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using CW = TorleLio.WS;
using static TorleLio.BaseWS;
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace VelneMex.Alumnos
{
    public partial class TrasladoDet : BaseControlModal
    {
        /// <summary>
        /// CargaFormulario fills this request on the UI thread before the transfer worker starts,
        /// and the worker's DoWork reads it. Each response is written on a worker thread and read
        /// only by the matching completion handler, which runs after DoWork returns.
        /// </summary>
        private readonly CW.SolicitudTrasladoExpedienteRequest SolicitudTrasladoExpedienteRequest = new CW.SolicitudTrasladoExpedienteRequest();
        private CW.ComprobarTramitabilidadResponse ComprobarTramitabilidadTrasladoResponse = new CW.ComprobarTramitabilidadResponse();
        private CW.SolicitudTrasladoExpedienteResponse SolicitudTrasladoExpedienteResponse = new CW.SolicitudTrasladoExpedienteResponse();
        /// <summary>
        /// Both workers accept cancellation requests, which only Cancelar_Click sends.
        /// </summary>
        private readonly BackgroundWorker WorkerComprobarTramitabilidadTraslado = new BackgroundWorker { WorkerSupportsCancellation = true };
        private readonly BackgroundWorker WorkerTrasladoExpediente = new BackgroundWorker { WorkerSupportsCancellation = true };
        /// <summary>
        /// The client's row from vistaClientes, set in Loaded before the first worker starts. Both
        /// requests, the fee note, the receipt file name and the language default read CliDni,
        /// CliFNaci, CliIdiCode and _CliIdentificador from it.
        /// </summary>
        private DataRow dr;
        /// <summary>
        /// Value that Abre hands back: the receipt as Base64 text, or "Error" when the transfer
        /// succeeded without a receipt.
        /// </summary>
        private string Respuesta { get; set; } = string.Empty;
        /// <summary>
        /// Set by Abre through the object initializer, before Loaded reads it.
        /// </summary>
        public Guid CliId;
        private string PerNombre = string.Empty;
        /// <summary>
        /// Stays Guid.Empty until Aceptar_Click inserts the Traslados row. The transfer completion
        /// handler stores the service answer against this id, so the insert must finish before that
        /// worker starts.
        /// </summary>
        private Guid TraId = Guid.Empty;

        /// <summary>
        /// Evaluated once at construction for the currently selected section; both requests send it
        /// as codigoSecAutoescuela.
        /// </summary>
        private readonly string SecCodSecAUES = DbCore.GetCampoNoAsync("Secciones", "SecCodSecAUES", DbCore.SecIdSeleccionada).ToString();

        public TrasladoDet()
        {
            InitializeComponent();
            // Reading the client and the first web call wait for Loaded rather than running in the
            // constructor.
            Loaded += TrasladoDet_Loaded;

            // DoWork handlers only call the service and keep the response. RunWorkerCompleted runs
            // on the UI thread, so every control change lives in the completion handlers.
            WorkerComprobarTramitabilidadTraslado.DoWork += ComprobarTramitabilidadTraslado_DoWork;
            WorkerComprobarTramitabilidadTraslado.RunWorkerCompleted += ComprobarTramitabilidadTraslado_Complete;
            WorkerTrasladoExpediente.DoWork += SolicitudTrasladoExpediente_DoWork;
            WorkerTrasladoExpediente.RunWorkerCompleted += SolicitudTrasladoExpediente_Complete;
        }

        public static string? Abre(Guid CliId)
        {
            // CliId has to be set here, because Loaded needs it to read the client row.
            var uno = new TrasladoDet() { CliId = CliId };
            // The button bar and back title stay hidden until the tramitabilidad check succeeds;
            // its completion handler shows them.
            var BaseModal = new Controles.BaseModal() { Botonera = { Visibility = Visibility.Collapsed } };
            BaseModal.TitleVolver.Visibility = Visibility.Collapsed;
            bool? res = BaseModal.Abre("Nuevo traslado", uno, null, "Aceptar", "Cancelar", PackIconMaterialKind.AccountSchoolOutline, PackIconMaterialKind.CarDoor, false, false, false);
            // Only a true dialog result returns Respuesta, and only the transfer completion
            // handler sets it. Error paths set false, so Abre returns null for them and for a
            // cancelled modal.
            return res == true ? uno.Respuesta : null;
        }

        /// <summary>
        /// Runs on the worker thread and only stores the response for
        /// SolicitudTrasladoExpediente_Complete.
        /// </summary>
        private void SolicitudTrasladoExpediente_DoWork(object? sender, DoWorkEventArgs e) => SolicitudTrasladoExpedienteResponse = WS.SolicitudTrasladoExpediente(SolicitudTrasladoExpedienteRequest);

        private void SolicitudTrasladoExpediente_Complete(object sender, RunWorkerCompletedEventArgs e)
        {
            PanelProgreso.Visibility = Visibility.Hidden;
            BaseModal.TitleVolver.Visibility = Visibility.Visible;
            PanelUno.Visibility = Visibility.Hidden;
            PanelDos.Visibility = Visibility.Hidden;
            string sMsg = string.Empty;
            // A missing answer object is treated as no reply: the user is told to retry, and
            // EnError closes the modal with a false result.
            if (SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente is null)
            {
                sMsg = "No se ha recibido respuesta de la DGT a la petición, por favor vuelva a intentarlo de nuevo.";
                EnError(sMsg);
                return;
            }
            else if (SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente.numErrores > 0)
            {
                // All errors go into one alert, one per line. Two known codes get their own
                // wording; any other code uses the service's description. An error with no
                // description falls back to its code, or to a generic text when both are missing.
                foreach (var er in SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente.errores)
                {
                    if (er.descripcion is not null)
                    {
                        if (er.codigo is not null)
                        {
                            switch (er.codigo)
                            {
                                case "GDEX00494":
                                    sMsg += "Una sección de autoescuela, solo puede realizar un traslado de expediente al día." + Environment.NewLine;
                                    break;
                                case "AUES002560":
                                    sMsg += "No se puede solicitar un traslado de expediente a la misma autoescuela y sección." + Environment.NewLine;
                                    break;
                                default:
                                    sMsg += er.descripcion + Environment.NewLine;
                                    break;
                            }
                        }
                        else
                        {
                            sMsg += er.descripcion + Environment.NewLine;
                        }
                    }
                    else if (er.codigo is not null)
                    {
                        sMsg += "Error de DGT código:" + er.codigo + Environment.NewLine;
                    }
                    else
                    {
                        sMsg += "Error en DGT no contemplado." + Environment.NewLine;
                    }
                }

                EnError(sMsg);
                return;
            }
            else
            {
                // Success path. The answer is stored on the Traslados row inserted by
                // Aceptar_Click, then listeners of that table are notified.
                DbCore.SetRespuestaTrasladoNoAsync(TraId, SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente);
                NotificarDatosGuardados(1, ["Traslados"]);

                // The fee is marked as used only if one was picked in the combo (index 0 counts as
                // none) and the typed number still equals that fee's stored TasNumero. For
                // example, picking a fee copies its number into the textbox; if the user then
                // edits one digit, the comparison fails and SetUsoTasa is skipped.
                if (ComboSolTasa.SelectedIndex > 0 && TextBoxSolTasa.Text.Equals(DbCore.GetCampoNoAsync("Tasas", "TasNumero", (Guid)ComboSolTasa.SelectedValue).ToString()))
                {
                    DbCore.SetUsoTasa((Guid)ComboSolTasa.SelectedValue, Ahora.Today, DbCore.UsuIdSeleccionada, "Solicitud de traslado de Expediente" + Environment.NewLine + dr["_CliIdentificador"].ToString() + " " + dr["CliDni"].ToString() + Environment.NewLine + "Fecha solicitud AUES: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                    NotificarDatosGuardados(1, ["Tasas"], true);
                }

                // justificantePDF holds Base64 text. It becomes the value Abre returns, and its
                // decoded bytes are written to disk and uploaded.
                if (SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente.justificantePDF is not null && SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente.justificantePDF.Length > 0)
                {
                    Respuesta = SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente.justificantePDF;

                    // Per-client folder under DirDocs, named "Clientes " plus CliId, created when
                    // missing.
                    string sPath = Path.Combine(DbCore.DirDocs, "Clientes " + CliId);
                    if (!Directory.Exists(sPath))
                    {
                        Directory.CreateDirectory(sPath);
                    }

                    byte[] bFichero = Convert.FromBase64String(SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente.justificantePDF);
                    // The file name carries the DNI and today's date as ddMMyyyy, so a second
                    // receipt for the same client on the same day replaces the first.
                    File.WriteAllBytes(Path.Combine(sPath, "Justificante_Traslado_Expediente_" + dr["CliDni"].ToString() + "_" + DateTime.Now.ToString("ddMMyyyy") + ".pdf"), bFichero);

                    // The upload path is built from DbCore.IdSeleccionado, and is prefixed with
                    // DbCore.BBDD when passed to UploadFileAsync.
                    string Fichero = "Clientes " + DbCore.IdSeleccionado + @"\Justificante_Traslado_Expediente_" + dr["CliDni"].ToString() + "_" + DateTime.Now.ToString("ddMMyyyy") + ".pdf";
                    try
                    {
                        // The upload is handed to LanzaEnOtroHilo, so the modal does not wait for
                        // it to finish.
                        Base.LanzaEnOtroHilo(100, false, async (b, c) => await TorleLio.TelmevexFileServer.UploadFileAsync(DbCore.BBDD + @"\" + Fichero, bFichero, true, DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString(), false));
                    }
                    catch (Exception ex)
                    {
                        string Origen = "Alumnos.TrasladoDet.SolicitudTrasladoExpediente_Complete";
                        string Detalle = TorleLio.Fun.RemoveInvalidXmlChars(ex.Message) + Environment.NewLine + @"No se ha podido subir el fichero: \Clientes " + DbCore.IdSeleccionado + @"\Justificante_Traslado_Expediente_" + dr["CliDni"].ToString() + "_" + DateTime.Now.ToString("ddMMyyyy") + ".pdf";
                        TorleLio.Fun.RegistraError(Origen, Detalle, TorleLio.Fun.RemoveInvalidXmlChars(ex.StackTrace), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString(), false, false);
                        throw ex;
                    }

                    // Asks the main window to refresh its document store after the upload is
                    // queued.
                    Base.LanzaEnOtroHilo(50, false, async (b, c) => await MainWindow.Current.ActualizaFSDocumentos(true));
                }
                else
                {
                    // The transfer was accepted, but no receipt came back; Abre still returns this
                    // text because DialogResult is set true below.
                    Respuesta = "Error";
                }

                // When the service returns fechaSolicitudTrasladada, that text is shown to the
                // user as a notice.
                if (SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente.fechaSolicitudTrasladada is not null && SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente.fechaSolicitudTrasladada.Length > 0)
                {
                    EnAviso(SolicitudTrasladoExpedienteResponse.respuestaTrasladoExpediente.fechaSolicitudTrasladada);
                }

                // DialogResult is assigned only while the modal is visible, then the modal is
                // closed either way.
                if (BaseModal.IsVisible)
                {
                    BaseModal.DialogResult = true;
                }
            }
            BaseModal.Close();
        }

        private void ComprobarTramitabilidadTraslado_DoWork(object? sender, DoWorkEventArgs e)
        {
            // Carries the same identificacion and tramitabilidad that CargaFormulario later puts
            // in the transfer request, plus trasladoExpediente set to true. CliFNaci is cast
            // straight to DateTime, so the client row must have a birth date.
            var pet = new CW.ComprobarTramitabilidadRequest
            {
                identificacion = new CW.identificacion { doiUsuario = DbCore.doiUsuario, codigoSecAutoescuela = SecCodSecAUES },
                tramitabilidad = new CW.tramitabilidad { documento = dr["CliDni"].ToString(), fechaNacimiento = (DateTime)dr["CliFNaci"], tipoPermiso = PerNombre },
                trasladoExpediente = true
            };
            ComprobarTramitabilidadTrasladoResponse = WS.ComprobarTramitabilidad(pet);
        }

        /// <summary>
        /// async void: callers continue at once and do not wait for the notice to be dismissed.
        /// </summary>
        private async void EnAviso(string Mensaje)
        {
            await Base.Alertas.Aviso(Mensaje, null, Alertas.Animaciones.Si, false, true);
        }

        /// <summary>
        /// Hides the form, waits for the user to dismiss the alert, then closes the modal with a
        /// false result, so Abre returns null.
        /// </summary>
        private async void EnError(string Mensaje)
        {
            PanelProgreso.Visibility = Visibility.Hidden;
            PanelUno.Visibility = Visibility.Hidden;
            PanelDos.Visibility = Visibility.Hidden;
            await Base.Alertas.Aviso(Mensaje, null, Alertas.Animaciones.Si, false, true);
            if (BaseModal.IsVisible)
            {
                BaseModal.DialogResult = false;
            }
            BaseModal.Close();
        }

        private void ComprobarTramitabilidadTraslado_Complete(object sender, RunWorkerCompletedEventArgs e)
        {
            string sMsg = string.Empty;
            // A null answer ends the flow the same way as in the transfer handler.
            if (ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad is null)
            {
                sMsg = "No se ha recibido respuesta de la DGT a la petición, por favor vuelva a intentarlo de nuevo.";
                EnError(sMsg);
                return;
            }
            else if (ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.numErrores > 1 || (ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.numErrores == 1 && ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.errores[0].descripcion?.StartsWith("No existe reconocimiento m") != true))
            {
                foreach (var er in ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.errores)
                {
                    if (er.descripcion is not null)
                    {
                        sMsg += er.descripcion + Environment.NewLine;
                    }
                    else if (er.codigo is not null)
                    {
                        sMsg += "Error de DGT código:" + er.codigo + Environment.NewLine;
                    }
                    else
                    {
                        sMsg += "Error en DGT no contemplado." + Environment.NewLine;
                    }
                }

                EnError(sMsg);
                return;
            }
            else if (ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.numErrores == 1 && ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.errores[0].descripcion.StartsWith("No existe reconocimiento m"))
            {
                EnAviso(ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.errores[0].descripcion);
                PanelProgreso.Visibility = Visibility.Hidden;
                BaseModal.Botonera.Visibility = Visibility.Visible;
                BaseModal.TitleVolver.Visibility = Visibility.Visible;
                PanelUno.Visibility = Visibility.Visible;
                PanelDos.Visibility = Visibility.Visible;
                BaseModal.BtnAceptar.IsEnabled = true;
            }

            // The personal data returned by the check prefills the form. A sexo of "M" or "H"
            // selects the matching radio button; any other value leaves both unchecked.
            TextBoxSolNombre.Text = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.datosPersonales.nombre;
            TextBoxSolPrimerApellido.Text = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.datosPersonales.primerApellido;
            TextBoxSolSegundoApellido.Text = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.datosPersonales.segundoApellido;
            RadioButtonSolMujer.IsChecked = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.datosPersonales.sexo == "M";
            RadioButtonSolHombre.IsChecked = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.datosPersonales.sexo == "H";
            ComboPais.SelectedValue = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.datosPersonales.pais;
            ComboNacionalidad.SelectedValue = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.datosPersonales.nacionalidad;
            TextBoxSolNumeroTelefono.Text = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.datosPersonales.numeroTelefono;
            TextBoxSolCorreoElectronico.Text = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.datosPersonales.correoElectronico;
            // The language is filled only when none is selected yet. The client's CliIdiCode is
            // mapped through Fijas.Idiomas to its IdiCodeAUES. "Castellano" is used when the
            // client has no code or the code has no mapping.
            if (ComboSolIdioma is not null && ComboSolIdioma.SelectedIndex == -1)
            {
                object? o;
                if (!Fun.IsNullOrDbNull(dr["CliIdiCode"]))
                {
                    o = DbCore.GetCampoNoAsync("Fijas.Idiomas", "IdiCodeAUES", dr["CliIdiCode"].ToString());
                    o = Fun.IsNullOrDbNull(o) ? "Castellano" : o.ToString();
                }
                else
                {
                    o = "Castellano";
                }
                ComboSolIdioma.SelectedValue = o;

            }

            // The medical fields also come from the check's answer; the three restriction
            // checkboxes receive the returned flags.
            TextSolCodigoCentro.Text = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.reconocimientoMedico.codigoCentro;
            CheckBoxSolLentes.IsChecked = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.reconocimientoMedico.lentes;
            CheckBoxSolCondicionesRestrictivas.IsChecked = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.reconocimientoMedico.condicionesRestrictivas;
            CheckBoxSolValidezLimitada.IsChecked = ComprobarTramitabilidadTrasladoResponse.respuestaTramitabilidad.solicitud.reconocimientoMedico.validezLimitada;

            // Restrictions are encoded as three characters, in the order lentes, condiciones
            // restrictivas and validez limitada, each '1' or '0'. For example, glasses only gives
            // "100". They are saved to the client only when the check returned a centre code.
            if (TextSolCodigoCentro.Text.Length > 0)
            {
                StringBuilder MedRestricciones = new("000")
                {
                    [0] = CheckBoxSolLentes.IsChecked.Value ? '1' : '0',
                    [1] = CheckBoxSolCondicionesRestrictivas.IsChecked.Value ? '1' : '0',
                    [2] = CheckBoxSolValidezLimitada.IsChecked.Value ? '1' : '0'
                };
                DbCore.SetRecMedico(DbCore.IdSeleccionado, TextSolCodigoCentro.Text, MedRestricciones.ToString());
                NotificarDatosGuardados(1, ["Clientes"]);

                Base.Alertas.Toast("Datos del reconocimiento médico actualizados en detalle del cliente.", ToastTipos.Success, true);
            }

            // Opens the form and enables Accept once the check passes, including after the
            // non-fatal notice branch above.
            PanelProgreso.Visibility = Visibility.Hidden;
            BaseModal.Botonera.Visibility = Visibility.Visible;
            BaseModal.TitleVolver.Visibility = Visibility.Visible;
            PanelUno.Visibility = Visibility.Visible;
            PanelDos.Visibility = Visibility.Visible;
            BaseModal.BtnAceptar.IsEnabled = true;
        }

        private void TrasladoDet_Loaded(object sender, RoutedEventArgs e)
        {
            // Takes the first row of vistaClientes for CliId, so the view must return at least one
            // row. The permit name is then looked up from the client's CliPerId.
            dr = DbCore.getTableNoAsync("vistaClientes", CliId).Rows[0];
            PerNombre = DbCore.GetCampoNoAsync("Permisos", "PerNombre", (Guid)dr["CliPerId"]).ToString();
            // Runs after PerNombre is set, because the language combo is filtered by it.
            CargaCombos();

            PanelProgreso.Visibility = Visibility.Visible;
            // Accept stays disabled until the check's completion handler enables it, so the
            // transfer cannot be sent with an empty form.
            BaseModal.BtnAceptar.IsEnabled = false;
            LabelProgreso.Content = "Consultando tramitabilidad del Traslado con la DGT del permiso " + this.PerNombre + "...";
            WorkerComprobarTramitabilidadTraslado.RunWorkerAsync();
        }

        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // EsTodoValido shows its own notice when a field fails, and nothing else happens.
            if (EsTodoValido())
            {
                PanelProgreso.Visibility = Visibility.Visible;
                BaseModal.Botonera.Visibility = Visibility.Collapsed;
                BaseModal.TitleVolver.Visibility = Visibility.Collapsed;
                PanelUno.Visibility = Visibility.Hidden;
                PanelDos.Visibility = Visibility.Hidden;
                LabelProgreso.Content = "Enviando Traslado de Expediente a la DGT " + PerNombre + "...";

                // The request must be complete before InsertTrasalado receives it and before the
                // transfer worker reads it.
                CargaFormulario();

                TraId = await DbCore.InsertTrasalado(SolicitudTrasladoExpedienteRequest, this.CliId, DbCore.UsuIdSeleccionada);
                // The insert stores no date; the transfers list filters and orders by TraFecha.
                DbCore.setCampo("Traslados", TraId, "TraFecha", Ahora.Now);
                NotificarDatosGuardados(1, ["Traslado"]);

                // Started only after TraId is known, because the completion handler stores the
                // answer against that row.
                WorkerTrasladoExpediente.RunWorkerAsync();
            }
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // Requests cancellation on both workers, then lets the base class close the modal.
            WorkerComprobarTramitabilidadTraslado.CancelAsync();
            WorkerTrasladoExpediente.CancelAsync();
            base.Cancelar_Click(sender, e);
        }

        private async void CargaCombos()
        {
            // The combo loads are not awaited here; the fee combo's Inicia is the only awaited
            // step.
            ComboUtils.CargaComboAsync(ComboPais, DbCore.getComboPaisesAUES(false), null, true);
            ComboUtils.CargaComboAsync(ComboNacionalidad, DbCore.getComboNacionalidadAUES(false), null, true);
            ComboUtils.CargaComboAsync(ComboSolIdioma, DbCore.getComboIdiomasAUES(true, PerNombre, DbCore.SecProCode), null, true);

            await ComboSolTasa.Inicia();
        }

        public bool EsTodoValido()
        {
            // Checks run in order, and only the first failure is shown. The fee must be exactly 12
            // characters and pass Fun.EsNumero, so an 11-digit entry fails the format check.
            if (TextBoxSolTasa.Text.Length == 0)
            {
                EnAviso("Debe introducir un número de tasa.");
                return false;
            }
            else if (TextBoxSolTasa.Text.Length != 12 || !Fun.EsNumero(TextBoxSolTasa.Text))
            {
                EnAviso("La tasa introducida tiene un formato incorrecto.");
                return false;
            }
            else if (ComboSolIdioma.SelectedIndex < 0)
            {
                EnAviso("Debe seleccionar un idioma.");
                return false;
            }
            else if (!RadioButtonSolManual.IsChecked!.Value && !RadioButtonSolAutomatico.IsChecked!.Value)
            {
                EnAviso("Debe seleccionar un tipo de cambio.");
                return false;
            }
            else
            {
                return true;
            }
        }

        private void CargaFormulario()
        {
            SolicitudTrasladoExpedienteRequest.identificacion = new CW.identificacion { doiUsuario = DbCore.doiUsuario, codigoSecAutoescuela = SecCodSecAUES };

            // Same tramitabilidad data as in the check, rebuilt from the client row when Accept is
            // pressed.
            SolicitudTrasladoExpedienteRequest.tramitabilidad = new CW.tramitabilidad { documento = dr["CliDni"].ToString(), fechaNacimiento = (DateTime)dr["CliFNaci"], tipoPermiso = PerNombre };

            SolicitudTrasladoExpedienteRequest.datosSolicitud = new CW.datosSolicitudTraslado
            {
                tasa = TextBoxSolTasa.Text,
                idioma = ComboSolIdioma.SelectedValue.ToString(),
                cambioMarchas = RadioButtonSolManual.IsChecked!.Value ? "N" : "7"
            };

            // Asks for a receipt, which the completion handler decodes, saves, uploads and returns
            // through Abre.
            SolicitudTrasladoExpedienteRequest.generaJustificante = true;
        }

        private void ComboSolTasa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 counts as no fee and clears the textbox. Any other selection copies the
            // fee's stored number into it, the value that the transfer completion handler compares
            // before marking the fee as used.
            if (ComboSolTasa.SelectedIndex > 0)
            {
                TextBoxSolTasa.Text = DbCore.GetCampoNoAsync("Tasas", "TasNumero", (Guid)ComboSolTasa.SelectedValue).ToString();
            }
            else
            {
                TextBoxSolTasa.Text = string.Empty;
            }
        }
    }
}
