/*
 * Puts the chat-message delete and the email sending behind async calls.
 */
using System;
using System.Data;
using Dal;
using System.Web;
using System.Threading.Tasks;


namespace TorleLio
{
    public partial class dbAccess
    {
        public async Task<bool> delusumenperfChatAsync(Guid idMens, Guid idUsu, Guid idMensOrigen)
        {
            // Returns true when delusumenperfChat reports at least one deleted row.
            return await Task.Run(() => this.delusumenperfChat(idMens, idUsu, idMensOrigen) > 0);
        }

        /// <summary>
        /// Being async void, it returns at its first await and gives the caller no task to await.
        /// </summary>
        public async void EnviarEmail(Guid UsuarioId, string Asunto, string Cuerpo, DataTable Adjuntos)
        {
            await BaseWS.WS.EnviarEmailAsync(UsuarioId, Asunto, Cuerpo, this.SUsIdSeleccionada, Adjuntos);
        }

    }
}
