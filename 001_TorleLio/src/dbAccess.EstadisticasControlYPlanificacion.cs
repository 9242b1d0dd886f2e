using System;
using Dal;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using System.Data;
using System.Globalization;
using System.Collections.Generic;

namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>
        /// Obtiene una base de datos por su nombre.
        /// </summary>
        public async Task<DataTable> BasesDatosGetByNameAsync()
        {
            try
            {
                return await Task<DataTable>.Run(BasesDatosGetByName);
            }
            catch (Exception ex)
            {
                // Errors are first passed to the central handler; the caller then gets a new
                // exception with an empty message, so the original one is not kept in it.
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene la suma de las mensualidades por pagar.
        /// </summary>
        /// <param name="lstNoIn">Listado con los IDs de Curso bache que deseamos consultar.</param>
        /// <param name="dtInicioMes">Fecha de inicio de la suma.</param>
        /// <param name="dtFinMes">Fecha de finalización de la suma.</param>
        public async Task<DataTable> MensualidadPendientePorPagarAsync(List<Guid> lstNoIn, DateTime dtInicioMes, DateTime dtFinMes)
        {
            try
            {
                return await Task<DataTable>.Run(() => MensualidadPendientePorPagar(dtInicioMes, dtFinMes, lstNoIn));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene estadísticas de control.
        /// </summary>
        /// <param name="bCursoBache">Utilizamos las tablas de CursoBache.</param>
        /// <param name="bCurso">Utilizamos las tablas de Curso.</param>
        /// <param name="oEstado">Filtro de estado [null sin filtro].</param>
        /// <param name="sNombre">Filtro de nombre [vacío sin filtro].</param>
        /// <param name="sCodigo">Filtro de código [vacío sin filtro].</param>
        /// <param name="dtDesde">Fecha de inicio del periodo.</param>
        /// <param name="dtHasta">Fecha de finalización del periodo.</param>
        /// <param name="lstCursos">Filtro de cursos.</param>
        /// <param name="yearSqlCondition">Filtro de año.</param>
        public async Task<DataSet> GetEstadisticasControlAsync(bool bCursoBache, bool bCurso, object oEstado, string sNombre, string sCodigo, DateTime dtDesde, DateTime dtHasta, object lstCursos, object yearSqlCondition)
        {
            try
            {
                return await Task<DataSet>.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);
                    DataSet ds = new DataSet();

                    db.AddSql(SqlTextCatalog.ResolveString(-486851444));
                    db.AddSql(SqlTextCatalog.ResolveString(-486851125));
                    db.AddSql(SqlTextCatalog.ResolveString(-486851078));
                    db.AddSql(SqlTextCatalog.ResolveString(-486851167));
                    db.AddSql(SqlTextCatalog.ResolveString(-486851209));
                    AddFiltrosEstadisticas(db, bCursoBache, bCurso, oEstado, sNombre, sCodigo);
                    db.AddSql(SqlTextCatalog.ResolveString(-486850887));
                    db.AddSql(SqlTextCatalog.ResolveString(-486851016));
                    // Format parameters are positional: the start date, the end date with a
                    // suffix, the course IN clause and the year condition, in that order.
                    db.FormatSql(GetParametrosEstadisticas(dtDesde, dtHasta, lstCursos, yearSqlCondition));

                    DataTable dtDetalle = db.SqlSelectDT();
                    dtDetalle.TableName = SqlTextCatalog.ResolveString(-486850565);
                    ds.Tables.Add(dtDetalle);

                    // The summary query reuses the same builder after the detail select, so the
                    // text added here starts a new statement; the filters and format parameters
                    // are applied again so both tables cover the same period and courses.
                    db.AddSql(SqlTextCatalog.ResolveString(-486850585));
                    db.AddSql(SqlTextCatalog.ResolveString(-486850803));
                    db.AddSql(SqlTextCatalog.ResolveString(-486851125));
                    db.AddSql(SqlTextCatalog.ResolveString(-486851078));
                    db.AddSql(SqlTextCatalog.ResolveString(-486854459));
                    db.AddSql(SqlTextCatalog.ResolveString(-486851167));
                    db.AddSql(SqlTextCatalog.ResolveString(-486854500));
                    AddFiltrosEstadisticas(db, bCursoBache, bCurso, oEstado, sNombre, sCodigo);
                    db.AddSql(SqlTextCatalog.ResolveString(-486854585));
                    db.AddSql(SqlTextCatalog.ResolveString(-486854653));
                    db.AddSql(SqlTextCatalog.ResolveString(-486854618));
                    db.FormatSql(GetParametrosEstadisticas(dtDesde, dtHasta, lstCursos, yearSqlCondition));

                    DataTable dtResumen = db.SqlSelectDT();
                    // When the filter finds no row in the summary, one more query supplies a
                    // default row so the result always carries it; its item array must match the
                    // summary columns or Rows.Add fails.
                    if (dtResumen.Select(SqlTextCatalog.ResolveString(-486854180)).Length == 0)
                    {
                        db.AddSql(SqlTextCatalog.ResolveString(-486854149));
                        db.AddSql(SqlTextCatalog.ResolveString(-486854238));
                        db.AddSql(SqlTextCatalog.ResolveString(-486854305));
                        // The fallback query must return at least one row, because Rows[0] is read
                        // without a check.
                        dtResumen.Rows.Add(db.SqlSelectDT().Rows[0].ItemArray);
                    }
                    dtResumen.TableName = SqlTextCatalog.ResolveString(-486854277);
                    ds.Tables.Add(dtResumen);

                    DataTable dtTotales = dtResumen.Clone();
                    dtTotales.TableName = SqlTextCatalog.ResolveString(-486805968);
                    // The totals row copies the summary table's schema, so it must keep five
                    // columns; the second slot holds the label and the last three start at 0 so
                    // they can be summed as int.
                    dtTotales.Rows.Add(new object[] { null, SqlTextCatalog.ResolveString(-486805968), 0, 0, 0 });
                    ds.Tables.Add(dtTotales);

                    foreach (DataRow row in dtResumen.Rows)
                    {
                        // Only columns 2 to 4 are added up; the code assumes they are int, so a
                        // cast fails if the query returns another numeric type. Null cells are
                        // skipped and leave the total as it was, so three rows of 5, null and 7
                        // give 12.
                        for (int iColumna = 2; iColumna <= 4; iColumna++)
                        {
                            if (row[iColumna] != DBNull.Value)
                                dtTotales.Rows[0][iColumna] = (int)dtTotales.Rows[0][iColumna] + (int)row[iColumna];
                        }
                    }

                    return ds;
                });
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Añade a la consulta los filtros comunes de las estadísticas de control.
        /// </summary>
        private void AddFiltrosEstadisticas(IDbAccess db, bool bCursoBache, bool bCurso, object oEstado, string sNombre, string sCodigo)
        {
            // When both flags are set no table restriction is added, so both sets of tables take
            // part; when neither is set nothing is added either.
            if (!(bCursoBache & bCurso))
            {
                if (bCursoBache)
                    db.AddSql(SqlTextCatalog.ResolveString(-486851270));
                if (bCurso)
                    db.AddSql(SqlTextCatalog.ResolveString(-486850864));
            }

            // Both null and DBNull mean "no state filter".
            if (oEstado != null && oEstado != DBNull.Value)
                db.AddSql(SqlTextCatalog.ResolveString(-486850830) + sqlFormatter.ToSql(oEstado));

            if (!string.IsNullOrEmpty(sNombre))
                db.AddSql(SqlTextCatalog.ResolveString(-486850838) + sqlFormatter.ToSql(SqlTextCatalog.ResolveString(-486819341) + sNombre + SqlTextCatalog.ResolveString(-486819341)));

            if (!string.IsNullOrEmpty(sCodigo))
                db.AddSql(SqlTextCatalog.ResolveString(-486850941) + sqlFormatter.ToSql(SqlTextCatalog.ResolveString(-486819341) + sCodigo + SqlTextCatalog.ResolveString(-486819341)));
        }

        /// <summary>
        /// Devuelve los parámetros de formato de las consultas de estadísticas de control.
        /// </summary>
        private object[] GetParametrosEstadisticas(DateTime dtDesde, DateTime dtHasta, object lstCursos, object yearSqlCondition)
        {
            // Dates are written with the invariant culture so the text does not depend on the
            // machine's regional settings.
            string sFormatoFecha = SqlTextCatalog.ResolveString(-486824852);
            return new object[]
            {
                dtDesde.ToString(sFormatoFecha, CultureInfo.InvariantCulture),
                dtHasta.ToString(sFormatoFecha, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486858375),
                BuildInClause(SqlTextCatalog.ResolveString(-486850614), lstCursos),
                sqlFormatter.ToSqlWhere(SqlTextCatalog.ResolveString(-486858034), yearSqlCondition)
            };
        }

        /// <summary>
        /// Devuelve los datagrids de la pantalla de step
        /// </summary>
        /// <param name="pasosAMostrar">Listado de pasos que deseamos mostrar.</param>
        public async Task<DataTable> GetDataGridsPantallaStepAsync(List<Guid> pasosAMostrar)
        {
            // Unlike most methods here, errors are not passed to the central handler and reach the
            // caller unchanged.
            return await Task<DataTable>.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                string sPasos = string.Empty;

                // Step IDs are joined into one list with a separator; an empty list leaves sPasos
                // empty, and the list is still placed inside the surrounding text.
                foreach (Guid idPaso in pasosAMostrar)
                    sqlFormatter.Concatena(ref sPasos, sqlFormatter.ToSql(idPaso), SqlTextCatalog.ResolveString(-486817253), true, string.Empty);

                db.AddSql(SqlTextCatalog.ResolveString(-486886590));
                db.AddSql(SqlTextCatalog.ResolveString(-486886632));
                db.AddSql(SqlTextCatalog.ResolveString(-486886602) + sPasos + SqlTextCatalog.ResolveString(-486819453));
                db.AddSql(SqlTextCatalog.ResolveString(-486886609));

                // This grid is read through the cached select, unlike the other queries here.
                DataTable dt = db.SqlSelectDTCache();
                dt.TableName = SqlTextCatalog.ResolveString(-486814271);
                return dt;
            });
        }

        /// <summary>
        /// Comprueba que la versión del cliente sea la misma versión de la que tenemos de la base de datos.
        /// </summary>
        public async Task<bool> EsVersionCorrectaAsync(string sVersionCliente)
        {
            try
            {
                // The version check allows a margin of 15 days.
                TimeSpan tsMargen = new TimeSpan(15, 0, 0, 0);
                return await Task<bool>.Run(() => { return EsVersionCorrecta(sVersionCliente, tsMargen); });
            }
            catch { return false; }
        }

        /// <summary>
        /// Comprueba si el nombre de tienda ya existe en la base de datos.
        /// </summary>
        /// <param name="g">ID de la tabla actual.</param>
        /// <param name="sNombre">Nombre a comprobar.</param>
        public async Task<bool> EsReTNombreAsync(Guid g, string sNombre)
        {
            try
            {
                return await Task<bool>.Run(() => EsReTNombreNoAsync(g, sNombre));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene los datos necesarios para completar la pantalla de planificación.
        /// </summary>
        /// <param name="iForzadoTemporalmente">Parámetro posible 'a.bForzadoTemporalmente='. El valor para añadir 0, false, 1 true. Negativo: sin filtro.</param>
        public async Task<DataTable> GetRTPlanificacionAsync(int iForzadoTemporalmente)
        {
            try
            {
                return await Task<DataTable>.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);
                    db.AddSql(SqlTextCatalog.ResolveString(-486882343));
                    db.AddSql(SqlTextCatalog.ResolveString(-486881223));

                    // A negative value adds no filter; 0 or 1 is appended directly as the compared
                    // value.
                    if (iForzadoTemporalmente >= 0)
                        db.AddSql(SqlTextCatalog.ResolveString(-486882359) + iForzadoTemporalmente.ToString());

                    db.AddSql(SqlTextCatalog.ResolveString(-486880834));
                    return db.SqlSelectDT();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Carga la información de un producto.
        /// </summary>
        /// <param name="g">ID del producto a obtener la información.</param>
        public async Task<DataTable> ProductGetInfoAsync(Guid g)
        {
            try
            {
                return await Task<DataTable>.Run(() => ProductGetInfo(g));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Carga la información necesaria de las fichas del alumno para realizar el informe de las fichas de cuenta.
        /// </summary>
        /// <param name="nInformeIndividual">Cuenta através del ID de la Cuenta.</param>
        public async Task<DataTable> AlumnoGetInforme(int nInformeIndividual)
        {
            try
            {
                // Calls the two-argument overload with a fixed second argument of 1.
                return await Task<DataTable>.Run(() => AlumnoGetInforme(nInformeIndividual, 1));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene las plantillas de la galería email.
        /// </summary>
        public async Task<DataTable> GetPlantillasGaleriaEmailAsync()
        {
            try
            {
                return await Task<DataTable>.Run(() => GetPlantillasGaleriaEmail());
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene las tiendas con sus variables creadas por el usuario.
        /// </summary>
        public async Task<DataTable> GetTiendasCDNAsync()
        {
            // Errors here are not caught, so they reach the caller without going through the
            // central handler.
            DataTable dt = null;
            return await Task<DataTable>.Run(() =>
            {
                IDbAccess db = CreateDbAccess(false);
                db.AddSql(SqlTextCatalog.ResolveString(-486879659));
                db.AddSql(SqlTextCatalog.ResolveString(-486879744));
                db.AddSql(SqlTextCatalog.ResolveString(-486879276));
                db.AddSql(SqlTextCatalog.ResolveString(-486879255));
                db.AddSql(SqlTextCatalog.ResolveString(-486879356));
                dt = db.SqlSelectDT();
                return dt;
            });
        }

        /// <summary>
        /// Carga la información de los docentes para el informe facturación bonificado.
        /// </summary>
        public async Task<DataTable> CargaFacturacionBonificadaTablasDocentesAsync()
        {
            try
            {
                return await Task<DataTable>.Run(CargaFacturacionBonificadaTablasDocentes);
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene el contenido binario guardado en la base de datos auxiliar.
        /// </summary>
        /// <param name="bAlternativo">Lee el campo alternativo.</param>
        /// <param name="sNombre">Nombre del registro a leer.</param>
        /// <param name="id">ID del registro a leer.</param>
        /// <returns>El contenido, o null si no existe o está vacío.</returns>
        public async Task<byte[]> GetArchivoBinarioAsync(bool bAlternativo, string sNombre, Guid id)
        {
            try
            {
                return await Task<byte[]>.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);
                    // The alternative field is the base field name with a suffix appended.
                    string sCampo = SqlTextCatalog.ResolveString(-486919438);
                    if (bAlternativo)
                        sCampo += SqlTextCatalog.ResolveString(-486919454);

                    object oValor = db.SqlOneField(SqlTextCatalog.ResolveString(-486921182) + sCampo + SqlTextCatalog.ResolveString(-486814716) + BBDDAux
                        + SqlTextCatalog.ResolveString(-486919816) + sqlFormatter.ToSql(sNombre)
                        + SqlTextCatalog.ResolveString(-486919934) + sqlFormatter.ToSql(id));

                    // A null, DBNull or zero-length value all come back as null, so callers only
                    // see non-empty content.
                    if (oValor == null || oValor == DBNull.Value || ((byte[])oValor).Length == 0)
                        return null;

                    return (byte[])oValor;
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene los registros de una fecha, filtrando por los IDs indicados.
        /// </summary>
        /// <param name="dtFecha">Fecha a consultar.</param>
        /// <param name="idPrimero">Primer filtro [Guid.Empty sin filtro].</param>
        /// <param name="idSegundo">Segundo filtro [Guid.Empty sin filtro].</param>
        /// <param name="idTercero">Tercer filtro [Guid.Empty sin filtro].</param>
        /// <param name="idCuarto">Cuarto filtro [Guid.Empty sin filtro].</param>
        public async Task<DataTable> GetDatosPorFechaAsync(DateTime dtFecha, Guid idPrimero, Guid idSegundo, Guid idTercero, Guid idCuarto)
        {
            try
            {
                return await Task<DataTable>.Run(() =>
                {
                    IDbAccess db = CreateDbAccess(false);
                    string sFecha = dtFecha.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture);

                    db.AddSql(SqlTextCatalog.ResolveString(-486897533));
                    db.AddSql(SqlTextCatalog.ResolveString(-486891158));
                    db.AddSql(SqlTextCatalog.ResolveString(-486897603));
                    db.AddSql(SqlTextCatalog.ResolveString(-486897166));
                    // The same formatted date is inserted twice, so both bounds of the range fall
                    // on that date.
                    db.AddSql(SqlTextCatalog.ResolveString(-486897221) + sFecha + SqlTextCatalog.ResolveString(-486802665) + sFecha + SqlTextCatalog.ResolveString(-486814447));
                    db.AddSql(SqlTextCatalog.ResolveString(-486897324));

                    // Guid.Empty turns each filter off; each set ID adds its own condition, and
                    // all four may be combined.
                    if (idPrimero != Guid.Empty)
                        db.AddSql(SqlTextCatalog.ResolveString(-486897288) + sqlFormatter.ToSql(idPrimero));
                    if (idSegundo != Guid.Empty)
                        db.AddSql(SqlTextCatalog.ResolveString(-486897385) + sqlFormatter.ToSql(idSegundo));
                    if (idTercero != Guid.Empty)
                        db.AddSql(SqlTextCatalog.ResolveString(-486897399) + sqlFormatter.ToSql(idTercero));
                    if (idCuarto != Guid.Empty)
                        db.AddSql(SqlTextCatalog.ResolveString(-486897346) + sqlFormatter.ToSql(idCuarto));

                    db.AddSql(SqlTextCatalog.ResolveString(-486837603));
                    return db.SqlSelectDT();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }
    }
}
