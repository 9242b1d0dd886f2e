/*
 * Runs a two-step exchange with the licence-test web service for one client inside a modal dialog.
 * When the control loads, it reads the client row and starts WorkerComprobarTramitabilidad, whose
 * completion handler picks the test type (TipoCita), fills the form from the reply or from the
 * client row, and reveals the panels. On Aceptar the form is validated, packed into
 * SolicitudPruebaAptitudRequest, stored as a Solicitudes row and sent through
 * WorkerSolicitudPruebaAptitud. Its completion handler records the appointment request, the
 * appointment, the fee use and the reply, and saves any PDF receipt for Abre to return. EnError
 * ends either stage by closing the dialog with a false result.
 */
using TorleLio;
using TorleLio.WS;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.ComponentModel;
using System.Data;
using System.Windows;
using static VelneMex.ComboUtils;
using System.IO;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text;

namespace VelneMex.Alumnos
{
    /// <summary>
    /// Lógica de interacción para SolicituDet.xaml
    /// </summary>
    public partial class SolicitudDet : BaseControlModal
    {
        BackgroundWorker WorkerComprobarTramitabilidad = new BackgroundWorker { WorkerSupportsCancellation = true }; //Permite la ejecución en segundo plano, que entre otras muchas cosas permite que la app no se bloquee si se ejecuta UpdateProgress;
        /// <summary>
        /// The second worker sends the prepared request. Like the first, its DoWork only calls the
        /// service and stores the reply in a field. The RunWorkerCompleted handler is raised on the
        /// UI thread that started the worker, so all control and database work is left to it.
        /// </summary>
        BackgroundWorker WorkerSolicitudPruebaAptitud = new BackgroundWorker { WorkerSupportsCancellation = true };
        /// <summary>
        /// Written by ComprobarTramitabilidad_DoWork and read by ComprobarTramitabilidad_Complete.
        /// The empty starting instance is replaced by whatever the service returns, which the
        /// handler checks for null.
        /// </summary>
        private ComprobarTramitabilidadResponse ComprobarTramitabilidadResponse = new ComprobarTramitabilidadResponse();
        /// <summary>
        /// Replaced by SolicitudPruebaAptitud_DoWork and read by SolicitudPruebaAptitud_Complete,
        /// which checks both the reply and its respuestaPruebaAptitud for null before using them.
        /// </summary>
        private SolicitudPruebaAptitudResponse SolicitudPruebaAptitudResponse = new SolicitudPruebaAptitudResponse();
        /// <summary>
        /// Filled by CargaFormulario from the form. SolicitudPruebaAptitud_Complete reads its
        /// teacher and vehicle values again, so the request must not change between sending and
        /// completion.
        /// </summary>
        private SolicitudPruebaAptitudRequest SolicitudPruebaAptitudRequest = new SolicitudPruebaAptitudRequest();
        /// <summary>
        /// Licence name of the client's permit, read on load. It is sent as tipoPermiso in both
        /// requests and decides whether the AM or C1 check boxes are shown.
        /// </summary>
        private string PerNombre = string.Empty;
        /// <summary>
        /// Value handed back by Abre. It holds the receipt PDF as the Base64 text received from the
        /// service, or "Error" when the reply carried no receipt.
        /// </summary>
        private string Respuesta { get; set; } = string.Empty;
        /// <summary>
        /// Set by Abre before the control is shown. The Loaded handler needs it to read the client
        /// row.
        /// </summary>
        public Guid CliId;
        /// <summary>
        /// Source of the four document combos. Their selected values are used as file paths, both
        /// for the existence checks and for reading the attachments.
        /// </summary>
        public DataTable DtDocs;
        /// <summary>
        /// True for "D" and "C" appointments. It makes teacher and vehicle mandatory and adds them
        /// to the request and the saved rows.
        /// </summary>
        private bool IsPractico { get; set; }
        /// <summary>
        /// Client row from vistaClientes, loaded in SolicitudDet_Loaded. Both workers and all
        /// handlers read it, so nothing that uses it may run before Loaded.
        /// </summary>
        private System.Data.DataRow dr;
        /// <summary>
        /// Id of the Solicitudes row inserted in Aceptar_Click. The completion handler deletes that
        /// row when the service reports errors, and otherwise stores the reply against it.
        /// </summary>
        private Guid SolId = Guid.Empty;
        /// <summary>
        /// Set when the tramitability reply carries no name. It controls the address panel, the
        /// address validation and whether datosDomicilio is sent.
        /// </summary>
        private bool NecesitaDomicilio = false;
        /// <summary>
        /// Postal-code lookup rows holding PobNombre and Value columns. While it is null,
        /// ComboSolMunicipio_SelectionChanged does not filter the town list.
        /// </summary>
        private DataTable dtCodPos = null;
        /// <summary>
        /// Postal code as it was when the text box got focus. On leaving focus it is compared with
        /// the current text, so the lookup runs only after a change.
        /// </summary>
        private string CodPosEnEntrada = String.Empty;
        private string TipoCita { get; set; }
        /// <summary>
        /// Read once, when the control is constructed, from the currently selected section. It
        /// identifies the school in both requests and in new CitasPeticion rows.
        /// </summary>
        private readonly string SecCodSecAUES = DbCore.GetCampoNoAsync("Secciones", "SecCodSecAUES", DbCore.SecIdSeleccionada).ToString();
        /// <summary>
        /// The constructor only wires events. The first service call starts from the Loaded
        /// handler, so the client row exists before any worker runs.
        /// </summary>
        public SolicitudDet()
        {
            InitializeComponent();
            Loaded += SolicitudDet_Loaded;
            WorkerComprobarTramitabilidad.DoWork += ComprobarTramitabilidad_DoWork;
            WorkerComprobarTramitabilidad.RunWorkerCompleted += ComprobarTramitabilidad_Complete;
            WorkerSolicitudPruebaAptitud.DoWork += SolicitudPruebaAptitud_DoWork;
            WorkerSolicitudPruebaAptitud.RunWorkerCompleted += SolicitudPruebaAptitud_Complete;
        }

        /// <summary>
        /// Static entry point. It builds the control, opens it in a BaseModal with the button bar
        /// and back title hidden until the first check finishes, and returns the receipt text or
        /// null.
        /// </summary>
        public static string Abre(Guid CliId, DataTable DtDocs)
        {
            SolicitudDet sol = new SolicitudDet { CliId = CliId, DtDocs = DtDocs };
            BaseModal A = new BaseModal()
            {
                Botonera = { Visibility = Visibility.Hidden },
            };
            A.TitleVolver.Visibility = Visibility.Hidden;
            // R is true only when the dialog result was set to true, and this class does that only
            // after a successful second request in SolicitudPruebaAptitud_Complete. Cancelling or
            // EnError leaves R not true, so Abre returns null.
            bool? R = A.Abre("Nueva solicitud", sol, null, "Aceptar", "Cancelar",
                            MahApps.Metro.IconPacks.PackIconMaterialKind.Check, MahApps.Metro.IconPacks.PackIconMaterialKind.Close, false, false, false);
            if (R == true)
                return sol.Respuesta;
            else
                return null;
        }

        /// <summary>
        /// Runs on a background thread, so it only makes the service call and leaves every control
        /// and database step to the completion handler.
        /// </summary>
        private void SolicitudPruebaAptitud_DoWork(object sender, DoWorkEventArgs e)
        {
            SolicitudPruebaAptitudResponse = BaseWS.WS.SolicitudPruebaAptitud(SolicitudPruebaAptitudRequest);
        }

