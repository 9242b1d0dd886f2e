/*
 * Collects mobile numbers with their names and sends them as one SMS batch through WS.SendSMS,
 * tagged with the selected database, user and section. Iniciar creates the two parallel lists that
 * Add fills in step, so it must run before any Add or Count. Enviar reports the outcome through
 * toasts and alerts and returns a bool instead of throwing, and Adjuntar refuses attachments.
 */
using System.Data;
using System.Threading.Tasks;

namespace VelneMex.Enviar {
    using System;
    using System.Collections.Generic;

    using static TorleLio.BaseWS;
    using static TorleLio.dbAccess;
    using Controles;
    using TorleLio;

    //---------------------------------------------------------------------------
    public class EmisorSms : Base, IEmisor, IDisposable {
        /// <summary>
        /// Passed to SendSMS as the title argument. It starts empty, whereas Cuerpo stays null
        /// until it is set.
        /// </summary>
        public string Titulo { get; set; } = string.Empty;

        // Privado
        //---------------------------------------------------------------------------
        private List<string> Nombres, Destinatarios;
        public TiposEnvio TipoEnvio { get { return TiposEnvio.SMS; } }

        //---------------------------------------------------------------------------
        public override void Dispose() { base.Dispose(); }

        public async Task<bool> Iniciar(bool AutoEnvio = true) {
            // Nombres and Destinatarios grow together, so index i in one list matches index i in
            // the other. Calling Iniciar again discards any earlier recipients.
            Nombres = new List<string>(); Destinatarios = new List<string>();
            return true;
        }
        public string Cuerpo { get; set; }

        //---------------------------------------------------------------------------
        public int Add(string Destinatarios) {
            int Total = 0;
            foreach (string step in Destinatarios.Split(';'))
                if (Add(step.Trim(), "")) Total++;
            return Total;
        }

        //---------------------------------------------------------------------------
        public bool Add(string Destinatario, string Nombre) {
            // Only values accepted by Fun.EsMovil are stored, and the name is stored at the same
            // position as its number.
            if (!Valido(Destinatario)) return false;

            Nombres.Add(Nombre); Destinatarios.Add(Destinatario);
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

        public int Count { get { return Destinatarios.Count; } }

        //---------------------------------------------------------------------------
        public void Adjuntar(string Fichero) {
            // No permitido
            throw new NotSupportedException();
        }

        //---------------------------------------------------------------------------
        public async Task<bool> Enviar() {
            // An empty batch is refused with an informational toast before any service call.
            if (Count == 0) { Alertas.Toast("No hay destinatario/s", ToastTipos.Info); return false; }

            // Declared outside Task.Run so the lambda can both assign the service result and test
            // it afterwards.
            string MsgError = string.Empty;
            return await Task.Run(async () => {
                // A non-empty returned string is treated as an error message from the service, and
                // an empty one as success.
                try { MsgError = WS.SendSMS(DbCore.BBDD, Cuerpo, Titulo, Nombres.ToArray(), Destinatarios.ToArray(), DbCore.UsuIdSeleccionada, DbCore.SecIdSeleccionada, true); } 
                catch (Exception ex) {
                    string Msg = ex.Message;
                    // When the exception text holds [msg] after position 0, only the part after
                    // the marker is shown, with each | turned into a line break. For example,
                    // "x[msg]a|b" shows a and b on two lines. A marker at position 0 falls through
                    // to the full chain below.
                    if (Msg.IndexOf("[msg]") > 0) {
                        string Msg2 = Msg.Substring(Msg.IndexOf("[msg]") + 5);
                        await Alertas.Aviso(Msg2.Replace("|", Environment.NewLine));
                        return false;
                    }

                    MsgError = string.Empty;
                    for (Exception step = ex ; step != null ; step = step.InnerException)
                        MsgError += step.Message + Environment.NewLine;

                    await Alertas.Aviso(MsgError);
                    return false;                    
                }

                // Errors reported by the service appear as a warning toast rather than a blocking
                // alert, and the method still returns false.
                if (MsgError != string.Empty) {
                    LanzaEnOtroHilo(1000, (a, b) => Alertas.Toast(MsgError, ToastTipos.Warning));
                    return false;
                }
                LanzaEnOtroHilo(1000, (a, b) => Alertas.Toast("SMS enviado correctamente", ToastTipos.Info));

                return true;
            });
        }


        //---------------------------------------------------------------------------
        public bool Valido(string Destinatario) {
            return Fun.EsMovil(Destinatario);
        }
    
    }

}
