/*
 * Queries and writes data for a signed-in session and returns the results asynchronously. Each
 * public method runs its blocking work inside Task.Run. Most build SQL text from fragments fetched
 * by numeric key from SqlTextCatalog and pass it to a Dal.IDbAccess from CreateDbAccess, which
 * turns it into a DataTable. The other two call static web-service helpers: one validates a user
 * and loads their options, the other stores a photo record. Several methods catch failures, pass
 * them to ExcepcionesDespachador.Despacha, and then throw a new exception with an empty message.
 */
using Dal;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace TorleLio
{
    /// <summary>
    /// Clase que recoge los accesos a la base de datos
    /// </summary>
    public partial class dbAccess
    {
        /// <summary>
        /// Permite acceder a los servicios Web Service
        /// </summary>
        public async Task<WS.AccesoSuperRespuesta> acceder(string inRut,
                                                           string inToken)
        {
            // Because the lambda's exception only appears at the await, this try also catches
            // failures from inside the background task, not just from starting it.
            try
            {
                return await Task.Run(() =>
                {
                    // The response is created before validation because both validators write into
                    // its AccesoAutenticacion through out, so even a rejected caller gets back
                    // whatever status the last check left there.
                    WS.AccesoSuperRespuesta outAcceso = new WS.AccesoSuperRespuesta();

                    //Comprobamos si es administrador
                    if (!(LicenciasPropias.ValidaAdministrador(inRut, inToken, out outAcceso.AccesoAutenticacion) ||
                        //Comprobamos si puede acceder con super
                        WsSegUsuario.ValidarValeSUPER(inRut, inToken, out outAcceso.AccesoAutenticacion)))
                    {
                        // Both checks failed, so the caller gets the validator's status and
                        // OpcionesSistema is never filled. The || short-circuits: an administrator
                        // never reaches ValidarValeSUPER.
                        return outAcceso;
                    }

                    // Whichever check passed, its out value is overwritten here by the permission
                    // lookup's result, and OpcionesSistema is filled through the ref argument.
                    outAcceso.AccesoAutenticacion = WsSegUsuario.ObtenerPermisosSuper(inRut, inToken, ref outAcceso.OpcionesSistema);

                    return outAcceso;
                });
            }
            catch (Exception ex)
            {
                // Despacha receives the original exception and the caller then gets a new one with
                // an empty message, so callers see neither the type nor the message of the real
                // failure.
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene las relaciones de grupos teórico, destreza y circulación del identificador indicado
        /// </summary>
        public Task<System.Data.DataTable> obtenerIdGrupoAUESPEQDestreza(Guid inId)
        {
            // There is no try/catch here, so a failure reaches the caller through the returned
            // task without going through ExcepcionesDespachador.
            return Task.Run(() =>
            {
                Dal.IDbAccess bd = CreateDbAccess(false);
                bd.AddSql(SqlTextCatalog.ResolveString(-486810168));
                bd.AddSql(SqlTextCatalog.ResolveString(-486878552));
                // The id is turned into SQL text by sqlFormatter.GuidToSql and concatenated into
                // the query rather than bound as a parameter.
                bd.AddSql(SqlTextCatalog.ResolveString(-486878650) + sqlFormatter.GuidToSql(inId));
                // The three relation constants are joined with this separator between the two
                // fragments. For example, constants T, D and C give opening fragment + T + sep + D
                // + sep + C + closing fragment.
                string separador = SqlTextCatalog.ResolveString(-486822808);
                bd.AddSql(SqlTextCatalog.ResolveString(-486878594) +
                          sqlFormatter.ToSql(ConstanteRelacionGruposAUESTeorico) +
                          separador +
                          sqlFormatter.ToSql(ConstanteRelacionGruposAUESDestreza) +
                          separador +
                          sqlFormatter.ToSql(ConstanteRelacionGruposAUESCirculacion) +
                          SqlTextCatalog.ResolveString(-486819453));
                // Fragments are appended in call order, so this last one always closes the query
                // text built above.
                bd.AddSql(SqlTextCatalog.ResolveString(-486871965));
                return bd.SqlSelectDT();
            });
        }

        /// <summary>
        /// Obtiene todas los borradores
        /// </summary>
        public async Task<System.Data.DataTable> ObtenerDestrezaPendiente(bool inCircula,
                                                                           bool inTeorica,
                                                                           int inTop)
        {
            try
            {
                return await Task.Run(() =>
                {
                    Dal.IDbAccess bd = CreateDbAccess(false);
                    // The two flags are independent: each adds its own fragment, so passing both
                    // adds both fragments in this order, and passing neither adds none.
                    bd.AddSql(SqlTextCatalog.ResolveString(-486892529));
                    if (inCircula)
                    {
                        bd.AddSql(SqlTextCatalog.ResolveString(-486892089));
                    }
                    if (inTeorica)
                    {
                        bd.AddSql(SqlTextCatalog.ResolveString(-486892116));
                    }
                    bd.AddSql(SqlTextCatalog.ResolveString(-486892209));
                    bd.AddSql(SqlTextCatalog.ResolveString(-486892185));
                    bd.AddSql(SqlTextCatalog.ResolveString(-486893479));
                    bd.AddSql(SqlTextCatalog.ResolveString(-486893467));
                    bd.AddSql(SqlTextCatalog.ResolveString(-486893103));
                    bd.AddSql(SqlTextCatalog.ResolveString(-486893158));
                    bd.AddSql(SqlTextCatalog.ResolveString(-486893150));
                    // A negative inTop adds no limit fragment, while zero still adds one. For
                    // example, 50 appends the fragment followed by "50", and -1 skips it.
                    if (inTop >= 0)
                    {
                        bd.AddSql(SqlTextCatalog.ResolveString(-486892229) + inTop.ToString());
                    }
                    bd.AddSql(SqlTextCatalog.ResolveString(-486891822));
                    bd.AddSql(SqlTextCatalog.ResolveString(-486891875));
                    // FormatSql fills placeholders in the accumulated text with SecIdSeleccionada
                    // and then UsuIdSeleccionada. The order of this array must match the
                    // placeholder positions in the fragments.
                    bd.FormatSql(new object[] { sqlFormatter.ToSql(SecIdSeleccionada),
                                                sqlFormatter.ToSql(UsuIdSeleccionada) });
                    // This method uses SqlSelectDTCache, while the other queries in this class
                    // call SqlSelectDT.
                    return bd.SqlSelectDTCache();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene el grupo circulación que le corresponde al aspirante
        /// </summary>
        public async Task<System.Data.DataTable> obtenerGrupoCirculacion(Guid inGuid)
        {
            try
            {
                return await Task.Run(() =>
                {
                    Dal.IDbAccess bd = CreateDbAccess(false);
                    // The builder's SQL is used together with a bound @AspiranteId parameter
                    // holding the same guid, so the generated text must reference that exact
                    // parameter name.
                    bd.AddSql(RelacionarGruposCirculacion.ObtenerGrupoCirculacion(inGuid));
                    bd.AddParam("@AspiranteId", inGuid);
                    return bd.SqlSelectDT();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Guarda un fichero coincidente con su grupo
        /// </summary>
        public async Task<int> guardarFoto(Guid inId,
                                           string inIdGrupo,
                                           string inNombreFichero,
                                           byte[] inFoto,
                                           byte[] inMiniatura,
                                           byte[] inMacro,
                                           int inTamanyoMax,
                                           int inTamanoMin,
                                           int inAncho,
                                           int inAlto,
                                           string inTipoArchivo,
                                           DateTime inFechaFoto,
                                           Guid inIdFoto,
                                           bool inModError)
        {
            try
            {
                // The lambda captures this variable, and it stays 0 unless the insert below runs,
                // so callers can tell a skipped save from a completed one.
                int outResultado = 0;

                await Task.Run(() =>
                {
                    // The save is skipped silently, returning 0 with no error, when the id is
                    // empty, when the photo is null or zero-length, or when a record with the same
                    // file name already exists. A repeated file name therefore never creates a
                    // second row.
                    if (inId != Guid.Empty &&
                        inFoto != null &&
                        inFoto.LongLength > 0 &&
                        WsSegAutImagenes.ConsultarSegAutImagenesPorFicheroBOD(inNombreFichero) == null)
                    {
                        // The id is passed as a string, the recording user is always
                        // WsSegUsuario.RutUsuarioSistema, and secidBandeja is fixed for every
                        // photo saved here.
                        WsSegAutImagenes.InsertarSegAutImagenesBOD(inId.ToString(),
                                                                   inIdGrupo,
                                                                   inNombreFichero,
                                                                   inFoto,
                                                                   inMiniatura,
                                                                   inMacro,
                                                                   inTamanyoMax,
                                                                   inTamanoMin,
                                                                   inAncho,
                                                                   inAlto,
                                                                   inTipoArchivo,
                                                                   inFechaFoto,
                                                                   inIdFoto,
                                                                   WsSegUsuario.RutUsuarioSistema,
                                                                   inModError,
                                                                   secidBandeja: 28722394);

                        // This is reached only if InsertarSegAutImagenesBOD returns without
                        // throwing. Any exception goes to the catch below instead of returning 0.
                        outResultado = 1;
                    }
                });

                return outResultado;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene una consulta filtrada por un rango de fechas
        /// </summary>
        public Task<System.Data.DataTable> ObtenerConsultaPorFechas(bool inPorInicio,
                                                                     bool inPorFin,
                                                                     DateTime inDesde,
                                                                     DateTime inHasta,
                                                                     bool inIncluirInicio,
                                                                     bool inIncluirFin,
                                                                     object inFiltro)
        {
            return Task.Run<System.Data.DataTable>(() =>
            {
                // The connection is created before the flag check, so even the early return below
                // has already called CreateDbAccess.
                Dal.IDbAccess bd = CreateDbAccess(false);
                if (!inPorInicio && !inPorFin)
                {
                    // With neither date column selected, the task's result is null rather than an
                    // empty table, and callers must check for it.
                    return null;
                }

                // Both dates use the same catalog format with the invariant culture, so the SQL
                // text does not change with the thread's regional settings.
                string formato = SqlTextCatalog.ResolveString(-486824852);
                string desde = inDesde.ToString(formato, CultureInfo.InvariantCulture);
                string hasta = inHasta.ToString(formato, CultureInfo.InvariantCulture);
                // Exclusion fragments are added only when at least one end is excluded. For
                // example, inIncluirInicio=true and inIncluirFin=false add only the fragment for
                // the excluded end.
                bool ambosExtremos = inIncluirInicio && inIncluirFin;
                // Only DBNull.Value disables the filter. A plain null is not DBNull.Value, so it
                // still adds the filter fragments with sqlFormatter.ToSql(null).
                bool conFiltro = inFiltro != DBNull.Value;
                string sql = string.Empty;

                if (inPorInicio)
                {
                    // The start-date block uses its own opening fragment, with the same in-between
                    // and closing fragments as the end-date block.
                    sql += SqlTextCatalog.ResolveString(-486861093) + desde +
                           SqlTextCatalog.ResolveString(-486810757) + hasta +
                           SqlTextCatalog.ResolveString(-486814447);
                    if (!ambosExtremos)
                    {
                        if (!inIncluirFin)
                        {
                            sql += SqlTextCatalog.ResolveString(-486860876);
                        }
                        if (!inIncluirInicio)
                        {
                            sql += SqlTextCatalog.ResolveString(-486860974);
                        }
                    }
                    if (conFiltro)
                    {
                        // The same formatted filter value is written twice, into two separate
                        // fragments, and this repeats in the end-date block.
                        sql += SqlTextCatalog.ResolveString(-486860983) + sqlFormatter.ToSql(inFiltro);
                        sql += SqlTextCatalog.ResolveString(-486860931) + sqlFormatter.ToSql(inFiltro) +
                               SqlTextCatalog.ResolveString(-486814078);
                    }
                }

                if (inPorInicio && inPorFin)
                {
                    // A joining fragment goes between the two blocks only when both are present,
                    // so a single block stands alone.
                    sql += SqlTextCatalog.ResolveString(-486840122);
                }

                if (inPorFin)
                {
                    // Mirrors the start-date block with its own opening and exclusion fragments,
                    // reusing the same date strings and filter fragments.
                    sql += SqlTextCatalog.ResolveString(-486840079) + desde +
                           SqlTextCatalog.ResolveString(-486810757) + hasta +
                           SqlTextCatalog.ResolveString(-486814447);
                    if (!ambosExtremos)
                    {
                        if (!inIncluirFin)
                        {
                            sql += SqlTextCatalog.ResolveString(-486839983);
                        }
                        if (!inIncluirInicio)
                        {
                            sql += SqlTextCatalog.ResolveString(-486839985);
                        }
                    }
                    if (conFiltro)
                    {
                        sql += SqlTextCatalog.ResolveString(-486860983) + sqlFormatter.ToSql(inFiltro);
                        sql += SqlTextCatalog.ResolveString(-486860931) + sqlFormatter.ToSql(inFiltro) +
                               SqlTextCatalog.ResolveString(-486814078);
                    }
                }

                // This closing fragment is appended whichever blocks were built.
                sql += SqlTextCatalog.ResolveString(-486839962);

                bd.AddSql(sql);
                System.Data.DataTable dt = bd.SqlSelectDT();
                // The table name is set after the query, so every table returned here carries the
                // same catalog name.
                dt.TableName = SqlTextCatalog.ResolveString(-486840015);
                // DtCampoSoloUnaLinea is applied to one catalog-named column with the argument 1
                // before the table is returned.
                DtCampoSoloUnaLinea(dt, SqlTextCatalog.ResolveString(-486811170), 1);
                return dt;
            });
        }
    }
}
