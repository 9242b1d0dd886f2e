/*
 * Sends one HTML email per instance through SMTP, using the server, sender and footer read from
 * the row of the currently selected section. Iniciar must run first: it builds the MailMessage and
 * SmtpClient that every other member uses, and returns false with a warning when the section's
 * settings are incomplete. Recipients added through the Add overloads pass Valido and go into Bcc,
 * so they do not see each other's addresses. Enviar appends the section footer, converted from RTF
 * to HTML, and sends on a pool thread. It reports errors through alerts instead of throwing.
 * Dispose releases both the message and the client.
 */
namespace VelneMex.Enviar {
    using System;
    using System.Data;
    using System.Net;
    using System.Net.Mail;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    using Controles;
    using static TorleLio.dbAccess;


    //---------------------------------------------------------------------------
    public class EmisorEmail : Base, IEmisor, IDisposable {

        /// <summary>
        /// Created in Iniciar. Titulo, Cuerpo, From, Add, Count and Adjuntar all dereference it, so
        /// using any of them before Iniciar throws NullReferenceException.
        /// </summary>
        MailMessage		mMailMessage;
		SmtpClient		clienteSmtp;

        // Privado
        private bool AutoEnvio = true;
        private readonly bool MailCDO;

        /// <summary>
        /// Raw footer text from SecPieEmail. Pie returns it unchanged, while Enviar converts it
        /// from RTF to HTML before appending it.
        /// </summary>
        private string PieEmail = string.Empty;
        public TiposEnvio TipoEnvio { get { return TiposEnvio.Email; } }

        //---------------------------------------------------------------------------
        public override void Dispose() {
            // Disposing the message also disposes its attachments, which releases files opened by
            // Adjuntar. Setting both fields to null lets a second Dispose pass harmlessly through
            // the null-conditional calls.
            base.Dispose();
			mMailMessage?.Dispose();
			mMailMessage = null;
			clienteSmtp?.Dispose();
			clienteSmtp = null;
        }

        //---------------------------------------------------------------------------
        public async Task<bool> Iniciar(bool AutoEnvio = true) {
            this.AutoEnvio = AutoEnvio;

            mMailMessage				= new MailMessage();
			mMailMessage.BodyEncoding	= System.Text.Encoding.UTF8;
			mMailMessage.HeadersEncoding= System.Text.Encoding.UTF8;
			mMailMessage.IsBodyHtml		= true;

            // Reads the selected section's row. An empty table makes Rows[0] throw, and a null in
            // SecSmtpSSL or SecSmtpCopia makes the bool casts throw, before any alert is shown.
            var dt = await DbCore.getTable("Secciones", DbCore.SecIdSeleccionada);
            DataRow dr = dt.Rows[0];
			string SmtpHost     = dr["SecSmtp"].ToString();
            string SmtpUser     = dr["SecSmtpUser"].ToString();
            string SmtpPass     = dr["SecSmtpPass"].ToString();
            bool   SmtpSSL      = (bool)dr["SecSmtpSSL"];
            bool   SmtpCopia    = (bool)dr["SecSmtpCopia"];
            int    SmtpPort     = Fun.ToInt(dr["SecSmtpPort"], 0);
            PieEmail            = dr["SecPieEmail"].ToString();

			// Any missing value stops setup here with a warning. The SMTP client has not been
			// created yet, so after a false return this instance cannot send.
			if (SmtpHost.Trim() == string.Empty || SmtpPort == 0 || SmtpUser == string.Empty || SmtpPass == string.Empty) {
                await Alertas.Aviso("No ha configurado correctamente el correo saliente" + "\n" + "Configúrelo en Tablas maestras / Secciones");
                return false;
			}

			string fromName = dr["SecDenominacion"].ToString() + " " + dr["SecNombre"].ToString();
			string fromEMail = dr["SecEMail"].ToString();
            // The section address has to pass the same Valido check used for recipients, because
            // it becomes From and, with AutoEnvio, also To.
            if (fromEMail.Trim() == string.Empty || !Valido(fromEMail)) {
                await Alertas.Aviso("Falta o no es correcto el email de la sección" + "\n" + "Configúrelo en Tablas maestras / Secciones");
                return false;
			}

			mMailMessage.From = new MailAddress(fromEMail, fromName);
            // With AutoEnvio the section receives its own copy in To. Count only looks at Bcc, so
            // this copy never counts as a recipient.
            if (AutoEnvio) mMailMessage.To.Add(new MailAddress(fromEMail, fromName));

            //Direccion SMPT y puerto de salida
			clienteSmtp = new SmtpClient(SmtpHost) {
                Port = SmtpPort,
                EnableSsl = SmtpSSL
            };
			// Explicit credentials built from the section's user and password replace the default
			// network credentials.
			if (SmtpUser != string.Empty) {
				clienteSmtp.UseDefaultCredentials	= false;
				clienteSmtp.Credentials				= new NetworkCredential(SmtpUser, SmtpPass);
			} else {
				clienteSmtp.UseDefaultCredentials	= true;
				clienteSmtp.Credentials				= CredentialCache.DefaultNetworkCredentials;
			}
            return true;
        }