        /// <summary>
        /// Turns the second reply into local records. Errors delete the pending Solicitudes row and
        /// close the dialog. On success it finds or creates today's CitasPeticion row, builds a
        /// Citas row from a RelacionClientes template, marks the fee as used, stores the reply,
        /// saves the receipt, and closes with a true result.
        /// </summary>
        private void SolicitudPruebaAptitud_Complete(object sender, RunWorkerCompletedEventArgs e)
        {
            // Every panel is hidden first, because both the error path and the success path end by
            // closing the dialog.
            PanelProgreso.Visibility = Visibility.Collapsed;
            PanelUno.Visibility = Visibility.Collapsed;
            PanelDos.Visibility = Visibility.Collapsed;
            PanelTres.Visibility = Visibility.Collapsed;
            PanelCuatro.Visibility = Visibility.Collapsed;

            var Mensaje = string.Empty;
            // When there is no reply at all, EnError is shown straight away. Unlike the error-list
            // path below, this path does not delete the Solicitudes row inserted by Aceptar_Click.
            if (SolicitudPruebaAptitudResponse == null || SolicitudPruebaAptitudResponse.respuestaPruebaAptitud == null)
            {
                Mensaje = "No se ha recibido respuesta de la DGT a la petición, por favor vuelva a intentarlo de nuevo.";
                EnError(Mensaje);
                return;
            }


            // Each error adds one line to the message. Known codes get fixed text and other codes
            // get their description. An error with no description falls back to its code, and one
            // with no code to a generic line. Two errors therefore give a two-line message.
            if (SolicitudPruebaAptitudResponse.respuestaPruebaAptitud.numErrores > 0)
            {
                foreach (error Error in SolicitudPruebaAptitudResponse.respuestaPruebaAptitud.errores)
                {
                    if (Error.descripcion != null)
                        switch (Error.codigo)
                        {
                            case "GDEX00235": Mensaje += "Error al aplicar la tasa, póngase en contacto con su Jefatura." + Environment.NewLine; break;
                            case "AUES10963": Mensaje += "El campo profesor es obligatorio." + Environment.NewLine; break;
                            case "AUES10964": Mensaje += "El campo vehículo es obligatorio." + Environment.NewLine; break;
                            case "AUES20000": Mensaje += "El servicio de DGT ha devuelto un error genérico, por favor vuelva a intentarlo de nuevo." + Environment.NewLine; break;
                            default: Mensaje += Error.descripcion + Environment.NewLine; break;
                        }
                    else if (Error.codigo != null)
                        Mensaje += "Error de DGT código:" + Error.codigo + Environment.NewLine;
                    else
                        Mensaje += "Error en DGT no contemplado." + Environment.NewLine;
                }
                // The Solicitudes row inserted before sending is removed, so a rejected request
                // leaves no record, and then the dialog closes with a false result.
                DbCore.delRowNoAsync("Solicitudes", SolId);
                EnError(Mensaje);
                return;
            }
            // Looks for an existing appointment request for this section, type and today's date.
            // Theory requests pass null for teacher and vehicle. Practical ones pass the teacher
            // DNI and plate that were sent.
            Guid Id = Guid.Empty;
            if (TipoCita == "T")
            {
                Id = DbCore.GetPeticionCitaTra(SecCodSecAUES, TipoCita, TorleLio.Fun.DateTimeToRomance(Ahora.Today), null, null);
            }
            else
            {
                Id = DbCore.GetPeticionCitaTra(SecCodSecAUES, TipoCita, TorleLio.Fun.DateTimeToRomance(Ahora.Today), SolicitudPruebaAptitudRequest.solicitud.datosSolicitud.profesor, SolicitudPruebaAptitudRequest.solicitud.datosSolicitud.vehiculo);
            }
            // No matching request exists, so a new CitasPeticion row is created. Its id is read
            // from the first column of the single row returned for ConstanteNuevoId.
            if (Id == Guid.Empty)
            {
                DataTable dt = DbCore.getTableNoAsync("CitasPeticion", DbCore.ConstanteNuevoId);
                DataRow dr = dt.Rows[0];
                Id = (Guid)dr[0];
                dr["CitPetUsuId"] = DbCore.UsuIdSeleccionada;
                dr["CitPetDoiUsuario"] = DbCore.doiUsuario;
                dr["CitPetCodigoSecAutoescuela"] = SecCodSecAUES;
                dr["CitPetFechaPeticionCita"] = Ahora.Now;
                dr["CitPetTipoCita"] = TipoCita;
                // Teacher DNI and plate are stored only for practical tests. For theory requests,
                // datosSolicitud does not set them.
                if (IsPractico)
                {
                    dr["CitPetDoiProfesor"] = SolicitudPruebaAptitudRequest.solicitud.datosSolicitud.profesor;
                    dr["CitPetMatricula"] = SolicitudPruebaAptitudRequest.solicitud.datosSolicitud.vehiculo;
                }
                dr["CitPetPetEstado"] = "TRAMITADA CON LA DGT";
                DbCore.setDataTable(dt);
                NotificarDatosGuardados(1, "CitasPeticion");
            }
            // Both tables come back with one new row. dtRelC is not saved in this method; it is a
            // staging row whose values are copied into the Citas row below.
            DataTable dtC = DbCore.getTableNoAsync("Citas", DbCore.ConstanteNuevoId);
            DataRow drC = dtC.Rows[0];
            DataTable dtRelC = DbCore.getTableNoAsync("RelacionClientes", DbCore.ConstanteNuevoId);
            // Dropping ReCId keeps the copy loop from writing the relation's new id into the Citas
            // column CitReCId.
            dtRelC.Columns.Remove("ReCId");
            DataRow drRelC = dtRelC.Rows[0];
            drRelC["ReCCliId"] = CliId;
            drRelC["ReCUsuId"] = DbCore.UsuIdSeleccionada;
            drRelC["ReCOrden"] = 0;
            drRelC["ReCNClases"] = 0;
            // drRelC is passed with the relation-type constant that matches TipoCita. Any other
            // value of TipoCita skips this call.
            switch (TipoCita)
            {
                case "T":
                    DbCore.GetRelaciones_ConvocatoriasDGTNoAsync(CliId, DbCore.ConstanteRelacionTiposTeorica, drRelC);
                    break;
                case "D":
                    DbCore.GetRelaciones_ConvocatoriasDGTNoAsync(CliId, DbCore.ConstanteRelacionTiposDestreza, drRelC);
                    break;
                case "C":
                    DbCore.GetRelaciones_ConvocatoriasDGTNoAsync(CliId, DbCore.ConstanteRelacionTiposCirculacion, drRelC);
                    break;
            }
            // The client's own section is used for the expiry query. The range from 1900-01-01 to
            // now takes in every expiry up to the present moment.
            Guid CliSecId = (Guid)DbCore.GetCampoNoAsync("vistaClientes", "CliSecId", CliId);
            DataTable Caducidades = DbCore.GetCaducidadesNoAsync(new DateTime(1900, 1, 1), DateTime.Now, new TorleLio.dbAccess.ParamCaducidades { CliId = CliId, SecId = CliSecId });
            bool EsMedico = false;
            // EsMedico is set if any row is a pending medical expiry.
            foreach (DataRow dr1 in Caducidades.Rows)
            {
                EsMedico = EsMedico || (dr1["Code"].ToString() == "TaC" || dr1["Code"].ToString() == "MaC");
            }
            // A medical expiry turns the result code to "N" once. ReCNExp goes up by one, for
            // example 2 becomes 3, and ReCCExp restarts at 1. A row that is already "N" is left
            // unchanged.
            if (EsMedico && drRelC["ReCRTECode"].ToString() != "N")
            {
                drRelC["ReCRTECode"] = "N"; //Cambio a NO APTO
                drRelC["ReCNExp"] = (int)(drRelC["ReCNExp"]) + 1;
                drRelC["ReCCExp"] = 1;
            }
            // Reads the client's permit flags. A common or specific theory flag sets the matching
            // exam code to 0.
            DataRow drPer = DbCore.GetRelaciones_PermisosDGTNoAsync(CliId).Rows[0]; //informacion de permisos de cliente

            if ((bool)drPer["PerComun"])
                drRelC["ReCReECode"] = 0;
            if ((bool)drPer["PerEspecifico"])
                drRelC["ReCReECodeAux"] = 0;
            drRelC["ReCReAId"] = DbCore.ConstanteNuevoId;
            // When an exam code is still null, its exam counter is cleared too, so the counter and
            // the code agree.
            if (drRelC["ReCReECode"] == DBNull.Value)
                drRelC["ReCNCExa"] = DBNull.Value;
            if (drRelC["ReCReECodeAux"] == DBNull.Value)
                drRelC["ReCNCExaAux"] = DBNull.Value;
            if (drRelC["ReCNClases"] == DBNull.Value)
                drRelC["ReCNClases"] = DBNull.Value;
            // Copies every relation column whose name with a "Cit" prefix matches a Citas column.
            // For example, ReCCliId goes into CitReCCliId. Columns with no match are skipped.
            foreach (DataColumn dc in dtC.Columns)
                foreach (DataColumn dcRel in dtRelC.Columns)
                    if (dc.ColumnName.Equals("Cit" + dcRel.ColumnName))
                        drC[dc.ColumnName] = drRelC[dcRel.ColumnName];
            // These values are set after the copy, so they win over anything the loop wrote.
            // CitCiPetId links the appointment to the CitasPeticion id found or created above.
            drC["CitCliId"] = CliId;
            drC["CitDoiAlumno"] = dr["CliDni"].ToString();
            drC["CitFechaPeticionCita"] = DateTime.Now;
            drC["CitEstado"] = "TRAMITADA CON LA DGT";
            drC["CitReCObs"] = "Cita (" + TipoCita + ") desde Prueba de Aptitud: " + Ahora.Now;
            drC["CitReCResultado"] = string.Empty;
            drC["CitCiPetId"] = Id;
            if (IsPractico)
            {
                // The combos hold Guid ids. Validation in EsTodoValido ensures both have a
                // selection when IsPractico is true.
                drC["CitReCPrfUsuId"] = (Guid)ComboSolProfesor.SelectedValue;
                drC["CitReCVehId"] = (Guid)ComboSolVehiculo.SelectedValue;
            }
            // The fee is marked as used only when an entry beyond the first is chosen and the
            // typed number still equals that fee's stored TasNumero. A number typed by hand that
            // differs from the selection is sent, but it is not linked here.
            if (ComboSolTasa.SelectedIndex > 0 && TextBoxSolTasa.Text.Equals(DbCore.GetCampoNoAsync("Tasas", "TasNumero", (Guid)ComboSolTasa.SelectedValue).ToString()))
            {
                var Solicitud = string.Empty;
                switch (TipoCita)
                {
                    case "T": Solicitud = "Teórica"; break;
                    case "D": Solicitud = "Destreza"; break;
                    case "C": Solicitud = "Circulación"; break;
                }
                // The usage note records the test type, client identifier, DNI and request time on
                // separate lines.
                DbCore.SetUsoTasa((Guid)ComboSolTasa.SelectedValue, Ahora.Today, DbCore.UsuIdSeleccionada, "Solicitud de pruebas de aptitud (" + Solicitud + ")" + Environment.NewLine + dr["_CliIdentificador"].ToString() + " " + dr["CliDni"].ToString() + Environment.NewLine + "Fecha solicitud AUES: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                drC["CitReCTasId"] = (Guid)ComboSolTasa.SelectedValue;
                NotificarDatosGuardados(1, new List<string>() { "Tasas" }, true);
            }
            // Stores the reply against SolId with the exam counters and the new appointment id.
            // Fun.ToInt falls back to -1 when a counter is not an integer.
            DbCore.SetRespuestaSolicitudNoAsync(SolId, SolicitudPruebaAptitudResponse.respuestaPruebaAptitud, Fun.ToInt(drRelC["ReCNExp"], -1), Fun.ToInt(drRelC["ReCCExp"], -1), Fun.GuidorEmpty(drC["CitId"]));
            NotificarDatosGuardados(1, "Solicitudes");
            DbCore.setDataTable(dtC);
            NotificarDatosGuardados(1, "Citas");
            // The receipt is present only when the reply has a non-empty justificantePDF.
            // CargaFormulario sets generaJustificante so the service is asked for one.
            if (SolicitudPruebaAptitudResponse.respuestaPruebaAptitud.justificantePDF != null && SolicitudPruebaAptitudResponse.respuestaPruebaAptitud.justificantePDF.Length > 0)
            {
                Respuesta = SolicitudPruebaAptitudResponse.respuestaPruebaAptitud.justificantePDF;
                // Receipts go in a folder per client under DirDocs, named "Clientes " plus the
                // client id. The folder is created when it is missing.
                string Ruta = Path.Combine(DbCore.DirDocs, "Clientes " + CliId);
                if (!Directory.Exists(Ruta))
                {
                    Directory.CreateDirectory(Ruta);
                }
                // The Base64 text is decoded to the PDF bytes. The file name joins type, DNI and
                // date, for example Justificante_Prueba_Aptitud_D_<dni>_<ddMMyyyy>.pdf, so a
                // second receipt of the same type on the same day overwrites the first.
                byte[] bFichero = Convert.FromBase64String(SolicitudPruebaAptitudResponse.respuestaPruebaAptitud.justificantePDF);
                File.WriteAllBytes(Path.Combine(Ruta, "Justificante_Prueba_Aptitud_" + TipoCita + "_" + dr["CliDni"].ToString() + "_" + DateTime.Now.ToString("ddMMyyyy") + ".pdf"), bFichero);
                // Relative path used as the upload key. It is built from DbCore.IdSeleccionado and
                // prefixed with DbCore.BBDD when uploading.
                string Fichero = "Clientes " + DbCore.IdSeleccionado + "\\Justificante_Prueba_Aptitud_" + TipoCita + "_" + dr["CliDni"].ToString() + "_" + DateTime.Now.ToString("ddMMyyyy") + ".pdf";
                try
                {
                    // The upload is passed as an async lambda to Base.LanzaEnOtroHilo, with the
                    // same bytes that were written locally.
                    Base.LanzaEnOtroHilo(100, false, async (a, b) =>
                    {
                        await TelmevexFileServer.UploadFileAsync(DbCore.BBDD + "\\" + Fichero, bFichero, true, DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                    });
                }
                catch (Exception e1)
                {
                    TorleLio.Fun.RegistraError("Alumnos.SolicitudDet.SolicitudPruebaAptitud_Complete", TorleLio.Fun.RemoveInvalidXmlChars(e1.Message) + Environment.NewLine + "No se ha podido subir el fichero: \\Clientes " + DbCore.IdSeleccionado + "\\Justificante_Prueba_Aptitud_" + dr["CliDni"].ToString() + "_" + DateTime.Now.ToString("ddMMyyyy") + ".pdf", TorleLio.Fun.RemoveInvalidXmlChars(e1.StackTrace), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString(), false, false);
                    throw e1;
                }
                // The document list in the main window is refreshed through a second
                // LanzaEnOtroHilo call.
                Base.LanzaEnOtroHilo(50, false, async (a, b) =>
                {
                    await MainWindow.Current.ActualizaFSDocumentos(true);
                });
            }
            else
                Respuesta = "Error";
            // DialogResult is set only while the dialog is visible, and then the dialog is closed.
            // A true result makes Abre return Respuesta.
            if (BaseModal.IsVisible) BaseModal.DialogResult = true;
            BaseModal.Close();
        }
        /// <summary>
        /// Builds the tramitability request from the client row, then calls the service on the
        /// background thread. It requires CliFNaci to hold a DateTime, because the cast fails
        /// otherwise.
        /// </summary>
        private void ComprobarTramitabilidad_DoWork(object sender, DoWorkEventArgs e)
        {
            ComprobarTramitabilidadRequest ComprobarTramitabilidadRequest = new ComprobarTramitabilidadRequest
            {
                identificacion = new identificacion
                {
                    doiUsuario = DbCore.doiUsuario,
                    codigoSecAutoescuela = SecCodSecAUES
                },
                tramitabilidad = new tramitabilidad
                {
                    documento = dr["CliDni"].ToString(),
                    fechaNacimiento = (System.DateTime)dr["CliFNaci"],
                    tipoPermiso = PerNombre
                },
                trasladoExpediente = false
            };
            ComprobarTramitabilidadResponse = BaseWS.WS.ComprobarTramitabilidad(ComprobarTramitabilidadRequest);
        }

        /// <summary>
        /// Async void, so callers continue at once. EsTodoValido returns false while the warning is
        /// still being shown.
        /// </summary>
        private async void EnAviso(string Mensaje)
        {
            await Alertas.Aviso(Mensaje);
        }
        /// <summary>
        /// Hides every panel, shows the message, then closes with a false result, so Abre returns
        /// null. Callers return right after calling it.
        /// </summary>
        private async void EnError(string Mensaje)
        {
            PanelProgreso.Visibility = Visibility.Collapsed;
            PanelUno.Visibility = Visibility.Collapsed;
            PanelDos.Visibility = Visibility.Collapsed;
            PanelTres.Visibility = Visibility.Collapsed;
            PanelCuatro.Visibility = Visibility.Collapsed;
            await Alertas.Aviso(Mensaje);
            if (BaseModal.IsVisible) BaseModal.DialogResult = false;
            BaseModal.Close();
        }

        /// <summary>
        /// Checks the first reply and prepares the form. Real errors close the dialog. A single
        /// error with the medical-check prefix only warns. Then it chooses TipoCita from the
        /// exemptions, fills the fields from the reply or from the client row, saves any
        /// medical-check data to the client, and enables Aceptar.
        /// </summary>
        private void ComprobarTramitabilidad_Complete(object sender, RunWorkerCompletedEventArgs e)
        {
            var Mensaje = string.Empty;
            if (ComprobarTramitabilidadResponse == null || ComprobarTramitabilidadResponse.respuestaTramitabilidad == null)
            {
                Mensaje = "No se ha recibido respuesta de la DGT a la petición, por favor vuelva a intentarlo de nuevo.";
                EnError(Mensaje);
                return;
            }
            // This is an error when there is more than one error, or exactly one whose description
            // is null or does not start with the medical-check prefix. For example, numErrores 1
            // with that prefix passes on to the form.
            if (ComprobarTramitabilidadResponse.respuestaTramitabilidad.numErrores > 1 || (ComprobarTramitabilidadResponse.respuestaTramitabilidad.numErrores == 1 && (ComprobarTramitabilidadResponse.respuestaTramitabilidad.errores[0].descripcion == null || !ComprobarTramitabilidadResponse.respuestaTramitabilidad.errores[0].descripcion.StartsWith("No existe reconocimiento m"))))
            {
                foreach (error Error in ComprobarTramitabilidadResponse.respuestaTramitabilidad.errores)
                {
                    if (Error.descripcion != null)
                        switch (Error.codigo)
                        {
                            case "AUES05225": Mensaje += "No es posible varios expedientes simultáneos, sin tener el teórico común." + Environment.NewLine; break;
                            case "AUES20000": Mensaje += "Error genérico de DGT." + Environment.NewLine; break;
                            default: Mensaje += Error.descripcion + Environment.NewLine; break;
                        }
                    else if (Error.codigo != null)
                        Mensaje += "Error de DGT código:" + Error.codigo + Environment.NewLine;
                    else
                        Mensaje += "Error en DGT no contemplado." + Environment.NewLine;
                }
                EnError(Mensaje);
                return;
            }
            // A reply with no solicitud can't fill the form, so it closes the dialog like an
            // error.
            if (ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud == null)
            {
                Mensaje = "Se ha recibido una respuesta incorrecta de la DGT, por favor vuelva a intentarlo de nuevo.";
                EnError(Mensaje);
                return;
            }
            NecesitaDomicilio = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.nombre == null; //sí es null necesita domicilio, sino tiene valor no es necesario siguiente pantalla

            if (ComprobarTramitabilidadResponse.respuestaTramitabilidad.numErrores == 1 && ComprobarTramitabilidadResponse.respuestaTramitabilidad.errores[0].descripcion.StartsWith("No existe reconocimiento m"))
            {
                EnAviso(ComprobarTramitabilidadResponse.respuestaTramitabilidad.errores[0].descripcion);
            }

            // Estados panel Cargando a Datos
            PanelProgreso.Visibility = Visibility.Collapsed;
            // The button bar and back title, hidden since Loaded, come back once the reply has
            // been handled.
            BaseModal.Botonera.Visibility = Visibility.Visible;
            BaseModal.TitleVolver.Visibility = Visibility.Visible;
            PanelUno.Visibility = Visibility.Visible;
            if (NecesitaDomicilio)
            {
                // With an address, PanelUno takes one column and the four columns share 25* each.
                // Without one, PanelUno spans two columns, the address column gets 0*, and the
                // rest split 33*, 33* and 34*.
                PanelUno.SetValue(Grid.ColumnSpanProperty, 1);
                PanelDos.Visibility = Visibility.Visible;
                //Se precisa domicilio
                colOne.Width = new GridLength(25, GridUnitType.Star); //Nombre y apellido
                colTwo.Width = new GridLength(25, GridUnitType.Star); //Domicilio
                colThree.Width = new GridLength(25, GridUnitType.Star);
                colFour.Width = new GridLength(25, GridUnitType.Star);
            }
            else
            {
                //Ya se puede trabajar directamente en la segunda columna, opción mucho más rápida
                PanelUno.SetValue(Grid.ColumnSpanProperty, 2);
                PanelDos.Visibility = Visibility.Collapsed;
                colOne.Width = new GridLength(33, GridUnitType.Star); //Nombre y apellido
                colTwo.Width = new GridLength(0, GridUnitType.Star); //Domicilio
                colThree.Width = new GridLength(33, GridUnitType.Star);
                colFour.Width = new GridLength(34, GridUnitType.Star);
            }
            // If either theory part is not exempt, a theory appointment "T" is requested. The
            // warning names the common part first.
            if (!ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.exenciones.teoricoComun || !ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.exenciones.especifico)
            {
                if (!ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.exenciones.teoricoComun)
                {
                    Alertas.Aviso("Solicitud de teórico común");
                }
                else if (!ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.exenciones.especifico)
                {
                    Alertas.Aviso("Solicitud de teórico específico");
                }
                IsPractico = false;
                TipoCita = "T";
            }
            else
            {
                // Skills is checked before road driving. If both are exempt, TipoCita keeps its
                // previous value.
                if (!ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.exenciones.destreza)
                {
                    Alertas.Aviso("Solicitud de destreza");
                    TipoCita = "D";
                }
                else if (!ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.exenciones.circulacion)
                {
                    Alertas.Aviso("Solicitud de circulación");
                    TipoCita = "C";
                }
                IsPractico = true;
                // Practical tests also need the appointment data (teacher and vehicle), so
                // DatosCitacion and all four panels are shown.
                DatosCitacion.Visibility = Visibility.Visible;
                PanelProgreso.Visibility = Visibility.Collapsed;
                BaseModal.Botonera.Visibility = Visibility.Visible;
                BaseModal.TitleVolver.Visibility = Visibility.Visible;
                PanelUno.Visibility = Visibility.Visible;
                PanelDos.Visibility = Visibility.Visible;
                PanelTres.Visibility = Visibility.Visible;
                PanelCuatro.Visibility = Visibility.Visible;
                BaseModal.BtnAceptar.Visibility = Visibility.Visible;
                BaseModal.BtnCancelar.Visibility = Visibility.Visible;
            }
            PanelTres.Visibility = Visibility.Visible;
            PanelCuatro.Visibility = Visibility.Visible;
            BaseModal.BtnAceptar.IsEnabled = true;
            // A name returned by the service is used as is and locked. Otherwise the client's
            // stored name is offered in upper case and trimmed, and stays editable.
            if (!Fun.IsNull(ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.nombre) && ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.nombre.Length > 0)
            {
                TextBoxSolNombre.Text = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.nombre;
                TextBoxSolNombre.IsEnabled = false;
            }
            else
            {
                TextBoxSolNombre.Text = dr["CliNombre"].ToString().ToUpper().Trim();
            }
            //Apellidos
            if (!Fun.IsNull(ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.primerApellido) && ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.primerApellido.Length > 0)
            {
                // The service's first surname is used and locked when it is present, otherwise the
                // stored one is used.
                TextBoxSolPrimerApellido.Text = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.primerApellido;
                TextBoxSolPrimerApellido.IsEnabled = false;
            }
            else
            {
                TextBoxSolPrimerApellido.Text = dr["CliApellido1"].ToString().ToUpper().Trim();
            }
            // The second surname is locked when the service returns a non-empty one, or an empty
            // one next to a non-empty first surname. In that second case the service confirms
            // there is none, so the empty value is kept.
            if ((!Fun.IsNull(ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.segundoApellido) && ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.segundoApellido.Length > 0)
                || (!Fun.IsNull(ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.primerApellido) && !Fun.IsNull(ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.segundoApellido)
                        && ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.segundoApellido.Length == 0
                        && ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.primerApellido.Length > 0))
            {
                TextBoxSolSegundoApellido.Text = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.segundoApellido;
                TextBoxSolSegundoApellido.IsEnabled = false;
            }
            else
            {
                TextBoxSolSegundoApellido.Text = dr["CliApellido2"].ToString().ToUpper().Trim();
            }
            //Sexo
            if (!Fun.IsNull(ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.sexo) && ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.sexo.Length > 0)
            {
                // The service uses "M" and "H", while the client row uses "M" and "V".
                // CargaFormulario sends "M" for Mujer and "H" otherwise.
                RadioButtonSolMujer.IsChecked = (ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.sexo == "M");
                RadioButtonSolHombre.IsChecked = (ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.sexo == "H");
                RadioButtonSolMujer.IsEnabled = false;
                RadioButtonSolHombre.IsEnabled = false;
            }
            else
            {
                RadioButtonSolMujer.IsChecked = (dr["CliSexCode"].ToString().ToUpper() == "M");
                RadioButtonSolHombre.IsChecked = (dr["CliSexCode"].ToString().ToUpper() == "V");
            }
            //Pais
            if (!Fun.IsNull(ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.pais) && ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.pais.Length > 0)
            {
                // The country from the service is selected and locked. Otherwise the PaiChar3
                // value is looked up from the client's birth country, or from code 724 when that
                // is null.
                ComboPais.SelectedValue = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.pais;
                ComboPais.IsEnabled = false;
            }
            else
            {
                if (dr["CliNacimientoPaiCode"] == null || dr["CliNacimientoPaiCode"] == DBNull.Value)
                    ComboPais.SelectedValue = DbCore.GetCampoNoAsync("Fijas.Paises", "PaiChar3", 724).ToString();
                else
                    ComboPais.SelectedValue = DbCore.GetCampoNoAsync("Fijas.Paises", "PaiChar3", (int)dr["CliNacimientoPaiCode"]).ToString();
            }
            //Nacionalidad
            if (!Fun.IsNull(ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.nacionalidad) && ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.nacionalidad.Length > 0)
            {
                // A nationality of "XXX" is not selected. The client's stored nationality is used
                // instead when there is one, and the combo stays editable.
                if (ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.nacionalidad == "XXX")
                {
                    if (!Fun.IsNullOrDbNull(dr["CliNacionalidadPaiCode"]))
                        ComboNacionalidad.SelectedValue = DbCore.GetCampoNoAsync("Fijas.Paises", "PaiChar3", (int)dr["CliNacionalidadPaiCode"]).ToString();
                }
                else
                {
                    ComboNacionalidad.SelectedValue = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.datosPersonales.nacionalidad;
                    ComboNacionalidad.IsEnabled = false;
                }
            }
            else
            {
                // With no nationality in the reply, the stored nationality is looked up the same
                // way, with code 724 as the fallback.
                if (Fun.IsNullOrDbNull(dr["CliNacionalidadPaiCode"]))
                    ComboNacionalidad.SelectedValue = DbCore.GetCampoNoAsync("Fijas.Paises", "PaiChar3", 724).ToString();
                else
                    ComboNacionalidad.SelectedValue = DbCore.GetCampoNoAsync("Fijas.Paises", "PaiChar3", (int)dr["CliNacionalidadPaiCode"]).ToString();
            }
            //Teléfono
            DataTable dtTelSec = DbCore.getTelefonosClienteNoAsync(CliId);
            string Telefono = string.Empty;
            // Only the client's first phone row is used. It is cut to 15 characters, formatted,
            // and reduced to digits. EsTodoValido then requires exactly nine digits.
            if (dtTelSec.Rows.Count > 0 && dtTelSec.Rows[0]["TelTelefono"] != DBNull.Value)
                Telefono = Fun.SoloNumero(Fun.Telefono(Fun.MaxLength(dtTelSec.Rows[0]["TelTelefono"], 15)));

            TextBoxSolCorreoElectronico.Text = dr["CliEMail"].ToString().ToUpper().Trim();
            TextBoxSolNumeroTelefono.Text = Telefono;
            // The street-type combo holds the type's TViCodeDGT value, so the client's street-type
            // Guid is turned into that value.
            if (dr["CliTViId"] != DBNull.Value)
            {
                ComboTipoViaINE.SelectedValue = DbCore.GetCampoNoAsync("TipoVias", "TViCodeDGT", (Guid)dr["CliTViId"]).ToString();
            }
            // Address fields are filled only when the service asked for an address. Each is taken
            // from the client row in upper case and trimmed.
            if (NecesitaDomicilio)
            {
                TextBoxSolNombreVia.Text = dr["CliVia"].ToString().ToUpper().Trim();
                TextBoxSolNumero.Text = dr["CliNVia"].ToString().ToUpper().Trim();
                TextBoxSolPlanta.Text = dr["CliPlanta"].ToString().ToUpper().Trim();
                TextBoxSolPuerta.Text = dr["CliPuerta"].ToString().ToUpper().Trim();
                TextBoxSolEscalera.Text = dr["CliEscalera"].ToString().ToUpper().Trim();
                TextBoxSolPortal.Text = dr["CliPortal"].ToString().ToUpper().Trim();
                TextBoxSolBloque.Text = dr["CliBloque"].ToString().ToUpper().Trim();
                TextBoxSolKm.Text = dr["CliKm"].ToString().ToUpper().Trim();
                TextBoxSolHm.Text = dr["CliHm"].ToString().ToUpper().Trim();
                string CodPos = dr["CliCodPos"].ToString().ToUpper().Trim();
                TextBoxSolCodigoPostal.Text = CodPos;
                // Lookup rows for the postal code. Text that is not a number becomes 0.
                dtCodPos = DbCore.GetPobMunCodPosNoAsync(Fun.ToInt(CodPos, 0));
                // After the municipalities load, the client's municipality is selected if nothing
                // is selected yet. The towns are then filtered by it, and the stored town is
                // chosen.
                CargaComboAsync(ComboSolMunicipio, DbCore.getComboMunicipios(CodPos), (a, b) =>
                {

                    if (ComboSolMunicipio.SelectedIndex == -1)
                    {
                        ComboSolMunicipio.SelectedValue = dr["CliMunCode"].ToString().Trim();
                    }
                    CargaComboTexto(ComboSolPoblacion, dtCodPos, "PobNombre", "Value = '" + ComboSolMunicipio.SelectedValue + "'");
                    ComboSolPoblacion.SelectedValue = dr["CliPoblacion"].ToString();
                }, true);
                CargaComboAsync(ComboSolProvincia, DbCore.getComboProvincias(true, true), (a, b) =>
                {
                    // The province defaults to the first two characters of the postal code, for
                    // example "28013" gives "28", when nothing is selected yet.
                    if (ComboSolProvincia.SelectedIndex == -1 && CodPos.Length >= 2)
                    {
                        ComboSolProvincia.SelectedValue = CodPos.Substring(0, 2);
                    }
                }, true);
            }
            // The language defaults to the client's IdiCodeAUES. When the client has no language,
            // or the lookup returns null, "Castellano" is used.
            if (ComboSolIdioma != null && ComboSolIdioma.SelectedIndex == -1)
            {
                object R;
                object value;
                if (!Fun.IsNullOrDbNull(dr["CliIdiCode"]))
                {
                    R = DbCore.GetCampoNoAsync("Fijas.Idiomas", "IdiCodeAUES", dr["CliIdiCode"].ToString());
                    value = Fun.IsNullOrDbNull(R) ? "Castellano" : R.ToString();
                }
                else
                {
                    value = "Castellano";
                }
                ComboSolIdioma.SelectedValue = value;
            }
            // Reconocimiento médico
            TextSolCodigoCentro.Text = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.reconocimientoMedico.codigoCentro;
            // The medical-check flags are copied from the reply. They are reference values, so a
            // missing value shows as false.
            CheckBoxSolLentes.IsChecked = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.reconocimientoMedico.lentes;
            CheckBoxSolCondicionesRestrictivas.IsChecked = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.reconocimientoMedico.condicionesRestrictivas;
            CheckBoxSolValidezLimitada.IsChecked = ComprobarTramitabilidadResponse.respuestaTramitabilidad.solicitud.reconocimientoMedico.validezLimitada;
            if (TextSolCodigoCentro.Text.Length > 0)
            {
                // Packs the three flags into a three-character code in the order glasses,
                // restrictive conditions, limited validity. For example, glasses only gives "100".
                StringBuilder CodigoRestriccionesBuilder = new StringBuilder("000");
                CodigoRestriccionesBuilder[0] = CheckBoxSolLentes.IsChecked.Value ? '1' : '0';
                CodigoRestriccionesBuilder[1] = CheckBoxSolCondicionesRestrictivas.IsChecked.Value ? '1' : '0';
                CodigoRestriccionesBuilder[2] = CheckBoxSolValidezLimitada.IsChecked.Value ? '1' : '0';
                // Saved to the client selected in DbCore, but only when the reply included a
                // centre code.
                DbCore.SetRecMedico(DbCore.IdSeleccionado, TextSolCodigoCentro.Text, CodigoRestriccionesBuilder.ToString());
                NotificarDatosGuardados(1, "Clientes");
                Alertas.Toast("Datos del reconocimiento médico actualizados en detalle del cliente.", ToastTipos.Success);
            }


            // After the fields are filled, the same layout and visibility as above are applied
            // again, and Aceptar is enabled.
            PanelProgreso.Visibility = Visibility.Collapsed;
            BaseModal.Botonera.Visibility = Visibility.Visible;
            BaseModal.TitleVolver.Visibility = Visibility.Visible;
            PanelUno.Visibility = Visibility.Visible;
            if (NecesitaDomicilio)
            {
                PanelUno.SetValue(Grid.ColumnSpanProperty, 1);
                PanelDos.Visibility = Visibility.Visible;
                //Se precisa domicilio
                colOne.Width = new GridLength(25, GridUnitType.Star); //Nombre y apellido
                colTwo.Width = new GridLength(25, GridUnitType.Star); //Domicilio
                colThree.Width = new GridLength(25, GridUnitType.Star);
                colFour.Width = new GridLength(25, GridUnitType.Star);
            }
            else
            {
                //Ya se puede trabajar directamente en la segunda columna, opción mucho más rápida
                PanelUno.SetValue(Grid.ColumnSpanProperty, 2);
                PanelDos.Visibility = Visibility.Collapsed;
                colOne.Width = new GridLength(33, GridUnitType.Star); //Nombre y apellido
                colTwo.Width = new GridLength(0, GridUnitType.Star); //Domicilio
                colThree.Width = new GridLength(33, GridUnitType.Star);
                colFour.Width = new GridLength(34, GridUnitType.Star);
            }
            PanelTres.Visibility = Visibility.Visible;
            PanelCuatro.Visibility = Visibility.Visible;
            BaseModal.BtnAceptar.IsEnabled = true;
        }

        /// <summary>
        /// Prepares the dialog and starts the first check. The client row and PerNombre must be
        /// read before CargaCombos and the worker, because both use them.
        /// </summary>
        private void SolicitudDet_Loaded(object sender, RoutedEventArgs e)
        {
            dr = DbCore.getTableNoAsync("vistaClientes", CliId).Rows[0];
            // The DNI is upper-cased in the in-memory row only, so both requests, the appointment
            // and the receipt name all use the upper-case form.
            dr["CliDni"] = dr["CliDni"].ToString().ToUpper();

            PerNombre = DbCore.GetCampoNoAsync("Permisos", "PerNombre", (Guid)dr["CliPerId"]).ToString();

            CargaCombos(DtDocs);

            // The progress panel is shown and the button bar, back title and Aceptar are hidden
            // until ComprobarTramitabilidad_Complete has a reply.
            PanelProgreso.Visibility = Visibility.Visible;

            BaseModal.Botonera.Visibility = Visibility.Hidden;
            BaseModal.TitleVolver.Visibility = Visibility.Hidden;

            BaseModal.BtnAceptar.IsEnabled = false;

            LabelProgreso.Content = "Consultando tramitabilidad con la DGT del permiso " + PerNombre + "...";

            // The AM and C1 check boxes appear only for those permits. Their state is sent as
            // tieneAM and tieneC1.
            if (PerNombre.Equals("AM"))
            {
                CheckBoxTieneAM.Visibility = Visibility.Visible;
                TieneC1AM.Visibility = Visibility.Visible;
            }
            if (PerNombre.Equals("C1"))
            {
                CheckBoxTieneC1.Visibility = Visibility.Visible;
                TieneC1AM.Visibility = Visibility.Visible;
            }
            // The rest of the setup happens in ComprobarTramitabilidad_Complete when the service
            // replies.
            WorkerComprobarTramitabilidad.RunWorkerAsync();
        }

        /// <summary>
        /// Runs only when EsTodoValido passes. It switches to the progress view, fills the request,
        /// inserts a Solicitudes row, then sends the request through the second worker.
        /// </summary>
        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            if (EsTodoValido())
            {
                // Estados panel Cargando a Datos
                PanelProgreso.Visibility = Visibility.Visible;
                // Hiding the panels and both buttons keeps a second click from starting another
                // request while this one is in flight.
                BaseModal.Botonera.Visibility = Visibility.Hidden;
                BaseModal.TitleVolver.Visibility = Visibility.Hidden;
                PanelUno.Visibility = Visibility.Collapsed;
                PanelDos.Visibility = Visibility.Collapsed;
                PanelTres.Visibility = Visibility.Collapsed;
                PanelCuatro.Visibility = Visibility.Collapsed;
                BaseModal.BtnAceptar.Visibility = Visibility.Hidden;
                BaseModal.BtnCancelar.Visibility = Visibility.Hidden;

                LabelProgreso.Content = "Enviando solicitud a la DGT y creando CITA del permiso " + PerNombre + "...";

                // If reading an attached document fails, CargaFormulario closes the dialog via
                // EnError and leaves documentos unset, so the insert and the service call below
                // are skipped.
                CargaFormulario(); //Rellena la clase SolicitudPruebaAptitudRequest con los datos del formulario
                if (SolicitudPruebaAptitudRequest.documentos == null)
                    return;

                // The row is inserted before the service call, so SolId exists when the completion
                // handler deletes it or stores the reply against it.
                SolId = await DbCore.InsertSolicitud(SolicitudPruebaAptitudRequest, CliId, DbCore.UsuIdSeleccionada, ComboSolProfesor.SelectedValue, ComboSolVehiculo.SelectedValue, NecesitaDomicilio, IsPractico);
                NotificarDatosGuardados(1, "Solicitudes");

                WorkerSolicitudPruebaAptitud.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Requests cancellation on both workers before the base handler runs. CancelAsync only
        /// sets the pending flag on each worker.
        /// </summary>
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            WorkerComprobarTramitabilidad.CancelAsync();
            WorkerSolicitudPruebaAptitud.CancelAsync();
            base.Cancelar_Click(sender, e);
        }

        /// <summary>
        /// Async void, started from Loaded without waiting. Every combo after ComboSolTasa.Inicia
        /// starts loading only once that call has finished.
        /// </summary>
        private async void CargaCombos(DataTable dt)
        {
            CargaComboAsync(ComboPais, DbCore.getComboPaisesAUES(false));
            CargaComboAsync(ComboNacionalidad, DbCore.getComboNacionalidadAUES(false));
            CargaComboAsync(ComboTipoViaINE, DbCore.getComboTipoViasAUES(true, true, false));
            CargaComboAsync(ComboSolIdioma, DbCore.getComboIdiomasAUES(true, PerNombre, DbCore.SecProCode));
            await ComboSolTasa.Inicia(true, true);
            CargaComboAsync(ComboTipoDocumento1, DbCore.getTipoDocumentoAUES(true));
            CargaComboAsync(ComboTipoDocumento2, DbCore.getTipoDocumentoAUES(true));
            CargaComboAsync(ComboTipoDocumento3, DbCore.getTipoDocumentoAUES(true));
            CargaComboAsync(ComboTipoDocumento4, DbCore.getTipoDocumentoAUES(true));
            // All four document combos share the same DtDocs table. Their selected values are file
            // paths.
            CargaCombo(ComboDocumento1, dt);
            CargaCombo(ComboDocumento2, dt);
            CargaCombo(ComboDocumento3, dt);
            CargaCombo(ComboDocumento4, dt);
            CargaComboAsync(ComboSolProfesor, DbCore.getComboUsuariosAsync(false, false, true, true));
            // Vehicles are filtered by the client's permit id.
            CargaComboAsync(ComboSolVehiculo, DbCore.getComboVehiculos(null, new List<string> { Fun.ToSql(dr["CliPerId"]) }, Guid.Empty, true));
        }

        #region Comprobaciones

        /// <summary>
        /// Checks the form in a fixed order. The first failure shows a warning and returns false.
        /// Address checks run only when NecesitaDomicilio is true, and teacher and vehicle checks
        /// only when IsPractico is true.
        /// </summary>
        public bool EsTodoValido()
        {
            if (!Fun.EsAlfa(TextBoxSolNombre.Text) && TextBoxSolNombre.IsEnabled)
            {
                EnAviso("Introduzca Nombre.");
                return false;
            }

            // This check ignores IsEnabled, so even a locked name from the service must pass
            // Fun.EsAlfa.
            if (!Fun.EsAlfa(TextBoxSolNombre.Text))
            {
                EnAviso("El nombre introducido no es válido.Por favor, introduzca solo caracteres alfabéticos.");
                return false;
            }

            if (TextBoxSolPrimerApellido.Text.Length == 0)
            {
                EnAviso("Introduzca Apellido 1.");
                return false;
            }

            if (!Fun.EsAlfa(TextBoxSolPrimerApellido.Text) && TextBoxSolPrimerApellido.IsEnabled)
            {
                EnAviso("El primer apellido introducido no es válido.Por favor, introduzca solo caracteres alfabéticos.");
                return false;
            }
            // An empty second surname is allowed.
            if (!Fun.EsAlfa(TextBoxSolSegundoApellido.Text) && TextBoxSolSegundoApellido.Text.Length > 0 && TextBoxSolSegundoApellido.IsEnabled)
            {
                EnAviso("El segundo apellido introducido no es válido.Por favor, introduzca solo caracteres alfabéticos o vacío.");
                return false;
            }

            if (RadioButtonSolMujer.IsChecked == false && RadioButtonSolHombre.IsChecked == false)
            {
                EnAviso("Seleccione un sexo.");
                return false;
            }

            if (ComboPais.SelectedIndex < 0)
            {
                EnAviso("Seleccione un país de nacimiento.");
                return false;
            }

            if (ComboNacionalidad.SelectedIndex < 0)
            {
                EnAviso("Seleccione una nacionalidad.");
                return false;
            }

            // An e-mail is rejected only when it is not empty, fails ValidateEmail and is shorter
            // than 256 characters.
            if (TextBoxSolCorreoElectronico.Text.Length > 0 && !Fun.ValidateEmail(TextBoxSolCorreoElectronico.Text) && TextBoxSolCorreoElectronico.Text.Length < 256)
            {
                EnAviso("Formato del email inválido.");
                return false;
            }

            // A phone number is optional. When given, it must be numeric and exactly nine
            // characters long.
            if (TextBoxSolNumeroTelefono.Text.Length > 0)
            {
                if (!Fun.EsNumero(TextBoxSolNumeroTelefono.Text) || TextBoxSolNumeroTelefono.Text.Length != 9)
                {
                    EnAviso("El número de teléfono debe estar compuesto por nueve dígitos.");
                    return false;
                }
            }

            if (IsPractico)
            {
                if (ComboSolProfesor.SelectedIndex < 0)
                {
                    EnAviso("Seleccione un profesor.");
                    return false;
                }

                if (ComboSolVehiculo.SelectedIndex < 0)
                {
                    EnAviso("Seleccione un vehículo.");
                    return false;
                }
            }
            if (NecesitaDomicilio)
            {
                if (ComboTipoViaINE.SelectedIndex < 0)
                {
                    EnAviso("Introduzca un tipo de vía.");
                    return false;
                }

                if (TextBoxSolNombreVia.Text.Length == 0)
                {
                    EnAviso("Introduzca un nombre de vía.");
                    return false;
                }

                // The street name may have at most 50 characters and must be alphanumeric.
                if (TextBoxSolNombreVia.Text.Length > 50 || !Fun.EsAlfanum(TextBoxSolNombreVia.Text))
                {
                    EnAviso("Longitud máxima de la vía 50 y sólo alfanumérico.");
                    return false;
                }

                if (TextBoxSolNumero.Text.Length == 0)
                {
                    EnAviso("Introduzca un número de vía válido.");
                    return false;
                }
                if (TextBoxSolNumero.Text.Length > 10 || !Fun.EsNumero(TextBoxSolNumero.Text))
                {
                    EnAviso("Longitud máxima del número de vía es 10 y sólo números.");
                    return false;
                }

                // The optional address parts are checked for length and alphanumeric content, even
                // when they are empty.
                if (TextBoxSolKm.Text.Length > 3 || !Fun.EsAlfanum(TextBoxSolKm.Text))
                {
                    EnAviso("Longitud máxima del Km es 3 y sólo alfanumérico.");
                    return false;
                }

                if (TextBoxSolHm.Text.Length > 2 || !Fun.EsAlfanum(TextBoxSolHm.Text))
                {
                    EnAviso("Longitud máxima de Hm es 2 y sólo alfanumérico.");
                    return false;
                }

                if (TextBoxSolBloque.Text.Length > 10 || !Fun.EsAlfanum(TextBoxSolBloque.Text))
                {
                    EnAviso("Longitud máxima del Bloque es 10 y sólo alfanumérico.");
                    return false;
                }

                if (TextBoxSolPortal.Text.Length > 10 || !Fun.EsAlfanum(TextBoxSolPortal.Text))
                {
                    EnAviso("Longitud máxima del Portal es 10 y sólo alfanumérico.");
                    return false;
                }

                if (TextBoxSolPlanta.Text.Length > 10 || !Fun.EsAlfanum(TextBoxSolPlanta.Text))
                {
                    EnAviso("Longitud máxima de la Planta es 10 y sólo alfanumérico.");
                    return false;
                }

                if (TextBoxSolPuerta.Text.Length > 4 || !Fun.EsAlfanum(TextBoxSolPuerta.Text))
                {
                    EnAviso("Longitud máxima de la Puerta es 4 y sólo alfanumérico.");
                    return false;
                }

                if (TextBoxSolEscalera.Text.Length > 2 || !Fun.EsAlfanum(TextBoxSolEscalera.Text))
                {
                    EnAviso("Longitud máxima de la Escalera es 2 y sólo alfanumérico.");
                    return false;
                }

                // The postal code must be exactly five digits, for example "08001".
                if (TextBoxSolCodigoPostal.Text.Length != 5 || !Fun.EsNumero(TextBoxSolCodigoPostal.Text))
                {
                    EnAviso("Introduzca un código postal válido.");
                    return false;
                }

                if (ComboSolMunicipio.SelectedIndex < 0)
                {
                    EnAviso("El campo Municipio es obligatorio.");
                    return false;
                }

                // The town is checked by its text rather than its selection.
                if (ComboSolPoblacion.Text.Length == 0)
                {
                    EnAviso("El campo Población es obligatorio.");
                    return false;
                }

                if (ComboSolProvincia.SelectedIndex < 0)
                {
                    EnAviso("El campo Provincia es obligatorio.");
                    return false;
                }
            }

            if (TextBoxSolTasa.Text.Length == 0)
            {
                EnAviso("Debe introducir un número de tasa.");
                return false;
            }

            // A fee number must be exactly 12 digits.
            if (TextBoxSolTasa.Text.Length != 12 || !Fun.EsNumero(TextBoxSolTasa.Text))
            {
                EnAviso("La tasa introducida tiene un formato incorrecto.");
                return false;
            }

            if (ComboSolIdioma.SelectedIndex < 0)
            {
                EnAviso("Debe seleccionar un idioma.");
                return false;
            }
            if (RadioButtonSolManual.IsChecked == false && RadioButtonSolAutomatico.IsChecked == false)
            {
                EnAviso("Debe seleccionar un tipo de cambio.");
                return false;
            }
            // The first document and its type are required. Documents two to four need a type only
            // when they are selected.
            if (ComboDocumento1.SelectedIndex < 0)
            {
                EnAviso("Debe adjuntar documentación para completar la solicitud.\n\nTipos Documentos: pdf, jpg, jpeg, png\nTamaño Archivo Máximo: 2MB\nNúmero Máximo Archivos: 4");
                return false;
            }
            if (ComboTipoDocumento1.SelectedIndex < 0)
            {
                EnAviso("No se ha seleccionado el tipo de documento.");
                return false;
            }
            if (ComboDocumento2.SelectedIndex >= 0 && ComboTipoDocumento2.SelectedIndex < 0)
            {
                EnAviso("No se ha seleccionado el tipo de documento.");
                return false;
            }
            if (ComboDocumento3.SelectedIndex >= 0 && ComboTipoDocumento3.SelectedIndex < 0)
            {
                EnAviso("No se ha seleccionado el tipo de documento.");
                return false;
            }
            if (ComboDocumento4.SelectedIndex >= 0 && ComboTipoDocumento4.SelectedIndex < 0)
            {
                EnAviso("No se ha seleccionado el tipo de documento.");
                return false;
            }
            // Each selected path must still exist on disk, because CargaFormulario reads the file
            // bytes.
            if (ComboDocumento1.SelectedIndex >= 0 && !File.Exists(ComboDocumento1.SelectedValue.ToString()))
            {
                EnAviso("El fichero " + Path.GetFileName(ComboDocumento1.SelectedValue.ToString()) + " no existe en Documentos");
                return false;
            }
            if (ComboDocumento2.SelectedIndex >= 0 && !File.Exists(ComboDocumento2.SelectedValue.ToString()))
            {
                EnAviso("El fichero " + Path.GetFileName(ComboDocumento2.SelectedValue.ToString()) + " no existe en Documentos");
                return false;
            }
            if (ComboDocumento3.SelectedIndex >= 0 && !File.Exists(ComboDocumento3.SelectedValue.ToString()))
            {
                EnAviso("El fichero " + Path.GetFileName(ComboDocumento3.SelectedValue.ToString()) + " no existe en Documentos");
                return false;
            }
            if (ComboDocumento4.SelectedIndex >= 0 && !File.Exists(ComboDocumento4.SelectedValue.ToString()))
            {
                EnAviso("El fichero " + Path.GetFileName(ComboDocumento4.SelectedValue.ToString()) + " no existe en Documentos");
                return false;
            }

            return true;
        }
        #endregion

        #region Funciones

        /// <summary>
        /// Fills SolicitudPruebaAptitudRequest from the form and the client row. If an attachment
        /// can't be read, it calls EnError and returns before documentos is set. Aceptar_Click
        /// checks documentos for null to stop.
        /// </summary>
        private void CargaFormulario()
        {
            SolicitudPruebaAptitudRequest.identificacion = new identificacion
            {
                doiUsuario = DbCore.doiUsuario,
                codigoSecAutoescuela = SecCodSecAUES
            };
            SolicitudPruebaAptitudRequest.tramitabilidad = new tramitabilidad
            {
                documento = dr["CliDni"].ToString(),
                fechaNacimiento = (System.DateTime)dr["CliFNaci"],
                tipoPermiso = PerNombre
            };
            SolicitudPruebaAptitudRequest.solicitud = new TorleLio.WS.solicitud();
            // Address data is added only when the first reply asked for it, so datosDomicilio
            // stays null otherwise.
            if (NecesitaDomicilio)
            {
                SolicitudPruebaAptitudRequest.solicitud.datosDomicilio = new datosDomicilio
                {
                    tipoViaINE = ComboTipoViaINE.SelectedValue.ToString(),
                    nombreVia = TextBoxSolNombreVia.Text,
                    numero = TextBoxSolNumero.Text,
                    km = TextBoxSolKm.Text,
                    hm = TextBoxSolHm.Text,
                    bloque = TextBoxSolBloque.Text,
                    portal = TextBoxSolPortal.Text,
                    escalera = TextBoxSolEscalera.Text,
                    planta = TextBoxSolPlanta.Text,
                    puerta = TextBoxSolPuerta.Text,
                    codigoPostal = TextBoxSolCodigoPostal.Text,
                    provincia = ComboSolProvincia.SelectedValue.ToString(),
                    municipio = ComboSolMunicipio.SelectedValue.ToString(),
                    poblacion = ComboSolPoblacion.Text.ToString()
                };
            }
            // The personal data comes from the form, which may hold locked values returned by the
            // service.
            SolicitudPruebaAptitudRequest.solicitud.datosPersonales = new datosPersonales
            {
                nombre = TextBoxSolNombre.Text,
                primerApellido = TextBoxSolPrimerApellido.Text,
                segundoApellido = TextBoxSolSegundoApellido.Text,
                sexo = RadioButtonSolMujer.IsChecked == true ? "M" : "H",
                pais = ComboPais.SelectedValue.ToString(),
                nacionalidad = ComboNacionalidad.SelectedValue.ToString(),
                numeroTelefono = TextBoxSolNumeroTelefono.Text,
                correoElectronico = TextBoxSolCorreoElectronico.Text
            };
            if (IsPractico)
            {
                // Practical tests add the teacher's UsuDni and the vehicle's VehMatricula. Manual
                // gearbox is sent as "N", anything else as "7". The IsChecked casts need both AM
                // and C1 check boxes to hold a value.
                SolicitudPruebaAptitudRequest.solicitud.datosSolicitud = new datosSolicitud
                {
                    tasa = TextBoxSolTasa.Text,
                    idioma = ComboSolIdioma.SelectedValue.ToString(),
                    cambioMarchas = RadioButtonSolManual.IsChecked == true ? "N" : "7",
                    tieneC1 = (bool)CheckBoxTieneC1.IsChecked,
                    tieneAM = (bool)CheckBoxTieneAM.IsChecked,
                    profesor = DbCore.GetCampoNoAsync("Usuarios", "UsuDni", (Guid)ComboSolProfesor.SelectedValue).ToString(),
                    vehiculo = DbCore.GetCampoNoAsync("Vehiculos", "VehMatricula", (Guid)ComboSolVehiculo.SelectedValue).ToString(),
                };
            }
            else
            {
                SolicitudPruebaAptitudRequest.solicitud.datosSolicitud = new datosSolicitud
                {
                    tasa = TextBoxSolTasa.Text,
                    idioma = ComboSolIdioma.SelectedValue.ToString(),
                    cambioMarchas = RadioButtonSolManual.IsChecked == true ? "N" : "7",
                    tieneC1 = (bool)CheckBoxTieneC1.IsChecked,
                    tieneAM = (bool)CheckBoxTieneAM.IsChecked
                };
            }
            // The cap flags are both sent as false.
            SolicitudPruebaAptitudRequest.solicitud.cap = new cap
            {
                capOrdinario = false,
                capAcelerado = false
            };
            // Attachments are added in combo order 1 to 4, skipping unselected ones. Each takes
            // its type from the type combo text and its extension without the dot, for example
            // "scan.pdf" gives "pdf".
            List<documento> dFDocumentos = new List<documento>();
            if (ComboDocumento1.SelectedIndex > -1)
            {
                try
                {
                    byte[] bFichero = File.ReadAllBytes(ComboDocumento1.SelectedValue.ToString());
                    FileInfo dFDocumentosInfoFichero = new FileInfo(ComboDocumento1.SelectedValue.ToString());
                    documento dFDocumento = new documento
                    {
                        tipoDocumento = ComboTipoDocumento1.Text.ToString(),
                        nombreArchivo = dFDocumentosInfoFichero.Name,
                        tipoArchivo = dFDocumentosInfoFichero.Extension.Replace(".", ""),
                        contenido = bFichero
                    };
                    dFDocumentos.Add(dFDocumento);
                }
                catch (Exception e)
                {
                    // A read failure closes the dialog through EnError. The return leaves
                    // documentos unset, so nothing is inserted or sent.
                    EnError(e.Message);
                    return;
                }
            }
            if (ComboDocumento2.SelectedIndex > -1)
            {
                try
                {
                    byte[] bFichero = File.ReadAllBytes(ComboDocumento2.SelectedValue.ToString());
                    FileInfo dFDocumentosInfoFichero = new FileInfo(ComboDocumento2.SelectedValue.ToString());
                    documento dFDocumento = new documento
                    {
                        tipoDocumento = ComboTipoDocumento2.Text.ToString(),
                        nombreArchivo = dFDocumentosInfoFichero.Name,
                        tipoArchivo = dFDocumentosInfoFichero.Extension.Replace(".", ""),
                        contenido = bFichero
                    };
                    dFDocumentos.Add(dFDocumento);
                }
                catch (Exception e)
                {
                    EnError(e.Message);
                    return;
                }
            }
            if (ComboDocumento3.SelectedIndex > -1)
            {
                try
                {
                    byte[] bFichero = File.ReadAllBytes(ComboDocumento3.SelectedValue.ToString());
                    FileInfo dFDocumentosInfoFichero = new FileInfo(ComboDocumento3.SelectedValue.ToString());
                    documento dFDocumento = new documento
                    {
                        tipoDocumento = ComboTipoDocumento3.Text.ToString(),
                        nombreArchivo = dFDocumentosInfoFichero.Name,
                        tipoArchivo = dFDocumentosInfoFichero.Extension.Replace(".", ""),
                        contenido = bFichero
                    };
                    dFDocumentos.Add(dFDocumento);
                }
                catch (Exception e)
                {
                    EnError(e.Message);
                    return;
                }
            }

            if (ComboDocumento4.SelectedIndex > -1)
            {
                try
                {
                    byte[] bFichero = File.ReadAllBytes(ComboDocumento4.SelectedValue.ToString());
                    FileInfo dFDocumentosInfoFichero = new FileInfo(ComboDocumento4.SelectedValue.ToString());
                    documento dFDocumento = new documento
                    {
                        tipoDocumento = ComboTipoDocumento4.Text.ToString(),
                        nombreArchivo = dFDocumentosInfoFichero.Name,
                        tipoArchivo = dFDocumentosInfoFichero.Extension.Replace(".", ""),
                        contenido = bFichero
                    };
                    dFDocumentos.Add(dFDocumento);
                }
                catch (Exception e)
                {
                    EnError(e.Message);
                    return;
                }
            }
            SolicitudPruebaAptitudRequest.documentos = dFDocumentos.ToArray();
            // Asks the service for a PDF receipt. SolicitudPruebaAptitud_Complete saves it and
            // hands it back through Respuesta.
            SolicitudPruebaAptitudRequest.generaJustificante = true;
        }

        #endregion

        /// <summary>
        /// The document slots appear one after another. Once a file and a type are both chosen in
        /// one slot, the next pair becomes visible. Nothing hides a slot again.
        /// </summary>
        private void ComboDocumento1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboDocumento1.SelectedIndex > -1 && ComboTipoDocumento1.SelectedIndex > -1)
            {
                ComboDocumento2.Visibility = Visibility.Visible;
                ComboTipoDocumento2.Visibility = Visibility.Visible;
            }
        }

