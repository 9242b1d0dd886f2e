/*
 * Keeps a local SQL Server database in step with a remote web service and wraps the queries around
 * it. The constructor decides whether access is local SQL or HTTP, and each operation then either
 * opens a local access object (CreateDbAccess, or CreateSqlAccess for a named database) or
 * forwards to BaseWS.WS and dbFunSync. SyncTablasFijas sends checksums of fixed tables and applies
 * the inserts the server returns, while SincronizadorEnviar compresses pending transaction rows,
 * uploads them and marks them sent only after the upload succeeds. Failed sync rows are listed,
 * normalised into table names and resolved to record ids, and SyncRowAsync with SaveSyncRecord
 * re-sends single rows for repair. Cash and arqueo work is mostly server calls plus local helpers
 * that total report tables or stamp rows before a date, and Sol/Tra requests go to the service
 * first, are stored locally and are updated later with the service's answer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using Dal;
using Dal.Utilidades;
using TorleLio.WS;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Atributos
        /// <summary>
        /// Privilegios is serialised into the XML header by sqlFormatter.GetXmlWSHeader before each
        /// authenticated web-service call below.
        /// </summary>
        public Privilegios Privilegios = new Privilegios();

        /// <summary>
        /// Static, so one flag is shared by every dbAccess instance in the process.
        /// </summary>
        public static bool CancelarFacturacion;

        #region atributos elementos formulario

        public Cache Cache = new Cache();

        /// <summary>
        /// The selection ids start as Guid.Empty; IdSeleccionado is the value setArqueoZ writes
        /// into the Caja, CajDoc and CajIng rows it matches.
        /// </summary>
        public System.Guid SecIdSeleccionada = System.Guid.Empty;
        private System.Guid cachedSecId = System.Guid.Empty;
        public System.Guid LogIdSeleccionada = System.Guid.Empty;
        public System.Guid SUsIdSeleccionada = System.Guid.Empty;
        public System.Guid IdSeleccionado = System.Guid.Empty;
        public System.Guid IdSeleccionado_aux = System.Guid.Empty;

        public int LastPTiCode = -1;

        public int SUsParCodeSeleccionada;

        #endregion

        /// <summary>
        /// Fixed identifiers, readonly per instance; the first two come from literal strings and
        /// the rest from integer and byte components, and none of them change after construction.
        /// </summary>
        public readonly System.Guid ConstanteNuevoId = new System.Guid("00000000-0000-0000-0000-000000000001");
        public readonly System.Guid ConstanteNumeracionValesId = new System.Guid("00000000-0000-0000-0000-000000000002");
        public readonly System.Guid ConstanteNumeracionCursoAId = new System.Guid(
            unchecked((int)4219870640572928220),
            5133,
            17171,
            (byte)167,
            (byte)98,
            (byte)239,
            (byte)175,
            (byte)191,
            (byte)189,
            (byte)36,
            (byte)53);
        public readonly System.Guid ConstanteNoAplicaClase = new System.Guid(
            unchecked((int)4219870640572928220),
            5133,
            17171,
            (byte)167,
            (byte)98,
            (byte)239,
            (byte)175,
            (byte)191,
            (byte)189,
            (byte)36,
            (byte)46);
        public readonly System.Guid ConstanteNumeracionCertificadoCursoAId = new System.Guid(
            unchecked((int)4219870640572928220),
            5133,
            17171,
            (byte)167,
            (byte)98,
            (byte)239,
            (byte)175,
            (byte)191,
            (byte)189,
            (byte)36,
            (byte)6);
        public readonly System.Guid ConstanteRelacionGruposAUESTeorico = new System.Guid(
            unchecked((int)4219870640572928220),
            5133,
            17171,
            (byte)167,
            (byte)98,
            (byte)239,
            (byte)175,
            (byte)189,
            (byte)39,
            (byte)7,
            (byte)0);
        public readonly System.Guid ConstanteRelacionGruposAUESDestreza = new System.Guid(
            unchecked((int)4219870640572928220),
            5133,
            17171,
            (byte)167,
            (byte)98,
            (byte)239,
            (byte)175,
            (byte)189,
            (byte)39,
            (byte)2,
            (byte)0);
        public readonly System.Guid ConstanteRelacionGruposAUESCirculacion = new System.Guid(
            unchecked((int)4219870640572928220),
            5133,
            17171,
            (byte)167,
            (byte)98,
            (byte)239,
            (byte)175,
            (byte)189,
            (byte)37,
            (byte)11,
            (byte)0);
        public readonly System.Guid ConstanteRelacionTiposTeorica = new System.Guid(
            unchecked((int)4219870640572928220),
            5133,
            17171,
            (byte)167,
            (byte)98,
            (byte)239,
            (byte)175,
            (byte)191,
            (byte)189,
            (byte)126,
            (byte)0);
        public readonly System.Guid ConstanteRelacionTiposDestreza = new System.Guid(
            unchecked((int)4219870640572928220),
            5133,
            17171,
            (byte)167,
            (byte)98,
            (byte)239,
            (byte)175,
            (byte)191,
            (byte)189,
            (byte)119,
            (byte)0);
        public readonly System.Guid ConstanteRelacionTiposCirculacion = new System.Guid(
            unchecked((int)4219870640572928220),
            5133,
            17171,
            (byte)167,
            (byte)98,
            (byte)239,
            (byte)175,
            (byte)191,
            (byte)189,
            (byte)88,
            (byte)0);

        /// <summary>
        /// Passed as the document-type argument to the arqueo search service call in
        /// getCajasBusArqueos.
        /// </summary>
        public readonly string doiUsuario = "DNI";

        private readonly int batchSize = 500;
        private readonly int pageSize = 100;
        private DateTime lastSyncTime = DateTime.MinValue;


        private string connectionString;

        /// <summary>
        /// Created in the constructor with a reference back to this instance.
        /// </summary>
        public ConServer ConServer;

        /// <summary>
        /// Both flags are set once in the constructor from the connection string; when EsSqlWS is
        /// true, CreateSqlAccess returns null instead of a SQL access object.
        /// </summary>
        public bool EsSqlLocal;
        public bool EsSqlWS;

        private string currentServerName;

        private readonly Random randomGenerator = new Random();

        private string lastSyncDatabase = string.Empty;
        private string lastSyncTableName = string.Empty;
        private int cachedPtiIndex = -1;

        public DataTable dtCacheCliente;
        public DataTable dtFiltroCliente;

        public static bool staticIsLogin;

        private bool isSyncRunning;
        private bool isTableSyncDone;
        private bool isRemoteAvailable;

        private readonly Version installedAppVersion;

        private object errorLock = new object();

        private string lastErrorMessage = string.Empty;

        private readonly string[] syncTableNames = { "Password", 
		                            "password2",
		                            "password="
		                          };

        private DataTable pendingSyncTable;
        private DataTable secondarySyncTable;

        public bool BloqueoSql;

        private bool? lastSyncResult;

        private readonly CommonHelpers sqlFormatter;

        private readonly object syncLock = new object();
        private readonly object cacheLock = new object();
        private bool isSyncBlocked;

        #endregion

        #region construcción y inicialización

        /// <summary>
        /// The order matters: culture and formatter are set first, then the connection string is
        /// resolved, the two mode flags are read from it and only then is the instance name
        /// substituted.
        /// </summary>
        public dbAccess(Version AppVersion)
        {
            CulturaES();
            installedAppVersion = AppVersion;
            sqlFormatter = new CommonHelpers();
            ConServer = new ConServer(this);

            // A configured string that already begins with "Server=" is used as it is; otherwise a
            // "Server={0}\{1};" prefix is added and the user part is appended, so the server slot
            // is still a placeholder at this point.
            connectionString = ConfigLocal.AdminCadenaConexion.StartsWith(@"Server=") ? ConfigLocal.AdminCadenaConexion : @"Server={0}\{1};" + ConfigLocal.AdminCadenaConexion + ConfigLocal.AdminUsuarioConexion;
            // Both checks are case-insensitive and run before formatting, so EsSqlLocal is true
            // only when the configured text itself contains "Server=(local)".
            EsSqlLocal = connectionString.ToLower().IndexOf(@"Server=(local)".ToLower()) >= 0;
            EsSqlWS = connectionString.ToLower().StartsWith("Server=http://".ToLower());
            // Formatting with "{0}" as the first argument keeps the server placeholder for later
            // while filling the instance; for example "Server={0}\{1};..." with instance X becomes
            // "Server={0}\X;...".
            connectionString = string.Format(connectionString, "{0}", SqlServerLocal.NombreInstancia);
        }

        #endregion

        #region public InfoVersion GetInfoVersion()

        /// <summary>
        /// Writes one freshly generated id and the given date into both the SyncLog and the
        /// SyncNextLog tables of database e, using the three-part "db..table" form.
        /// </summary>
        private void UpdateSyncDates(string e, DateTime o)
        {
            Dal.IDbAccess @as = CreateDbAccess(false);
            System.Guid v = System.Guid.NewGuid();
            @as.AddParam("LsyLdbId", v);
            @as.AddParam("LsyLsyFecha", o);
            // Exactly one row must be affected; zero or several rows make the method throw, so a
            // missing or duplicated log row stops the caller.
            if (@as.SqlUpdate("" + e + "..SyncLog") != 1)
            {
                throw new Exception("SyncLocal No existia la tabla SyncLog");
            }
            @as.AddParam("LsyLdbId", v);
            @as.AddParam("LsyLsyFecha", o);
            if (@as.SqlUpdate("" + e + "..SyncNextLog") != 1)
            {
                throw new Exception("SyncLocal No existia la tabla SyncLog");
            }
        }

        /// <summary>
        /// Runs two schema changes, widening EstSerVeh.EstSerEstado and dropping a named foreign
        /// key; both share one try, so if the first statement throws the second is not attempted
        /// and nothing reaches the caller.
        /// </summary>
        private void ExecuteCleanupSql()
        {
            Dal.IDbAccess @as = CreateDbAccess(false);
            try
            {
                @as.AddSql("alter table dbo.EstSerVeh Alter column EstSerEstado nvarchar(50)");
                @as.SqlExecNonQuery();
                @as.AddSql("alter TABLE dbo.SecVehInfInt drop constraint FK__SecVehInf__SecId__75F2AB61");
                @as.SqlExecNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// Collects the version and last-sync data for one database. A name ending in "Def" is read
        /// from its base database first, and the Def database is only consulted afterwards for its
        /// own sync date.
        /// </summary>
        public InfoVersionBBDD GetInfoVersionBBDD(string mBBDD)
        {
            InfoVersionBBDD InfoVersionBBDD = new InfoVersionBBDD();
            InfoVersionBBDD.BBDD = mBBDD;
            // The "Def" suffix is removed from the working name only, so "EmpresaDef" is queried
            // as "Empresa" while InfoVersionBBDD.BBDD keeps the full name.
            if (mBBDD.EndsWith("Def"))
            {
                mBBDD = mBBDD.Substring(0, mBBDD.Length - 3);
            }


            Dal.IDbAccess IDbAccess = CreateDbAccess(false);
            // Only the first row of SyncLog is used; an empty table makes Rows[0] throw.
            DataRow drSQL = IDbAccess.SqlSelectDT("Select * from " + mBBDD + "..SyncLog").Rows[0];

            // If either sync column is null, the log is seeded with a new id and a date one month
            // before today, and the row is read again so the casts below always see values.
            if (drSQL["LsyLdbId"] == DBNull.Value || drSQL["LsyLsyFecha"] == DBNull.Value)
            {
                UpdateSyncDates(mBBDD, Ahora.Today.AddMonths(-1));
                drSQL = IDbAccess.SqlSelectDT("Select * from " + mBBDD + "..SyncLog").Rows[0];
            }

            InfoVersionBBDD.LdbId = (System.Guid)drSQL["LsyLdbId"];
            InfoVersionBBDD.FechaSincronizado = (DateTime)drSQL["LsyLsyFecha"];

            InfoVersionBBDD.AppVersion = AppVersion.ToString();
            // ParValor and CfgValor come from the same SyncLog row and are copied as text with
            // ToString, so a null value becomes an empty string.
            InfoVersionBBDD.dbVersion = drSQL["ParValor"].ToString();
            InfoVersionBBDD.dbVersionEspecifica = drSQL["CfgValor"].ToString();
            InfoVersionBBDD.Maquina = Maquina;

            // For a Def database, its own SyncLog date replaces the base database's date, but only
            // when that date is not null.
            if (InfoVersionBBDD.BBDD.EndsWith("Def"))
            {
                drSQL = IDbAccess.SqlSelectDT("Select * from " + InfoVersionBBDD.BBDD + "..SyncLog").Rows[0];
                if (drSQL["LsyLsyFecha"] != DBNull.Value)
                {
                    InfoVersionBBDD.FechaSincronizado = (DateTime)drSQL["LsyLsyFecha"];
                }
            }

            return InfoVersionBBDD;
        }
        #endregion

        #region public bool SyncTablasFijas(string BBDD)

        /// <summary>
        /// Convenience overload that runs the sync against the current BBDD.
        /// </summary>
        public async Task<bool> SyncTablasFijas(bool SinDescarga)
        {
            return await SyncTablasFijas(this.BBDD, SinDescarga);
        }

        /// <summary>
        /// Sends a checksum per key of four fixed tables, applies whatever the server sends back,
        /// records the sync in the Txn and TxnH logs, trims SynTxnH history and mirrors FunActRes
        /// into FunActResAct. It returns true whenever it reaches the end; errors surface as
        /// exceptions.
        /// </summary>
        public async Task<bool> SyncTablasFijas(string mBBDD, bool SinDescarga)
        {
            #region csSincronizacion
            Dal.IDbAccess IDbAccess = CreateSqlAccess(mBBDD);
            #endregion

            // LdbId identifies this client to the service; NextLdbId and FechaHora are captured
            // before any download so both log updates below get the same timestamp.
            Guid LdbId = aux_LdbId;
            Guid NextLdbId = Guid.NewGuid();
            DateTime FechaHora = Ahora.FechaHoraActual;

            // With SinDescarga set, the exchange with the server is skipped entirely and only the
            // logging and FunActRes steps run.
            if (!SinDescarga)
            {
                // Each SELECT groups one table (GubLocal, Parametro, TForm, FPago) by its key and
                // aggregates SHA1 hashes of the concatenated columns, with NULLs turned into empty
                // strings, into a hex checksum. The server compares these with its own copy, and
                // the first row of the result is sent as XML after invalid XML characters are
                // removed.
                XmlDocument doc = await BaseWS.WS.SynDescargarTablasFijas(LdbId, AppVersion.ToString(), CommonHelpers.RemoveInvalidXmlChars(sqlFormatter.DictionaryToXmlString(IDbAccess.SqlSelectDT("SELECT GubId, sys.fn_varbintohexstr(ISNULL(CHECKSUM_AGG(HASHBYTES('SHA1', GubGuid + ISNULL(CONVERT(NVARCHAR(256), GubSerie), '') + ISNULL(CONVERT(NVARCHAR(256), GubFabricante), '') + ISNULL(CONVERT(NVARCHAR(256), GubModelo), '')  + ISNULL(CONVERT(NVARCHAR(256), GubServer), '')  + ISNULL(CONVERT(NVARCHAR(256), GubStation), '')  + ISNULL(CONVERT(NVARCHAR(256), GubData), ''))),0)) AS CheckSum FROM GubLocal GROUP BY GubId;" +
          "SELECT ParCodigo, sys.fn_varbintohexstr(ISNULL(CHECKSUM_AGG(HASHBYTES('SHA1', ParCodigo + ISNULL(CONVERT(NVARCHAR(256), ParValor), '') + ISNULL(CONVERT(NVARCHAR(256), ParDescrip), '') + ISNULL(CONVERT(NVARCHAR(256), ParValorAuxiliar1), '') + ISNULL(CONVERT(NVARCHAR(256), ParValorAuxiliar2), '') + ISNULL(CONVERT(NVARCHAR(256), ParValorAuxiliar3), '') + ISNULL(CONVERT(NVARCHAR(256), ParValorAuxiliar4), ''))),0)) AS CheckSum FROM Parametro GROUP BY ParCodigo;" +
          "SELECT TFaCodigo, sys.fn_varbintohexstr(ISNULL(CHECKSUM_AGG(HASHBYTES('SHA1', ISNULL(CONVERT(NVARCHAR(256),TFaCodigo), '') + ISNULL(CONVERT(NVARCHAR(256),TFaTexto), '') + ISNULL(CONVERT(NVARCHAR(256),TFaCodGallego), '') + ISNULL(CONVERT(NVARCHAR(256),TFaGruIdObligado), '') + ISNULL(CONVERT(NVARCHAR(256),TFaGruIdCentro), '') + ISNULL(CONVERT(NVARCHAR(256),TFaTipCode), '') + ISNULL(CONVERT(NVARCHAR(256),TFaAjuste), '') + ISNULL(CONVERT(NVARCHAR(256),TFaBaremacion), '') + ISNULL(CONVERT(NVARCHAR(256),TFaIdExp), '') + ISNULL(CONVERT(NVARCHAR(256),TFaIdInterno), '') + ISNULL(CONVERT(NVARCHAR(256),TFaPruOmision), '') + ISNULL(CONVERT(NVARCHAR(256),TFaIdExpAnt), '') + ISNULL(CONVERT(NVARCHAR(256),TFaIdObligadoAnt), '') + ISNULL(CONVERT(NVARCHAR(256),TFaIdCentroAnt), '')+ ISNULL(CONVERT(NVARCHAR(256),TFaIdExpNew), '') + ISNULL(CONVERT(NVARCHAR(256),TFaIdObligadoNew), '') + ISNULL(CONVERT(NVARCHAR(256),TFaIdCentroNew), '') + ISNULL(CONVERT(NVARCHAR(256),TFaCodGallegoLic), '') + ISNULL(CONVERT(NVARCHAR(256),TFaIdNuevoTram), '') + ISNULL(CONVERT(NVARCHAR(256),TFaOrden), '') + ISNULL(CONVERT(NVARCHAR(256),TFaTCGPres), ''))),0)) AS CheckSum FROM TForm GROUP BY TFaCodigo;" +
          "SELECT FPaId, sys.fn_varbintohexstr(ISNULL(CHECKSUM_AGG(HASHBYTES('SHA1', ISNULL(CONVERT(NVARCHAR(256),FPaId), '') + ISNULL(CONVERT(NVARCHAR(256),FPaServisoftId), '') + ISNULL(CONVERT(NVARCHAR(256),FPaIdExp), '') + ISNULL(CONVERT(NVARCHAR(256),FPaCtaBan), '') + ISNULL(CONVERT(NVARCHAR(256),FPaPagDia), '')+ ISNULL(CONVERT(NVARCHAR(256),FPaIdExp), '') + ISNULL(CONVERT(NVARCHAR(256),FPaIdObligado), '') + ISNULL(CONVERT(NVARCHAR(256),FPaIdCentro), '') + ISNULL(CONVERT(NVARCHAR(256),FPaTextoDriving), '') + ISNULL(CONVERT(NVARCHAR(256),FPaQueryDriving), '') + ISNULL(CONVERT(NVARCHAR(256),FPaWsDriving), '') + ISNULL(CONVERT(NVARCHAR(256),FPaTpv), '') + ISNULL(CONVERT(NVARCHAR(256),FPaIdNuevoTram), ''))),0)) AS CheckSum FROM FPago GROUP BY FPaId;", 0,false).Rows[0], false)), LdbId, false).ConfigureAwait(false);

                // A null document means there is nothing to apply; otherwise the XML is turned
                // into INSERT statements and run in one batch, then the places for active services
                // are reloaded and the carnet tables are refreshed.
                if (doc != null)
                {
                    #region csSincronizacion
                    IDbAccess.AddSql(sqlFormatter.XmlToInsert(doc));
                    IDbAccess.SqlExecNonQuery();
                    #endregion

                    SerVehUltimo.DescargarPlazas("SerId IN (SELECT SerId FROM SerVeh WHERE SerFechaBaja IS NULL AND (SerLentes = 1 OR SerIdPadre IS NULL))");
                    Self.ServiciosRest.dbFunSerVeh.ActualizaCarnets();// Actualización tabla CarVehLen y CarVehCar
                }
            }

            #region csSincronizacion

            // The Txn log is advanced to NextLdbId, while the TxnH log receives Guid.Empty as its
            // next id.
            UpdateSyncLog(mBBDD,"Txn", LdbId, FechaHora, NextLdbId);
            UpdateSyncLog(mBBDD,"TxnH", LdbId, FechaHora, Guid.Empty);
            #endregion

            #region FunActRes
            DataTable dt = IDbAccess.SqlSelectDT("Select count(*) cantidad from SynTxnH", 0, false);

            // SynTxnH is kept short: once it holds more than 50 rows, the 25 with the lowest
            // LsyLdtNumero are deleted, so 51 rows shrink to 26.
            if (Convert.ToInt64(dt.Rows[0][0]) > 50)
            {
                IDbAccess.SqlExecNonQuery(@"delete from SynTxnH where LdbId in 
                   (select LdbId from SynTxnH order by LsyLdtNumero ASC offset 0 ROWS FETCH NEXT 25 ROWS ONLY); ");
            }

            dt = IDbAccess.SqlSelectDT("Select * from FunActRes", 0, false);

            // For each FunActRes row an XML fragment is built and passed as an Xml parameter, so
            // the SQL below can read the machine, result, value and modifiable flag with .value()
            // instead of string literals.
            foreach (DataRow dr in dt.Rows)
            {
                string MaquinaXML = @"<FunActRes>
                                    <FarMaquina>" + Maquina + @"</FarMaquina>
                                    <FarResultado>" + dr["FarResultado"] + @"</FarResultado>
                                    <FarResValor>" + dr["FarResValor"] + @"</FarResValor>
                                    <FarModificable>" + dr["FarModificable"] + @"</FarModificable>
                                    </FunActRes>";

                IDbAccess.AddParam("FarResXML", MaquinaXML, SqlDbType.Xml);
                IDbAccess.AddParam("FarMaquina", Maquina);
                IDbAccess.AddParam("FarResultado", dr["FarResultado"]);
                IDbAccess.AddParam("FarResValor", dr["FarResValor"]);

                // The existence check uses the same three parameters that identify a row, so an
                // existing entry is updated in place (date, flag, user, host address) and a
                // missing one is inserted with the AppId of the user whose UsuClave is '00USYS'.
                if (Convert.ToInt64(IDbAccess.SqlSelectHashTable("Select count(*) Existe from FunActResAct where Farmaquina =@FarMaquina and FarResultado =@FarResultado and FarResValor =@FarResValor")["Existe"]) > 0)
                {
                    IDbAccess.SqlUpdate("FunActResAct", @"FarFecha=getdate(),FarModificable=TMP.FarModificable.value('FarModificable[1]','bit'),FarUsuDescrip=SYSTEM_USER,FarIlocalHost=" + getHostIPv4Address() + @"
                                       FROM
                                       (VALUES(@FarResXML)) TMP(FarModificable)
                                       WHERE 
                                       FarMaquina  = TMP.FarModificable.value('FarMaquina[1]','varchar(200)')
                                       and FarResultado  = TMP.FarModificable.value('FarResultado[1]','varchar(200)')
                                       and FarResValor = TMP.FarModificable.value('FarResValor[1]','numeric(10,0)')");
                }
                else
                {
                    IDbAccess.SqlUpdate("FunActResAct", @"INSERT Into FunActResAct Select  TMP.FarModificable.value('FarMaquina[1]','varchar(200)'), TMP.FarModificable.value('FarResultado[1]','varchar(200)'),u.AppId,TMP.FarModificable.value('FarResValor[1]','numeric(10,0)'),TMP.FarModificable.value('FarModificable[1]','bit'),SYSTEM_USER,getdate(),null,0," + getHostIPv4Address() + " FROM Users u,(VALUES(@FarResXML))TMP(FarModificable) where UsuClave='00USYS'");
                }
            }
            // Entries whose FarResValor no longer exists in FunActRes have FarClaveBaja raised by
            // one per run, but only while it is at most 20, so the counter stops at 21.
            IDbAccess.SqlUpdate("FunActResAct", @"UPDATE FunActResAct SET FarClaveBaja = FarClaveBaja+1 where FarClaveBaja <= 20 and FarResValor not in (Select FarResValor from FunActRes)");

            return true;
            #endregion


        }

        #endregion

        #region Facturación

        /// <summary>
        /// Builds a system-level SQL access object for database e on the local instance. It returns
        /// null when the instance works through the web service, so callers that need a result must
        /// check for null.
        /// </summary>
        private Dal.IDbAccess CreateSqlAccess(string e)
        {
            string o = string.Format(@"Server=(local)\" + ConfigLocal.AdminCadenaConexion + ConfigLocal.AdminUsuarioSincronizadoConexion, e, SqlServerLocal.NombreInstancia);
            if (!EsSqlWS)
            {
                SqlDbAccess v = new SqlDbAccess(o) { SystemAccess = true };
                return v;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Sends pending local transactions (rows in state 'T') to the server and marks them as
        /// sent ('E') only after every upload has succeeded. It returns false when the server
        /// rejects the batch, an upload does not complete or the final update affects no rows.
        /// </summary>
        public async Task<bool> SincronizadorEnviar(string mBBDD)
        {
            if (mBBDD.EndsWith("Def"))
            {
                mBBDD = mBBDD.Substring(0, mBBDD.Length - 3);
            }

            Dal.IDbAccess IDbAccess = CreateSqlAccess(mBBDD);

            DataTable dtTxn = IDbAccess.SqlSelectDT(@"SELECT LsyLdbId, LsyLdnNumero,LsyLdnNumeroBak, LsyLdtTabla, LsyLdtAccion, LsyLdtNumero, LsyLdtRegId, LsyLdtRegistro,  LsyLdtHastaNumero, LsyLdtFecha, LsyLdtMaquina, LsyLdnMaquina FROM SynTxn INNER JOIN SynTxnN ON LsyLdbId = LdbId AND LsyLdnNumero = LdnNumero WHERE LsyLdnEstado = 'T'", 0, false);
            // The two id arrays are sized to all pending rows and filled by index, so entries
            // after an 'f' row keep their default values.
            Guid[] LdbIds = new Guid[dtTxn.Rows.Count];
            int[] LdtIds = new int[dtTxn.Rows.Count];

            int cero = dtTxn.Rows.Count;

            System.Collections.Hashtable ht = IDbAccess.SqlSelectHashTable("", 0, false);

            DataRow DrHashTable = dtTxn.NewRow();

            // The loop collects ids until the first row whose action is "f"; that row is kept in
            // DrHashTable and stops the scan. If no such row exists, DrHashTable stays the
            // detached empty row created above.
            for (int i = 0; i < dtTxn.Rows.Count; i++)
            {
                DataRow dr = dtTxn.Rows[i];

                if ((string)dr["LsyLdtAccion"] != "f")
                {
                    LdbIds[i] = (Guid)dr["LsyLdbId"];
                    LdtIds[i] = (int)dr["LsyLdtNumero"];
                }
                else
                {
                    DrHashTable = dr;
                    break;
                }
            }

            // The whole table, including any rows after the "f" row, is serialised to XML and
            // gzip-compressed for the call.
            string XmlTxn = sqlFormatter.DataTableToXml("SynTxn", dtTxn);
            byte[] BytesZip = Gzip.SerielizeObject(XmlTxn);

            if (dtTxn.Rows.Count > 0)
            {
                #region csSincronizacion
                System.Guid NextLdbId = System.Guid.NewGuid();
                DateTime FechaHora = Ahora.FechaHoraActual;

                var objrd = Task.Run(()=>BaseWS.WS.sincronizadorEnviar(DrHashTable, aux_LdbId, aux_BBDDAlias, NextLdbId, FechaHora, BytesZip, LdbIds, LdtIds));
                #endregion

                // A true reply from the service maps cero to 0; false maps it to 1 and ends the
                // method with false before anything is marked sent.
                cero = await objrd ? 0 : 1; 

                if (cero == 1)
                {
                    return false;
                }
            }

            #region csSincronizacion


            Task[] tks = new Task[ht.Count];

            // With no entries to upload, the rows are marked sent at once, and success depends on
            // at least one row being updated.
            if (ht.Count == 0)
            {
                IDbAccess.AddSql(@"update SynTxnN set LdnEstado='E' where LdbId='" + aux_LdbId + @"' and LdnEstado<>'E';update SynTxnH set LsyLdnEstado='E'");
                if (IDbAccess.SqlExecNonQuery() >= 1)
                {
                    return true;
                }
            }
            else
            {
                // The mark-as-sent SQL is only queued here and is executed after every SincroSubir
                // task has finished, so a failed upload leaves the rows pending for the next run.
                IDbAccess.AddSql(@"update SynTxnN set LdnEstado='E' where LdbId='" + aux_LdbId + @"' and LdnEstado<>'E';update SynTxnH set LsyLdnEstado='E'");

                int index = 0;

                // One upload task is started per hashtable entry and all of them run concurrently;
                // the loop after WhenAll returns false unless each task ran to completion.
                foreach (DictionaryEntry de in ht)
                {
                    tks[index++] = BaseWS.WS.SincroSubir((Dictionary<String, String>)de.Value, aux_LdbId, aux_BBDDAlias);
                }

                await Task.WhenAll(tks);

                foreach (Task tk in tks)
                {
                    if (tk.Status !=  TaskStatus.RanToCompletion)
                    {
                        return false;
                    }
                }

                if (IDbAccess.SqlExecNonQuery() >= 1)
                {
                    return true;
                }
            }

            return false;
            #endregion
        }


        /// <summary>
        /// Removes any "Def" suffix and opens access to that database, then hands the receive step
        /// to dbFunSync without forcing a sync.
        /// </summary>
        public async Task<bool> SincronizadorRecibir(string mBBDD)
        {
            #region csSincronizacion
            if (mBBDD.EndsWith("Def"))
            {
                mBBDD = mBBDD.Substring(0, mBBDD.Length - 3);
            }

            Dal.IDbAccess IDbAccess = CreateSqlAccess(mBBDD);
            #endregion


            return await dbFunSync.SincronizadorRecibir(/*FuerzaSync*/false);
        }

        #region sincronizador
        #region validación y arreglo de la sincronización

        /// <summary>
        /// Re-sends one failed sync row on a worker thread. On success the row becomes 'E', its
        /// hash moves to LsyLdnHashClave and the client date is stamped; on failure it goes back to
        /// 'P' with its parameter and hash cleared, so it can be picked up again.
        /// </summary>
        private async Task SyncRowAsync(DataRow e, IDbAccess o, Guid v)
        {
            #region csSincronizacion
            bool res = await Task.Run(() => SaveSyncRecord(e["LdbId"], (Guid)e["LsyLdbId"], e["LdnId"].ToString(), e["LsyLdnSec"].ToString(), e, BBDD, Convert.ToString(sqlFormatter.GetXmlWSHeader(Privilegios)), e["LdnHashClave"].ToString()));
            #endregion
            if (res)
            {
                #region csSincronizacion
                // Both updates find the row by LsyLdbId and LsyLdnNumero taken from the same
                // source row, so only that one transaction line changes.
                o.SqlUpdate("SynTxnN", "LdnEstado='E', LsyLdnHashClave=LdnHashClave, LdnHashClave=NULL,LdnFechaEnCliente=getdate()", "LdbId='" + e["LsyLdbId"].ToString() + "' and LdnNumero='" + e["LsyLdnNumero"].ToString() + "'");
                #endregion
            }
            else
            {
                #region csSincronizacion
                o.SqlUpdate("SynTxnN", "LdnEstado='P', LdnParam=NULL, LdnHashClave=NULL", "LdbId='" + e["LsyLdbId"].ToString() + "' and LdnNumero='" + e["LsyLdnNumero"].ToString() + "'");
                #endregion
            }
        }


        /// <summary>
        /// Compresses the row as a dictionary and asks the service to repair it. Any SQL the
        /// service returns is run against database ch. A null reply, or no SQL access object
        /// (web-service mode), gives false.
        /// </summary>
        private bool SaveSyncRecord(object e, Guid o, string v, string @as, DataRow by, string ch, string @do, string dr)
        {
            #region csSincronizacion
            byte[] ds = Gzip.SerielizeObject(sqlFormatter.DictionaryFromDataRow(by));
            string dt = BaseWS.WS.ReparaSincronizado(e, o, CommonHelpers.RemoveInvalidXmlChars(v), CommonHelpers.RemoveInvalidXmlChars(@as), ds, ch, @do, dr);
            if (dt != null)
            {
                Dal.IDbAccess ex = CreateSqlAccess(ch);
                if (ex == null)
                {
                    return false;
                }
                ex.AddSql(dt);
                ex.SqlExecNonQuery();
            }
            #endregion
            return dt != null;
        }

        #endregion

        /// <summary>
        /// Lists the distinct table names that have unsent sync rows with a stored parameter, after
        /// removing the suffixes that mark variant tables.
        /// </summary>
        public async Task<System.Collections.Generic.List<string>> GetNombreTablasErrorSincronizado()
        {

            System.Collections.Generic.List<string> listaNombreTablasNoSync = new System.Collections.Generic.List<string>();

            Dal.IDbAccess IDbAccess1 = CreateDbAccess(false);

            // The Modern_Spanish_CS_AI collation sorts case-sensitively but ignores accents, which
            // sets the order in which names first appear before Distinct.
            IDbAccess1.AddSql(@"select LdtTabla from SynTxnN inner join SynTxnT ON LdnId=LtnId where LdnEstado<>'E' AND LdnParam IS NOT NULL ORDER BY SynTxnT.LdtTabla collate Modern_Spanish_CS_AI");

            DataTable dtError = IDbAccess1.SqlExecReaderDT(aux_LdbId);

            foreach (DataRow dr in dtError.Rows)
            {
                StringBuilder sbAuxTablas = new StringBuilder().Append(dr[0].ToString());

                // Names of four characters or fewer are kept as they are. Longer ones lose a
                // trailing "Tran" or "Trad", then a trailing "I" or "H", so "ClidCliITran" becomes
                // "ClidCliI" and then "ClidCli".
                if (sbAuxTablas.Length > 4)
                {
                    if ((sbAuxTablas.ToString()).Substring((sbAuxTablas.ToString()).Length - 4) == "Tran" || (sbAuxTablas.ToString()).Substring((sbAuxTablas.ToString()).Length - 4) == "Trad" || (sbAuxTablas.ToString()).Substring((sbAuxTablas.ToString()).Length - 4) == "TranBak")
                        sbAuxTablas.Remove(sbAuxTablas.Length - 4, 4);

                    if ((sbAuxTablas.ToString()).Substring((sbAuxTablas.ToString()).Length - 1) == "I" || (sbAuxTablas.ToString()).Substring((sbAuxTablas.ToString()).Length - 1) == "H")
                        sbAuxTablas.Remove(sbAuxTablas.Length - 1, 1);

                    if (sbAuxTablas.ToString().EndsWith("er") && sbAuxTablas.Length > 7 && sbAuxTablas.ToString().Substring(sbAuxTablas.Length - 7, 7).ToLower() == "nterino") {
                        sbAuxTablas.Remove(sbAuxTablas.Length - 7, 7);
                        sbAuxTablas.Append("Interno");
                    }        
                }          

                listaNombreTablasNoSync.Add(sbAuxTablas.ToString());
            }

            // Distinct keeps the first occurrence of each name, so the collation order from the
            // query is preserved.
            listaNombreTablasNoSync = listaNombreTablasNoSync.Distinct().ToList<string>();

            return listaNombreTablasNoSync;
        }

        /// <summary>
        /// Turns the table names into an SQL IN list and returns, for each non-"f" transaction on
        /// those tables, its table, action and the matching record id.
        /// </summary>
        public async Task<DataTable> GetIdsTablasErrorSincronizado(System.Collections.Generic.List<string> ListTablasNoSync)
        {

            StringBuilder sbAuxTablas = new StringBuilder();
            DataTable dtTablasNoSyncIds = new DataTable();

            // Each name is quoted with single quotes doubled, so ["Cli", "O'X"] becomes 'Cli',
            // 'O''X'; a null entry becomes ''.
            foreach (string str in ListTablasNoSync)
            {
                if (sbAuxTablas.Length != 0)
                    sbAuxTablas.Append(", ");
                sbAuxTablas.Append("'" + str?.Replace("'", "''") + "'");
            }

            Dal.IDbAccess IDbAccess1 = CreateDbAccess(false);

            // Any leftover #TmpTxnT from earlier on the same connection is dropped first, so that
            // the CREATE TABLE that follows does not fail.
            IDbAccess1.AddSql(" IF (OBJECT_ID('tempdb..#TmpTxnT') Is Not Null) BEGIN DROP TABLE #TmpTxnT END;");
            // The identity column records the insertion order (LdnNumero, then LdtNumero
            // descending), and the final SELECT sorts on it. RegId comes from BorrarT for
            // deletions ('D') and from TranT otherwise, with a fixed zero Guid when no row
            // matches.
            IDbAccess1.AddSql(@" CREATE TABLE #TmpTxnT" +
                                "(" +
                                "GCarTabla nvarchar(50) NOT NULL," +
                                "GCarAccion nvarchar(1) NOT NULL," +
                                "GCarRegId bigint IDENTITY(1,1) NOT NULL Primary Key(GCarRegId)" +
                                ");" +
                                "INSERT INTO #TmpTxnT(GCarTabla, GCarAccion)" +
                                "   SELECT TfiTabla, TfuAccion FROM Txn " +
                                "   INNER JOIN TxnT ON Ldtid = TfuId" +
                                "   WHERE LdtTabla IN(" + sbAuxTablas + ")AND LdtAccion <> 'f' ORDER BY LdnNumero, LdtNumero Desc;" +
                                "SELECT GCarTabla, GCarAccion, RegId=CASE GCarAccion WHEN 'D' THEN COALESCE(BorrarT.TFiId, '00000000-0000-0000-0000-000000000000')" +
                                "ELSE COALESCE(TranT.TFiId, '00000000-0000-0000-0000-000000000000')END FROM #TmpTxnT" +
                                "   LEFT JOIN BorrarT ON GCarTabla = TfiTabla" +
                                "   LEFT JOIN TranT ON GCarTabla = TfdTabla ORDER BY GCarRegId, RegId;");

            dtTablasNoSyncIds = await Task.Run(() => IDbAccess1.SqlExecReaderDT(aux_LdbId));

            return dtTablasNoSyncIds;
        }

        /// <summary>
        /// Removes any "Def" suffix before handing the clean-up of that database to dbFunSync.
        /// </summary>
        public async Task<bool> LimpiaTablasAsync(string mBBDD)
        {
            #region csSincronizacion
            if (mBBDD.EndsWith("Def"))
            {
                mBBDD = mBBDD.Substring(0, mBBDD.Length - 3);
            }
            #endregion
            return await dbFunSync.LimpiaTablasAsync(mBBDD);
        }

        #region comprobación de sincronización

        /// <summary>
        /// Thin async wrappers: PropagaGuid and ReparaSincronizadoTablas pass their arguments
        /// straight to dbFunSync and return its result.
        /// </summary>
        public async Task<bool> PropagaGuid(string ATaTabla, Guid ATaId, bool ATaDelete)
        {
            return await dbFunSync.PropagaGuid(ATaTabla, ATaId, ATaDelete);
        }
        #endregion

        public async Task<string> ReparaSincronizadoTablas(bool FuerzaServer = false)
        {
            return await dbFunSync.ReparaSincronizadoTablas(FuerzaServer);
        }
        #endregion

        #region public DataSet getCajasMovimientos(DateTime Desde, DateTime Hasta, Guid SecId, Guid UsuId, Guid FPaId, Guid ConId)

        /// <summary>
        /// All filtering is done by the service; this method only forwards the filters with the
        /// client id and privilege header.
        /// </summary>
        public async Task<DataSet> getCajasMovimientos(DateTime Desde, DateTime Hasta, bool Cargo = true, bool Pago = true,
                                                 bool GCargo = true, bool GPago = true,
                                                 object SecIdMovi = null, object SecId = null,
                                                 object GruId = null, object UsuId = null,
                                                 object FPaId = null, object TipId = null,
                                                 object PerId = null, object ConId = null,
                                                 bool SoloNoArqueado = false, object ArqId = null,
                                                 object CliId = null, bool Agrupado = false)
        {
            #region inicio
            // These locals are passed by position as column labels or empty values, so their order
            // must match the service's parameter list; only DoiUsuario, Comentario, TFaPluralLU
            // and TFaTipLU carry non-empty text.
            string Mensaje = string.Empty;
            string Documento = string.Empty;
            string TmpTGId = string.Empty;
            string Vehiculo = string.Empty;
            string Alumno = string.Empty;
            string Desc = string.Empty;
            string Importe14 = string.Empty;
            string Importe21 = string.Empty;
            string ImporteTotal = string.Empty;
            string TipoPago = string.Empty;
            string IddTipoPago = string.Empty;
            string Cargo2 = string.Empty;
            string Pago2 = string.Empty;
            string GCargo2 = string.Empty;
            string GPago2 = string.Empty;
            string RecCob2 = string.Empty;
            string Fecha2 = string.Empty;
            string TiM2 = string.Empty;
            string DoiUsuario = "DNI";
            string Comentario = "Comentario";
            string TFaPluralLU = "TFaPlural";
            string TFaTipLU = "TFaTip";
            string IdSerVeh = string.Empty;
            string IdServicioDepositado = string.Empty;
            string Serie = string.Empty;
            string Modelo = string.Empty;
            string IdTramitacion = string.Empty;
            string IdDevolucion = string.Empty;
            #endregion

            #region llamarWSInserci

            return await BaseWS.WS.getCajasMovimientos(Desde, Hasta, Cargo, Pago, GCargo, GPago, SecIdMovi, SecId, GruId, UsuId, FPaId, TipId, PerId, ConId, SoloNoArqueado, ArqId, CliId,
                                                               aux_LdbId, sqlFormatter.GetXmlWSHeader(Privilegios), Desc, Importe14, Importe21, ImporteTotal, Vehiculo, Alumno, DoiUsuario, Cargo2, Pago2, GCargo2, GPago2, RecCob2,
                                                               Fecha2, TiM2, Mensaje, Documento, TFaPluralLU, TFaTipLU, TmpTGId, Comentario, IdSerVeh, IdServicioDepositado, Serie, Modelo, IdTramitacion, TipoPago, IdDevolucion);
            #endregion

        }
        #endregion
        #region FacturacionMultiple

        /// <summary>
        /// Returns a one-row table with the same columns as e, named "GruposMasivo", whose Cargo,
        /// Pago and Saldo hold the sums over every row of e. For rows (10,4,6) and (5,5,0) the
        /// totals are 15, 9 and 6. Each input row must hold non-null decimals in these columns, or
        /// the cast throws.
        /// </summary>
        private DataTable BuildTotalsRow(DataTable e)
        {
            DataTable o = e.Clone();
            o.TableName = "GruposMasivo";
            DataRow v = o.NewRow();
            o.Rows.Add(v);
            v["FacImporte"] = "Total importe bruto";
            v["Cargo"] = 0;
            v["Pago"] = 0;
            v["Saldo"] = 0;
            foreach (DataRow by in e.Rows)
            {
                v["Cargo"] = (decimal)v["Cargo"] + (decimal)by["Cargo"];
                v["Pago"] = (decimal)v["Pago"] + (decimal)by["Pago"];
                v["Saldo"] = (decimal)v["Saldo"] + (decimal)by["Saldo"];
            }
            return o;
        }

        /// <summary>
        /// Changes o in place: it renames Departamento to Desc and Descripcion to FacImporte, adds
        /// zeroed decimal Cargo, Pago and Saldo, then accumulates income rows of e into the summary
        /// row whose Desc matches.
        /// </summary>
        private DataTable BuildCajaSummary(DataTable e, DataTable o)
        {
            o.Columns["Departamento"].ColumnName = "Desc";
            o.Columns["Descripcion"].ColumnName = "FacImporte";
            o.Columns.Add("Cargo", typeof(decimal));
            o.Columns.Add("Pago", typeof(decimal));
            o.Columns.Add("Saldo", typeof(decimal));
            foreach (DataRow ds in o.Rows)
            {
                ds["Cargo"] = 0;
                ds["Pago"] = 0;
                ds["Saldo"] = 0;
            }
            foreach (DataRow by in e.Rows)
            {
                // Only rows with IsIngreso true count. Cargo adds to Cargo and Saldo, Pago adds to
                // Pago and subtracts from Saldo, and only the first matching summary row is
                // updated; rows of e with no matching Desc are ignored.
                if (((bool)by["IsIngreso"]) && (by["Cargo"] != DBNull.Value))
                {
                    DataRow[] ch = o.Select("Desc = '" + by["Desc"]?.ToString().Replace("'", "''") + "'");
                    if (ch.Length != 0)
                    {
                        ch[0]["Cargo"] = (decimal)ch[0]["Cargo"] + (decimal)by["Cargo"];
                        ch[0]["Saldo"] = (decimal)ch[0]["Saldo"] + (decimal)by["Cargo"];
                    }
                }
                if (((bool)by["IsIngreso"]) && (by["Pago"] != DBNull.Value))
                {
                    DataRow[] @do = o.Select("Desc = '" + by["Desc"]?.ToString().Replace("'", "''") + "'");
                    if (@do.Length != 0)
                    {
                        @do[0]["Pago"] = (decimal)@do[0]["Pago"] + (decimal)by["Pago"];
                        @do[0]["Saldo"] = (decimal)@do[0]["Saldo"] - (decimal)by["Pago"];
                    }
                }
            }
            // The loop runs backwards so that RemoveAt does not shift rows still to be visited; a
            // group with Cargo 100 and Pago 100 ends at Saldo 0 and is removed.
            for (int dr = o.Rows.Count - 1; dr >= 0; dr--)
            {
                if ((decimal)o.Rows[dr]["Saldo"] == Decimal.Zero)
                {
                    o.Rows.RemoveAt(dr);
                }
            }
            o.TableName = "GruposSubtotales";
            o.AcceptChanges();
            return o;
        }

        /// <summary>
        /// Builds a single-row table, finally named "GruposTotalesV", that sums ImporteTotal,
        /// Cargo, ImpTipoPago and Pago over income rows only. Null cells are skipped, so a row with
        /// Cargo 50 and a null Pago adds 50 to Cargo and nothing to Pago.
        /// </summary>
        private DataTable BuildArqueoTotals(DataTable e)
        {
            DataTable o = new DataTable("GruposTotales");
            o.Columns.Add("ImporteTotal", typeof(decimal));
            o.Columns.Add("Cargo", typeof(decimal));
            o.Columns.Add("ImpTipoPago", typeof(decimal));
            o.Columns.Add("Pago", typeof(decimal));
            DataRow v = o.NewRow();
            v["ImporteTotal"] = 0;
            v["Cargo"] = 0;
            v["ImpTipoPago"] = 0;
            v["Pago"] = 0;
            foreach (DataRow by in e.Rows)
            {
                if ((bool)by["IsIngreso"])
                {
                    if (by["ImporteTotal"] != DBNull.Value)
                    {
                        v["ImporteTotal"] = (decimal)v["ImporteTotal"] + (decimal)by["ImporteTotal"];
                    }
                    if (by["Cargo"] != DBNull.Value)
                    {
                        v["Cargo"] = (decimal)v["Cargo"] + (decimal)by["Cargo"];
                    }
                    if (by["ImpTipoPago"] != DBNull.Value)
                    {
                        v["ImpTipoPago"] = (decimal)v["ImpTipoPago"] + (decimal)by["ImpTipoPago"];
                    }
                    if (by["Pago"] != DBNull.Value)
                    {
                        v["Pago"] = (decimal)v["Pago"] + (decimal)by["Pago"];
                    }
                }
            }
            o.Rows.Add(v);
            o.TableName = "GruposTotalesV";
            o.AcceptChanges();
            return o;
        }
        #endregion

        #region public DataTable getCajasBusArqueos(DateTime Desde, DateTime Hasta, Guid SecId, Guid UsuId, Guid FPaId)

        /// <summary>
        /// Forwards the arqueo search to the service and adds the client id, privilege header and
        /// doiUsuario.
        /// </summary>
        public async Task<DataTable> getCajasBusArqueos(DateTime Desde, DateTime Hasta, object SecId, 
                                                  object UsuId, object FPaId, object CreadorUsuId)
        {
            #region llamarWSInserci
            return await BaseWS.WS.getCajasBusArqueos(Desde, Hasta, SecId, UsuId, FPaId, CreadorUsuId,
                                                      aux_LdbId, sqlFormatter.GetXmlWSHeader(Privilegios), doiUsuario);
            #endregion

        }

        #endregion

        #region Arqueo
        #region public DataTable getArqueoLineas()

        /// <summary>
        /// The service reply is converted into a DataTable named "Tmp".
        /// </summary>
        public async Task<DataTable> getArqueoLineas()
        {
            #region llamarWSInserci
            return sqlFormatter.XElementToDataTable("Tmp", await BaseWS.WS.getArqueoLineas(aux_LdbId, sqlFormatter.GetXmlWSHeader(Privilegios)), true);
            #endregion

        }

        public async Task<bool> esArqueoUltimo()
        {
            #region llamarWSInserci
            // The first element of the reply must be a boxed int, which is unboxed and turned into
            // a bool, so 0 gives false and any other value gives true.
            return Convert.ToBoolean((int)sqlFormatter.XDocumentToList((await BaseWS.WS.esArqueoUltimo(aux_LdbId))).FirstOrDefault());
            #endregion

        }

        public async Task<string> getFechaArqueoUltimo(object ArqSecId, object ArqUsuId)
        {
            #region llamarWSInserci
            var ret = await BaseWS.WS.getFechaArqueoUltimo(ArqSecId, ArqUsuId, aux_LdbId);
            // A null reply is returned as an empty string instead of null.
            return ret != null ? ret.ToString() : "";
            #endregion

        }

        public async Task<DataTable> getArqueoLineasNuevo(string ArTCode, object SecId, object UsuId)
        {
            #region llamarWSInserci
            // Runs the named "getArqueoLineasNuevo" select on the service with a fresh request id.
            // SecId and UsuId are formatted with ToSql, and only the first element of the reply is
            // converted to the "Tmp" table.
            return sqlFormatter.XElementToDataTable("Tmp", (await BaseWS.WS.InsertWSSelect("getArqueoLineasNuevo", "Tmp", aux_LdbId, System.Guid.NewGuid(), sqlFormatter.GetXmlWSHeader(Privilegios), ArTCode, sqlFormatter.ToSql(SecId), sqlFormatter.ToSql(UsuId))).FirstOrDefault(), true);
            #endregion
        }

        #endregion
        #region public Guid InsertArqueo(DateTime ArqFecha, float ArqImporte, object SecId, object UsuId)

        /// <summary>
        /// Applies one update each to Caja, CajDoc and CajIng, each pairing a parameter set to
        /// IdSeleccionado with a where clause on the section and on dates before ArqFecha. It
        /// returns the sum of rows affected, for example 3 + 2 + 0 = 5.
        /// </summary>
        public int setArqueoZ(DateTime ArqFecha, object SecId, object UsuId)
        {
            #region csSincronizacion
            IDbAccess IDbAccess = CreateDbAccess(false);

            IDbAccess.AddParam("CajId", IdSeleccionado);
            string StrWhere = @"where SecId = " + sqlFormatter.ToSql(SecId) + " and Cajfecha < " + sqlFormatter.ToSql(ArqFecha);
            // The user filter is added only when UsuId is not null, so a null UsuId covers every
            // user of the section.
            if (!sqlFormatter.IsNull(UsuId))
                StrWhere += @" and UsuId = " + sqlFormatter.ToSql(UsuId);
            int TotalRows = IDbAccess.SqlUpdate("Caja", StrWhere);
            #endregion

            #region csSincronizacion
            IDbAccess.AddParam("DocId", IdSeleccionado);
            StrWhere = @"where SecId = " + sqlFormatter.ToSql(SecId) + " and Docfecha < " + sqlFormatter.ToSql(ArqFecha);
            if (!sqlFormatter.IsNull(UsuId))
                StrWhere += @" and UsuId = " + sqlFormatter.ToSql(UsuId);
            TotalRows += IDbAccess.SqlUpdate("CajDoc", StrWhere);
            #endregion
            
            #region csSincronizacion
            IDbAccess.AddParam("CirId", IdSeleccionado);
            StrWhere = @"where SecId = " + sqlFormatter.ToSql(SecId) + " and Cirfecha < " + sqlFormatter.ToSql(ArqFecha);
            if (!sqlFormatter.IsNull(UsuId))
                StrWhere += @" and UsuId = " + sqlFormatter.ToSql(UsuId);
            TotalRows += IDbAccess.SqlUpdate("CajIng", StrWhere);
            #endregion

            return TotalRows;
        }

        public async Task<object> getArqueosFechaAntertior(DateTime Fecha, object SecId, object UsuId)
        {
            #region llamarWSInserci
            return await BaseWS.WS.getArqueosFechaAntertior(Fecha, SecId, UsuId, aux_LdbId, sqlFormatter.GetXmlWSHeader(Privilegios));
            #endregion

        }

        #endregion
        #endregion

        /// <summary>
        /// The request goes to the service first; only after that call returns is the Sol row
        /// stored locally through SP_INSERT_GALIBO9, and the new SolId is returned so the answer
        /// can later be written with SetRespuestaSolicitudNoAsync.
        /// </summary>
        public async Task<Guid> InsertSolicitud(SolicitudPruebaAptitudRequest SolicitudPruebaAptitud, Guid ClidId, Guid UsuId, object SolProId, object SolVehId, bool ConDomicilio ,bool IsPractico)
        {
            // Insertar Cliente en server
            await BaseWS.WS.SolicitudPruebaAptitud(aux_LdbId, sqlFormatter.GetXmlWSHeader(Privilegios), SolicitudPruebaAptitud, ConDomicilio);

            #region csSincronizacion
            IDbAccess o = CreateDbAccess(false);
            dbFunSync.PropagaGuid("ClidCliI", ClidId, false);
            Guid SolId = Guid.NewGuid();

            o.AddParam("SolId",SolId);

            o.AddParam("SolClidId", ClidId);
            o.AddParam("SolUsuId", UsuId);
            o.AddParam("SolProId", SolProId);
            o.AddParam("SolVehId", SolVehId);
            o.AddParam("SolPSiId", SolicitudPruebaAptitud.PSiId);

            // IsPractico flips the five document flags: a practical request marks only SolFotCopia
            // true, and any other request marks the three Rec flags and SolFueUnica true.
            if (IsPractico)
            {
                o.AddParam("SolRecMComp", false);
                o.AddParam("SolRecIComp", false);
                o.AddParam("SolRecBComp", false);
                o.AddParam("SolFotCopia", true);
                o.AddParam("SolFueUnica", false);
            }
            else
            {
                o.AddParam("SolRecMComp", true);
                o.AddParam("SolRecIComp", true);
                o.AddParam("SolRecBComp", true);
                o.AddParam("SolFotCopia", false);
                o.AddParam("SolFueUnica", true);
            }

            o.AddParam("SolPSoCode", SolicitudPruebaAptitud.PSoCode);
            o.AddParam("SolTFaCodMed", SolicitudPruebaAptitud.TFaCodMed);
            // SolSolObs is upper-cased before storing, so the request must carry a non-null text.
            o.AddParam("SolSolObs", SolicitudPruebaAptitud.SolSolObs.ToUpper());
            o.AddParam("SolPSoLLDES", false);
            o.AddParam("SolCarNeces", SolicitudPruebaAptitud.CarNeces);
            o.AddParam("SolCarIntro", SolicitudPruebaAptitud.CarIntro);
            o.AddParam("SolVeCoAccE", SolicitudPruebaAptitud.VeCoAccE);
            o.AddParam("SolVeCoAccP", SolicitudPruebaAptitud.VeCoAccP);

            o.AddParam("SolRecNExp", "");
            o.AddParam("SolRecCExp", "");
            o.AddParam("SolResError", null);

            o.AddParam("SolNumErrores", 0);
            o.AddParam("SolDatosErrores", "");

            o.AddParam("SolTipPadre", "");

            // Stops to ask the user a yes/no question; SolPerMod is true only when the answer is
            // Yes.
            o.AddParam("SolPerMod", (CommonHelpers.msgPregunta(null, "¿El permiso solicitado tiene modificaciones?") == System.Windows.MessageBoxResult.Yes));
            o.AddParam("SolDiscapacidad", 1);

            o.AddParam("SolOPDeco");
            o.AddParam("SolOPConvencional");
            o.AddParam("SolOPElectro");
            o.AddParam("SolOPAnulacionA");
            o.AddParam("SolOPReducTambor");
            o.AddParam("SolOPOtroLugar");
            o.AddParam("SolOPLugar");
            o.AddParam("SolCitId", null);
            o.AddParam("SolResError", null);
            o.AddParam("SolColectivo", null);

            // The value list is positional, so the order of the parameters and the literal nulls
            // and codes must match the procedure's parameter order.
            o.SqlUpdate("Sol", @"SP_INSERT_GALIBO9"
                                    , @"(@SolId,@SolClidId,@SolUsuId,@SolProId,@SolVehId,@SolPSiId,@SolTipPadre,
                         @SolRecMComp,@SolRecIComp,@SolRecBComp,@SolFotCopia,@SolFueUnica,
                         @SolPSoCode,@SolTFaCodMed,@SolSolObs,@SolPSoLLDES,null,@SolRecNExp,
                         @SolRecCExp,@SolResError,@SolNumErrores,@SolDatosErrores,@SolCarNeces,
                         @SolPerMod,@SolCarIntro,@SolVeCoAccE,@SolVeCoAccP, @SolDiscapacidad, @SolOPDeco, @SolOPConvencional, 
                         @SolOPElectro, @SolOPAnulacionA, @SolOPReducTambor, @SolOPOtroLugar, @SolOPLugar,@SolCitId,
                         @SolColectivo,null,null,null,null,null,null,null,null,null,null,null,'00','00','000000'
                        ,null,null,null,null,null)");
            #endregion

            return SolId;
        }

        /// <summary>
        /// Same flow as InsertSolicitud for a Tra row: the service call first, then a local insert
        /// with every option flag false, returning the new TraId.
        /// </summary>
        public async Task<Guid> InsertTrasalado(SolicitudTrasladoExpedienteRequest SolicitudTrasladoExpediente, Guid ClidId, Guid UsuId)
        {
            // Insertar Cliente en server
            await BaseWS.WS.SolicitudTrasladoExpediente(aux_LdbId, sqlFormatter.GetXmlWSHeader(Privilegios), SolicitudTrasladoExpediente);

            #region csSincronizacion
            IDbAccess o = CreateDbAccess(false);
            dbFunSync.PropagaGuid("ClidCliI", ClidId, false);
            Guid TraId = Guid.NewGuid();
            o.AddParam("TraId", TraId);
            o.AddParam("TraRecNExp", "");
            o.AddParam("TraRecCExp", "");
            o.AddParam("TraSerNoDis", SolicitudTrasladoExpediente.SerNoDis);
            o.AddParam("TraResError", null);
            o.AddParam("TraNumErrores", 0);
            o.AddParam("TraDatosErrores", "");
            o.AddParam("TraClidId", ClidId);
            o.AddParam("TraUsuId", UsuId);
            o.AddParam("TraPSoCode", SolicitudTrasladoExpediente.PSoCode);
            o.AddParam("TraSolObs", SolicitudTrasladoExpediente.TraSolObs.ToUpper());
            o.AddParam("TraDiscapacidad", 1);
            o.AddParam("TraOPDeco", false);
            o.AddParam("TraOPConvencional", false);
            o.AddParam("TraOPElectro", false);
            o.AddParam("TraOPAnulacionA", false);
            o.AddParam("TraOPReducTambor", false);
            o.AddParam("TraOPOtroLugar", false);
            o.AddParam("TraOPLugar", "");

            // As above, values are matched to the procedure by position, so any change to the list
            // must keep this order.
            o.SqlUpdate("Tra", @" SP_INSERT_GALIBO9"
                                   , @"(@TraId,@TraRecNExp,@TraRecCExp,null,@TraResError,@TraNumErrores,@TraDatosErrores,
                         @TraClidId,@TraUsuId,@TraPSoCode,@TraSolObs,@TraDiscapacidad,
                         @TraOPDeco,@TraOPConvencional,@TraOPElectro,@TraOPAnulacionA,
                         @TraOPReducTambor,@TraOPOtroLugar,@TraOPLugar,null,null,null,null,null,null,null,null,null,
                         null,null,null,null,null,null,null,null,'00','00','000000',
                         null,1,1,0,0,0,'','00000000-0000-0000-0000-000000000000',0)");
            #endregion

            return TraId;
        }

        /// <summary>
        /// Writes the service answer onto an existing Sol row. Each error becomes a line "codigo -
        /// descripcion", so two errors give two lines, each ending in a newline.
        /// </summary>
        public void SetRespuestaSolicitudNoAsync(Guid SolId,respuestaPruebaAptitud respuestaPruebaAptitud, int SolReCNExp, int SolReCCExp, Guid CitId)
        {
            #region csSincronizacion
            IDbAccess o = CreateDbAccess(false);
            string Mensajes = string.Empty;
            if (respuestaPruebaAptitud.numErrores > 0)
            {
                foreach (var item in respuestaPruebaAptitud.errores)
                {
                    Mensajes += item.codigo + " - " + item.descripcion + Environment.NewLine;
                }
            }

            // A record number of -1 or less means the column is not touched by this update.
            if (SolReCNExp > -1)
                o.AddParam("SolRecNExp", SolReCNExp);
            if (SolReCCExp > -1)
                o.AddParam("SolRecCExp", SolReCCExp);
            o.AddParam("SolDatosErrores", Mensajes);
            o.AddParam("SolNumErrores", respuestaPruebaAptitud.numErrores);
            // CitId goes through GuidorNull before it is stored.
            o.AddParam("SolCitId", sqlFormatter.GuidorNull(CitId));

            // The complementary result columns are written only when the answer carries that
            // block; otherwise their stored values stay as they are.
            if (respuestaPruebaAptitud.datosSolicitudComplementarios != null)
            {
                o.AddParam("SolResIdComp", respuestaPruebaAptitud.datosSolicitudComplementarios.idSolicitud);
                o.AddParam("SolResFechaEst", respuestaPruebaAptitud.datosSolicitudComplementarios.fechaSolicitud);
                o.AddParam("SolRescodResult", respuestaPruebaAptitud.datosSolicitudComplementarios.codigoReconocimientoMedico);
                o.AddParam("SolResLentes", respuestaPruebaAptitud.datosSolicitudComplementarios.lentes);
                o.AddParam("SolConRes", respuestaPruebaAptitud.datosSolicitudComplementarios.condicionesRestrictivas);
                o.AddParam("SolResVigTMeses", respuestaPruebaAptitud.datosSolicitudComplementarios.validezLimitada);
                o.AddParam("SolResNuePru", respuestaPruebaAptitud.datosSolicitudComplementarios.siguientePrueba);
            }

            o.SqlUpdate("Sol", "SolId=" + sqlFormatter.ToSql(SolId));
            #endregion
        }

        /// <summary>
        /// Same as SetRespuestaSolicitudNoAsync for a Tra row: the error text, the error count and,
        /// when present, the complementary result fields are written to the row with this TraId.
        /// </summary>
        public void SetRespuestaTrasladoNoAsync(Guid TraId, respuestaTrasladoExpediente respuestaTrasladoExpediente)
        {
            #region csSincronizacion
            IDbAccess o = CreateDbAccess(false);
            string Mensajes = string.Empty;
            if (respuestaTrasladoExpediente.numErrores > 0)
            {
                foreach (var item in respuestaTrasladoExpediente.errores)
                {
                    Mensajes += item.codigo + " - " + item.descripcion + Environment.NewLine;
                }
            }
            o.AddParam("TraDatosErrores", Mensajes);
            o.AddParam("TraNumErrores", respuestaTrasladoExpediente.numErrores);

            if (respuestaTrasladoExpediente.datosSolicitudComplementarios != null)
            {
                o.AddParam("TraResIdComp", respuestaTrasladoExpediente.datosSolicitudComplementarios.idSolicitud);
                o.AddParam("TraResFechaEst", respuestaTrasladoExpediente.datosSolicitudComplementarios.fechaSolicitud);
                o.AddParam("TraRescodResult", respuestaTrasladoExpediente.datosSolicitudComplementarios.codigoReconocimientoMedico);
                o.AddParam("TraResLentes", respuestaTrasladoExpediente.datosSolicitudComplementarios.lentes);
                o.AddParam("TraConRes", respuestaTrasladoExpediente.datosSolicitudComplementarios.condicionesRestrictivas);
                o.AddParam("TraResVigTMeses", respuestaTrasladoExpediente.datosSolicitudComplementarios.validezLimitada);
                o.AddParam("TraResNuePru", respuestaTrasladoExpediente.datosSolicitudComplementarios.siguientePrueba);
            }

            o.SqlUpdate("Tra", "TraId=" + sqlFormatter.ToSql(TraId));
            #endregion
        }
    }
}
