/*
 * Runs database reads for schedules, client relations, checksum tables and user permissions off
 * the calling thread, and records a client's checksum for saving. Each async method wraps a
 * synchronous counterpart in Task.Run. Any exception goes to ExcepcionesDespachador.Despacha and
 * is replaced by one with an empty message. GetPermisosAsync merges the permission catalog, cached
 * under one key, with the user's own permission rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        public void SolicitaGuardadoCliente(Guid clienteId, TiposAccion ta = TiposAccion.SinDefinir)
        {
            // Returns without touching the database when EsSuper or ModoInvisible is set, when
            // BBDD is empty, or when no access object can be created.
            if (EsSuper || ModoInvisible) { return; }
            if (BBDD == string.Empty) { return; }
            IDbAccess ia = CreaDbAccess(false);
            if (ia == null) { return; }
            object checksum = ia.SqlOneField("SELECT CheckSum FROM " + BBDDAux + ".dbo.tblClientes WHERE (ID = " + sqlFormatter.ToSql(clienteId) + ")");
            ia.AddParam("@ClienteId", clienteId);
            // The @ClienteId parameter serves both branches. A null checksum lookup leads to an
            // insert; otherwise SqlUpdate gets a Cliente clause holding the checksum.
            if (checksum == null) { ia.SqlInsert(BBDDAux + ".dbo.ClientesAPA"); }
            else { ia.SqlUpdate(BBDDAux + ".dbo.ClientesAPA", "Cliente =" + sqlFormatter.ToSql(checksum)); }
        }

        #region Horarios
        #region HorariosConsultaTabla
        public async Task<DataTable> HorariosAsync(List<Guid> feRamas, DateTime fechaIni, DateTime fechaFin)
        {
            try
            {
                return await Task<DataTable>.Run(() => HorariosNoAsync(feRamas, fechaIni, fechaFin)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                // The original exception is not attached, so its details reach only the
                // dispatcher.
                throw new Exception(string.Empty);
            }
        }
        #endregion
        #endregion

        public async Task<DataTable> GetRelacionClientes_EnClienteAsync(Guid feClienteId)
        {
            try
            {
                return await Task<DataTable>.Run(() => GetRelacionClientes_EnClienteNoAsync(feClienteId)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> getDataTableChecksumTablaAsync(string table, string id, string clienteId)
        {
            try
            {
                return await Task<DataTable>.Run(() => getDataTableChecksumTablaNoAsync(table, id, clienteId)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> GetPermisosAsync(Guid usuarioId)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    Dal.IDbAccess ia = CreaDbAccess(false);
                    // A cached table is copied before use, and a freshly read one is cached as a
                    // copy, so the key and column changes below never alter the cached catalog.
                    DataTable dt = ia.GetCacheDataTable("GetPermisos");
                    if (dt == null)
                    {
                        dt = await new TuAutoescuelaReader(this).Permisos();
                        ia.AddCacheDataTable("GetPermisos", dt.Copy(), false);
                    }
                    else
                    {
                        dt = dt.Copy();
                    }

                    // Keying the catalog on its first column lets Rows.Find match user rows by
                    // their UsuarioPermisoId.
                    dt.PrimaryKey = new DataColumn[] { dt.Columns[0] };
                    DtCampoSoloUnaLinea(dt, "UsuarioId", 1);
                    ia.AddSql("SELECT ID,UsuarioId,UsuarioPermisoId,Valor,NivelPermiso,dtblUsuariosPermisos.CheckSum FROM dtblUsuariosPermisos INNER JOIN tblusuariospermisos on (dtblUsuariosPermisos.UsuarioPermisoId=tblUsuariosPermisos.ID) WHERE (UsuarioId = {0})");
                    ia.FormatSql(sqlFormatter.ToSql(usuarioId));
                    DataTable dtU = ia.SqlSelectDT();
                    dtU.TableName = "dtblUsuariosPermisos";

                    // The result starts as the user's rows, then gains one tbl-prefixed column per
                    // catalog column to carry the catalog values.
                    DataTable fdtFinal = dtU.Copy();

                    foreach (DataColumn dc in dt.Columns)
                    {
                        fdtFinal.Columns.Add(new DataColumn("tbl" + dc.ColumnName, dc.DataType));
                    }


                    // Each permission must appear at most once for this user, or setting this key
                    // throws. The key lets the second loop look up catalog IDs.
                    dtU.PrimaryKey = new DataColumn[] { dtU.Columns["USuarioPermisoId"] };
                    foreach (DataRow dru in dtU.Rows)
                    {
                        DataRow fdr;

                        DataRow dr = dt.Rows.Find(dru["USuarioPermisoId"]);
                        // A match always exists because fdtFinal is a copy of dtU. User rows whose
                        // permission is missing from the catalog are removed.
                        fdr = fdtFinal.Select("ID='" + dru["ID"]?.ToString() + "'")[0];
                        if (dr != null)
                        {
                            foreach (DataColumn dc in dt.Columns)
                            {
                                fdr["tbl" + dc.ColumnName] = dr[dc];
                            }
                            continue;
                        }
                        fdtFinal.Rows.Remove(fdr);

                    }

                    // Catalog entries the user lacks get a new row with a fresh ID and CheckSum
                    // false. Example: catalog A, B, C and user rows for A and D give A filled from
                    // the catalog, new rows for B and C, and D dropped.
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (dtU.Rows.Find(dr["ID"]) != null)
                        {
                            continue;
                        }

                        DataRow fdr = fdtFinal.NewRow();
                        foreach (DataColumn dc in dt.Columns)
                        {
                            fdr["tbl" + dc.ColumnName] = dr[dc];
                        }

                        fdr["ID"] = Guid.NewGuid();
                        fdr["UsuarioId"] = usuarioId;
                        fdr["USuarioPermisoId"] = dr["ID"];
                        fdr["CheckSum"] = false;

                        fdtFinal.Rows.Add(fdr);
                    }

                    return fdtFinal;
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }
    }
}
