using System;
using Dal;
using System.Web;

namespace TorleLio
{
    public partial class dbAccess
    {

        /// <summary>
        /// Deletes every user link of idMens, then the profile link matching all three ids. Returns
        /// the rows removed by both statements together.
        /// </summary>
        public int delusumenperfChat(Guid idMens, Guid idUsu, Guid idMensOrigen)
        {
            IDbAccess bd = this.CreateDbAccess(false);
            int filas = bd.SqlDelete("uniTablaMensajesUsuarios", ("uniTablaMensajesUsuarios.MensajesId="+this.sqlFormatter.ToSql(idMens)));
            bd.AddSql("delete uniTablaMensperfMensajesUsuarios where MensajesId={0} and MensajesUsuariosId={1} and MensajesIdOrigenId={2}");
            bd.FormatSql(new DefPar(idMens), new DefPar(idUsu), new DefPar(idMensOrigen));
            filas += bd.SqlExecNonQuery();
            return filas;
        }

    }
}
