/*
 * Opens a WhatsApp Web chat for a single mobile number with the body prefilled, using ModalWeb,
 * rather than sending anything itself. Iniciar creates the recipient lists, Add keeps values that
 * pass Fun.EsMovil, and Enviar refuses zero or several recipients. A true result only means the
 * chat URL was built and handed off to be opened.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web;

namespace VelneMex.Enviar {
    using static TorleLio.BaseWS;
    using static TorleLio.dbAccess;
    using Controles;
    using System;

    //---------------------------------------------------------------------------
    public class EmisorWhatsApp : Base, IEmisor, IDisposable {
        public string Titulo { get; set; } = string.Empty;

        // Privado
        //---------------------------------------------------------------------------
        private List<string> Nombres;
        private List<string> Destinatarios;
        public TiposEnvio TipoEnvio { get { return TiposEnvio.WhatsApp; } }

        //---------------------------------------------------------------------------
        public override void Dispose() {
            base.Dispose();
        }

        //---------------------------------------------------------------------------
        public async Task<bool> Iniciar(bool AutoEnvio = true) {
            // Both lists stay the same length, and Enviar reads only the first destination.
            Nombres = new List<string>();
            Destinatarios = new List<string>();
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
            if (!Valido(Destinatario)) return false;
            Nombres.Add(Nombre);
            Destinatarios.Add(Destinatario);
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
            if (Count == 0) { Alertas.Toast("No hay destinatario/s", ToastTipos.Info); return false; }
            // A second valid number blocks the send entirely instead of opening several chats.
            if (Count > 1) { Alertas.Toast("El destinatario debe ser único", ToastTipos.Info); return false; }

            return await Task.Run(() => {
                string UrlWhatstApp = "https://web.whatsapp.com/send?phone=";
                string Destinatario = Destinatarios.ToArray()[0];
                // Checked again even though Add already filtered. A failure here returns false
                // without any alert.
                if (Fun.EsMovil(Destinatario)) {
                    // A number n that does not start with 34 becomes 34n, while one that already
                    // starts with 34 is left as is.
                    if (!Destinatario.StartsWith("34")) Destinatario = "34" + Destinatario;
                    UrlWhatstApp += Destinatario;
                } else
                    return false;

                // Cuerpo must be set before Enviar because its Length is read. UrlEncode turns
                // spaces into + and escapes & so the text cannot break the query; for example, "a
                // b&c" becomes "a+b%26c".
                if (Cuerpo.Length > 0)
                    UrlWhatstApp += "&text=" + HttpUtility.UrlEncode(Cuerpo);
                // The modal is opened through LanzaEnOtroHilo with 100 instead of directly from
                // the pool thread.
                LanzaEnOtroHilo(100, (a, b) => ModalWeb.Abre("WhatstApp", UrlWhatstApp, ""));

                return true;
            });
        }


        //---------------------------------------------------------------------------
        public bool Valido(string Destinatario) {
            return Fun.EsMovil(Destinatario);
        }

    }
}
