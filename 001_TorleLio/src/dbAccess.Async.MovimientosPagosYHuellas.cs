/*
 * Wraps synchronous database reads and writes in Task.Run so callers can await them, and builds
 * the SQL text from catalog fragments fetched by SqlTextCatalog.ResolveString plus values rendered
 * by sqlFormatter. Each query method gets a fresh access object from CreateDbAccess(false), adds
 * text with AddSql, fills placeholders with FormatSql where needed, and then runs it as a select
 * or a non-query. Most methods pass a caught exception to ExcepcionesDespachador.Despacha and then
 * throw a new exception with an empty message. AllocatePaymentsAsync spreads an amount over the
 * open negative entries of a movement through SetPago, and records any surplus through
 * SetMovimiento.
 */
namespace TorleLio
{
  #region Using Directives

  using System;
  using System.Data;
  using System.Globalization;
  using System.Threading.Tasks;

  #endregion Using Directives

  public partial class dbAccess
  {
    /// <summary>
    /// FetchTableTwoAsync
    /// </summary>
    /// <returns></returns>
    public async Task<DataTable> FetchTableTwoAsync()
    {
      // Runs the synchronous FetchTableTwo on the thread pool. ConfigureAwait(true) resumes on the
      // captured context, so a caller on a UI thread continues there.
      try
      {
        return await Task.Run(() => {
          return this.FetchTableTwo();
        }).ConfigureAwait(true);
      }
      catch (Exception e)
      {
        // The original exception is handed to the dispatcher, and the caller gets only a new
        // exception with an empty message, so details are available only through Despacha.
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }

    /// <summary>
    /// FetchTablePlainAsync
    /// </summary>
    /// <returns></returns>
    public async Task<DataTable> FetchTablePlainAsync()
    {
      try
      {
        return await Task.Run(() => {
          return this.FetchTablePlain();
        }).ConfigureAwait(true);
      }
      catch (Exception e)
      {
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }

    /// <summary>
    /// FetchTableSimpleAsync
    /// </summary>
    /// <returns></returns>
    public async Task<DataTable> FetchTableSimpleAsync()
    {
      try
      {
        return await Task.Run(() => {
          return this.FetchTableSimple();
        }).ConfigureAwait(true);
      }
      catch (Exception e)
      {
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }

    /// <summary>
    /// SelectMovementsAsync
    /// </summary>
    /// <param name="pFecha"></param>
    /// <param name="pFiltro1"></param>
    /// <param name="pFiltro2"></param>
    /// <returns></returns>
    public async Task<DataTable> SelectMovementsAsync(DateTime pFecha, object pFiltro1, object pFiltro2)
    {
      try
      {
        return await Task.Run(() => {
          Dal.IDbAccess sql = this.CreateDbAccess(false);
          sql.AddSql(SqlTextCatalog.ResolveString(-486809775));
          sql.AddSql(SqlTextCatalog.ResolveString(-486809783));
          // The date is appended after its fragment in sqlFormatter's SQL form, so the query has
          // no placeholders and needs no FormatSql call.
          sql.AddSql(SqlTextCatalog.ResolveString(-486809830) + this.sqlFormatter.ToSql(pFecha));
          sql.AddSql(SqlTextCatalog.ResolveString(-486809807) + this.sqlFormatter.ToSql(pFiltro1));
          // The second filter clause is added only when pFiltro2 is neither null nor DBNull.Value,
          // so passing either one drops that condition.
          if (pFiltro2 != DBNull.Value && pFiltro2 != null)
          {
            sql.AddSql(SqlTextCatalog.ResolveString(-486809813) + this.sqlFormatter.ToSql(pFiltro2));
          }
          // These closing fragments are added on both paths, after any optional filter.
          sql.AddSql(SqlTextCatalog.ResolveString(-486813475));
          sql.AddSql(SqlTextCatalog.ResolveString(-486813464));
          sql.AddSql(SqlTextCatalog.ResolveString(-486813529));
          return sql.SqlSelectDT();
        }).ConfigureAwait(true);
      }
      catch (Exception e)
      {
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }

    /// <summary>
    /// SelectByDateRangeAsync
    /// </summary>
    /// <param name="pFiltro"></param>
    /// <param name="pFechaDesde"></param>
    /// <param name="pFechaHasta"></param>
    /// <returns></returns>
    public async Task<DataTable> SelectByDateRangeAsync(object pFiltro, DateTime pFechaDesde, DateTime pFechaHasta)
    {
      try
      {
        return await Task.Run(() => {
          Dal.IDbAccess sql = this.CreateDbAccess(false);
          // The two branches start with different leading fragments, and only the filtered one
          // fills a placeholder through FormatSql.
          if (pFiltro != DBNull.Value && pFiltro != null)
          {
            // Both dates use the same catalog format string with the invariant culture, so the SQL
            // text does not depend on the thread's current culture.
            string qc = SqlTextCatalog.ResolveString(-486867292) +
                        pFechaDesde.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) +
                        SqlTextCatalog.ResolveString(-486810757) +
                        pFechaHasta.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) +
                        SqlTextCatalog.ResolveString(-486814447);
            sql.AddSql(qc);
            sql.FormatSql(this.sqlFormatter.ToSql(pFiltro));
          }
          else
          {
            string qc = SqlTextCatalog.ResolveString(-486866998) +
                        pFechaDesde.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) +
                        SqlTextCatalog.ResolveString(-486810757) +
                        pFechaHasta.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) +
                        SqlTextCatalog.ResolveString(-486814447);
            sql.AddSql(qc);
          }
          return sql.SqlSelectDT();
        }).ConfigureAwait(true);
      }
      catch (Exception e)
      {
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }

    /// <summary>
    /// AllocatePaymentsAsync
    /// </summary>
    /// <param name="pIdDestino"></param>
    /// <param name="pIdMovimiento"></param>
    /// <param name="pMonto"></param>
    /// <param name="pIdPadre"></param>
    /// <param name="pIdCuenta"></param>
    /// <param name="pConcepto"></param>
    /// <param name="pFecha"></param>
    /// <returns></returns>
    public async Task<string> AllocatePaymentsAsync(Guid pIdDestino, Guid pIdMovimiento, decimal pMonto, Guid pIdPadre, Guid pIdCuenta, string pConcepto, DateTime pFecha)
    {
      try
      {
        return await Task.Run(() => {
          // ldm_saldo is the part of pMonto not yet allocated, with negative row values added to
          // it as they are consumed.
          decimal ldm_saldo;
          Dal.IDbAccess sql = this.CreateDbAccess(false);
          sql.AddSql(SqlTextCatalog.ResolveString(-486923796));
          sql.AddSql(SqlTextCatalog.ResolveString(-486923870));
          sql.AddSql(SqlTextCatalog.ResolveString(-486923938));
          if (pIdDestino == Guid.Empty)
          {
            sql.AddSql(SqlTextCatalog.ResolveString(-486834927));
          }
          else
          {
            sql.AddSql(SqlTextCatalog.ResolveString(-486924004));
          }
          sql.AddSql(SqlTextCatalog.ResolveString(-486923980));
          // The movement id fills the first placeholder and the destination id the second. The
          // fragment chosen above depends on whether pIdDestino is Guid.Empty.
          sql.FormatSql(this.sqlFormatter.ToSql(pIdMovimiento), this.sqlFormatter.ToSql(pIdDestino));
          DataTable tbl = sql.SqlSelectDT();

          // The first pass only simulates the allocation: it adds every negative value, filtered
          // by parent when pIdPadre is set, to see what would remain.
          ldm_saldo = pMonto;
          foreach (DataRow row in tbl.Rows)
          {
            decimal ldm_valor = (decimal)row[SqlTextCatalog.ResolveString(-486923985)];
            if (ldm_valor < decimal.Zero)
            {
              if (pIdPadre == Guid.Empty || pIdPadre == (Guid)row[SqlTextCatalog.ResolveString(-486804969)])
              {
                ldm_saldo += ldm_valor;
              }
            }
          }
          // With a specific parent, an amount larger than that parent's open entries is refused by
          // returning a catalog string, before any payment is written.
          if (pIdPadre != Guid.Empty && ldm_saldo > decimal.Zero)
          {
            return SqlTextCatalog.ResolveString(-486923557);
          }

          // The second pass writes the payments. For pMonto 100 and rows -60 and -70, the first
          // row leaves a balance of 40 and pays 60; the second leaves -30.
          ldm_saldo = pMonto;
          foreach (DataRow row in tbl.Rows)
          {
            decimal ldm_valor = (decimal)row[SqlTextCatalog.ResolveString(-486923985)];
            if (ldm_valor < decimal.Zero)
            {
              if (pIdPadre == Guid.Empty || pIdPadre == (Guid)row[SqlTextCatalog.ResolveString(-486804969)])
              {
                ldm_saldo += ldm_valor;
                if (ldm_saldo <= decimal.Zero)
                {
                  // This trims the last row to the unallocated part: -70 minus -30 gives -40, so
                  // only 40 is paid against it.
                  ldm_valor -= ldm_saldo;
                }
                // Values are negative here, so multiplying by MinusOne passes a positive amount to
                // SetPago.
                this.SetPago((Guid)row[SqlTextCatalog.ResolveString(-486808743)], pIdCuenta, pConcepto, ldm_valor * decimal.MinusOne, pFecha);
                if (ldm_saldo <= decimal.Zero)
                {
                  // Returning as soon as the balance reaches zero or below leaves the remaining
                  // rows untouched.
                  return string.Empty;
                }
              }
            }
          }

          // This is reached only when the loops left a balance. SetMovimiento returns a new
          // destination id that receives that leftover.
          pIdDestino = this.SetMovimiento(pIdMovimiento);
          // Two catalog concept values are replaced by a third before the surplus payment is
          // written, and a further catalog substring is then removed from the concept.
          if (pConcepto == SqlTextCatalog.ResolveString(-486858144) || pConcepto == SqlTextCatalog.ResolveString(-486923641))
          {
            pConcepto = SqlTextCatalog.ResolveString(-486923597);
          }
          this.SetPago(pIdDestino, pIdCuenta, pConcepto.Replace(SqlTextCatalog.ResolveString(-486923609), string.Empty), ldm_saldo, pFecha);
          return string.Empty;
        }).ConfigureAwait(true);
      }
      catch (Exception e)
      {
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }

    /// <summary>
    /// DeleteHuellaAsync
    /// </summary>
    /// <param name="pIdHuella"></param>
    /// <returns></returns>
    public async Task<int> DeleteHuellaAsync(Guid pIdHuella)
    {
      try
      {
        var result = await Task.Run(() => {
          var sql = this.CreateDbAccess(false);
          // The id is rendered by sqlFormatter straight into the statement. The task returns
          // SqlExecNonQuery's result for the delete.
          string qc = "DELETE FROM huellas WHERE id=" + this.sqlFormatter.ToSql(pIdHuella);
          sql.AddSql(qc);
          return sql.SqlExecNonQuery();
        });
        return result;
      }
      catch (Exception e)
      {
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }

    /// <summary>
    /// getBusquedaClientesNoAsync
    /// </summary>
    /// <returns></returns>
    public async Task<System.Data.DataTable> getBusquedaClientesNoAsync()
    {
      // clienteEnEdicion.idCliente is read when the task runs, not when the method is called. This
      // method has no catch, so its exceptions reach the caller without going through the
      // dispatcher.
      var result = await Task.Run(() => {
        return this.GetBusquedaClientesNoAsync(clienteEnEdicion.idCliente);
      });
      return result;
    }

    /// <summary>
    /// getTableTrasladosAsync
    /// </summary>
    /// <param name="pIdHuella"></param>
    /// <returns></returns>
    public async Task<System.Data.DataTable> getTableTrasladosAsync(Guid pIdHuella)
    {
      try
      {
        return await Task.Run(() => {
          this.CreateDbAccess(false);
          // The rows come from getTableTrasladosNoAsync, which receives the fingerprint id
          // unchanged.
          return this.getTableTrasladosNoAsync(pIdHuella);
        }).ConfigureAwait(true);
      }
      catch (Exception e)
      {
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }

    /// <summary>
    /// GetCachedTableAsync
    /// </summary>
    /// <param name="pId"></param>
    /// <returns></returns>
    public async Task<DataTable> GetCachedTableAsync(Guid pId)
    {
      try
      {
        return await Task.Run(() => {
          Dal.IDbAccess sql = this.CreateDbAccess(false);
          sql.AddSql(SqlTextCatalog.ResolveString(-486869919));
          sql.AddSql(SqlTextCatalog.ResolveString(-486869968));
          sql.AddSql(SqlTextCatalog.ResolveString(-486869514));
          sql.AddSql(SqlTextCatalog.ResolveString(-486869613));
          sql.AddSql(SqlTextCatalog.ResolveString(-486869695));
          sql.AddSql(SqlTextCatalog.ResolveString(-486813529));
          // The single id fills the placeholder in the six fragments added above.
          sql.FormatSql(this.sqlFormatter.ToSql(pId));
          // SqlSelectDTCache is used here instead of SqlSelectDT, and the result is given a
          // catalog table name before it is returned.
          DataTable tbl = sql.SqlSelectDTCache();
          tbl.TableName = SqlTextCatalog.ResolveString(-486869633);
          return tbl;
        }).ConfigureAwait(true);
      }
      catch (Exception e)
      {
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }

    /// <summary>
    /// GetAuxTableAsync
    /// </summary>
    /// <param name="pNombre"></param>
    /// <returns></returns>
    public async Task<DataTable> GetAuxTableAsync(string pNombre)
    {
      try
      {
        return await Task.Run(() => {
          Dal.IDbAccess sql = this.CreateDbAccess(false);
          sql.AddSql(SqlTextCatalog.ResolveString(-486916793));
          sql.AddSql(SqlTextCatalog.ResolveString(-486916857));
          sql.AddSql(SqlTextCatalog.ResolveString(-486916823));
          sql.AddSql(SqlTextCatalog.ResolveString(-486916412));
          // BBDDAux fills the first placeholder and the name the second. Single quotes in pNombre
          // are doubled for the SQL literal, and a null name passes through as null.
          sql.FormatSql(this.BBDDAux, pNombre?.Replace("'", "''"));
          return sql.SqlSelectDT();
        }).ConfigureAwait(true);
      }
      catch (Exception e)
      {
        ExcepcionesDespachador.Despacha(e);
        throw new Exception(string.Empty);
      }
    }
  }
}
