/*
 * Loads the main chat's message rows for one date and finds two chat ids, marks messages as
 * received for the selected user, and runs the fixed-table hash check as a task.
 * getChatPrincipalAsync runs three queries on one connection inside Task.Run and packs their
 * results into getChatPrincipalRespuesta. PonerTodosLeidos walks the returned rows and inserts a
 * receipt row only for messages with no receipt yet. The async methods pass any error to
 * ExcepcionesDespachador and then throw a new exception with an empty message.
 */
using System;
using System.Data;
using System.Linq;
using Dal;
using System.Web;
using System.Threading.Tasks;
using System.Security;
using System.Security.Cryptography;
using System.IO.Compression;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region  Chat


        public partial class getChatPrincipalRespuesta
        {
            /// <summary>
            /// los mensajes del chat
            /// </summary>
            public DataTable dt;
            /// <summary>
            /// Chat id from the newest flagged message sent by user 0, or 0 when the lookup gives
            /// no int.
            /// </summary>
            public int ChatComun;
            /// <summary>
            /// Same lookup for the selected user instead of user 0.
            /// </summary>
            public int ChatUsuario;
        }

        /// <summary>
        /// ChatId is not used as a filter: it becomes the row limit of "select top", so passing 50
        /// returns at most the 50 newest rows.
        /// </summary>
        public async Task<getChatPrincipalRespuesta> getChatPrincipalAsync(int ChatId)
        {
            try
            {
                // One timestamp is taken so that all three queries use the same instant.
                DateTime now = Ahora.Now;
                return await Task.Run(() =>
                {
                    IDbAccess bd = this.CreateDbAccess(false);
                    bd.AddSql("select top " + ChatId.ToString() + " Mensajes.MensajesId,isnull(u1.usuariosNombre,'')usNombre,m.MensajesUsuariosPara,isnull(u2.usuariosNombre,'')usNombrePara,m.MensajesUsuariosEnviado,m.ChatPrincipalUsuariosMens Tipo, m.MensajesRuta,m.MensajesFecha,m.MensajesAllDaySN,m.MensajesRecibidoSN,m.MensajesFechaInicio, m.MensajesFechaFin ,m.MensajesSugerirFecha,m.MensajesSugerirFechaInicio, m.MensajesSugerirFechaFin,m.MensajesTitulo,m.MensajesComentario from ((uniTablaMensajes m left join Mensajes on m.MensajesId=Mensajes.MensajesId ) left join Usuarios u1 on u1.usuariosId=m.MensajesUsuariosEnviado )left join Usuarios u2 on u2.usuariosId=m.MensajesUsuariosPara ");
                    // The date is yesterday's, formatted with the current culture's short pattern
                    // and matched as text against ChatPrincipalUsuariosMens.
                    bd.AddSql("where m.ChatPrincipalUsuariosMens='" + now.AddDays(-1).ToString("d") + "' order by m.MensajesFecha desc");
                    DataTable dt = bd.SqlSelectDT();

                    // When a SqlOneField lookup returns no value, the field keeps the int
                    // default. With "d" the time is dropped, so AddSeconds(1) only moves the
                    // date at 23:59:59, e.g. to the next day.
                    getChatPrincipalRespuesta respuesta = new getChatPrincipalRespuesta()
                    {
                        dt = dt,
                        ChatComun = (bd.SqlOneField( "select top 1 ChatIdComun from uniTablaMensajes left join Mensajes on uniTablaMensajes.MensajesId=Mensajes.MensajesId where MensajesFechaInicio <='" + now.AddSeconds(1).ToString("d") + "' and isnull(Mensajes.MensajesAvisarSN,0)=1 and uniTablaMensajes.MensajesUsuariosEnviado=0 order by uniTablaMensajes.MensajesFecha desc") as int?) ?? default(int),
                        ChatUsuario = (bd.SqlOneField( "select top 1 ChatIdUsuarios from uniTablaMensajes left join Mensajes on uniTablaMensajes.MensajesId=Mensajes.MensajesId where uniTablaMensajes.MensajesUsuariosEnviado="+ this.sqlFormatter.ToSql(this.UsuIdSeleccionada)+ " and MensajesFechaInicio <='" + now.AddSeconds(1).ToString("d") + "' and isnull(Mensajes.MensajesAvisarSN,0)=1 order by uniTablaMensajes.MensajesFecha desc") as int?) ?? default(int)
                    };
                    return respuesta;
                });
            }
            catch (Exception ex)
            {
                // The original exception goes only to the dispatcher; the caller sees a new
                // exception with an empty message.
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }
        #endregion

        #region verMensajesLeidos

        /// <summary>
        /// Uses one connection for every row, so each row's lookups and insert run in order on the
        /// same IDbAccess.
        /// </summary>
        public void PonerTodosLeidos(DataTable dt)
        {
            IDbAccess bd = this.CreateDbAccess(false);
            foreach (DataRow fila in dt.Rows)
            {
                // Rows whose MensajesId reads as Guid.Empty are skipped and get no receipt.
                if (this.sqlFormatter.GuidorEmpty(fila["MensajesId"]) == Guid.Empty)
                    continue;
                // The check is by MensajesId alone, so a receipt row for that message written by
                // any user makes the loop skip it.
                if (this.GetRowNoAsync("uniTablaMensajesUsuariosRecibidos", (Guid)fila["MensajesId"], "MensajesId") != null)
                    continue;
                bd.AddParam("@UsuId", this.UsuIdSeleccionada);
                // Counts the selected user's roles that are linked to function 15; the count is
                // taken again for every row that is inserted.
                int funcionesasignadas = (int)bd.SqlOneField("select count(*) from uniTablaRolesFunciones where FuncionesId=15 and RolesId in (select RolesId from MembersAspNetUsers where Id=@UsuId)");
                bd.AddParam("MensajesId", fila["MensajesId"]);
                bd.AddParam("MensajesUsuariosRecibidos", this.UsuIdSeleccionada);
                bd.AddParam("MensajesUsuariosFechaRecibidos", Ahora.Now);
                // The flag is true when the count is at least one, e.g. a count of 2 stores true
                // and 0 stores false.
                bd.AddParam("MensajesUsuariosRecibidosSN", funcionesasignadas > 0);
                bd.SqlInsert("uniTablaMensajesUsuariosRecibidos");
            }
        }
        #endregion

        #region tablasNet
        public enum TiposEnvio
        {
            Api,
            Email,
            SMS,
            WhatsApp,
            Diario
        }
        #endregion

        /// <summary>
        /// Runs the synchronous ComprobarHashTablasFijas on a worker thread and returns its result,
        /// with the same error handling as the other async methods.
        /// </summary>
        async Task<bool> ComprobarHashTablasFijasAsync(string Licuri, bool SoloComprobar)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return this.ComprobarHashTablasFijas(Licuri, SoloComprobar);
                });
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }
    }
}