        //---------------------------------------------------------------------------
        public string Titulo {
            get { return mMailMessage.Subject; }
            set { mMailMessage.Subject = value; }
        }

        //---------------------------------------------------------------------------
        public string Cuerpo {
            get { return mMailMessage.Body; }
            set { mMailMessage.Body = value; }
        }

        //---------------------------------------------------------------------------
        public string Pie { get { return PieEmail; } }

        //---------------------------------------------------------------------------
        public MailAddress From {
            get { return mMailMessage.From; }
            set { mMailMessage.From = value; }
        }

        //---------------------------------------------------------------------------
        public int Add(string Destinatarios) {
            int Total = 0;
            foreach (string step in Destinatarios.Split(';'))
                if (Add(step.Trim(), "")) Total++;
            return Total;
        }

        //---------------------------------------------------------------------------
        public bool Add(string Destinatario, string Nombre) {
            // Invalid addresses are dropped without a message; the caller sees this only as false
            // or as a lower total from the other overloads.
            if (!Valido(Destinatario)) return false;
            mMailMessage.Bcc.Add(new MailAddress(Destinatario, Nombre));
            return true;
        }

        //---------------------------------------------------------------------------
        public int Add(DataTable dt, string CampoDestinatario, string CampoNombre) {
            int Total = 0;
            foreach (DataRow dr in dt.Rows) {
                string Destinatario = Fun.DBToString(dr[CampoDestinatario]);
                string Nombre = Fun.DBToString(dr[CampoNombre]);
                if (Add(Destinatario, Nombre)) Total++;
            }
            return Total;
        }

        public int Count { get { return mMailMessage.Bcc.Count; } }

        //---------------------------------------------------------------------------
        public void Adjuntar(string Fichero) {
            // The Attachment constructor opens the file, so a missing path throws here rather than
            // in Enviar.
            mMailMessage.Attachments.Add(new Attachment(Fichero));
        }

        //---------------------------------------------------------------------------
        public async Task<bool> Enviar() {
            // With no Bcc recipients nothing is sent, even when AutoEnvio put the sender in To.
            if (Count == 0) { Alertas.Toast("No hay destinatario/s", ToastTipos.Info); return false; }

            return await Task.Run(async () => {
                // Leer el pie del EMail desde la sección del usuario conectado y añadirsela al body del Email
                try {
                    // Body is changed in place, so each call to Enviar appends one more footer
                    // after a <br>.
                    mMailMessage.Body +=  "<br>" + RtfToHtml.ConvertRtfToHtml(PieEmail);
                    if (!MailCDO)
                        clienteSmtp.Send(mMailMessage);
                } catch (Exception ex) {
					string Error=string.Empty;
					// Walks the InnerException chain so the alert shows every message, outermost
					// first, one per line.
					for (Exception step=ex; step!=null; step=step.InnerException)
						Error+=step.Message + Environment.NewLine;
                    await Alertas.Aviso(Error);
                    return false;
                }
                

                // The success toast is handed to LanzaEnOtroHilo with 100 instead of being raised
                // directly from the pool thread.
                LanzaEnOtroHilo(100, (a, b) => Alertas.Toast("Email enviado correctamente", ToastTipos.Info));

                return true;
            });
        }


        //---------------------------------------------------------------------------
        public bool Valido(string Destinatario) {
            // Requires at least one match, and that removing every match leaves nothing. Any text
            // outside a match, such as a trailing space or a display name, therefore rejects the
            // whole string. An empty string fails IsMatch, and null makes Regex throw
            // ArgumentNullException.
            string patronEMail = @"\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*";
            return Regex.IsMatch(Destinatario, patronEMail)
                   &&
                   Regex.Replace(Destinatario, patronEMail, string.Empty).Length == 0;
        }
    }
}