        private void ComboTipoDocumento1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboDocumento1.SelectedIndex > -1 && ComboTipoDocumento1.SelectedIndex > -1)
            {
                ComboDocumento2.Visibility = Visibility.Visible;
                ComboTipoDocumento2.Visibility = Visibility.Visible;
            }
        }

        private void ComboDocumento2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboDocumento2.SelectedIndex > -1 && ComboTipoDocumento2.SelectedIndex > -1)
            {
                ComboDocumento3.Visibility = Visibility.Visible;
                ComboTipoDocumento3.Visibility = Visibility.Visible;
            }
        }

        private void ComboTipoDocumento2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboDocumento2.SelectedIndex > -1 && ComboTipoDocumento2.SelectedIndex > -1)
            {
                ComboDocumento3.Visibility = Visibility.Visible;
                ComboTipoDocumento3.Visibility = Visibility.Visible;
            }
        }

        private void ComboDocumento3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboDocumento3.SelectedIndex > -1 && ComboTipoDocumento3.SelectedIndex > -1)
            {
                ComboDocumento4.Visibility = Visibility.Visible;
                ComboTipoDocumento4.Visibility = Visibility.Visible;
            }
        }

        private void ComboTipoDocumento3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboDocumento3.SelectedIndex > -1 && ComboTipoDocumento3.SelectedIndex > -1)
            {
                ComboDocumento4.Visibility = Visibility.Visible;
                ComboTipoDocumento4.Visibility = Visibility.Visible;
            }
        }

        private void ComboSolTasa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboSolTasa.SelectedIndex > 0)
            {
                TextBoxSolTasa.Text = DbCore.GetCampoNoAsync("Tasas", "TasNumero", (Guid)ComboSolTasa.SelectedValue).ToString();
            }
            else
            {
                TextBoxSolTasa.Text = string.Empty;
            }
        }

        /// <summary>
        /// When the entry whose value is the empty Guid is picked, the combo list is reloaded and
        /// the dropdown reopened. The previous selection, taken from RemovedItems, is restored.
        /// </summary>
        private void ComboTipoViaINE_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboTipoViaINE.SelectedValue != null && ComboTipoViaINE.SelectedValue.ToString().Equals(Guid.Empty.ToString()))
            {
                object TViId = ComboTipoViaINE.SelectedValue;
                if (e.RemovedItems.Count > 0)
                    TViId = ((DataRowView)e.RemovedItems[0])["Value"];
                CargaComboAsync(ComboTipoViaINE, DbCore.getComboTipoViasAUES(true, true, false), (a, b) =>
                {
                    Base.LanzaEnOtroHilo(100, (c, d) =>
                    {
                        ComboTipoViaINE.IsDropDownOpen = true;
                    });
                    ComboTipoViaINE.SelectedValue = TViId;
                }, true);
            }
        }

        #region Código Postal
        /// <summary>
        /// Remembers the postal code on entry, so leaving the box reloads the lookup only when the
        /// text changed.
        /// </summary>
        private void TextBoxSolCodigoPostal_GotFocus(object sender, RoutedEventArgs e)
        {
            CodPosEnEntrada = TextBoxSolCodigoPostal.Text;
        }

        private void TextBoxSolCodigoPostal_LostFocus(object sender, RoutedEventArgs e)
        {
            CargaCodPos(CodPosEnEntrada != TextBoxSolCodigoPostal.Text);
        }

        /// <summary>
        /// Loads province, municipality and town for the typed postal code. The lookup runs only
        /// when the code is at least 1000 and has changed. For example, "999" gives 0 after the
        /// division and is skipped.
        /// </summary>
        private async void CargaCodPos(bool Renovar)
        {
            CodPosEnEntrada = TextBoxSolCodigoPostal.Text;
            int CodPos = Fun.ToInt(TextBoxSolCodigoPostal.Text, 0);
            // Both sides of & are always evaluated. The division tests for values of 1000 or more.
            if (CodPos / 1000 > 0 & Renovar)
            {
                DataTable dt = await DbCore.GetPobMunCodPos(CodPos);
                if (dt.Rows.Count > 0)
                {
                    // dtCodPos is cleared during the reload, so municipality changes made while
                    // reloading do not filter towns with old rows.
                    dtCodPos = null;
                    // Leading zeros lost by the integer parse are restored, for example 8001
                    // becomes "08001", before the province is taken from the first two characters.
                    TextBoxSolCodigoPostal.Text = CodPos.ToString().PadLeft(5, '0');
                    ComboSolProvincia.SelectedValue = TextBoxSolCodigoPostal.Text.Substring(0, 2);
                    CargaCombo(ComboSolMunicipio, await DbCore.getComboMunicipios(TextBoxSolCodigoPostal.Text));
                    ComboSolMunicipio.SelectedValue = dt.Rows[0]["Value"];
                    CargaComboTexto(ComboSolPoblacion, dt, "PobNombre", "Value = '" + dt.Rows[0]["Value"] + "'");
                    ComboSolPoblacion.Text = dt.Rows[0]["PobNombre"].ToString();
                    dtCodPos = dt;
                }
            }
        }

        /// <summary>
        /// The town list follows the chosen municipality only after a postal-code lookup has filled
        /// dtCodPos and a new item was selected.
        /// </summary>
        private void ComboSolMunicipio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dtCodPos != null && e.AddedItems.Count > 0)
            {
                CargaComboTexto(ComboSolPoblacion, dtCodPos, "PobNombre", "Value = '" + ComboSolMunicipio.SelectedValue + "'");
            }
        }
        #endregion
    }
}
