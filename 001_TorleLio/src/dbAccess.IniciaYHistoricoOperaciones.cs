/*
 * Exposes asynchronous entry points on dbAccess that each wrap a synchronous data operation. Every
 * public method puts this instance and its arguments into a small helper object, runs that
 * helper's method on the thread pool with Task.Run, and awaits the result. IniciaAsync is the one
 * with a retry loop: it sorts failures into retry, quiet false, or log-and-rethrow. The other
 * wrappers either hand the error to ExcepcionesDespachador or log it through sqlFormatter before
 * rethrowing. The private nested classes assemble SQL from SqlTextCatalog fragments on an
 * IDbAccess from CreateSqlAccess(false), or forward to dbAccess methods.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>
        /// Runs the start-up synchronisation for the given configuration and returns its boolean
        /// result. Transport failures and some known messages are retried on a shared budget of 3
        /// retries with 5 seconds between them. Other known messages make it return false without
        /// logging. Anything else is logged with the failing SQL and row column names, then
        /// rethrown.
        /// </summary>
        public async Task<bool> IniciaAsync(string archivoConfiguracion)
        {
            RetryContext2 contexto = new RetryContext2();
            contexto.Owner = this;
            contexto.DatabaseName = archivoConfiguracion;

            // Remembers the RecordId already passed to SaveSyncRecord. Both this and
            // contexto.RecordId start equal, so the save branch runs only after the run has set
            // contexto.RecordId to a different value, and then at most once for each distinct id.
            Guid _secIntentosConsecutivosRegistrado = Guid.Empty;
            contexto.Sql = string.Empty;
            contexto.RecordId = Guid.Empty;
            contexto.Row = null;

            // One counter is shared by all retrying branches. Each retry takes one from it, so
            // there are at most 4 attempts and about 15 seconds of waiting before the next
            // qualifying failure is rethrown. Example: three timeouts take it 3→2→1→0, and a
            // fourth timeout throws.
            int intentos = 3;
            int retardoMilisegundos = 5000;

            // A null or empty configuration name returns false before any work or retry.
            if (string.IsNullOrEmpty(contexto.DatabaseName))
                return false;

            while (true)
            {
                try
                {
                    // Runs the context off the caller's thread. A successful attempt ends the loop
                    // at once with its result.
                    var resultado = await Task.Run(() => contexto.RunSyncAsync());

                    return resultado;
                }
                catch (TimeoutException excepcion)
                {
                    // Timeout, communication and disposed-object failures are retried with the
                    // same rule. The exception is rethrown only once the shared budget is spent.
                    if (intentos <= 0)
                        throw excepcion;

                    intentos--;
                    await Task.Delay(retardoMilisegundos);
                }
                catch (CommunicationException excepciones)
                {
                    if (intentos <= 0)
                        throw excepciones;

                    intentos--;
                    await Task.Delay(retardoMilisegundos);
                }
                catch (ObjectDisposedException excepciones)
                {
                    if (intentos <= 0)
                        throw excepciones;

                    intentos--;
                    await Task.Delay(retardoMilisegundos);
                }
                catch (Exception ex)
                {
                    // The && short-circuits, so SaveSyncRecord is called only for a new RecordId.
                    // A true result restarts the loop at once, with no delay and no use of the
                    // retry budget. A false result falls through to the message checks below.
                    if (_secIntentosConsecutivosRegistrado != contexto.RecordId &&
                        SaveSyncRecord(
                            "Error lanzado desde Core en metodo Inicia()",
                            contexto.RecordId,
                            ex.Message,
                            ex.StackTrace,
                            contexto.Row,
                            contexto.DatabaseName,
                            Maquina,
                            AppVersion.ToString()))
                    {
                        _secIntentosConsecutivosRegistrado = contexto.RecordId;
                        continue;
                    }

                    // Any of these fragments in the message makes start-up report false with no
                    // logging or rethrow. The match is a case-sensitive substring test, so
                    // "connection" matches any message containing that lowercase word.
                    if (new[]{
                        ":10054",
                        "Conexión ForciblFlete",
                        "esta cerrando la conexión",
                        "connection",
                        "Fail to unpack message",
                        "message could not be processed",
                        "La ejecución del comando venció",
                        "La conexión base está cerrada",
                        "La clave del registro ya estaba presente",
                        "Primary Key"}.Any(X => ex.Message.Contains(X)))
                    {
                        return false;
                    }

                    // These closed-connection messages share the retry budget with the typed
                    // exceptions above. When the budget is 0, they fall through to logging and
                    // rethrow.
                    if ((ex.Message.Contains(
                        "No se puede acceder a una conexión cerrada") ||
                        ex.Message.Contains("Invalid Operation Exception") ||
                        ex.Message.Contains("Error en el canal")) &&
                        intentos > 0)
                    {
                        intentos--;
                        await Task.Delay(retardoMilisegundos);
                        continue;
                    }

                    // Builds a "; "-separated list of the column names of the row being processed,
                    // for the error log. With no row the list stays empty.
                    StringBuilder strSecColumns = new StringBuilder();

                    if (contexto.Row != null)
                    {
                        foreach (DataColumn sql in contexto.Row.Table.Columns)
                        {
                            sqlFormatter.Concatena(
                                ref strSecColumns,
                                sql.ColumnName,
                                "; ",
                                true,
                                string.Empty);
                        }
                    }

                    // Logs the SQL being run together with the column list before rethrowing. This
                    // gives the log the context of the failed row.
                    sqlFormatter.RegistraError(
                        "Error lanzado desde Core en metodo Inicia()",
                        ex,
                        this,
                        contexto.Sql
                        + Environment.NewLine + "Secuencia líneas: "
                        + strSecColumns?.ToString(),
                        true,
                        contexto.DatabaseName);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Loads a table through CachedTableLoader4 on the thread pool. Any failure goes to
        /// ExcepcionesDespachador.Despacha, and the caller then gets a new Exception with an empty
        /// message, not the original. The wrappers below follow the same pattern with their own
        /// helper types.
        /// </summary>
        public async Task<DataTable> DameTablaCacheadaAsync(bool lEstadoSQL)
        {
            CachedTableLoader4 cargador = new CachedTableLoader4();
            cargador.Owner = this;
            cargador.IncludeAll = lEstadoSQL;
            try
            {
                return await Task.Run(() =>
                {
                    return cargador.LoadCached();
                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Loads a table keyed by the given Guid through GuidRecordTableLoader.Load, with the same
        /// dispatch-and-throw handling.
        /// </summary>
        public async Task<DataTable> DameHistoricoUltimasOperacionesAsync(Guid gIdPC)
        {
            GuidRecordTableLoader cargador = new GuidRecordTableLoader();
            cargador.Owner = this;
            cargador.RecordGuid = gIdPC;
            try
            {
                return await Task.Run(() =>
                {

                    return cargador.Load();

                });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Returns the table from GuidRecordLoader.LoadSingleRecord for the given id. This helper
        /// takes this instance through Database rather than Owner.
        /// </summary>
        public async Task<DataTable> GetClientIdentifierAsync(Guid id)
        {
            GuidRecordLoader cargador = new GuidRecordLoader();
            cargador.Database = this;
            cargador.Identifier = id;
            try
            {
                return await Task.Run(() => { return cargador.LoadSingleRecord(); });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Returns the integer produced by CountContext.GetTimeValue for the id.
        /// </summary>
        public async Task<int> GetCountAsync(Guid id)
        {
            CountContext contexto = new CountContext();
            contexto.Owner = this;
            contexto.Id = id;
            try
            {
                return await Task.Run(() => { return contexto.GetTimeValue(); });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Unlike the other wrappers, a failure here is not dispatched. It is logged through
        /// RegistraError with the key as the last argument, and the original exception is rethrown.
        /// </summary>
        public async Task<bool> RunCheckAsync(string key, bool includeDetails)
        {
            RunCheckContext contexto = new RunCheckContext();
            contexto.Key = key;
            contexto.Owner = this;
            contexto.IncludeDetails = includeDetails;
            try
            {
                return await Task.Run(() => { return contexto.Check(); });
            }
            catch (Exception ex)
            {
                sqlFormatter.RegistraError(
                    SqlTextCatalog.ResolveString(-486904630),
                    ex,
                    this,
                    string.Empty,
                    true,
                    contexto.Key);
                throw ex;
            }
        }

        /// <summary>
        /// Both flags are passed unchanged to FilterContext.LoadTable.
        /// </summary>
        public async Task<DataTable> GetFilteredTableAsync(bool includeInactive, bool includeDeleted)
        {
            FilterContext contexto = new FilterContext();
            contexto.Owner = this;
            contexto.IncludeInactive = includeInactive;
            contexto.IncludeDeleted = includeDeleted;
            try
            {
                return await Task.Run(() => { return contexto.LoadTable(); });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Returns SelectionTableQuery.SelectionTable for the record id, with dispatch-and-throw
        /// handling.
        /// </summary>
        public async Task<DataTable> GetSelectionTableAsync(Guid recordId)
        {
            SelectionTableQuery consulta = new SelectionTableQuery();
            consulta.Owner = this;
            consulta.RecordId = recordId;
            try
            {
                return await Task.Run(() => { return consulta.SelectionTable(); });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Runs ClientPermissionsQuery.Execute for the id. The helper takes this instance through
        /// Db.
        /// </summary>
        public async Task<DataTable> GetDailyPracticeAppointmentsAsync(Guid id)
        {
            ClientPermissionsQuery consulta = new ClientPermissionsQuery();
            consulta.Db = this;
            consulta.Id = id;
            try
            {
                return await Task.Run(() => { return consulta.Execute(); });
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Holds the arguments for getDatosFacturacionNoAsync so the call can run as a single
        /// parameterless method.
        /// </summary>
        private sealed class BillingDataLoader
        {
            public dbAccess Owner;
            public Guid Id;
            public bool IncludeDetails;

            internal DatosFacturacion LoadBillingData()
            {
                return Owner.getDatosFacturacionNoAsync(Id, IncludeDetails);
            }
        }

        /// <summary>
        /// Builds and runs a date-range select. The dates are formatted with a catalog format
        /// string under InvariantCulture, so the SQL text does not depend on the current culture.
        /// </summary>
        private sealed class DateRangeQueryBuilder
        {
            public dbAccess Owner;
            public DateTime StartDate;
            public DateTime EndDate;
            public object FilterValue;
            public object ExtraFilterValue;
            public object OptionalFilterValue;

            internal DataTable BuildDateRangeTable()
            {
                IDbAccess ibba = Owner.CreateSqlAccess(false);
                string formatoFecha = SqlTextCatalog.ResolveString(-486824852);
                ibba.AddSql(SqlTextCatalog.ResolveString(-486841799));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486841335)
                    + StartDate.ToString(formatoFecha, CultureInfo.InvariantCulture)
                    + SqlTextCatalog.ResolveString(-486810757)
                    + EndDate.ToString(formatoFecha, CultureInfo.InvariantCulture)
                    + SqlTextCatalog.ResolveString(-486814447));
                // FilterValue and ExtraFilterValue are skipped only when they are DBNull.Value, so
                // null still adds its fragment. FilterValue adds two fragments, each with the
                // value passed through ToSql.
                if (FilterValue != (object)DBNull.Value)
                {
                    ibba.AddSql(SqlTextCatalog.ResolveString(-486860983) + Owner.sqlFormatter.ToSql(FilterValue));
                    ibba.AddSql(SqlTextCatalog.ResolveString(-486860931) + Owner.sqlFormatter.ToSql(FilterValue)
                        + SqlTextCatalog.ResolveString(-486814078));
                }
                if (ExtraFilterValue != (object)DBNull.Value)
                    ibba.AddSql(SqlTextCatalog.ResolveString(-486840893) + Owner.sqlFormatter.ToSql(ExtraFilterValue));
                // Unlike the two filters above, this one is skipped for null as well as for
                // DBNull.Value.
                if (OptionalFilterValue != null && OptionalFilterValue != (object)DBNull.Value)
                    ibba.AddSql(SqlTextCatalog.ResolveString(-486840844) + Owner.sqlFormatter.ToSql(OptionalFilterValue));
                // The closing fragment is appended after all optional filters, so any new filter
                // must be added before this line.
                ibba.AddSql(SqlTextCatalog.ResolveString(-486840851));
                return ibba.SqlSelectDT();
            }
        }

        /// <summary>
        /// Builds a select from four fixed fragments plus an optional filter, then a final
        /// fragment.
        /// </summary>
        private sealed class FilteredSelectBuilder
        {
            public dbAccess Owner;
            public string Filter;

            internal DataTable BuildFilteredTable()
            {
                IDbAccess ibba = Owner.CreateSqlAccess(false);
                ibba.AddSql(SqlTextCatalog.ResolveString(-486894192));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486849550));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486849555));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486849721));
                // Only a value other than string.Empty adds the filter fragment. The Filter text
                // is concatenated as given, without ToSql.
                if (Filter != string.Empty)
                    ibba.AddSql(SqlTextCatalog.ResolveString(-486894216) + Filter);
                ibba.AddSql(SqlTextCatalog.ResolveString(-486894283));
                return ibba.SqlSelectDT();
            }
        }

        /// <summary>
        /// Sends a login record to BaseWS.WS.RegistraLogin with the selected database, section,
        /// user, machine and version.
        /// </summary>
        private sealed class LoginLogger
        {
            public dbAccess Owner;
            public string LoginModule;
            public string LoginDetail;

            internal void LogLogin()
            {
                // Every exception from the check or the service call is swallowed. A failed login
                // record never reaches the caller.
                try
                {
                    // The call is skipped unless BBDD is not string.Empty and both selected ids
                    // are set.
                    if (Owner.BBDD != string.Empty &&
                        Owner.SecIdSeleccionada != Guid.Empty &&
                        Owner.UsuIdSeleccionada != Guid.Empty)
                    {
                        BaseWS.WS.RegistraLogin(
                            Owner.BBDD,
                            Owner.SecIdSeleccionada,
                            Owner.UsuIdSeleccionada,
                            Owner.Maquina,
                            Owner.AppVersion.ToString(),
                            LoginModule,
                            LoginDetail);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs two queries. The first looks up a row by Code. The second reads one value, built
        /// from three columns of that row plus IdSeleccionado, and adds it to the returned table as
        /// a new column.
        /// </summary>
        private sealed class OwnerTableBuilder
        {
            public dbAccess Owner;
            public string Code;

            internal DataTable LoadOwnerTable()
            {
                IDbAccess ibba = Owner.CreateSqlAccess(false);
                ibba.AddSql(SqlTextCatalog.ResolveString(-486814635) + Owner.sqlFormatter.ToSql(Code));
                // Rows[0] below requires the first query to return at least one row. With no rows,
                // the indexing throws.
                DataTable dbdt = ibba.SqlSelectDT();
                // Each column value goes through ?.ToString(), so the query text is built from the
                // values' string forms.
                object valor = ibba.SqlOneField(
                    SqlTextCatalog.ResolveString(-486814615)
                    + dbdt.Rows[0][SqlTextCatalog.ResolveString(-486814693)]?.ToString()
                    + SqlTextCatalog.ResolveString(-486814716)
                    + dbdt.Rows[0][SqlTextCatalog.ResolveString(-486814665)]?.ToString()
                    + SqlTextCatalog.ResolveString(-486814688)
                    + dbdt.Rows[0][SqlTextCatalog.ResolveString(-486814254)]?.ToString()
                    + SqlTextCatalog.ResolveString(-486824546)
                    + Owner.sqlFormatter.ToSql((object)Owner.IdSeleccionado));
                // Columns.Add(string) creates a string column. The value from SqlOneField is
                // stored in it on the first row only.
                string columna = SqlTextCatalog.ResolveString(-486814271);
                dbdt.Columns.Add(columna);
                dbdt.Rows[0][columna] = valor;
                return dbdt;
            }
        }

        /// <summary>
        /// Builds a ten-fragment select with a placeholder for the id, and gives the result a
        /// catalog-defined table name.
        /// </summary>
        private sealed class LoadArgsByGuid
        {
            public dbAccess Owner;
            public Guid Id;

            internal DataTable LoadNamedTable()
            {
                IDbAccess ibba = Owner.CreateSqlAccess(false);
                ibba.AddSql(SqlTextCatalog.ResolveString(-486834397));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486838255));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486838262));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486837818));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486837872));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486837855));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486837999));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486837973));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486837536));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486837603));
                // FormatSql is called after all fragments are added and before the select. It
                // receives the id already converted by ToSql as its only argument.
                ibba.FormatSql(new object[] { Owner.sqlFormatter.ToSql((object)Id) });
                DataTable dbdt = ibba.SqlSelectDT();
                dbdt.TableName = SqlTextCatalog.ResolveString(-486837579);
                return dbdt;
            }
        }

        /// <summary>
        /// Builds a select that embeds the text of Guid.Empty. It runs through SqlSelectDTCache
        /// rather than SqlSelectDT.
        /// </summary>
        private sealed class CachedSelectBuilder
        {
            public dbAccess Owner;
            public bool IncludeInactive;

            internal DataTable LoadCachedTable()
            {
                IDbAccess ibba = Owner.CreateSqlAccess(false);
                ibba.AddSql(SqlTextCatalog.ResolveString(-486872436));
                // The extra fragment is added only when IncludeInactive is true, between the
                // opening fragment and the Guid condition.
                if (IncludeInactive)
                    ibba.AddSql(SqlTextCatalog.ResolveString(-486872488));
                ibba.AddSql(SqlTextCatalog.ResolveString(-486872459) + Guid.Empty.ToString()
                    + SqlTextCatalog.ResolveString(-486872573));
                return ibba.SqlSelectDTCache();
            }
        }

        /// <summary>
        /// Holds the table name, id and key for GetRowNoAsync so the lookup can run as a single
        /// parameterless call.
        /// </summary>
        private sealed class RowLookupHelper
        {
            public dbAccess Owner;
            public string TableName;
            public Guid Id;
            public string Key;

            internal DataRow FindRow()
            {
                return Owner.GetRowNoAsync(TableName, Id, Key);
            }
        }

    }
}
