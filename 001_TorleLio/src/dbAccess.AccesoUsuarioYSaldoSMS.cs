/*
 * Part of the dbAccess partial class: a field bag for query filters, small helper objects that
 * hold arguments and run one statement each through a data-access object from CreaDbAccess, an SMS
 * balance lookup, private async wrappers, and a user access check. Each wrapper copies its
 * arguments into a helper, runs a synchronous loader on the thread pool with Task.Run, and sends
 * any failure to ExcepcionesDespachador.Despacha before rethrowing. AccessCheckResolver runs the
 * login through a fixed chain of checks and stops at the first one that fails. SQL text comes from
 * SqlTextCatalog.ResolveString, and values are inlined with sqlFormatter.ToSql or bound with
 * AddParam.
 */
using System;
using System.Data;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        private sealed partial class QueryParameters
        {
            /// <summary>
            /// A class of public fields only, with no behaviour of its own; the code that builds it
            /// reads and writes the fields directly.
            /// </summary>
            public dbAccess Database;

            public bool Enabled;

            public bool Forced;

            public object FilterKey;

            public bool IsExtended;

            public bool Locked;

            public DateTime FromDate;

            public DateTime EndDate;

            public object Param1;

            public object Param2;

            public object Param3;

            public object Param4;

            public object ClassFilter;

            public object CategoryFilter;

            public object Param7;

            public object DepartmentFilter;

            public object Param9;

            public bool Inactive;

            public bool Recursive;

            public DataTable Result;
        }

        private sealed class GuidFlagArgs
        {
            public dbAccess Owner;

            public bool Flag;

            public Guid RecordId;

            public string Value;

            /// <summary>
            /// Tries an update keyed on RecordId first and inserts only when no row was affected,
            /// so a record gets one row for its id.
            /// </summary>
            public bool Upsert()
            {
                Dal.IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
                if (dbAccess == null)
                {
                    // CreaDbAccess can return null here, and Upsert reports that as false rather
                    // than throwing.
                    return false;
                }
                int num = 0;
                dbAccess.AddParam(SqlTextCatalog.ResolveString(-486809620), this.Flag);
                // The timestamp is taken from Ahora.Now and is written on both the update and the
                // insert path.
                dbAccess.AddParam(SqlTextCatalog.ResolveString(-486808442), Ahora.Now);
                // The WHERE clause is a catalog fragment followed by the id formatted as a SQL
                // literal. SqlUpdate's return value is the count of affected rows, and zero sends
                // control to the insert.
                if (dbAccess.SqlUpdate(SqlTextCatalog.ResolveString(-486809700), SqlTextCatalog.ResolveString(-486809675) + this.Owner.sqlFormatter.ToSql(this.RecordId)) == 0)
                {
                    // The insert binds the id and Value as well as the flag and timestamp. This
                    // means Value is written only when the row is created and is never changed by
                    // a later update.
                    dbAccess.AddParam(SqlTextCatalog.ResolveString(-486808422), this.RecordId);
                    dbAccess.AddParam(SqlTextCatalog.ResolveString(-486809620), this.Flag);
                    dbAccess.AddParam(SqlTextCatalog.ResolveString(-486809696), this.Value);
                    dbAccess.AddParam(SqlTextCatalog.ResolveString(-486808442), Ahora.Now);
                    num = dbAccess.SqlInsert(SqlTextCatalog.ResolveString(-486809700));
                }
                return num > 0;
            }
        }

        private sealed class DataTableTextArgs
        {
            public dbAccess Owner;

            public string Filter;

            public int Code;

            /// <summary>
            /// Joins eight catalog fragments into one statement and then fills its positional
            /// placeholders. The first is Filter plus a catalog suffix, formatted as one literal,
            /// and the second is Code.
            /// </summary>
            public DataTable SelectRecords()
            {
                Dal.IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849990));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849550));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849555));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849721));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849763));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849322));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849330));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486849404));
                // The suffix is appended before ToSql, so it ends up inside the same quoted value
                // as Filter rather than as separate SQL.
                dbAccess.FormatSql(new object[]
                {
                    this.Owner.sqlFormatter.ToSql(this.Filter + SqlTextCatalog.ResolveString(-486819341)),
                    this.Owner.sqlFormatter.ToSql(this.Code)
                });
                return dbAccess.SqlSelectDT();
            }
        }

        private sealed class ActiveLoadContext
        {
            public dbAccess Owner;

            public bool IncludeExtra;

            /// <summary>
            /// Builds a fixed SELECT and runs it through the cached select path.
            /// </summary>
            public DataTable SelectCached()
            {
                Dal.IDbAccess dbAccess = this.Owner.CreaDbAccess(false);
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486868130));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486868429));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486868434));
                // The optional fragment sits between the third and fourth fragments, so the
                // statement stays in order whether or not IncludeExtra is set.
                if (this.IncludeExtra)
                {
                    dbAccess.AddSql(SqlTextCatalog.ResolveString(-486867998));
                }
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486868118));
                dbAccess.AddSql(SqlTextCatalog.ResolveString(-486868059));
                return dbAccess.SqlSelectDTCache();
            }
        }

        public async Task<int> getSaldoSMS(string bbddm = "")
        {
            // Only the empty-string default is replaced with this.BBDD. A null argument is not
            // equal to string.Empty, so it is passed to the web service as is.
            if (bbddm == string.Empty)
            {
                bbddm = this.BBDD;
            }

            return await BaseWS.WS.getSaldoSMSAsync(bbddm);
        }

        private async Task<DataTable> ExecuteTableAsync(object firstFilter, object secondFilter, object keyValue)
        {
            TableQuery tableQuery = new TableQuery();
            tableQuery.Owner = this;
            tableQuery.FirstFilter = firstFilter;
            tableQuery.SecondFilter = secondFilter;
            tableQuery.KeyValue = keyValue;
            try
            {
                // LoadTable runs on a thread-pool thread, and the arguments reach it through the
                // TableQuery fields set above.
                return await Task.Run<DataTable>(new Func<DataTable>(tableQuery.LoadTable));
            }
            catch (Exception e)
            {
                // Despacha receives the original exception. The caller then gets a new exception
                // with an empty message, so it only learns that the load failed.
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Same pattern as ExecuteTableAsync, with the two flags carried into the cached select
        /// through CachedSelectQuery.
        /// </summary>
        private async Task<DataTable> ExecuteTableFlagsAsync(bool includeDetails, bool includeTotals)
        {
            CachedSelectQuery cachedSelectQuery = new CachedSelectQuery();
            cachedSelectQuery.Db = this;
            cachedSelectQuery.IncludeDetails = includeDetails;
            cachedSelectQuery.IncludeTotals = includeTotals;
            try
            {
                return await Task.Run<DataTable>(new Func<DataTable>(cachedSelectQuery.SelectCached));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        private async Task<DataTable> ExecuteDataTableAsync()
        {
            try
            {
                return await Task.Run<DataTable>(new Func<DataTable>(this.ExecuteDataTable));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        private async Task<DataTable> ExecuteDataTableBAsync()
        {
            try
            {
                return await Task.Run<DataTable>(new Func<DataTable>(this.ExecuteDataTableB));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Has no await, so GetUpdateAuesNoAsync runs on the caller's thread. Its result or
        /// exception is carried by the returned task.
        /// </summary>
        private async Task<string> UpdateAuesAsync()
        {
            return this.GetUpdateAuesNoAsync();
        }

        /// <summary>
        /// The value reaches DataTableByObjectQuery.Execute through a field set before the
        /// thread-pool call.
        /// </summary>
        private async Task<DataTable> ExecuteTableWithArgumentAsync(object filterValue)
        {
            DataTableByObjectQuery dataTableByObjectQuery = new DataTableByObjectQuery();
            dataTableByObjectQuery.owner = this;
            dataTableByObjectQuery.filterValue = filterValue;
            try
            {
                return await Task.Run<DataTable>(new Func<DataTable>(dataTableByObjectQuery.Execute));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        private async Task<DataTable> ExecuteDataTableCAsync()
        {
            try
            {
                return await Task.Run<DataTable>(new Func<DataTable>(this.ExecuteDataTableC));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// Wraps the id in a TableByIdQuery so the id-keyed load runs off the calling thread.
        /// </summary>
        private async Task<DataTable> ExecuteTableByIdAsync(Guid recordId)
        {
            TableByIdQuery query = new TableByIdQuery();
            query.Owner = this;
            query.RecordId = recordId;
            try
            {
                return await Task.Run<DataTable>(new Func<DataTable>(query.LoadTable));
            }
            catch (Exception e)
            {
                ExcepcionesDespachador.Despacha(e);
                throw new Exception(string.Empty);
            }
        }

        private sealed class AccessCheckResolver
        {
            public dbAccess Owner;

            public string UserName;

            public string Login;

            public bool SkipPassword;

            public string Password;

            public UsuarioTiposAccesos AccessType;

            public Guid UserId;

            public Guid ExpectedUserId;

            /// <summary>
            /// Returns a response with Error set at the first failed check, or with UsuId set when
            /// all checks pass. The order is: login present, exactly one user row, password,
            /// access-type column, active column, global expiry, then the optional per-user row.
            /// </summary>
            public dbAccess.AccesoUsuarioRespuesta ResolveAccess()
            {
                this.Owner.CreaDbAccess(false);
                // UserName is substituted into the owner's connection-string format, and the
                // connection built from it serves all three queries below.
                string sql = string.Format(this.Owner.connectionString, this.UserName);
                Dal.IDbAccess dalLocal;
                // EsSqlWS chooses between a web-service-backed accessor and a direct SQL accessor,
                // and both are used through the same interface.
                if (this.Owner.EsSqlWS)
                {
                    Dal.IDbAccess dbAccess = new Dal.WSDbAccess(sql, SqlTextCatalog.ResolveString(-486825320), this.UserName, ClaveServicioSql.Password());
                    dalLocal = dbAccess;
                }
                else
                {
                    Dal.IDbAccess dbAccess = new Dal.SqlDbAccess(sql);
                    dalLocal = dbAccess;
                }
                dbAccess.AccesoUsuarioRespuesta accesoUsuarioRespuesta = new dbAccess.AccesoUsuarioRespuesta();
                // Only an empty login is rejected here, before any query runs. A null Login is not
                // equal to string.Empty, so it goes on to the lookup.
                if (this.Login == string.Empty)
                {
                    accesoUsuarioRespuesta.Error = SqlTextCatalog.ResolveString(-486920925);
                    return accesoUsuarioRespuesta;
                }
                DataTable dataTable = dalLocal.SqlSelectDT(SqlTextCatalog.ResolveString(-486920509) + this.Owner.sqlFormatter.ToSql(this.Login));
                if (dataTable.Rows.Count == 0)
                {
                    // Fail records the attempt, and the response then takes its message from
                    // LastInvalidAccess.
                    PassPolicities.Usuarios.Fail(SqlTextCatalog.ResolveString(-486920591));
                    accesoUsuarioRespuesta.Error = PassPolicities.Usuarios.LastInvalidAccess;
                    return accesoUsuarioRespuesta;
                }
                // Duplicate users for one login are an error. The message puts the login and the
                // row count between catalog fragments, so two rows produce a message containing
                // "2".
                if (dataTable.Rows.Count > 1)
                {
                    accesoUsuarioRespuesta.Error = SqlTextCatalog.ResolveString(-486920579) + this.Login + SqlTextCatalog.ResolveString(-486920594) + dataTable.Rows.Count.ToString() + SqlTextCatalog.ResolveString(-486920676);
                    return accesoUsuarioRespuesta;
                }
                // Skipped entirely when SkipPassword is true. Otherwise the supplied password and
                // two stored columns of the user row go to CorrectPass, and the second of those
                // columns is read again as a DateTime further down.
                if (!this.SkipPassword && !PassPolicities.Usuarios.CorrectPass(this.Password, dataTable.Rows[0][SqlTextCatalog.ResolveString(-486920238)].ToString(), dataTable.Rows[0][SqlTextCatalog.ResolveString(-486920256)], SqlTextCatalog.ResolveString(-486920591)))
                {
                    accesoUsuarioRespuesta.Error = PassPolicities.Usuarios.LastInvalidAccess;
                    return accesoUsuarioRespuesta;
                }
                // The enum's integer value indexes syncTableNames to pick the boolean column for
                // this kind of access. For example, an AccessType equal to 1 reads the column
                // named at syncTableNames[1].
                if (!(bool)dataTable.Rows[0][this.Owner.syncTableNames[(int)this.AccessType]])
                {
                    accesoUsuarioRespuesta.Error = SqlTextCatalog.ResolveString(-486920202) + this.AccessType.ToString().Replace(SqlTextCatalog.ResolveString(-486920212), string.Empty);
                    return accesoUsuarioRespuesta;
                }
                if (!(bool)dataTable.Rows[0][SqlTextCatalog.ResolveString(-486920296)])
                {
                    accesoUsuarioRespuesta.Error = SqlTextCatalog.ResolveString(-486920312);
                    return accesoUsuarioRespuesta;
                }
                // This query takes no values and reads row 0 directly, so it expects at least one
                // row. A non-null date earlier than now blocks every login.
                DataTable dataTable2 = dalLocal.SqlSelectDT(SqlTextCatalog.ResolveString(-486920282));
                if (dataTable2.Rows[0][SqlTextCatalog.ResolveString(-486920376)] != DBNull.Value && (DateTime)dataTable2.Rows[0][SqlTextCatalog.ResolveString(-486920376)] < Ahora.Now)
                {
                    accesoUsuarioRespuesta.Error = SqlTextCatalog.ResolveString(-486920327);
                    object value = dataTable2.Rows[0][SqlTextCatalog.ResolveString(-486920389)];
                    if (value != DBNull.Value && !string.IsNullOrEmpty(value.ToString()))
                    {
                        // The optional text column is added on a new line only when it is neither
                        // DBNull nor empty.
                        accesoUsuarioRespuesta.Error = accesoUsuarioRespuesta.Error + Environment.NewLine + ((value != null) ? value.ToString() : null);
                    }
                    return accesoUsuarioRespuesta;
                }
                // This boolean from the user row decides, together with the two ids, whether the
                // per-user row below is required.
                bool flag = (bool)dataTable.Rows[0][SqlTextCatalog.ResolveString(-486920410)];
                // Looks up the row that matches both the user's id column and UserId. Zero rows is
                // allowed at this point.
                DataTable dataTable3 = dalLocal.SqlSelectDT(SqlTextCatalog.ResolveString(-486924070) + this.Owner.sqlFormatter.ToSql(dataTable.Rows[0][SqlTextCatalog.ResolveString(-486858034)]) + SqlTextCatalog.ResolveString(-486924201) + this.Owner.sqlFormatter.ToSql(this.UserId));
                // When that row exists, either an expiry date in the past or a false boolean
                // column blocks access, and both cases give the same message.
                if (dataTable3.Rows.Count > 0)
                {
                    if (dataTable3.Rows[0][SqlTextCatalog.ResolveString(-486924214)] != DBNull.Value && (DateTime)dataTable3.Rows[0][SqlTextCatalog.ResolveString(-486924214)] < Ahora.Now)
                    {
                        accesoUsuarioRespuesta.Error = SqlTextCatalog.ResolveString(-486924165);
                        return accesoUsuarioRespuesta;
                    }
                    if (!(bool)dataTable3.Rows[0][SqlTextCatalog.ResolveString(-486924271)])
                    {
                        accesoUsuarioRespuesta.Error = SqlTextCatalog.ResolveString(-486924165);
                        return accesoUsuarioRespuesta;
                    }
                }
                // The row becomes required when the flag is false or the ids differ. For example,
                // with the flag true and UserId equal to ExpectedUserId, a missing row passes,
                // while a differing UserId needs the row and a true value in the checked column.
                if (!flag || this.UserId != this.ExpectedUserId)
                {
                    if (dataTable3.Rows.Count == 0)
                    {
                        accesoUsuarioRespuesta.Error = SqlTextCatalog.ResolveString(-486924287);
                        return accesoUsuarioRespuesta;
                    }
                    if (!(bool)dataTable3.Rows[0][SqlTextCatalog.ResolveString(-486923819)])
                    {
                        accesoUsuarioRespuesta.Error = SqlTextCatalog.ResolveString(-486924287);
                        return accesoUsuarioRespuesta;
                    }
                }
                // The password-change message is computed only when the password was actually
                // checked. It uses the stored date column and the supplied password.
                if (!this.SkipPassword)
                {
                    accesoUsuarioRespuesta.MensajeCambioPassword = PassPolicities.Usuarios.ValidatePass((DateTime)dataTable.Rows[0][SqlTextCatalog.ResolveString(-486920256)], this.Password);
                }
                // Reaching this line means every check passed, so Error stays unset and UsuId
                // carries the user's id.
                accesoUsuarioRespuesta.UsuId = (Guid)dataTable.Rows[0][SqlTextCatalog.ResolveString(-486858034)];
                return accesoUsuarioRespuesta;
            }
        }
    }
}
