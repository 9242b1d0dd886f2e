/*
 * Lists the groupings of a profile code and store whose term ReTId has a validity window
 * containing Fecha, ordered by ReAPrfSecGr and ReAOrden. With DepenPrf, terms are inner-joined and
 * only groupings whose ReAPrfSecGr equals RelId pass. Without it, only groupings ordered after
 * ReAPrfSec with Tdefrel = 0 pass.
 */
using System;
using System.Data;
using System.Drawing.Imaging;
using System.Globalization;
using System.Management;
using System.Threading.Tasks;
using System.Drawing.Printing;
using System.IO.Compression;
using Dal;



namespace TorleLio {
    public partial class dbAccess {
        public async Task<DataTable> GetRelacionesProx(Guid RelId, int PTiCode, Guid JptId, DateTime Fecha, Guid ReTId, bool DepenPrf, Guid ReAPrfSec) {
            await Task.Yield();
            return GetRelacionesProxNoAsync(RelId, PTiCode, JptId, Fecha, ReTId, DepenPrf, ReAPrfSec);
        }

        public DataTable GetRelacionesProxNoAsync(Guid RelId, int PTiCode, Guid JptId, DateTime Fecha, Guid ReTId, bool DepenPrf, Guid ReAPrfSec) {
            IDbAccess Acceso = GetAccess(false);

            string sql = "select A.* from RelacionAgrupaciones as A";

            if (DepenPrf) {
                sql = sql + " inner join RelacionesTerminos as T on A.ReAId = T.ReAId";
            }
            else {
                // Here the outer join only attaches terms to groupings that are not their own
                // ReAIdReferencia.
                sql = sql + " left outer join RelacionesTerminos as T on A.ReAId = T.ReAId and A.ReAId<>A.ReAIdReferencia";
            }

            // Fecha is written with the invariant culture, so the literal does not depend on the
            // current culture; a NULL ReAJornada matches any store.
            sql = sql + " where '" + Fecha.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "' between T.ReTRevFecha and T.ReTCadFecha and (A.ReAPTiCode = " + PTiCode.ToString() + " and (ReAJornada is null or ReAJornada = " + sqlFormatter.ToSql(JptId);

            if (DepenPrf) {
                sql = sql + ")) AND T.ReTId = " + sqlFormatter.ToSql(ReTId) + " AND (A.ReAPrfSecGr = " + sqlFormatter.ToSql(RelId) + ")";
            }
            else {
                sql = sql + ")) AND T.ReTId = " + sqlFormatter.ToSql(ReTId) + " AND A.ReAOrden > (SELECT ReAOrden FROM RelacionAgrupaciones WHERE ReAId = " + sqlFormatter.ToSql(ReAPrfSec) + ")";
            }

            if (!DepenPrf) {
                sql = sql + " and Tdefrel=0";
            }

            sql = sql + " order by ReAPrfSecGr, ReAOrden";

            Acceso.AddSql(sql);
            return Acceso.SqlSelectDT();
        }
    }
}
