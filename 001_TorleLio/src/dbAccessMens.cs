/*
 * Deletes a message's rows from two link tables and returns how many rows were removed in total.
 */
using System;
using Dal;
using System.Web;

namespace TorleLio
{
    public partial class dbAccess
    {

        public int delusumenperfChat(Guid idMens, Guid idUsu, Guid idMensOrigen)
        {
            IDbAccess bd = this.CreateDbAccess(false);
            // This first delete matches on MensajesId only, so it removes that message's rows for
            // every user.
            int filas = bd.SqlDelete("uniTablaMensagesUsuarios", ("uniTablaMensagesUsuarios.MensajesId="+this.sqlFormatter.ToSql(idMens)));
            // The second delete needs all three ids to match: message, user and origin message.
            bd.AddSql("delete uniTablaMensperfMensajesUsuarios where MensajesId=@MensajesId and MensajesUsuariosId=@MensajesUsuariosId and MensajesIdOrigenId=@MensajesIdOrigenId");
            bd.FormatSql(this.sqlFormatter.ToSql(idMens), this.sqlFormatter.ToSql(idUsu), this.sqlFormatter.ToSql(idMensOrigen));
            bd.AddParam("@MensajesId", idMens);
            bd.AddParam("@MensajesUsuariosId", idUsu);
            bd.AddParam("@MensajesIdOrigenId", idMensOrigen);
            // The result adds both counts, e.g. 2 rows from the first delete and 1 from the second
            // gives 3.
            filas += bd.SqlExecNonQuery();
            return filas;
        }

    }
}
