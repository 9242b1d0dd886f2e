/*
 * Wraps a set of blocking database reads in Task-returning methods and defines the small holder
 * classes that carry their inputs. Each public async method copies its arguments into a holder
 * object or a closure and runs the query on the thread pool with Task.Run, so the caller's thread
 * is not blocked. Most methods catch any failure, hand it to ExcepcionesDespachador.Despacha, and
 * then throw a new exception with an empty message. The holder classes assemble SQL text fragment
 * by fragment from SqlTextCatalog, adding formatted values where needed, and return a DataTable.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Xml.Serialization;
using Dal;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace TorleLio
{
    public partial class dbAccess
    {
        private sealed partial class ParamHolder
        {
            /// <summary>
            /// Runs two round trips. The first reads one GUID that the second statement uses twice,
            /// together with this holder's id. If the first read returns null or DBNull, the cast
            /// to Guid throws before any SQL is added.
            /// </summary>
            internal DataTable LoadTable()
            {
                IDbAccess query = owner.CreateDbAccess(false);
                // The result must be a boxed Guid. Any other type throws InvalidCastException.
                Guid parentId = (Guid)query.SqlOneField(SqlTextCatalog.ResolveString(-486802341));
                // The GUID is passed through sqlFormatter.ToSql and is not concatenated raw, so it
                // reaches the SQL text as a formatted literal.
                query.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486928276), owner.sqlFormatter.ToSql((object)parentId), SqlTextCatalog.ResolveString(-486927894)));
                query.AddSql(SqlTextCatalog.ResolveString(-486928009));
                query.AddSql(SqlTextCatalog.ResolveString(-486927784));
                query.AddSql(SqlTextCatalog.ResolveString(-486835132));
                query.AddSql(SqlTextCatalog.ResolveString(-486927794));
                query.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486927870), owner.sqlFormatter.ToSql((object)id)));
                query.AddSql(SqlTextCatalog.ResolveString(-486927423));
                query.AddSql(SqlTextCatalog.ResolveString(-486927471));
                query.AddSql(SqlTextCatalog.ResolveString(-486927454));
                query.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486927501), owner.sqlFormatter.ToSql((object)parentId), SqlTextCatalog.ResolveString(-486927154)));
                query.AddSql(SqlTextCatalog.ResolveString(-486927107));
                query.AddSql(SqlTextCatalog.ResolveString(-486834577));
                return query.SqlSelectDT();
            }
        }

        private sealed partial class DateArgs
        {
            /// <summary>
            /// A plain field holder. No code shown here reads these fields.
            /// </summary>
            public dbAccess Owner;
            public Guid Id;
            public DateTime Date;
        }

        private sealed class ErrorContext
        {
            public Exception Error;
            public Func<string, bool> Matcher;

            /// <summary>
            /// Compares without regard to case by lowering both strings before the substring test.
            /// A null Error, a null message or a null text throws NullReferenceException.
            /// </summary>
            internal bool MessageContains(string text)
            {
                return Error.Message.ToLower().Contains(text.ToLower());
            }
        }

        private sealed class ElapsedTimerCleanup
        {
            public object Timer;
            public TimerHandlerContext Owner;

            /// <summary>
            /// Stops the timer first, so no further Elapsed events are raised. It then makes one
            /// last call to the owner's handler with a null sender and null arguments, and only
            /// then disposes the timer. Timer must hold a System.Timers.Timer, or the casts throw.
            /// </summary>
            internal void StopAndDispose()
            {
                ((System.Timers.Timer)Timer).Stop();
                Owner.ElapsedHandler.Invoke(null, null);
                ((System.Timers.Timer)Timer).Dispose();
            }
        }

        private sealed class LoadArgsByFlags
        {
            public dbAccess Owner;
            public bool IncludeDefault;
            public bool IsNew;
            public bool IncludeStatus;

            /// <summary>
            /// Builds the statement from the flags, then, when IsNew is set, adds a placeholder row
            /// at index 0 of the result. Example: with IsNew true, IncludeDefault false and
            /// IncludeStatus true, the text is the opening fragment, the status fragment, the
            /// middle fragment, the extra IsNew fragment and the closing fragment. The inserted row
            /// gets Guid.Empty, a catalog string and false in the status column.
            /// </summary>
            internal DataTable LoadWithDefault()
            {
                IDbAccess query = Owner.CreateDbAccess(false);
                query.AddSql(SqlTextCatalog.ResolveString(-486895232));
                // With IncludeDefault set, exactly one of two fragments is added, chosen by IsNew.
                // Without it, neither is added.
                if (IncludeDefault)
                {
                    if (!IsNew)
                    {
                        query.AddSql(SqlTextCatalog.ResolveString(-486895542));
                    }
                    else
                    {
                        query.AddSql(SqlTextCatalog.ResolveString(-486895513));
                    }
                }
                if (IncludeStatus)
                {
                    query.AddSql(SqlTextCatalog.ResolveString(-486895607));
                }
                query.AddSql(SqlTextCatalog.ResolveString(-486895580));
                // This fragment is added only for a new record that has no default fragment. It
                // complements the IsNew branch above, which applies only when IncludeDefault is
                // true.
                if (IsNew && !IncludeDefault)
                {
                    query.AddSql(SqlTextCatalog.ResolveString(-486895139));
                }
                query.AddSql(SqlTextCatalog.ResolveString(-486895116));
                DataTable table = query.SqlSelectDTCache();
                if (IsNew)
                {
                    // The row is inserted at position 0, so the placeholder is always first, ahead
                    // of the rows from the database.
                    table.Rows.InsertAt(table.NewRow(), 0);
                    DataRow row = table.Rows[0];
                    row[SqlTextCatalog.ResolveString(-486891664)] = Guid.Empty;
                    row[SqlTextCatalog.ResolveString(-486853940)] = SqlTextCatalog.ResolveString(-486895214);
                    if (IncludeDefault)
                    {
                        // The placeholder's columns are filled only for the flags that added
                        // matching SQL, so it sets only columns the query included.
                        row[SqlTextCatalog.ResolveString(-486891760)] = true;
                    }
                    if (IncludeStatus)
                    {
                        row[SqlTextCatalog.ResolveString(-486807085)] = false;
                    }
                }
                return table;
            }
        }

        private sealed class FilteredTableQuery3
        {
            public dbAccess Owner;
            public bool FilterOne;
            public bool FilterTwo;
            public bool FilterThree;
            public bool FilterFour;
            public Guid SchoolId;
            public Guid TeacherId;
            public int Page;

            /// <summary>
            /// Each true filter flag adds its own fragment after the fixed head of the statement. A
            /// Guid.Empty id or a negative Page leaves out its clause entirely.
            /// </summary>
            internal DataTable LoadFiltered()
            {
                IDbAccess query = Owner.CreateDbAccess(false);
                query.AddSql(SqlTextCatalog.ResolveString(-486877480));
                query.AddSql(SqlTextCatalog.ResolveString(-486877649));
                query.AddSql(SqlTextCatalog.ResolveString(-486877246));
                query.AddSql(SqlTextCatalog.ResolveString(-486877290));
                query.AddSql(SqlTextCatalog.ResolveString(-486871148));
                if (FilterOne)
                {
                    query.AddSql(SqlTextCatalog.ResolveString(-486877271));
                }
                if (FilterTwo)
                {
                    query.AddSql(SqlTextCatalog.ResolveString(-486877369));
                }
                if (FilterThree)
                {
                    query.AddSql(SqlTextCatalog.ResolveString(-486877315));
                }
                if (FilterFour)
                {
                    query.AddSql(SqlTextCatalog.ResolveString(-486877414));
                }
                query.AddSql(SqlTextCatalog.ResolveString(-486819453));
                // A non-empty SchoolId adds two fragments. The first formats the id with GuidToSql
                // and the second with ToSql.
                if (SchoolId != Guid.Empty)
                {
                    query.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486814461), Owner.sqlFormatter.GuidToSql(SchoolId)));
                    query.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486814412), Owner.sqlFormatter.ToSql((object)SchoolId), SqlTextCatalog.ResolveString(-486814078)));
                }
                if (TeacherId != Guid.Empty)
                {
                    query.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486877428), Owner.sqlFormatter.GuidToSql(TeacherId)));
                }
                // Page 0 is included. Only negative values skip the clause. For example, Page = 2
                // appends the catalog text followed by "2", while Page = -1 appends nothing.
                if (Page >= 0)
                {
                    query.AddSql(string.Concat(SqlTextCatalog.ResolveString(-486877402), Page.ToString()));
                }
                query.AddSql(SqlTextCatalog.ResolveString(-486816103));
                return query.SqlSelectDT();
            }
        }


        /// <summary>
        /// Copies the arguments into a RecipientsQuery so that QueryRecipients can run on a pool
        /// thread without further parameters.
        /// </summary>
        public async Task<DataTable> getDestinatariosAsync(string filtro, string canal, TiposEnvio tipoEnvio)
        {
            RecipientsQuery query = new RecipientsQuery();
            query.Owner = this;
            query.FilterValue = filtro;
            query.Channel = canal;
            query.DeliveryType = tipoEnvio;
            try
            {
                DataTable valueAsync = await Task.Run(new Func<DataTable>(query.QueryRecipients));
                return valueAsync;
            }
            catch (Exception ex)
            {
                // The original exception goes only to the dispatcher. The caller receives a new
                // exception with an empty message and no inner exception.
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// This method has no try/catch, so errors from getTable propagate unchanged. If the table
        /// has no rows, Rows[0] throws IndexOutOfRangeException.
        /// </summary>
        public async Task<DataRow> getLastRecordAsync()
        {
            DataRow dr = (await this.getTable(SqlTextCatalog.ResolveString(-486921764), this.SecIdSeleccionada, string.Empty, string.Empty)).Rows[0];

            return dr;
        }


        /// <summary>
        /// Follows the same pattern as getDestinatariosAsync. The activos flag is passed to
        /// LoadValues through ValuesTableQuery.IsActive.
        /// </summary>
        public async Task<DataTable> getValoresAsync(bool activos)
        {
            ValuesTableQuery query = new ValuesTableQuery();
            query.Owner = this;
            query.IsActive = activos;
            try
            {
                DataTable valueAsync = await Task.Run(new Func<DataTable>(query.LoadValues));
                return valueAsync;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// incluirDetalles is passed through unchanged as IncludeDetails. Any effect it has lies
        /// inside LoadBillingData.
        /// </summary>
        public async Task<DatosFacturacion> getDatosFacturacionAsync(Guid id, bool incluirDetalles)
        {
            BillingDataLoader loader = new BillingDataLoader();
            loader.Owner = this;
            loader.Id = id;
            loader.IncludeDetails = incluirDetalles;
            try
            {
                DatosFacturacion valueAsync = await Task.Run(new Func<DatosFacturacion>(loader.LoadBillingData));
                return valueAsync;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        public async Task<DataTable> getPendientesAsync()
        {
            try
            {
                // The setting is read on the calling thread before Task.Run, and the background
                // lambda uses that captured value.
                bool usaUnidades = AppXML.UsaUnidadesSQL();
                DataTable valueAsync = await Task.Run(delegate
                {
                    IDbAccess dbAccess;
                    checked
                    {
                        dbAccess = this.CreateDbAccess(false);
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486892991));
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486886050));
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486893007));
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486892546));
                        // When the unit setting is on, one extra fragment is added between the
                        // fixed fragments.
                        if (usaUnidades)
                        {
                            dbAccess.AddSql(SqlTextCatalog.ResolveString(-486892623));
                        }
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486892631));
                    }

                    return dbAccess.SqlSelectDTCache();
                });
                return valueAsync;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        public async Task<DataTable> getProfesoresAsync(bool EsWeb = false)
        {
            try
            {
                // The selected GUID is captured before the background work starts. A later change
                // to SecIdSeleccionada therefore does not affect a query that is already running.
                Guid secId = this.SecIdSeleccionada;
                DataTable valueAsync = await Task.Run(delegate
                {
                    IDbAccess dbAccess;
                    checked
                    {
                        dbAccess = this.CreateDbAccess(false);
                        // EsWeb picks one of two opening fragments and, further down, adds one
                        // more fragment. The remaining fragments are shared by both variants.
                        if (EsWeb)
                        {
                            dbAccess.AddSql(SqlTextCatalog.ResolveString(-486879017));
                        }
                        else
                        {
                            dbAccess.AddSql(SqlTextCatalog.ResolveString(-486879085));
                        }
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486879071));
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486879138));
                        if (EsWeb)
                        {
                            dbAccess.AddSql(SqlTextCatalog.ResolveString(-486879213));
                        }
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486879189));
                        dbAccess.AddSql(SqlTextCatalog.ResolveString(-486878784));
                        // Placeholders in the assembled text are filled with BBDDAux and the
                        // captured GUID formatted by GuidToSql, in that order.
                        dbAccess.FormatSql(new object[]
                        {
                            this.BBDDAux,
                            this.sqlFormatter.GuidToSql(secId)
                        });
                    }

                    DataTable dataTable = dbAccess.SqlSelectDT();
                    // The returned table is named from the catalog, whichever variant produced it.
                    dataTable.TableName = SqlTextCatalog.ResolveString(-486878728);
                    return dataTable;
                });
                return valueAsync;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// Bundles the id and year into a ClientDataQuery and runs its Execute method on the pool.
        /// </summary>
        public async Task<DataTable> getDatosClienteAsync(Guid id, int anio)
        {
            ClientDataQuery query = new ClientDataQuery();
            query.Db = this;
            query.Id = id;
            query.Year = anio;
            try
            {
                DataTable valueAsync = await Task.Run(new Func<DataTable>(query.Execute));
                return valueAsync;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// Runs the blocking RunMaintenance on the pool. Failures go through the dispatcher and are
        /// rethrown as an empty-message exception.
        /// </summary>
        public async Task RunMaintenanceAsync()
        {
            try
            {
                await Task.Run(new Action(this.RunMaintenance));
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Only offloads getLastRecordNoAsync to a pool thread. Unlike most methods here,
        /// exceptions reach the caller unchanged.
        /// </summary>
        public async Task<DataRow> getLastRecordAsync(Guid IdAlumno, string NombreTabla = null)
        {
            DataRow valueAsync = await Task.Run(new Func<DataRow>(delegate
            {
                return this.getLastRecordNoAsync(IdAlumno, NombreTabla);
            }));
            return valueAsync;
        }


        /// <summary>
        /// The web service decides when it can be reached. A false reply from it is returned as is.
        /// Any exception from either call is swallowed, and the check falls back to the local
        /// table.
        /// </summary>
        public async Task<bool> PuedeUsarPlataformaAsync()
        {
            try
            {
                await BaseWS.WS.AliveAsync();
                return await BaseWS.WS.AutoescuelaDeAltaAsync(this.BBDD);
            }
            catch
            {
            }
            DataTable autoescuela = await this.getAutoescuela();
            // The fallback allows use when the date column is DBNull or not yet past. For example,
            // a stored date of yesterday compared against Ahora.Now gives false. An empty table
            // throws on Rows[0].
            return autoescuela.Rows[0][SqlTextCatalog.ResolveString(-486920376)] == DBNull.Value || (DateTime)autoescuela.Rows[0][SqlTextCatalog.ResolveString(-486920376)] >= Ahora.Now;
        }


        /// <summary>
        /// Passes all six arguments unchanged to ClientSelectQuery. The filter is kept as object,
        /// so its interpretation lies inside SelectFiltered.
        /// </summary>
        public async Task<DataTable> getClientesFiltradosAsync(object filtro, bool soloActivos, bool soloPendientes, string orden, int limite, bool descendente)
        {
            ClientSelectQuery query = new ClientSelectQuery();
            query.Db = this;
            query.FilterValue = filtro;
            query.OnlyActive = soloActivos;
            query.OnlyPending = soloPendientes;
            query.OrderBy = orden;
            query.PageSize = limite;
            query.Descending = descendente;
            try
            {
                DataTable valueAsync = await Task.Run(new Func<DataTable>(query.SelectFiltered));
                return valueAsync;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// Runs BuildHierarchyReport for the given id on the pool, with the shared error handling.
        /// </summary>
        public async Task<DataTable> getInformeJerarquiaAsync(Guid id)
        {
            HierarchyReportQuery query = new HierarchyReportQuery();
            query.Owner = this;
            query.Id = id;
            try
            {
                DataTable valueAsync = await Task.Run(new Func<DataTable>(query.BuildHierarchyReport));
                return valueAsync;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }


        /// <summary>
        /// Runs DeadlockRetryReader.ExecuteWithDeadlockRetry on the pool and returns its int.
        /// Exceptions that escape it are dispatched and replaced.
        /// </summary>
        public async Task<int> getRecuentoAsync(bool incluirFiltro, Guid id)
        {
            DeadlockRetryReader reader = new DeadlockRetryReader();
            reader.Owner = this;
            reader.IncludeFilter = incluirFiltro;
            reader.Identifier = id;
            try
            {
                int valueAsync = await Task.Run(new Func<int>(reader.ExecuteWithDeadlockRetry));
                return valueAsync;
            }
            catch (Exception ex)
            {
                ExcepcionesDespachador.Despacha(ex);
                throw new Exception(string.Empty);
            }
        }
    }


}
