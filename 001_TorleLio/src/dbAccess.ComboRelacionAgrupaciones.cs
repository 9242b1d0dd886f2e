/*
 * Builds a value/display table for a combo of groupings. Rows with JptDMs = 0 are filtered by the
 * Activo and DepenPrf flags. They are united with rows where JptDMs = 1, which are limited to
 * those linked to RelId through RelacionesTerminos when RelId is not empty.
 */
using System;
using System.Data;
using Dal;
using System.Threading.Tasks;
using System.Linq;

namespace TorleLio {
    public partial class dbAccess {
        public async Task<DataTable> GetComboRelacionAgrupaciones(bool Activo, bool DepenPrf, Guid RelId) {
            await Task.Yield();
            IDbAccess Acceso = GetAccess(false);
            Acceso.AddSql("select A.JptId as Value,A.JptNombre as Display from ProvsTiendasRelacAgrupac AS A");
            Acceso.AddSql("where A.Activo = {0} AND A.DepenPrf = {1} AND A.JptDMs = 0");

            string sql;

            if (RelId != Guid.Empty)
                sql = " union select DISTINCT A.JptId as Value,A.JptNombre as Display from ProvsTiendasRelacAgrupac AS A"
                + " inner join RelacionesTerminos AS T ON T.JptId = A.JptId"
                + " where A.JptDMs = 1 and T.RelId = " + sqlFormatter.ToSql(RelId);
            else
                sql = " union select A.JptId as Value,A.JptNombre as Display from ProvsTiendasRelacAgrupac AS A where A.JptDMs = 1";
            Acceso.AddSql(sql);
            // Only {0} and {1} are placeholders here; RelId is already written as literal SQL into
            // the union text, so it is not passed to FormatSql.
            Acceso.FormatSql(sqlFormatter.ToSql(Activo), sqlFormatter.ToSql(DepenPrf));
            return Acceso.SqlSelectDT();
        }
    }
}
