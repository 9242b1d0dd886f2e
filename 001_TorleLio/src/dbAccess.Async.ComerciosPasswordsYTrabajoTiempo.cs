/*
 * Part of dbAccess that offers Task-returning wrappers, which run synchronous data-access methods
 * on the thread pool, plus several synchronous query and update helpers. Each helper creates its
 * own IDbAccess through CreateDbAccess(false). It builds the statement from SqlTextCatalog
 * fragments and values formatted by sqlFormatter, then runs a select, a single-value read or an
 * update. No command state is shared between calls, so the helpers can be called in any order.
 * Every wrapper except GetComerciosAgrupadosAsync hands failures to
 * ExcepcionesDespachador.Despacha, either from a catch block or from a ContinueWith continuation
 * that receives the finished task.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Transactions;
using System.Windows;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>
        /// Runs GetTiposComercio on the thread pool. Any failure is passed to Despacha, and the
        /// caller then gets a new Exception with an empty message instead of the original one.
        /// </summary>
        public async Task<DataTable> GetTiposComercioAsync()
        {
            try
            {
                return await Task.Run(() => GetTiposComercio());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Has the same shape as GetTiposComercioAsync. The int is whatever SetDelComandosMonedero
        /// returns for the given command id.
        /// </summary>
        public async Task<int> SetDelComandosMonederoAsync(Guid IdComando)
        {
            try
            {
                return await Task.Run(() => SetDelComandosMonedero(IdComando));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataSet> GetPartes_ClientesAsync(object IdCliente)
        {
            try
            {
                return await Task.Run(() => GetPartes_Clientes(IdCliente));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Runs GetRelacionesProxNoAsync on the thread pool. The continuation always runs, whether
        /// the task succeeds or fails. A null result shows a "SIN Datos" message box and returns
        /// null. A faulted task shows the inner exception, and then t.Result throws an
        /// AggregateException. That fault surfaces at the await and lands in the catch block, which
        /// dispatches it, shows a second box and returns null.
        /// </summary>
        public async Task<DataTable> GetRelacionesProxAsync(Guid gIdCliente, int p1, Guid idGrupoSelCombo, DateTime Fecha, Guid idEmpleado, bool cambiaGrupo, Guid IdSistemaPadre)
        {
            try
            {
                return await Task.Run(() => GetRelacionesProxNoAsync(gIdCliente, p1, idGrupoSelCombo, Fecha, idEmpleado, cambiaGrupo, IdSistemaPadre)).ContinueWith(t =>
               {
                   if (t.Exception == null)
                   {
                       if (t.Result == null)
                           System.Windows.MessageBox.Show("ERROR:GetRelacionesProxNoAsync - SIN Datos -", "Sorry");
                   }
                   else
                   {
                       System.Windows.MessageBox.Show("ERROR:GetRelacionesProxNoAsync" + t.Exception.InnerException, "Sorry");
                   }
                   return t.Result;
               });

            }
            catch (Exception ex)
            {

                ExcepcionesDespachador.Despacha(ex);
                System.Windows.MessageBox.Show("ERROR:GetRelacionesProxNoAsync - " + ex.InnerException, "Sorry");
                return null;
            }

        }

        public async Task<DataTable> GetComerciosAgrupadosAsync(List<Guid> IdsComercios)
        {
            return await Task.Run(() => GetComerciosAgrupados(IdsComercios));
        }

        /// <summary>
        /// Builds one ids string from the list. Concatena appends each formatted Guid to ids by
        /// ref, using a catalog separator, so a list of three ids gives three formatted values
        /// joined by that separator. With an empty list nothing is appended. The result table is
        /// given a fixed catalog name before it is returned.
        /// </summary>
        private DataTable GetComerciosAgrupados(List<Guid> IdsComercios)
        {
            IDbAccess db = CreateDbAccess(false);
            string ids = string.Empty;
            foreach (Guid id in IdsComercios)
            {
                sqlFormatter.Concatena(ref ids, sqlFormatter.ToSql((object)id), SqlTextCatalog.ResolveString(-486817253), true, string.Empty);
            }
            db.AddSql(SqlTextCatalog.ResolveString(-486886421));
            db.AddSql(SqlTextCatalog.ResolveString(-486815653));
            // The joined id list is placed between two catalog fragments.
            db.AddSql(SqlTextCatalog.ResolveString(-486886487) + ids + SqlTextCatalog.ResolveString(-486819453));
            db.AddSql(SqlTextCatalog.ResolveString(-486816103));
            DataTable tabla = db.SqlSelectDTCache();
            tabla.TableName = SqlTextCatalog.ResolveString(-486814271);
            return tabla;
        }

        /// <summary>
        /// Despacha receives the completed task whatever its outcome, and the continuation then
        /// returns t.Result.
        /// </summary>
        public async Task<string> GetPasswordSistemaAsync(string nombre_sistema, Guid IdSistema)
        {
            return await Task.Run(() => GetPasswordSistema(nombre_sistema, IdSistema)).ContinueWith(t =>
            {
                ExcepcionesDespachador.Despacha(t);
                return t.Result;
            }); ;
        }

        /// <summary>
        /// Reads a single field for the given name and system id. A null read returns null to the
        /// caller. A DBNull read triggers the branch that computes and stores a value. Any other
        /// value is returned as its string form.
        /// </summary>
        private string GetPasswordSistema(string nombre_sistema, Guid IdSistema)
        {
            IDbAccess db = CreateDbAccess(false);
            object valor = db.SqlOneField(SqlTextCatalog.ResolveString(-486919869) + BBDDAux + SqlTextCatalog.ResolveString(-486919816) + sqlFormatter.ToSql(nombre_sistema) + SqlTextCatalog.ResolveString(-486919934) + sqlFormatter.ToSql((object)IdSistema));
            if (valor == null)
            {
                return null;
            }
            if (valor == DBNull.Value)
            {
                // Reads a second field as byte[] for the same name and id and hashes it with
                // DbBase.GetMD5. The hash is then written back through a parameterised update. The
                // update is keyed on IdSistema only, while both reads also filter on
                // nombre_sistema.
                valor = DbBase.GetMD5((byte[])db.SqlOneField(SqlTextCatalog.ResolveString(-486919878) + BBDDAux + SqlTextCatalog.ResolveString(-486919816) + sqlFormatter.ToSql(nombre_sistema) + SqlTextCatalog.ResolveString(-486919934) + sqlFormatter.ToSql((object)IdSistema)));
                db.AddParam(SqlTextCatalog.ResolveString(-486919467), valor);
                db.SqlUpdate(BBDDAux + SqlTextCatalog.ResolveString(-486921682), SqlTextCatalog.ResolveString(-486919481) + sqlFormatter.ToSql((object)IdSistema));
            }
            return valor.ToString();
        }

        public async Task<int> GetReClTTiempoAsync(Guid idTarea)
        {
            return await Task.Run(() => GetReClTTiempoNoAsync(idTarea)).ContinueWith(t =>
          {
              ExcepcionesDespachador.Despacha(t);
              return t.Result;
          });
        }

        public async Task<int> Set_TrabajoTiempoAsync(DataTable tabla)
        {
            return await Task.Run(() => Set_TrabajoTiemporNoAsync(tabla)).ContinueWith(t =>
            {
                ExcepcionesDespachador.Despacha(t);
                return t.Result;
            });
        }

        /// <summary>
        /// Updates one record per qualifying row and sums the row counts that SqlUpdate reports.
        /// Example: three rows, one with an empty Guid key and two that each update one record,
        /// give a total of 2.
        /// </summary>
        private int Set_TrabajoTiemporNoAsync(DataTable tabla)
        {
            IDbAccess db = CreateDbAccess(false);
            int total = 0;
            foreach (DataRow fila in tabla.Rows)
            {
                // Skips rows whose key column is DBNull or Guid.Empty. The cast throws if the
                // column holds a value that is not a Guid.
                if (fila[SqlTextCatalog.ResolveString(-486897445)] != DBNull.Value && (Guid)fila[SqlTextCatalog.ResolveString(-486897445)] != Guid.Empty)
                {
                    db.AddParam(SqlTextCatalog.ResolveString(-486897445), fila[SqlTextCatalog.ResolveString(-486897445)]);
                    db.AddParam(SqlTextCatalog.ResolveString(-486897468), fila[SqlTextCatalog.ResolveString(-486897468)]);
                    // The third parameter takes its value from a different column than its own
                    // parameter name.
                    db.AddParam(SqlTextCatalog.ResolveString(-486897413), fila[SqlTextCatalog.ResolveString(-486804969)]);
                    // The update target is chosen by a separate column of the row, formatted with
                    // sqlFormatter.
                    total += db.SqlUpdate(SqlTextCatalog.ResolveString(-486837579), SqlTextCatalog.ResolveString(-486897436) + sqlFormatter.ToSql(fila[SqlTextCatalog.ResolveString(-486897513)]));
                }
            }
            return total;
        }

        internal DataTable LoadDetailTable(Guid id)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddSql(SqlTextCatalog.ResolveString(-486880363));
            db.AddSql(SqlTextCatalog.ResolveString(-486880390));
            db.AddSql(SqlTextCatalog.ResolveString(-486880478));
            db.AddSql(SqlTextCatalog.ResolveString(-486880028));
            db.AddSql(SqlTextCatalog.ResolveString(-486880166));
            db.AddSql(SqlTextCatalog.ResolveString(-486880256));
            db.AddSql(SqlTextCatalog.ResolveString(-486879782));
            db.AddSql(SqlTextCatalog.ResolveString(-486879761));
            db.AddSql(SqlTextCatalog.ResolveString(-486879918));
            db.AddSql(SqlTextCatalog.ResolveString(-486879895));
            db.AddSql(SqlTextCatalog.ResolveString(-486868429));
            db.AddSql(SqlTextCatalog.ResolveString(-486879950));
            db.AddSql(SqlTextCatalog.ResolveString(-486879514));
            db.AddSql(SqlTextCatalog.ResolveString(-486879588));
            // Fills the single format slot in the assembled statement with the formatted id.
            db.FormatSql(new object[] { sqlFormatter.ToSql((object)id) });
            DataTable tabla = db.SqlSelectDT();
            tabla.TableName = SqlTextCatalog.ResolveString(-486879564);
            return tabla;
        }

        internal DataTable LoadFilteredTable(bool includeAll, int index)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddSql(SqlTextCatalog.ResolveString(-486882575));
            db.AddSql(SqlTextCatalog.ResolveString(-486882806));
            // includeAll selects which of two catalog fragments finishes this clause.
            db.AddSql(SqlTextCatalog.ResolveString(-486882756) + (includeAll ? SqlTextCatalog.ResolveString(-486824912) : SqlTextCatalog.ResolveString(-486824952)));
            // A negative index leaves out the extra clause, so no index filter is appended.
            if (index >= 0)
            {
                db.AddSql(SqlTextCatalog.ResolveString(-486871549) + index.ToString());
            }
            DataTable tabla = db.SqlSelectDT();
            tabla.TableName = SqlTextCatalog.ResolveString(-486808984);
            return tabla;
        }

        internal DateTime GetLookupDate(Guid id1, Guid id2)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddSql(SqlTextCatalog.ResolveString(-486919559));
            db.AddSql(SqlTextCatalog.ResolveString(-486808774));
            db.AddSql(SqlTextCatalog.ResolveString(-486919243));
            // The two formatted ids fill the format slots in order, id1 first.
            db.FormatSql(new object[] { sqlFormatter.ToSql((object)id1), sqlFormatter.ToSql((object)id2) });
            object valor = db.SqlOneField();
            // A null or DBNull result falls through to the return of SqlDateTime.MinValue, which
            // callers receive instead of an exception.
            if (!sqlFormatter.IsNull(valor))
            {
                return (DateTime)valor;
            }
            return System.Data.SqlTypes.SqlDateTime.MinValue.Value;
        }
    }
}
