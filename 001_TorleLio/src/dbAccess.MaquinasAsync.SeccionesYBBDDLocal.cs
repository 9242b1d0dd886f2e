/*
 * Runs dbAccess database work on the thread pool and hands the results back as tasks. Each
 * IAsyncStateMachine struct copies its fields into a query object, starts one synchronous method
 * of that object with Task.Run, and completes its AsyncTaskMethodBuilder with the DataTable or int
 * it returns. The query classes get an IDbAccess from Owner.GetDbAccess(false), build SQL from
 * SqlTextCatalog.ResolveString fragments and values formatted by Owner.sqlFormatter, and run it
 * with SqlSelectDT, SqlSelectDTCache or SqlUpdate. Failures are passed to
 * ExcepcionesDespachador.Despacha and then fault the task, except for two message patterns that
 * AsyncRetryingOperation turns into result codes. ArgumentHolder removes a local database and a
 * second one whose name is derived from the same path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
  public partial class dbAccess
  {
    private partial struct AsyncSeccionesLoader : IAsyncStateMachine
    {
      /// <summary>
      /// Drives one load of the cached list. State 0 means "resuming after the awaited task
      /// finished"; any other value means a first entry, which builds the query and starts it.
      /// State -1 marks the machine as running and -2 as finished.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        CachedListQuery query = null;
        int state = State;
        DataTable result;
        try
        {
          // Only a first entry needs the query object. On resumption the pending work already
          // lives in Awaiter, so query stays null and is never read.
          if (state != 0)
          {
            query = new CachedListQuery();
            query.Owner = Owner;
            query.IncludeA = FlagOne;
            query.IncludeB = FlagTwo;
            query.Limit = Level;
          }
          try
          {
            TaskAwaiter<DataTable> awaiter;
            if (state != 0)
            {
              // Task.Run moves the synchronous SelectCachedList onto a pool thread, so the
              // caller's thread is not blocked by the database call.
              awaiter = Task.Run(new Func<DataTable>(query.SelectCachedList)).GetAwaiter();
              // If the task has not finished, the machine records state 0, keeps the awaiter and
              // registers itself as the continuation. It then returns, and MoveNext is called
              // again once the task completes.
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              // On the resume path the stored awaiter is taken and the field is reset, so the
              // machine no longer holds the finished task. State -1 marks it as running again.
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<DataTable>);
              State = -1;
            }
            // GetResult returns the DataTable, or rethrows the task's exception into the inner
            // catch.
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            // The error is first handed to the dispatcher. A new exception is then thrown, so the
            // task that callers see faults with that new exception and not with the original one.
            ExcepcionesDespachador.Despacha(error);
            throw new Exception(string.Empty);
          }
        }
        catch (Exception ex)
        {
          // Any exception reaching here, including the one thrown just above, ends the machine in
          // state -2 and faults the builder's task.
          State = -2;
          Builder.SetException(ex);
          return;
        }
        // Reached only on success; the task completes with the DataTable from the query.
        State = -2;
        Builder.SetResult(result);
      }

      /// <summary>
      /// Passes the boxed copy of this struct to the builder, which the builder needs once the
      /// machine has been moved to the heap for its continuation.
      /// </summary>
      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Same suspend-and-resume flow as the loader above, but it runs NamedTableArgs.LoadByText with
    /// TableName copied into its Text field.
    /// </summary>
    private struct AsyncNamedTableLoader : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<DataTable> Builder;
      public dbAccess Owner;
      public string TableName;
      private TaskAwaiter<DataTable> Awaiter;

      /// <summary>
      /// State 0 resumes from Awaiter; any other value builds the query and starts it. The outcome
      /// is a DataTable result or a faulted task.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        NamedTableArgs query = null;
        int state = State;
        DataTable result;
        try
        {
          if (state != 0)
          {
            query = new NamedTableArgs();
            query.Owner = Owner;
            query.Text = TableName;
          }
          try
          {
            TaskAwaiter<DataTable> awaiter;
            if (state != 0)
            {
              // LoadByText runs on a pool thread; the machine returns to its caller if it has not
              // finished yet.
              awaiter = Task.Run(new Func<DataTable>(query.LoadByText)).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<DataTable>);
              State = -1;
            }
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            // The dispatcher sees the original error before the task is faulted with a new
            // exception.
            ExcepcionesDespachador.Despacha(error);
            throw new Exception(string.Empty);
          }
        }
        catch (Exception ex)
        {
          State = -2;
          Builder.SetException(ex);
          return;
        }
        State = -2;
        Builder.SetResult(result);
      }

      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Holds the inputs for one select filtered by AplicacionId. Owner must be set before Query is
    /// called, because it supplies the connection, the privileges and the value formatter.
    /// </summary>
    private sealed class FilteredRequest
    {
      public dbAccess Owner;
      public bool ByGuid;
      public bool IncludeAll;
      public Guid Id;

      /// <summary>
      /// Builds the SQL line by line on one IDbAccess and returns the rows. ByGuid picks between
      /// two sets of catalog fragments, IncludeAll adds one extra fragment to either set, and the
      /// MP column list is shared by both.
      /// </summary>
      internal DataTable Query()
      {
        IDbAccess m = Owner.GetDbAccess(false);
        object obj = null;
        // When the user lacks the Visualizar privilege on "Agrupaciones", obj receives a grouping
        // value to filter by. When the privilege is granted, obj stays null and no grouping filter
        // is applied.
        if (!Owner.Privilegios.GetPrivilegio("Agrupaciones", TiposPrivilegio.Visualizar))
        {
          obj = Owner.getSeccionAgrupacionesNoAsync(true);
        }
        // The grouping restriction only exists in this non-ByGuid branch; the ByGuid branch
        // filters on AplicacionId alone.
        if (!ByGuid)
        {
          m.AddSql(SqlTextCatalog.ResolveString(-486857484));
          if (IncludeAll)
          {
            m.AddSql(SqlTextCatalog.ResolveString(-486857544));
          }
          m.AddSql("     MP.MarcaId, MP.AplicacionId, MP.ModeloId, MP.ModeloEnMarca, MP.Nombre, MP.Imagen, MP.Patrocinador  ");
          m.AddSql(SqlTextCatalog.ResolveString(-486857643));
          // obj is also null if getSeccionAgrupacionesNoAsync returns null, and in that case the
          // condition is skipped as well.
          if (obj != null)
          {
            // The trailing " AND" joins this condition to the AplicacionId condition added on the
            // next line, so these two lines must stay together and in this order.
            m.AddSql("     MP.Agrupacion = " + Owner.sqlFormatter.ToSql(obj) + " AND");
          }
          // Id is turned into SQL text by sqlFormatter.ToSql and appended to the statement
          // directly, not bound as a parameter.
          m.AddSql("     MP.AplicacionId = " + Owner.sqlFormatter.ToSql((object)Id));
          m.AddSql(SqlTextCatalog.ResolveString(-486857222));
        }
        else
        {
          m.AddSql(SqlTextCatalog.ResolveString(-486857749));
          if (IncludeAll)
          {
            m.AddSql(SqlTextCatalog.ResolveString(-486857809));
          }
          m.AddSql("     MP.MarcaId, MP.AplicacionId, MP.ModeloId, MP.ModeloEnMarca, MP.Nombre, MP.Imagen, MP.Patrocinador  ");
          m.AddSql(SqlTextCatalog.ResolveString(-486857877));
          m.AddSql("     MP.AplicacionId = " + Owner.sqlFormatter.ToSql((object)Id));
          m.AddSql(SqlTextCatalog.ResolveString(-486857514));
        }
        // Runs the assembled statement on the same IDbAccess that collected the text.
        return m.SqlSelectDT();
      }
    }

    /// <summary>
    /// Input for a serial-number lookup keyed by a text value and a Guid.
    /// </summary>
    private sealed class GuidStringRequest
    {
      public string Text;
      public dbAccess Owner;
      public Guid Id;

      /// <summary>
      /// Returns an empty string, without touching the database, when Text is empty or shorter than
      /// 7 characters. For example, "ABC123" (6 characters) returns at once, while "ABC1234" runs
      /// the query.
      /// </summary>
      internal string ConcatenateRows()
      {
        if (Text == string.Empty || Text.Length < 7)
        {
          return string.Empty;
        }
        IDbAccess m = Owner.GetDbAccess(false);
        m.AddSql(SqlTextCatalog.ResolveString(-486842371));
        // FormatSql fills the statement's placeholders in array order: the formatted Text first,
        // then the formatted Id.
        m.FormatSql(new object[] { Owner.sqlFormatter.ToSql(Text), Owner.sqlFormatter.ToSql((object)Id) });
        DataTable dt = m.SqlSelectDT();
        string retorno = string.Empty;
        // Each row's S4_SerialNumber is added to retorno through Concatena, with
        // Environment.NewLine passed as the separator. An empty result table leaves retorno as the
        // empty string.
        foreach (DataRow drSerie in dt.Rows)
        {
          Owner.sqlFormatter.Concatena(ref retorno, drSerie["S4_SerialNumber"].ToString(), Environment.NewLine, true, string.Empty);
        }
        return retorno;
      }
    }

    /// <summary>
    /// Input for one cached lookup by Guid; Owner supplies the connection and the formatter.
    /// </summary>
    private sealed class CacheTableQuery
    {
      public dbAccess Owner;
      public Guid Id;

      /// <summary>
      /// Six catalog fragments make up one statement, and FormatSql puts the formatted Id into its
      /// placeholder. SqlSelectDTCache runs it through the cache-aware select, and the table is
      /// then renamed from the catalog so callers can identify it by name.
      /// </summary>
      internal DataTable LoadCached()
      {
        IDbAccess m = Owner.GetDbAccess(false);
        m.AddSql(SqlTextCatalog.ResolveString(-486870764));
        m.AddSql(SqlTextCatalog.ResolveString(-486870733));
        m.AddSql(SqlTextCatalog.ResolveString(-486816351));
        m.AddSql(SqlTextCatalog.ResolveString(-486816417));
        m.AddSql(SqlTextCatalog.ResolveString(-486816462));
        m.AddSql(SqlTextCatalog.ResolveString(-486816103));
        m.FormatSql(new object[] { Owner.sqlFormatter.ToSql((object)Id) });
        DataTable dt = m.SqlSelectDTCache();
        dt.TableName = SqlTextCatalog.ResolveString(-486816079);
        return dt;
      }
    }

    /// <summary>
    /// Pairs a row array with its owner for a batch of updates that is counted.
    /// </summary>
    private sealed class RowArrayCountContext
    {
      public dbAccess Owner;
      public DataRow[] Rows;

      /// <summary>
      /// Runs one SqlUpdate per qualifying row on a single IDbAccess and returns the sum of the
      /// counts each update reports. The result is 0 for an empty array or when no row qualifies.
      /// </summary>
      internal int UpdateRows()
      {
        IDbAccess m = Owner.GetDbAccess(false);
        int updated = 0;
        foreach (DataRow row in Rows)
        {
          // Only rows whose key column text is longer than 5 characters are updated. A DBNull key
          // gives an empty string through ToString, so that row is skipped.
          if (row[SqlTextCatalog.ResolveString(-486917018)].ToString().Length > 5)
          {
            // The value from another column of the same row is added as a parameter before the
            // update that uses it.
            m.AddParam(SqlTextCatalog.ResolveString(-486917102), row[SqlTextCatalog.ResolveString(-486832910)]);
            // The WHERE text is a catalog fragment followed by the row's key value formatted by
            // sqlFormatter.ToSql.
            updated += m.SqlUpdate(SqlTextCatalog.ResolveString(-486876490), SqlTextCatalog.ResolveString(-486917109) + Owner.sqlFormatter.ToSql(row[SqlTextCatalog.ResolveString(-486917018)]));
          }
        }
        return updated;
      }
    }

    /// <summary>
    /// Async wrapper that runs ClientSearchQuery.SearchClients for Id on a pool thread and
    /// completes with its DataTable.
    /// </summary>
    private struct AsyncGuidTableLoader : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<DataTable> Builder;
      public dbAccess Owner;
      public Guid Id;
      private TaskAwaiter<DataTable> Awaiter;

      /// <summary>
      /// Uses the same state scheme as the other loaders: 0 resumes, any other value starts the
      /// work, -1 means running and -2 means finished.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        ClientSearchQuery query = null;
        int state = State;
        DataTable result;
        try
        {
          if (state != 0)
          {
            query = new ClientSearchQuery();
            query.Owner = Owner;
            query.Identifier = Id;
          }
          try
          {
            TaskAwaiter<DataTable> awaiter;
            if (state != 0)
            {
              // If the search has not finished, the machine suspends and MoveNext is called again
              // when it completes.
              awaiter = Task.Run(new Func<DataTable>(query.SearchClients)).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<DataTable>);
              State = -1;
            }
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            // The error is dispatched and a new exception then faults the returned task.
            ExcepcionesDespachador.Despacha(error);
            throw new Exception(string.Empty);
          }
        }
        catch (Exception ex)
        {
          State = -2;
          Builder.SetException(ex);
          return;
        }
        State = -2;
        Builder.SetResult(result);
      }

      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Async wrapper around DetailedTableQuery.DetailTable. It carries the mode, the date range,
    /// seven filter objects and a free-text value into the query.
    /// </summary>
    private struct AsyncFilteredTableLoader : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<DataTable> Builder;
      public dbAccess Owner;
      public int Code;
      public object Value;
      public DateTime FromDate;
      public DateTime ToDate;
      public object Status;
      public object Category;
      public object Region;
      public object Department;
      public object Supplier;
      public object Product;
      public object Tag;
      public string Notes;
      private TaskAwaiter<DataTable> Awaiter;

      /// <summary>
      /// A first entry copies every field into a new DetailedTableQuery and starts DetailTable on a
      /// pool thread; state 0 resumes and reads the result.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        DetailedTableQuery query = null;
        int state = State;
        DataTable result;
        try
        {
          if (state != 0)
          {
            query = new DetailedTableQuery();
            query.Owner = Owner;
            // Code becomes the query's Mode and Value becomes its CodeFilter.
            query.Mode = Code;
            query.CodeFilter = Value;
            query.FromDate = FromDate;
            query.ToDate = ToDate;
            query.StatusFilter = Status;
            // From here the filters are copied by position, not by name: Category fills
            // TypeFilter, Region fills CategoryFilter, Department fills GroupFilter, Supplier
            // fills RegionFilter, Product fills ZoneFilter and Tag fills BranchFilter. Keep this
            // order if fields are added or renamed.
            query.TypeFilter = Category;
            query.CategoryFilter = Region;
            query.GroupFilter = Department;
            query.RegionFilter = Supplier;
            query.ZoneFilter = Product;
            query.BranchFilter = Tag;
            query.Text = Notes;
          }
          try
          {
            TaskAwaiter<DataTable> awaiter;
            if (state != 0)
            {
              // The detailed query runs on the thread pool; an unfinished task makes the machine
              // suspend until it completes.
              awaiter = Task.Run(new Func<DataTable>(query.DetailTable)).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<DataTable>);
              State = -1;
            }
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            // Failures go to the dispatcher and then fault the task with a new exception.
            ExcepcionesDespachador.Despacha(error);
            throw new Exception(string.Empty);
          }
        }
        catch (Exception ex)
        {
          State = -2;
          Builder.SetException(ex);
          return;
        }
        State = -2;
        Builder.SetResult(result);
      }

      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Async wrapper that runs IntTableArgs.LoadAll, with Code copied into its Level, and completes
    /// with the returned table.
    /// </summary>
    private struct AsyncCodeTableLoader : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<DataTable> Builder;
      public dbAccess Owner;
      public int Code;
      private TaskAwaiter<DataTable> Awaiter;

      /// <summary>
      /// State 0 resumes with the stored awaiter; other values build the arguments and start
      /// LoadAll.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        IntTableArgs query = null;
        int state = State;
        DataTable result;
        try
        {
          if (state != 0)
          {
            query = new IntTableArgs();
            query.Owner = Owner;
            query.Level = Code;
          }
          try
          {
            TaskAwaiter<DataTable> awaiter;
            if (state != 0)
            {
              // Task.Run keeps LoadAll off the calling thread.
              awaiter = Task.Run(new Func<DataTable>(query.LoadAll)).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<DataTable>);
              State = -1;
            }
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            ExcepcionesDespachador.Despacha(error);
            throw new Exception(string.Empty);
          }
        }
        catch (Exception ex)
        {
          State = -2;
          Builder.SetException(ex);
          return;
        }
        State = -2;
        Builder.SetResult(result);
      }

      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Async wrapper that runs GuidFlagArgs2.Load with IsActive copied into its Flag and Id copied
    /// into its Id.
    /// </summary>
    private struct AsyncActiveGuidTableLoader : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<DataTable> Builder;
      public dbAccess Owner;
      public bool IsActive;
      public Guid Id;
      private TaskAwaiter<DataTable> Awaiter;

      /// <summary>
      /// Follows the same start, suspend and resume steps as the other DataTable loaders here.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        GuidFlagArgs2 query = null;
        int state = State;
        DataTable result;
        try
        {
          if (state != 0)
          {
            query = new GuidFlagArgs2();
            query.Owner = Owner;
            query.Flag = IsActive;
            query.Id = Id;
          }
          try
          {
            TaskAwaiter<DataTable> awaiter;
            if (state != 0)
            {
              // Load runs on a pool thread; its DataTable becomes the task's result.
              awaiter = Task.Run(new Func<DataTable>(query.Load)).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<DataTable>);
              State = -1;
            }
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            ExcepcionesDespachador.Despacha(error);
            throw new Exception(string.Empty);
          }
        }
        catch (Exception ex)
        {
          State = -2;
          Builder.SetException(ex);
          return;
        }
        State = -2;
        Builder.SetResult(result);
      }

      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Async wrapper that runs GuidArgs.SelectById for one Id.
    /// </summary>
    private struct AsyncTableByGuidLoader : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<DataTable> Builder;
      public dbAccess Owner;
      public Guid Id;
      private TaskAwaiter<DataTable> Awaiter;

      /// <summary>
      /// A first entry builds GuidArgs and starts SelectById; state 0 picks up the stored awaiter
      /// and reads the table.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        GuidArgs query = null;
        int state = State;
        DataTable result;
        try
        {
          if (state != 0)
          {
            query = new GuidArgs();
            query.Owner = Owner;
            query.Id = Id;
          }
          try
          {
            TaskAwaiter<DataTable> awaiter;
            if (state != 0)
            {
              awaiter = Task.Run(new Func<DataTable>(query.SelectById)).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<DataTable>);
              State = -1;
            }
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            // The dispatcher handles the error, then a new exception faults the task.
            ExcepcionesDespachador.Despacha(error);
            throw new Exception(string.Empty);
          }
        }
        catch (Exception ex)
        {
          State = -2;
          Builder.SetException(ex);
          return;
        }
        State = -2;
        Builder.SetResult(result);
      }

      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Holds the Guid for a relations-and-permissions load.
    /// </summary>
    private sealed class PermisosRelacionesQuery
    {
      public dbAccess Owner;
      public Guid Id;

      /// <summary>
      /// Wraps the synchronous GetRelaciones_PermisosDGTNoAsync in a parameterless instance method
      /// returning DataTable, the shape that Func&lt;DataTable&gt; and Task.Run take.
      /// </summary>
      internal DataTable LoadPermisosRelaciones()
      {
        return Owner.GetRelaciones_PermisosDGTNoAsync(Id);
      }
    }

    /// <summary>
    /// Inputs for a date-bounded select. UseAlternate switches the source used in the conditions
    /// and the closing fragment, ByDateOnly replaces the date-range conditions with fixed ones, and
    /// three optional filters narrow the result.
    /// </summary>
    private sealed class DateRangeQuery2
    {
      public dbAccess Owner;
      public bool UseAlternate;
      public bool ByDateOnly;
      public DateTime FromDate;
      public DateTime ToDate;
      public object Filter1;
      public object Filter2;
      public object Filter3;

      /// <summary>
      /// Builds a condition string first, then the statement around it, runs it, and post-processes
      /// one column before returning.
      /// </summary>
      internal DataTable BuildDateQuery()
      {
        IDbAccess m = Owner.GetDbAccess(false);
        // source is embedded twice in the condition and once more later in the statement, so
        // swapping it with UseAlternate changes all three places.
        string source = SqlTextCatalog.ResolveString(-486888134);
        if (UseAlternate)
        {
          source = SqlTextCatalog.ResolveString(-486888152);
        }
        string condition = SqlTextCatalog.ResolveString(-486887719) + source + SqlTextCatalog.ResolveString(-486887452) + source + SqlTextCatalog.ResolveString(-486887536);
        // With ByDateOnly set, three fixed fragments form the condition and FromDate and ToDate
        // are not used.
        if (ByDateOnly)
        {
          condition += SqlTextCatalog.ResolveString(-486887577);
          condition += SqlTextCatalog.ResolveString(-486887628);
          condition += SqlTextCatalog.ResolveString(-486891315);
        }
        else
        {
          // Both range conditions use the same catalog format string with InvariantCulture, so the
          // date text does not depend on the thread's culture.
          string dateFormat = SqlTextCatalog.ResolveString(-486824852);
          condition = condition + SqlTextCatalog.ResolveString(-486891386) + FromDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486810757) + ToDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486814447);
          condition = condition + SqlTextCatalog.ResolveString(-486891354) + FromDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486810757) + ToDate.ToString(dateFormat, CultureInfo.InvariantCulture) + SqlTextCatalog.ResolveString(-486814447);
        }
        m.AddSql(SqlTextCatalog.ResolveString(-486891450));
        m.AddSql(SqlTextCatalog.ResolveString(-486891465));
        m.AddSql(SqlTextCatalog.ResolveString(-486891103));
        m.AddSql(SqlTextCatalog.ResolveString(-486891158));
        m.AddSql(SqlTextCatalog.ResolveString(-486891240));
        m.AddSql(SqlTextCatalog.ResolveString(-486891219));
        m.AddSql(SqlTextCatalog.ResolveString(-486890771));
        m.AddSql(SqlTextCatalog.ResolveString(-486890835));
        // Only DBNull.Value skips this filter; a null Filter1 is not equal to DBNull.Value and is
        // still formatted and added.
        if (Filter1 != DBNull.Value)
        {
          m.AddSql(SqlTextCatalog.ResolveString(-486890897) + Owner.sqlFormatter.ToSql(Filter1));
        }
        m.AddSql(SqlTextCatalog.ResolveString(-486890560));
        m.AddSql(SqlTextCatalog.ResolveString(-486890606));
        m.AddSql(SqlTextCatalog.ResolveString(-486838262));
        m.AddSql(SqlTextCatalog.ResolveString(-486816842) + source + SqlTextCatalog.ResolveString(-486890585));
        // The condition built above is wrapped in catalog fragments and inserted here.
        m.AddSql(SqlTextCatalog.ResolveString(-486890638) + condition + SqlTextCatalog.ResolveString(-486819453));
        // Filter2 and Filter3 only apply when ByDateOnly is false, and each is skipped when it
        // equals DBNull.Value.
        if (!ByDateOnly && Filter2 != DBNull.Value)
        {
          m.AddSql(SqlTextCatalog.ResolveString(-486890652) + Owner.sqlFormatter.ToSql(Filter2));
        }
        if (!ByDateOnly && Filter3 != DBNull.Value)
        {
          m.AddSql(SqlTextCatalog.ResolveString(-486890750) + Owner.sqlFormatter.ToSql(Filter3));
        }
        // The closing fragment depends on UseAlternate, matching the source chosen at the start.
        if (!UseAlternate)
        {
          m.AddSql(SqlTextCatalog.ResolveString(-486890693));
        }
        else
        {
          m.AddSql(SqlTextCatalog.ResolveString(-486890300));
        }
        DataTable dt = m.SqlSelectDT();
        // DtCampoSoloUnaLinea is applied to one named column of the result, with argument 1,
        // before the table is returned.
        dbAccess.DtCampoSoloUnaLinea(dt, SqlTextCatalog.ResolveString(-486811170), 1);
        return dt;
      }
    }

    /// <summary>
    /// Input for a second cached lookup by Guid, built the same way as CacheTableQuery.
    /// </summary>
    private sealed class CachedTableByGuidQuery
    {
      public dbAccess Owner;
      public Guid Id;

      /// <summary>
      /// Six fragments form the statement, Id fills its placeholder, and SqlSelectDTCache runs it.
      /// The table is then named from the catalog.
      /// </summary>
      internal DataTable LoadCachedByGuid()
      {
        IDbAccess m = Owner.GetDbAccess(false);
        m.AddSql(SqlTextCatalog.ResolveString(-486881108));
        m.AddSql(SqlTextCatalog.ResolveString(-486881181));
        m.AddSql(SqlTextCatalog.ResolveString(-486881223));
        m.AddSql(SqlTextCatalog.ResolveString(-486880811));
        m.AddSql(SqlTextCatalog.ResolveString(-486880896));
        m.AddSql(SqlTextCatalog.ResolveString(-486880834));
        m.FormatSql(new object[] { Owner.sqlFormatter.ToSql((object)Id) });
        DataTable dt = m.SqlSelectDTCache();
        dt.TableName = SqlTextCatalog.ResolveString(-486880938);
        return dt;
      }
    }

    /// <summary>
    /// Holds the base path of a local database to remove.
    /// </summary>
    private sealed class ArgumentHolder
    {
      public string Path;

      /// <summary>
      /// SqlServerLocal is reset first, then the database at Path and the one at Path plus a
      /// catalog suffix are each removed if their mdf file exists. Returns true on every path that
      /// does not throw.
      /// </summary>
      internal bool Clean()
      {
        SqlServerLocal.Reset();
        if (File.Exists(SqlServerLocal.FicheroMdf(Path)))
        {
          // If BorrarDb fails for any reason, the mdf file is deleted directly instead. An
          // exception from File.Delete is not caught and leaves the method.
          try
          {
            SqlServerLocal.BorrarDb(Path);
          }
          catch
          {
            File.Delete(SqlServerLocal.FicheroMdf(Path));
          }
        }
        // The second database name is the base path with a catalog suffix appended, and it goes
        // through the same check and fallback.
        string secondaryName = Path + SqlTextCatalog.ResolveString(-486822853);
        if (File.Exists(SqlServerLocal.FicheroMdf(secondaryName)))
        {
          try
          {
            SqlServerLocal.BorrarDb(secondaryName);
          }
          catch
          {
            File.Delete(SqlServerLocal.FicheroMdf(secondaryName));
          }
        }
        return true;
      }
    }

    /// <summary>
    /// Async wrapper that runs DateRangeArgs.Load with a name, a date range and two filter objects.
    /// </summary>
    private struct AsyncDateRangeTableLoader : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<DataTable> Builder;
      public dbAccess Owner;
      public string Name;
      public DateTime FromDate;
      public DateTime ToDate;
      public object Filter1;
      public object Filter2;
      private TaskAwaiter<DataTable> Awaiter;

      /// <summary>
      /// A first entry copies the fields into DateRangeArgs and starts Load; state 0 resumes and
      /// reads the table.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        DateRangeArgs query = null;
        int state = State;
        DataTable result;
        try
        {
          if (state != 0)
          {
            query = new DateRangeArgs();
            query.Owner = Owner;
            query.Name = Name;
            query.FromDate = FromDate;
            query.ToDate = ToDate;
            query.Filter1 = Filter1;
            query.Filter2 = Filter2;
          }
          try
          {
            TaskAwaiter<DataTable> awaiter;
            if (state != 0)
            {
              // Load runs on the thread pool, and the machine suspends if it has not finished.
              awaiter = Task.Run(new Func<DataTable>(query.Load)).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<DataTable>);
              State = -1;
            }
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            ExcepcionesDespachador.Despacha(error);
            throw new Exception(string.Empty);
          }
        }
        catch (Exception ex)
        {
          State = -2;
          Builder.SetException(ex);
          return;
        }
        State = -2;
        Builder.SetResult(result);
      }

      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Runs ItemInsertQuery.Execute for a list of ItemTasa, a date, a reference name and a template
    /// table, and completes with Execute's int. Two recognised failures produce negative codes
    /// instead of a faulted task.
    /// </summary>
    private struct AsyncRetryingOperation : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<int> Builder;
      public dbAccess Owner;
      public List<ItemTasa> Items;
      public DateTime Date;
      public string Name;
      public DataTable Table;
      private TaskAwaiter<int> Awaiter;

      /// <summary>
      /// Uses the same state scheme as the loaders, but the inner catch can set result and fall
      /// through to SetResult instead of faulting.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        ItemInsertQuery query = null;
        int state = State;
        int result;
        try
        {
          if (state != 0)
          {
            // Owner is copied into the query's Database field and Name into its Reference field.
            query = new ItemInsertQuery();
            query.Database = Owner;
            query.Items = Items;
            query.Date = Date;
            query.Reference = Name;
            query.Template = Table;
          }
          try
          {
            TaskAwaiter<int> awaiter;
            if (state != 0)
            {
              // Execute runs on a pool thread; its int result is passed through unchanged when no
              // exception occurs.
              awaiter = Task.Run(new Func<int>(query.Execute)).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<int>);
              State = -1;
            }
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            // A failure counts as recognised only when both catalog strings of a pair appear in
            // the message after position 0. A match that starts at index 0 returns 0 from IndexOf,
            // which fails the > 0 test.
            if (error.Message.IndexOf(SqlTextCatalog.ResolveString(-486926813)) > 0 && error.Message.IndexOf(SqlTextCatalog.ResolveString(-486926382)) > 0)
            {
              // First recognised failure: the task completes with -1 instead of faulting.
              result = -1;
            }
            else if (error.Message.IndexOf(SqlTextCatalog.ResolveString(-486926372)) > 0 && error.Message.IndexOf(SqlTextCatalog.ResolveString(-486926350)) > 0)
            {
              // Second recognised failure: the task completes with -2. This is a result value and
              // is separate from State = -2.
              result = -2;
            }
            else
            {
              // Any other failure is dispatched and then faults the task with a new exception.
              ExcepcionesDespachador.Despacha(error);
              throw new Exception(string.Empty);
            }
          }
        }
        catch (Exception ex)
        {
          State = -2;
          Builder.SetException(ex);
          return;
        }
        State = -2;
        Builder.SetResult(result);
      }

      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Async wrapper that runs CodeArgs.Execute, copying Owner and Code into its lowercase owner
    /// and limit fields.
    /// </summary>
    private struct AsyncCodeArgsTableLoader : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<DataTable> Builder;
      public dbAccess Owner;
      public int Code;
      private TaskAwaiter<DataTable> Awaiter;

      /// <summary>
      /// State 0 resumes from Awaiter; any other value builds CodeArgs and starts Execute on the
      /// thread pool.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        CodeArgs query = null;
        int state = State;
        DataTable result;
        try
        {
          if (state != 0)
          {
            query = new CodeArgs();
            query.owner = Owner;
            query.limit = Code;
          }
          try
          {
            TaskAwaiter<DataTable> awaiter;
            if (state != 0)
            {
              awaiter = Task.Run(new Func<DataTable>(query.Execute)).GetAwaiter();
              if (!awaiter.IsCompleted)
              {
                State = 0;
                Awaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return;
              }
            }
            else
            {
              awaiter = Awaiter;
              Awaiter = default(TaskAwaiter<DataTable>);
              State = -1;
            }
            result = awaiter.GetResult();
          }
          catch (Exception error)
          {
            // The error is dispatched before a new exception faults the task.
            ExcepcionesDespachador.Despacha(error);
            throw new Exception(string.Empty);
          }
        }
        catch (Exception ex)
        {
          State = -2;
          Builder.SetException(ex);
          return;
        }
        State = -2;
        Builder.SetResult(result);
      }

      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
  }
}
