using System.Data;
using Dal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;

namespace TorleLio
{
    /// <summary>
    /// Funcionalidades de la base de datos relacionadas con Galibo
    /// </summary>
    public partial class dbAccess
    {
        /// <summary>
        /// Obtiene registros de las acciones realizadas en el panel de control
        /// </summary>
        /// <param name="fechaInicio">Fecha de inicio de búsqueda</param>
        /// <param name="fechaFin">Fecha de fin de búsqueda</param>
        /// <param name="idLegajo">Identificador de legajo (opcional)</param>
        /// <param name="idProducto">Identificador de producto (opcional)</param>
        /// <param name="accion">Accion ejecutada (opcional)</param>
        /// <returns>Tabla de datos</returns>
        public async Task<DataTable> PanelControlLogsAsync(DateTime fechaInicio, DateTime fechaFin, object idLegajo,
            object idProducto, object accion)
        {
            try
            {
                return await Task.Run(() =>
                {
                    var db = CreateDbAccess(false);
                    db.AddSql(SqlTextCatalog.ResolveString(-486816957));
                    db.AddSql(SqlTextCatalog.ResolveString(-486816557));
                    db.AddSql(SqlTextCatalog.ResolveString(-486816525));
                    db.AddSql(SqlTextCatalog.ResolveString(-486816625));
                    db.AddSql(SqlTextCatalog.ResolveString(-486816699));
                    // Dates are written into the SQL text with the invariant culture so the
                    // literal does not depend on the server's regional settings. fechaInicio and
                    // fechaFin use the same format string.
                    db.AddSql(SqlTextCatalog.ResolveString(-486816768) + fechaInicio.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486802665) +
                              fechaFin.ToString(SqlTextCatalog.ResolveString(-486824852), CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486814447));
                    // Optional filters are skipped only when the argument is DBNull.Value; a null
                    // argument is still passed to ToSql and added as a condition.
                    if (idLegajo != DBNull.Value)
                        db.AddSql(SqlTextCatalog.ResolveString(-486816736) + this.sqlFormatter.ToSql(idLegajo));
                    if (idProducto != DBNull.Value)
                        db.AddSql(SqlTextCatalog.ResolveString(-486816289) + this.sqlFormatter.ToSql(idProducto));
                    if (accion != DBNull.Value)
                        db.AddSql(SqlTextCatalog.ResolveString(-486816272) + this.sqlFormatter.ToSql(accion));
                    db.AddSql(SqlTextCatalog.ResolveString(-486816274));
                    return db.SqlSelectDT();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                // The exception is first handed to the dispatcher; the caller then receives a new
                // exception with an empty message and no inner exception.
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Obtiene información de las líneas asociadas al cliente
        /// </summary>
        /// <param name="idClienteTarifa">Identificador del cliente</param>
        /// <param name="idCompania">Identificador de la compañia</param>
        /// <param name="idProductoTarifa">Identificador del producto</param>
        /// <param name="excluirNoExportadoAS400">Excluir líneas que no se vayan a exportar al AS400</param>
        /// <returns>Información de la líneas</returns>
        public async Task<DataTable> GetClienteTarifaLineasAsync(Guid idClienteTarifa,
            Guid idCompania, Guid idProductoTarifa, bool excluirNoExportadoAS400)
        {
            // Runs the synchronous version on a thread-pool thread so that the caller is not
            // blocked.
            return await Task.Run(() =>
            {
                return this.GetClienteTarifaLineasNoAsync(idClienteTarifa, idCompania, idProductoTarifa,
                    excluirNoExportadoAS400);
            });
        }

        /// <summary>
        /// Obtiene una tabla de datos filtrada según los parámetros indicados
        /// </summary>
        /// <param name="activas">Valor de filtrado principal</param>
        /// <param name="modo">Modo de ordenación</param>
        /// <param name="filtrado">Aplica el filtro adicional</param>
        /// <param name="ampliado">Incluye la información ampliada del segmento seleccionado</param>
        /// <param name="limite">Número máximo de registros (negativo sin límite)</param>
        /// <returns>Tabla de datos</returns>
        public async Task<DataTable> GetLineasAsync(bool activas, string modo, bool filtrado, bool ampliado, int limite)
        {
            return await Task.Run(() =>
            {
                var db = CreateDbAccess(false);
                // estado is used only when ampliado is true; otherwise it is computed but not
                // added to the query.
                var estado = activas ? SqlTextCatalog.ResolveString(-486871744) : SqlTextCatalog.ResolveString(-486871635);
                var orden = SqlTextCatalog.ResolveString(-486871687);
                // Any modo other than the two recognised values keeps the default ordering,
                // including null.
                if (modo == SqlTextCatalog.ResolveString(-486871703))
                    orden = SqlTextCatalog.ResolveString(-486871785);
                else if (modo == SqlTextCatalog.ResolveString(-486804300))
                    orden = SqlTextCatalog.ResolveString(-486804469);

                db.AddSql(SqlTextCatalog.ResolveString(-486871797) + orden + SqlTextCatalog.ResolveString(-486871776));
                if (filtrado)
                    db.AddSql(SqlTextCatalog.ResolveString(-486871343));
                if (ampliado)
                    db.AddSql(SqlTextCatalog.ResolveString(-486871346));
                db.AddSql(SqlTextCatalog.ResolveString(-486871372));
                // The extended part also depends on SecIdSeleccionada, the segment selected on
                // this instance, so two calls with the same arguments can differ if the selection
                // changes.
                if (ampliado)
                    db.AddSql(SqlTextCatalog.ResolveString(-486871377) + estado + SqlTextCatalog.ResolveString(-486871479) +
                              sqlFormatter.ToSql(SecIdSeleccionada));
                db.AddSql(SqlTextCatalog.ResolveString(-486871451) + sqlFormatter.ToSql(activas));
                // A negative limite means no limit; zero still adds the clause and so asks for no
                // rows.
                if (limite >= 0)
                    db.AddSql(SqlTextCatalog.ResolveString(-486871549) + limite);
                db.AddSql(SqlTextCatalog.ResolveString(-486871500));
                // This result goes through the cache path, unlike the log and by-id queries, which
                // always hit the database.
                return db.SqlSelectDTCache();
            });
        }

        /// <summary>
        /// Ejecuta la consulta indicada y devuelve el primer campo
        /// </summary>
        /// <param name="sql">Consulta a ejecutar</param>
        /// <returns>Valor del campo</returns>
        public async Task<object> SqlOneFieldAsync(string sql)
        {
            return await Task.Run(() =>
            {
                // The SQL text is executed as given, with no formatting or parameters added here.
                return CreateDbAccess(false).SqlOneField(sql);
            });
        }

        /// <summary>
        /// Obtiene los datos de un identificador en una fecha
        /// </summary>
        /// <param name="id">Identificador</param>
        /// <param name="fecha">Fecha de consulta</param>
        /// <returns>Tabla de datos</returns>
        public async Task<DataTable> GetDatosByIdFechaAsync(Guid id, DateTime fecha)
        {
            return await Task.Run(() =>
            {
                var db = CreateDbAccess(false);
                db.AddSql(SqlTextCatalog.ResolveString(-486810168));
                db.AddSql(SqlTextCatalog.ResolveString(-486810119));
                db.AddSql(SqlTextCatalog.ResolveString(-486810132));
                db.AddSql(SqlTextCatalog.ResolveString(-486810304));
                // The date here is formatted with the current culture, unlike the log query, so
                // the literal can vary with the thread's regional settings.
                db.FormatSql(sqlFormatter.ToSql(id),
                    SqlTextCatalog.ResolveString(-486824904) + fecha.ToString(SqlTextCatalog.ResolveString(-486810266)) + SqlTextCatalog.ResolveString(-486824904));
                return db.SqlSelectDT();
            });
        }

        /// <summary>
        /// Obtiene los datos de un identificador
        /// </summary>
        /// <param name="id">Identificador</param>
        /// <returns>Tabla de datos</returns>
        public async Task<DataTable> GetDatosByIdAsync(Guid id)
        {
            return await Task.Run(() =>
            {
                var db = CreateDbAccess(false);
                db.AddSql(SqlTextCatalog.ResolveString(-486850358));
                db.AddSql(SqlTextCatalog.ResolveString(-486850547));
                db.AddSql(SqlTextCatalog.ResolveString(-486850519));
                db.AddSql(SqlTextCatalog.ResolveString(-486850109));
                db.FormatSql(sqlFormatter.ToSql(id));
                return db.SqlSelectDT();
            });
        }

        /// <summary>
        /// Obtiene filas sin identificadores repetidos; si no hay resultados para el identificador se consulta sin él
        /// </summary>
        /// <param name="id">Identificador (opcional, Guid.Empty sin filtro)</param>
        /// <param name="nombres">Nombres a consultar</param>
        /// <param name="valor">Valor de filtrado (opcional)</param>
        /// <param name="filtrarSegmento">Filtra por el segmento seleccionado</param>
        /// <returns>Tabla de datos</returns>
        public async Task<DataTable> GetFilasDistintasAsync(Guid id, List<string> nombres, object valor, bool filtrarSegmento)
        {
            return await Task.Run(() =>
            {
                var db = CreateDbAccess(false);
                DataTable tabla = null;
                var reintentar = true;
                // The same db object is reused on the retry, so the second query is appended to
                // whatever AddSql left from the first pass; changing CreateDbAccess or AddSql
                // semantics affects this loop.
                while (reintentar)
                {
                    if (id != Guid.Empty)
                        db.AddSql(SqlTextCatalog.ResolveString(-486873393) + sqlFormatter.ToSql(id) + SqlTextCatalog.ResolveString(-486873511));
                    else
                        db.AddSql(SqlTextCatalog.ResolveString(-486873500));
                    db.AddSql(SqlTextCatalog.ResolveString(-486886632));
                    // The names are concatenated by the formatter into a single list inside the
                    // condition; an empty list is passed through as it is.
                    db.AddSql(SqlTextCatalog.ResolveString(-486873100) +
                              sqlFormatter.Concatena(nombres, string.Empty, SqlTextCatalog.ResolveString(-486817253), true) +
                              SqlTextCatalog.ResolveString(-486819453));
                    db.AddSql(SqlTextCatalog.ResolveString(-486873261));
                    // Both null and DBNull.Value mean no value filter here, unlike the log query,
                    // which only tests DBNull.Value.
                    if (valor != null && valor != DBNull.Value)
                        db.AddSql(SqlTextCatalog.ResolveString(-486873267) + sqlFormatter.ToSql(valor));
                    // Uses the segment currently selected on this instance, read when the query is
                    // built.
                    if (filtrarSegmento)
                        db.AddSql(SqlTextCatalog.ResolveString(-486873245) + sqlFormatter.ToSql(SecIdSeleccionada) +
                                  SqlTextCatalog.ResolveString(-486819453));
                    db.AddSql(SqlTextCatalog.ResolveString(-486873304));
                    tabla = db.SqlSelectDTCache();

                    // Only one retry can happen: id is cleared after the first pass, so the second
                    // pass always runs with the unfiltered branch and the loop then ends whatever
                    // the row count.
                    reintentar = tabla.Rows.Count == 0 && id != Guid.Empty;
                    id = Guid.Empty;
                }

                // Duplicates are detected by the first column, which must hold a Guid; a DBNull or
                // other type there throws on the cast. The first row with each id is kept, so the
                // query's ordering decides which duplicate survives.
                var vistos = new List<Guid>();
                foreach (DataRow fila in tabla.Rows)
                {
                    var idFila = (Guid)fila[0];
                    // Delete only marks the row, so the foreach over Rows is not disturbed; the
                    // marked rows are removed by AcceptChanges below.
                    if (vistos.Contains(idFila))
                        fila.Delete();
                    else
                        vistos.Add(idFila);
                }
                // Without AcceptChanges the deleted rows would stay in the table in Deleted state
                // and reading their fields would throw.
                tabla.AcceptChanges();
                return tabla;
            });
        }

        /// <summary>
        /// Cambia el orden del registro seleccionado
        /// </summary>
        /// <param name="campo">Campo de ordenación</param>
        /// <param name="direccion">Dirección del movimiento</param>
        /// <param name="tabla">Tabla afectada</param>
        /// <param name="posicion">Posición</param>
        public async Task OrdenarAsync(string campo, DirOrden direccion, string tabla, int posicion)
        {
            await Task.Run(() =>
            {
                // Moves the record currently selected on this instance (IdSeleccionado), not one
                // passed in; the result of ordenRow is discarded.
                return ordenRow(campo, IdSeleccionado, direccion, tabla, string.Empty, posicion);
            });
        }
    }
}
