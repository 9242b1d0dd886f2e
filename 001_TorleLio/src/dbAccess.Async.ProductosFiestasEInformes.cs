/*
 * Wraps synchronous dbAccess queries in async methods and defines small private request classes
 * that hold query options. Each public method runs its work on a thread-pool thread with Task.Run
 * and awaits it. Any exception goes to ExcepcionesDespachador.Despacha and is then replaced by a
 * new Exception with an empty message. Most nested classes take an IDbAccess from
 * Owner.CreateDbAccess(false), append SqlTextCatalog fragments in a fixed order, and run the text
 * as a DataTable select. DataSetLoadContext runs two such queries and derives totals, per-group
 * and summary tables from them into one DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using Dal;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using System.Management;
using WebSocket4Net;
using System.Globalization;
using System.ServiceModel;
using System.Net.NetworkInformation;


namespace TorleLio
{
    public partial class dbAccess
    {

        /// <summary>
        /// Runs GetProductoPrincipal off the calling thread. Callers never see the original
        /// exception, only an empty-message Exception raised after the dispatcher has handled the
        /// real one.
        /// </summary>
        public async Task<DataTable> GetProductosPrincipalAsync()
        {
            try
            {
                // The task is awaited inside the try, so a failure inside the background query
                // surfaces here and reaches the catch below rather than escaping unobserved.
                return await Task.Run(() => GetProductoPrincipal());
            }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }

        /// <summary>
        /// Same pattern as GetProductosPrincipalAsync; pagPadre is captured by the lambda and
        /// passed unchanged to GetProductoPrincipalDependientes.
        /// </summary>
        public async Task<DataTable> GetProductosPrincipalDependientesAsync(Guid pagPadre)
        {
            try
            {
                return await Task.Run(() => GetProductoPrincipalDependientes(pagPadre));
            }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }

        public async Task<DataTable> GetComboRelacionAgrupacionesAsync(bool byGuid, bool includeAll, Guid id)
        {
            try
            {
                // All three arguments and the owner are copied into the request before Task.Run,
                // so the background thread works only on this request object.
                FilteredRequest request = new FilteredRequest();
                request.Owner = this;
                request.ByGuid = byGuid;
                request.IncludeAll = includeAll;
                request.Id = id;
                return await Task.Run(() => request.Query());
            }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }

        /// <summary>
        /// Returns no value; completion of the task means RegisterLogin has returned. A failure is
        /// dispatched and rethrown like the query wrappers.
        /// </summary>
        public async Task RegistraLoginAsync(string origen, string fuente, bool guardarAhora)
        {
            try
            {
                LoginRegistrar registro = new LoginRegistrar();
                registro.Owner = this;
                registro.Origin = origen;
                registro.Source = fuente;
                registro.SaveNow = guardarAhora;
                await Task.Run(() => registro.RegisterLogin());
            }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }

        public async Task<DataTable> GetTablaAsync()
        {
            try
            {
                return await Task.Run(() => GetTabla());
            }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }

        /// <summary>
        /// Unlike the other requests, CodeRequest takes its back-reference through Db rather than
        /// Owner.
        /// </summary>
        public async Task<DataTable> GetTablaPorCodigoAsync(string codigo)
        {
            try
            {
                CodeRequest request = new CodeRequest();
                request.Db = this;
                request.Name = codigo;
                return await Task.Run(() => request.Execute());
            }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }

        public async Task<List<DateTime>> GetFiestasAsync(DateTime desde, DateTime hasta)
        {
            try
            {
                // The two dates go to the request unchanged; how the range bounds are treated is
                // left to LoadFiestas.
                DateRangeRequest request = new DateRangeRequest();
                request.Owner = this;
                request.StartDate = desde;
                request.EndDate = hasta;
                return await Task.Run(() => request.LoadFiestas());
            }
            catch (Exception ex) { ExcepcionesDespachador.Despacha(ex); throw new Exception(string.Empty); }
        }

        /// <summary>
        /// Pairs an owner with a rate code so the availability check becomes a parameterless method
        /// that forwards to HayTasasDisponiblesNoAsync.
        /// </summary>
        private sealed class AvailableRatesCheck
        {
            public dbAccess Owner;
            public string RateCode;

            internal bool IsRateAvailable()
            {
                return Owner.HayTasasDisponiblesNoAsync(RateCode);
            }
        }

        /// <summary>
        /// Options for one rate query. The fields are read only inside QueryRates, so they must all
        /// be set before it is called.
        /// </summary>
        private sealed class DataTableContext
        {
            public dbAccess Owner;
            public bool IncludeDetails;
            public bool IncludeArchived;
            public string Filter;
            public int Limit;
            public bool Descending;

            internal DataTable QueryRates()
            {
                Dal.IDbAccess junta = Owner.CreateDbAccess(false);
                // Each AddSql appends to the same command text, so the order of these calls fixes
                // the final SQL: base, optional details, optional archived, fixed fragment,
                // optional filter, limit, ordering.
                junta.AddSql(SqlTextCatalog.ResolveString(-486896260));
                if (IncludeDetails)
                    junta.AddSql(SqlTextCatalog.ResolveString(-486886224));
                if (IncludeArchived)
                    junta.AddSql(SqlTextCatalog.ResolveString(-486896350));
                junta.AddSql(SqlTextCatalog.ResolveString(-486895907));
                // The check compares against string.Empty only; a null Filter passes it and
                // concatenates as nothing, leaving the two wrapping fragments next to each other.
                if (Filter != string.Empty)
                    junta.AddSql(SqlTextCatalog.ResolveString(-486895893) + Filter + SqlTextCatalog.ResolveString(-486819453));
                // Limit is written into the text as digits; for example, Limit 50 with Descending
                // true yields the limit fragment, "50", then the descending closing fragment.
                junta.AddSql(SqlTextCatalog.ResolveString(-486895999) + Limit.ToString() + (Descending ? SqlTextCatalog.ResolveString(-486895942) : SqlTextCatalog.ResolveString(-486819453)));
                // Descending matters twice: once for the fragment closing the limit clause above
                // and once for the ordering fragment chosen here.
                if (Descending)
                    junta.AddSql(SqlTextCatalog.ResolveString(-486896046));
                else
                    junta.AddSql(SqlTextCatalog.ResolveString(-486896011));
                // Uses the cached select, unlike RowArgs and ExportContext, which call
                // SqlSelectDT.
                return junta.SqlSelectDTCache();
            }
        }

        private sealed class RowArgs
        {
            public dbAccess Owner;
            public int StartOffset;

            internal DataTable QueryRows()
            {
                Dal.IDbAccess junta = Owner.CreateDbAccess(false);
                junta.AddSql(SqlTextCatalog.ResolveString(-486882343));
                junta.AddSql(SqlTextCatalog.ResolveString(-486882147));
                // A negative StartOffset drops the offset clause entirely, while 0 is still
                // written. For example, -1 gives three fragments and 0 gives four, with "0"
                // appended.
                if (StartOffset >= 0)
                    junta.AddSql(SqlTextCatalog.ResolveString(-486882118) + StartOffset.ToString());
                junta.AddSql(SqlTextCatalog.ResolveString(-486886609));
                return junta.SqlSelectDT();
            }
        }

        /// <summary>
        /// Holds the report filters. Object-typed fields may be null, DBNull or a boxed value, and
        /// the bool-like ones are checked with formatter.IsNull before being cast. SearchName and
        /// SearchCode have ToString called unconditionally, so they must not be null.
        /// </summary>
        private sealed class DataSetLoadContext
        {
            public dbAccess Owner;
            public bool IsDetailed;
            public object ProductId;
            public bool IncludeCanceled;
            public object Channel;
            public DateTime DateFrom;
            public DateTime DateTo;
            public object AgencyId;
            public object ClientId;
            public object SearchName;
            public object SearchCode;
            public object MinQuantity;
            public object MaxQuantity;
            public object IsPriority;
            public object IsFlagged;
            public object IsSpecial;
            public object IsFree;
            public bool IsNotified;
            public bool IsPaid;
            public object IsActive;
            public object IsBlocked;

            /// <summary>
            /// Runs one query per type, with the same IDbAccess instance reused for both queries
            /// and later for the group list. It then builds totals over the second table and a
            /// per-group breakdown of the first.
            /// </summary>
            internal DataSet BuildReport()
            {
                Dal.IDbAccess junta = Owner.CreateDbAccess(false);
                CommonHelpers formatter = Owner.sqlFormatter;
                DataTable dt = null;
                DataSet ds = new DataSet();
                string primerTipo = SqlTextCatalog.ResolveString(-486918726);
                string segundoTipo = SqlTextCatalog.ResolveString(-486918744);
                string formatoFecha = SqlTextCatalog.ResolveString(-486824852);
                string separadorOr = SqlTextCatalog.ResolveString(-486844454);
                string cierre = SqlTextCatalog.ResolveString(-486819453);
                // The two-element array fixes the order. The first type's table is added first,
                // and after the loop dt still refers to the second type's table, which is the one
                // the totals below sum.
                foreach (string tipo in new string[] { primerTipo, segundoTipo })
                {
                    if (tipo == segundoTipo)
                    {
                        junta.AddSql(SqlTextCatalog.ResolveString(-486918845));
                    }
                    else
                    {
                        // Only the first pass embeds the type name in its header fragment, and its
                        // select list depends on IsDetailed.
                        junta.AddSql(SqlTextCatalog.ResolveString(-486918454) + tipo + SqlTextCatalog.ResolveString(-486918412));
                        junta.AddSql(SqlTextCatalog.ResolveString(-486918469));
                        junta.AddSql(SqlTextCatalog.ResolveString(-486918637));
                        if (IsDetailed)
                            junta.AddSql(SqlTextCatalog.ResolveString(-486918229));
                        else
                            junta.AddSql(SqlTextCatalog.ResolveString(-486918382));
                        junta.AddSql(SqlTextCatalog.ResolveString(-486930216));
                        junta.AddSql(SqlTextCatalog.ResolveString(-486929933));
                    }
                    // Both passes append the type name here, so each query is restricted by its
                    // own type.
                    junta.AddSql(SqlTextCatalog.ResolveString(-486929996) + tipo);
                    junta.AddSql(SqlTextCatalog.ResolveString(-486930016));
                    junta.AddSql(SqlTextCatalog.ResolveString(-486930058));
                    junta.AddSql(SqlTextCatalog.ResolveString(-486930167));
                    junta.AddSql(SqlTextCatalog.ResolveString(-486929704));
                    if (tipo == segundoTipo)
                        junta.AddSql(SqlTextCatalog.ResolveString(-486929687));
                    // When a product is given, only the product and IncludeCanceled conditions
                    // apply; the date, channel, agency, client, search and quantity filters are
                    // all skipped.
                    if (ProductId != null)
                    {
                        junta.AddSql(SqlTextCatalog.ResolveString(-486929740) + formatter.ToSql(ProductId) + SqlTextCatalog.ResolveString(-486929748) + formatter.ToSql((object)IncludeCanceled));
                    }
                    else
                    {
                        // Both bools are written as SQL literals through formatter.ToSql.
                        junta.AddSql(SqlTextCatalog.ResolveString(-486929845) + formatter.ToSql((object)IsDetailed) + SqlTextCatalog.ResolveString(-486929748) + formatter.ToSql((object)IncludeCanceled));
                        // Channel is ignored when it is null or DBNull.
                        if (Channel != null && Channel != DBNull.Value)
                            junta.AddSql(SqlTextCatalog.ResolveString(-486929823) + formatter.ToSql(Channel));
                        // Invariant culture keeps the date text independent of the machine's
                        // regional settings. Both ends use the same catalog format string.
                        string rangoFechas = DateFrom.ToString(formatoFecha, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486810757) + DateTo.ToString(formatoFecha, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486814447);
                        // Detailed without canceled rows picks one date condition; any other
                        // combination of the two flags picks the other.
                        if (IsDetailed && !IncludeCanceled)
                            junta.AddSql(SqlTextCatalog.ResolveString(-486929893) + rangoFechas);
                        else
                            junta.AddSql(SqlTextCatalog.ResolveString(-486929866) + rangoFechas);
                        // A non-null, non-DBNull AgencyId must be a boxed Guid because it is
                        // unboxed directly. Guid.Empty selects a condition with no value appended,
                        // and any other Guid is appended as a literal.
                        if (AgencyId != null && AgencyId != DBNull.Value)
                        {
                            if ((Guid)AgencyId == Guid.Empty)
                                junta.AddSql(SqlTextCatalog.ResolveString(-486929455));
                            else
                                junta.AddSql(SqlTextCatalog.ResolveString(-486929458) + formatter.ToSql(AgencyId));
                        }
                        if (ClientId != null && ClientId != DBNull.Value)
                        {
                            // Clients have four variants: Guid.Empty or a specific id, each
                            // crossed with detailed-without-canceled versus any other combination.
                            if ((Guid)ClientId == Guid.Empty)
                            {
                                if (IsDetailed && !IncludeCanceled)
                                    junta.AddSql(SqlTextCatalog.ResolveString(-486929437));
                                else
                                    junta.AddSql(SqlTextCatalog.ResolveString(-486929512));
                            }
                            else if (IsDetailed && !IncludeCanceled)
                                junta.AddSql(SqlTextCatalog.ResolveString(-486929493) + formatter.ToSql(ClientId));
                            else
                                junta.AddSql(SqlTextCatalog.ResolveString(-486929571) + formatter.ToSql(ClientId));
                        }
                        // Searches apply only from three characters: "ab" is ignored, "abc" is
                        // added. The name is normalised by NombreNormalizado, while the code only
                        // has single quotes doubled, so a'b becomes a''b inside the format string.
                        if (SearchName.ToString().Length >= 3)
                            junta.AddSql(string.Format(SqlTextCatalog.ResolveString(-486929563), formatter.NombreNormalizado(SearchName.ToString(), true)));
                        if (SearchCode.ToString().Length >= 3)
                            junta.AddSql(string.Format(SqlTextCatalog.ResolveString(-486929215), SearchCode.ToString().Replace("'", "''")));
                        // Unparsable or missing quantities become 0. Min 5 and max 10 give a
                        // range, min 5 and max 0 give only a lower bound, and min 0 and max 10 add
                        // nothing.
                        int minimo = formatter.ToInt(MinQuantity, 0);
                        int maximo = formatter.ToInt(MaxQuantity, 0);
                        if (minimo > 0 && maximo > 0)
                            junta.AddSql(SqlTextCatalog.ResolveString(-486929174) + minimo.ToString() + SqlTextCatalog.ResolveString(-486862202) + maximo.ToString());
                        else if (minimo > 0)
                            junta.AddSql(SqlTextCatalog.ResolveString(-486929271) + minimo.ToString());
                    }
                    // The non-short-circuit & gives the same result for two bools; this whole
                    // block runs only for detailed reports that include canceled rows.
                    if (IsDetailed & IncludeCanceled)
                    {
                        StringBuilder filtro = new StringBuilder();
                        // Fires if either priority or flagged is true. Unless both are true, a
                        // second condition fixes the flag to 1 or 0; for example, priority true
                        // with flagged null adds the flag condition with 0.
                        if (!formatter.IsNull(IsPriority) && (bool)IsPriority || !formatter.IsNull(IsFlagged) && (bool)IsFlagged)
                        {
                            formatter.Concatena(ref filtro, SqlTextCatalog.ResolveString(-486929242), separadorOr, true, string.Empty);
                            if (formatter.IsNull(IsPriority) || !(bool)IsPriority || formatter.IsNull(IsFlagged) || !(bool)IsFlagged)
                                junta.AddSql(SqlTextCatalog.ResolveString(-486929303) + (!formatter.IsNull(IsFlagged) && (bool)IsFlagged ? 1 : 0).ToString());
                        }
                        else if (!formatter.IsNull(IsSpecial) && !formatter.IsNull(IsFree))
                        {
                            formatter.Concatena(ref filtro, SqlTextCatalog.ResolveString(-486929408) + ((bool)IsSpecial ? 1 : 0).ToString() + SqlTextCatalog.ResolveString(-486928940) + ((bool)IsFree ? 1 : 0).ToString() + cierre, separadorOr, true, string.Empty);
                        }
                        // Free adds two alternatives and special adds four. Concatena joins every
                        // piece in filtro with the OR separator.
                        if (!formatter.IsNull(IsFree) && (bool)IsFree)
                        {
                            formatter.Concatena(ref filtro, SqlTextCatalog.ResolveString(-486928909), separadorOr, true, string.Empty);
                            formatter.Concatena(ref filtro, SqlTextCatalog.ResolveString(-486928917), separadorOr, true, string.Empty);
                        }
                        if (!formatter.IsNull(IsSpecial) && (bool)IsSpecial)
                        {
                            formatter.Concatena(ref filtro, SqlTextCatalog.ResolveString(-486928994), separadorOr, true, string.Empty);
                            formatter.Concatena(ref filtro, SqlTextCatalog.ResolveString(-486928970), separadorOr, true, string.Empty);
                            formatter.Concatena(ref filtro, SqlTextCatalog.ResolveString(-486928978), separadorOr, true, string.Empty);
                            formatter.Concatena(ref filtro, SqlTextCatalog.ResolveString(-486929082), separadorOr, true, string.Empty);
                        }
                        // When all four flags are present and false, everything gathered so far is
                        // discarded, including the combined condition added above, and replaced by
                        // a single fragment.
                        if (!formatter.IsNull(IsPriority) && !(bool)IsPriority && !formatter.IsNull(IsFree) && !(bool)IsFree
                            && !formatter.IsNull(IsSpecial) && !(bool)IsSpecial && !formatter.IsNull(IsFlagged) && !(bool)IsFlagged)
                        {
                            filtro = new StringBuilder();
                            formatter.Concatena(ref filtro, SqlTextCatalog.ResolveString(-486929027), separadorOr, true, string.Empty);
                        }
                        // An empty filtro adds nothing; otherwise it is wrapped in a catalog
                        // fragment and closed with cierre.
                        if (filtro.ToString() != string.Empty)
                            junta.AddSql(SqlTextCatalog.ResolveString(-486929047) + filtro.ToString() + cierre);
                        // Neither flag and both flags each get their own fragment. Exactly one set
                        // writes both as digits; for example, notified true and paid false gives 1
                        // then 0.
                        if (!IsNotified && !IsPaid)
                            junta.AddSql(SqlTextCatalog.ResolveString(-486929132));
                        else if (IsNotified & IsPaid)
                            junta.AddSql(SqlTextCatalog.ResolveString(-486929146));
                        else
                            junta.AddSql(SqlTextCatalog.ResolveString(-486929104) + (IsNotified ? 1 : 0).ToString() + SqlTextCatalog.ResolveString(-486929111) + (IsPaid ? 1 : 0).ToString());
                    }
                    // These two conditions apply in both passes and whether or not a product was
                    // given.
                    if (!formatter.IsNull(IsActive) && (bool)IsActive)
                        junta.AddSql(SqlTextCatalog.ResolveString(-486928703));
                    if (!formatter.IsNull(IsBlocked) && (bool)IsBlocked)
                        junta.AddSql(SqlTextCatalog.ResolveString(-486928648));
                    // The second pass always ends with two fixed fragments. For the first pass,
                    // the condition is true exactly when IsDetailed differs from IncludeCanceled;
                    // both true or both false take the last fragment.
                    if (tipo == segundoTipo)
                    {
                        junta.AddSql(SqlTextCatalog.ResolveString(-486928745));
                        junta.AddSql(SqlTextCatalog.ResolveString(-486928733));
                    }
                    else if (IsDetailed && !IncludeCanceled || !IsDetailed & IncludeCanceled)
                        junta.AddSql(SqlTextCatalog.ResolveString(-486928805));
                    else
                        junta.AddSql(SqlTextCatalog.ResolveString(-486928787));
                    dt = junta.SqlSelectDT();
                    // Naming each table by its type is what lets ds.Tables[primerTipo] find the
                    // first table again below.
                    dt.TableName = tipo;
                    ds.Tables.Add(dt);
                }

                // These five columns are summed. Their cells are cast to decimal, so each must
                // hold a decimal value in every row of the second table.
                string[] columnasSuma = new string[]
                {
                    SqlTextCatalog.ResolveString(-486808450),
                    SqlTextCatalog.ResolveString(-486808470),
                    SqlTextCatalog.ResolveString(-486808555),
                    SqlTextCatalog.ResolveString(-486808576),
                    SqlTextCatalog.ResolveString(-486876411)
                };
                // Clone copies only the schema of the second table, so the totals table has the
                // same columns but starts empty. Its single row gets a label and five running sums
                // starting at 0.
                DataTable totales = dt.Clone();
                totales.TableName = SqlTextCatalog.ResolveString(-486808555);
                DataRow totalRow = totales.NewRow();
                totalRow[SqlTextCatalog.ResolveString(-486928857)] = SqlTextCatalog.ResolveString(-486805969);
                foreach (string columna in columnasSuma)
                    totalRow[columna] = 0;
                foreach (DataRow fila in dt.Rows)
                {
                    foreach (string columna in columnasSuma)
                        totalRow[columna] = (decimal)totalRow[columna] + (decimal)fila[columna];
                }
                totales.Rows.Add(totalRow);
                ds.Tables.Add(totales);

                string colNombre = SqlTextCatalog.ResolveString(-486928555);
                string colImporte = SqlTextCatalog.ResolveString(-486928523);
                string colGrupo = SqlTextCatalog.ResolveString(-486928630);
                string importe = SqlTextCatalog.ResolveString(-486876411);
                // The group list comes from a separate select whose full text is passed directly.
                // A blank row is inserted at index 0 with amount 0 to collect rows that have no
                // group.
                DataTable grupos = junta.SqlSelectDT(SqlTextCatalog.ResolveString(-486928425));
                grupos.TableName = SqlTextCatalog.ResolveString(-486928471);
                DataRow sinGrupo = grupos.NewRow();
                grupos.Rows.InsertAt(sinGrupo, 0);
                sinGrupo[colNombre] = SqlTextCatalog.ResolveString(-486928571);
                sinGrupo[colImporte] = 0;

                // The summary has the group table's columns and one row that accumulates the
                // amounts of grouped rows only.
                DataTable resumen = grupos.Clone();
                resumen.TableName = SqlTextCatalog.ResolveString(-486928538);
                DataRow resumenRow = resumen.NewRow();
                resumen.Rows.Add(resumenRow);
                resumenRow[colNombre] = SqlTextCatalog.ResolveString(-486928619);
                resumenRow[colImporte] = 0;

                dt = ds.Tables[primerTipo];
                foreach (DataRow fila in dt.Rows)
                {
                    // Only rows whose catalog bool column is true contribute. For example, true
                    // rows of 10 in group A, 5 with no group and 3 in group A leave A at 13, the
                    // no-group row at 5 and the summary at 13.
                    if ((bool)fila[SqlTextCatalog.ResolveString(-486818528)])
                    {
                        DataRow destino;
                        if (fila[colGrupo] != DBNull.Value)
                        {
                            resumenRow[colImporte] = (decimal)resumenRow[colImporte] + (decimal)fila[importe];
                            // Takes the first row matching the group value, so every group
                            // referenced by the first table must appear in the group list or the
                            // [0] index throws.
                            destino = grupos.Select(SqlTextCatalog.ResolveString(-486928581) + fila[colGrupo].ToString() + SqlTextCatalog.ResolveString(-486824904))[0];
                        }
                        else
                        {
                            destino = sinGrupo;
                        }
                        destino[colImporte] = (decimal)destino[colImporte] + (decimal)fila[importe];
                        // Rows that received an amount are marked true, so touched groups can be
                        // told apart from ones left at 0.
                        destino[SqlTextCatalog.ResolveString(-486891760)] = true;
                    }
                }
                // Final table order in the DataSet is first type, second type, totals, groups,
                // summary.
                ds.Tables.Add(grupos);
                ds.Tables.Add(resumen);
                return ds;
            }
        }

        private sealed class BusInformesQuery
        {
            public dbAccess Owner;
            public string BusinessDate;
            public string ReportFrom;
            public string ReportTo;
            public string ReportScope;

            internal DataTable FetchInformes()
            {
                Owner.CreateDbAccess(false);
                // The data comes from the getBusInformes service call with the four strings in
                // this order, not from SQL built in this class.
                return BaseWS.WS.getBusInformes(BusinessDate, ReportFrom, ReportTo, ReportScope);
            }
        }

        private sealed class CachedFilterQuery
        {
            public dbAccess Owner;
            public bool IncludeInactive;
            public bool IncludeDeleted;

            internal DataTable LoadCached()
            {
                Dal.IDbAccess junta = Owner.CreateDbAccess(false);
                // Two optional fragments sit between the fixed opening and the two fixed closing
                // fragments, so each flag only widens the same query.
                junta.AddSql(SqlTextCatalog.ResolveString(-486898635));
                if (IncludeInactive)
                    junta.AddSql(SqlTextCatalog.ResolveString(-486898240));
                if (IncludeDeleted)
                    junta.AddSql(SqlTextCatalog.ResolveString(-486898179));
                junta.AddSql(SqlTextCatalog.ResolveString(-486898280));
                junta.AddSql(SqlTextCatalog.ResolveString(-486898252));
                return junta.SqlSelectDTCache();
            }
        }

        private sealed class ExportContext
        {
            public dbAccess Owner;
            public Guid Id;

            internal DataTable LoadById()
            {
                Dal.IDbAccess junta = Owner.CreateDbAccess(false);
                junta.AddSql(SqlTextCatalog.ResolveString(-486877088));
                junta.AddSql(SqlTextCatalog.ResolveString(-486876934));
                junta.AddSql(SqlTextCatalog.ResolveString(-486877129));
                junta.AddSql(SqlTextCatalog.ResolveString(-486876735));
                junta.AddSql(SqlTextCatalog.ResolveString(-486876770));
                junta.AddSql(SqlTextCatalog.ResolveString(-486876741));
                // Id is converted to an SQL literal by sqlFormatter.ToSql and handed to FormatSql
                // only after all six fragments have been appended.
                junta.FormatSql(new object[] { Owner.sqlFormatter.ToSql((object)Id) });
                return junta.SqlSelectDT();
            }
        }

        private sealed class ErrorHolder
        {
            public Exception Error2;
            public Func<string, bool> Matcher;

            internal bool MessageContains(string texto)
            {
                // Matches case-insensitively by lower-casing both sides with the current culture;
                // Error2, its message and texto must all be non-null.
                return Error2.Message.ToLower().Contains(texto.ToLower());
            }
        }

    }
}
