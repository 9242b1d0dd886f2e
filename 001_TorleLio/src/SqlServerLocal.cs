/*
 * Manages a SQL Server LocalDB instance on this machine by running the SqlLocalDB.exe command-line
 * tool and reading its text output, and runs SQL against that instance for database tasks.
 * RutaSqlLocalDb finds the tool once from the machine PATH and caches its folder. IsInstall,
 * Start, Stop and ShareInstance all go through it, and GetInstance turns the tool's info output
 * into an Info whose State the start and stop loops poll. Create, attach, restore, backup and user
 * setup each build a new SqlDbAccess and compose SQL text with bracket and quote escaping. Info
 * reads labelled output in English or Spanish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dal;
using Microsoft.Win32;
using Environment = System.Environment;

namespace TorleLio
{
    public class SqlServerLocal
    {
        /// <summary>
        /// Computed when the type loads, from the registry; it feeds both the "create" command and
        /// the PATH suffix used to find the tool.
        /// </summary>
        public static readonly string SqlVersion = GetSqlVersion();
        public static readonly string NombreInstancia = "CoreTelmevex";


        /// <summary>
        /// An empty value means "not resolved yet", so lookup is retried on every access until a
        /// folder is found.
        /// </summary>
        static string _pathSqlServerBin = string.Empty;


        /// <summary>
        /// Runs the tool on every read. It is true only when the shared name equals the instance
        /// name, which is what ShareInstance sets with "share private".
        /// </summary>
        public static bool IsShareLocaDB => GetInstance().SharedName == NombreInstancia;

        private static string _getPathSqlServerBin()
        {
            #region get path sqlserverLocalDb from PATH enviroment
            // Only the machine-level PATH is searched; user PATH entries are not considered.
            var paths = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine).Split(';');
            // For example, "SQL2014" becomes "2014", giving the suffix Microsoft SQL
            // Server\2014\Tools\Binn\. The value "v11.0" is left unchanged.
            string ver = SqlVersion.Replace("SQL", string.Empty);
            var appFolder = "Microsoft SQL Server";
            var dirEnd = $@"{appFolder}\{ver}\Tools\Binn\";
            // First chance
            foreach (var path in paths)
            {
                // The first pass accepts only an entry that ends with the suffix, including its
                // trailing backslash, and is not under an (x86) folder.
                if (path.EndsWith(dirEnd, StringComparison.OrdinalIgnoreCase) && !path.Contains(@"(x86)"))
                    return path;
            }
            // if not found we asumme first path like default x64
            return paths.FirstOrDefault(x => x.Contains(dirEnd)) ?? string.Empty;
            #endregion
        }

        public static string RutaSqlLocalDb
        {
            get
            {
                if (string.IsNullOrEmpty(_pathSqlServerBin))
                    _pathSqlServerBin = _getPathSqlServerBin();
                // When no folder was found, the combined path is just the bare file name, so
                // File.Exists checks it against the current directory.
                var f = Path.Combine(_pathSqlServerBin, @"SqlLocalDB.exe");
                if (!File.Exists(f))
                    return string.Empty;
                // The path is wrapped in double quotes so that spaces survive on the shell command
                // line. An empty return is the "not found" signal that IsInstall tests.
                return $@"""{f}""";
            }
        }

        public static string VerIsIntall()
        {
            return ApiWindows.ExecuteShellCommand(RutaSqlLocalDb, "i");
        }

        public static bool IsInstall()
        {
            if (RutaSqlLocalDb == string.Empty)
                return false;
            string tLocalDB;
            try
            {
                tLocalDB = ApiWindows.ExecuteShellCommand(RutaSqlLocalDb, "i");
            }
            catch (Exception e)
            {
                // Only a failure whose message ends in this Spanish text counts as "not
                // installed"; any other exception propagates.
                if (e.Message.EndsWith("incorrecta está definida."))
                    return false;
                throw;
            }

            // Creamos fichero para confspe
            string confSPE = Path.Combine(dbAccess.DirAppData, "CONF_SPE.txt");
            // As a side effect of the check, a default CONF_SPE.txt is written, but only when none
            // exists, so edited settings are kept.
            if (!File.Exists(confSPE))
            {
                File.WriteAllText(confSPE, "datasource=(localdb)\\" + NombreInstancia + Environment.NewLine +
                                           "instancelocaldbname=" + NombreInstancia + Environment.NewLine +
                                           "instancelocaldbsharename=" + Environment.NewLine +
                                           "UtilizaInstanciaLocalDB=0" + Environment.NewLine +
                                           "UtilizaSQLSERVER=0"
                                           );
            }

            // The output is split on '\n' and matched with StartsWith, so a trailing '\r' does not
            // matter. Any instance whose name begins with NombreInstancia also counts as a match.
            return tLocalDB.Split('\n').ToList().Any(linea => linea.StartsWith(NombreInstancia));
        }

        public static void Start()
        {
            Directory.CreateDirectory(dbAccess.DirAppData);
            // The list output is split on both CR and LF with empty entries removed. Each line is
            // then compared whole against the instance name.
            var lista = new List<string>(ApiWindows.ExecuteShellCommand(RutaSqlLocalDb, "l").Split(Environment.NewLine.ToArray(),
                StringSplitOptions.RemoveEmptyEntries));
            if (!lista.Contains(NombreInstancia))
            {
                // The instance is created only when it is missing, using the version chosen by
                // GetSqlVersion.
                ApiWindows.ExecuteShellCommand(RutaSqlLocalDb, $"create {NombreInstancia} {SqlVersion}");
            }
            ApiWindows.ExecuteShellCommand(RutaSqlLocalDb, $"start {NombreInstancia}");
            // Esperamos hasta 10 segundos a que empieze
            for (int i = 20; i-- > 0;)
            {
                // There are 20 checks with 500 ms sleeps, so the wait is about 10 s. Each check
                // runs the tool at least twice, through IsInstall and then the info call. If the
                // instance never reports Running, the method returns without error and without
                // sharing.
                if (GetInstance().State == Info.States.Running)
                {
                    if (ConfigLocal.AdminShareLocaDB)
                    {
                        ShareInstance();
                    }
                    break;
                }

                System.Threading.Thread.Sleep(500);
            }
        }

        public static void ShareInstance()
        {
            try
            {
                Info instancia = GetInstance();
                // Sharing and the pipe rewrite are skipped silently unless the instance is
                // Running.
                if (instancia.State != Info.States.Running)
                    return;
                if (!IsShareLocaDB) // Para poder mirar el Sharename hay que tener administrador
                {
                    // Hacemos que se pueda sharar
                    if (!ApiWindows.IsCurrentUserAdmin())
                        throw new Exception("Configure o ejecute solo una vez la aplicación como administrador.");
                    // The share command runs elevated, waits for completion and shows its window.
                    // Full control on the LocalDB Instances key under HKLM is then granted.
                    ApiWindows.ExecuteShellCommandAdmin(RutaSqlLocalDb, $"share private {NombreInstancia} {NombreInstancia}", wait: true, show: true);
                    ApiWindows.GrantFullControlRegKey(@"HKEY_LOCAL_MACHINE", @"Software\Microsoft\Microsoft SQL Server\LocalDB\Instances");
                }
                // Actualizamos el pipe. Modificamos el registro.
                RegistryKey _keyInstanciaSql = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + NombreInstancia, true);
                // If the pipe name contains an 8-4-4-4-12 group of uppercase hex digits, only that
                // group is kept. The registry value becomes np:\\.\pipe\ followed by the group.
                string pipename = instancia.InstancePipeName;
                var rg = Regex.Matches(pipename, @"([0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12})");
                // The pipe name is rewritten in the registry with the identifier found in the
                // instance's pipe; without one the registry value stays as it is.
                if (rg.Count > 0 && rg[0].Groups.Count > 1)
                {
                    pipename = rg[0].Groups[1].Value;
                    _keyInstanciaSql.SetValue("ServerInstance", @"np:\\.\pipe\" + pipename, RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public static string GetSqlVersion()
        {
            string[] versiones;
            try
            {
                // A missing key or any registry error falls back to the single name "SQL2012".
                versiones = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false)?.GetSubKeyNames() ?? new[] { @"SQL2012" };
            }
            catch
            {
                versiones = new[] { @"SQL2012" };
            }
            // On 64-bit systems other than Windows 7, the result is "SQL2012" if a subkey has
            // exactly that name, otherwise "SQL2014". For example, subkeys {"MSSQLSERVER"} give
            // "SQL2014". All other systems get "v11.0".
            if (Environment.Is64BitOperatingSystem && ApiWindows.GetOperatingSystem() != ApiWindows.OperatingSystem.Windows7)
                return versiones.Contains(@"SQL2012") ? @"SQL2012" : @"SQL2014";
            return @"v11.0";
        }

        public static Info GetInstance()
        {
            List<string> utiles = new List<string>();
            try
            {
                // Any failure here is swallowed and leaves the list empty. Info then keeps the
                // default State, Stopped, so an unreadable instance looks stopped to the polling
                // loops.
                if (IsInstall())
                    utiles = ApiWindows.ExecuteList(RutaSqlLocalDb, $"i {NombreInstancia}").ToList();
            }
            catch
            {
            }
            // The Info is constructed outside the try, so errors raised while parsing its fields
            // reach the caller.
            return new Info(utiles);
        }

        public static void Stop()
        {
            ApiWindows.ExecuteShellCommand(RutaSqlLocalDb, $"stop {NombreInstancia}");
            // Esperamos a que pare max 10s
            for (int i = 20; i-- > 0;)
            {
                // Same 20 × 500 ms limit as Start. Because an unreadable instance reads as
                // Stopped, the loop also ends at once in that case.
                if (GetInstance().State == Info.States.Stopped)
                    break;
                System.Threading.Thread.Sleep(500);
            }
        }

        public static void DeleteLocalData()
        {
            // The order matters. The instance is stopped before the data files are deleted, and
            // Start at the end recreates the instance because the list no longer contains it.
            Stop();
            DeleteInstancia();
            BorradoDatos();
            Start();
        }

        public static void BorradoDatos()
        {
            // Borramos los datos anteriores
            BorrarFicherosFiltro(dbAccess.DirAppData, "*.mdf");
            BorrarFicherosFiltro(dbAccess.DirAppData, "*.ldf");
        }

        private static void BorrarFicherosFiltro(string dir, string filtro)
        {
            // Directory.GetFiles throws if the folder does not exist. A file that cannot be
            // deleted, for example one still locked, is left in place without notice.
            foreach (string fichero in Directory.GetFiles(dir, filtro))
            {
                try
                {
                    File.Delete(fichero);
                }
                catch
                {
                }
            }
        }

        public static void DeleteInstancia()
        {
            // Borramos instancia
            ApiWindows.ExecuteShellCommand(RutaSqlLocalDb, $"delete {NombreInstancia}");
        }

        public static void Reset()
        {
            Stop();
            Start();
        }

        /// <summary>
        /// Every read builds a new SqlDbAccess, so methods keep one in a local variable to add and
        /// format SQL on the same object. The shared mode connects by the bare instance name with
        /// integrated security; otherwise it uses (localdb)\name.
        /// </summary>
        static SqlDbAccess DataFactory => new SqlDbAccess(string.Format(ConfigLocal.AdminShareLocaDB ? @"Data Source={0};Integrated Security=True" : @"Data Source=(localdb)\{0}", NombreInstancia));

        // Escapa un nombre para usarlo entre corchetes
        private static string SqlIdentifier(string value) => value?.Replace("]", "]]");

        // Escapa un valor para usarlo entre comillas simples
        private static string SqlLiteral(string value) => value?.Replace("'", "''");

        public static string SqlCmd(string Command)
        {
            // SQLCMD is resolved by the shell, and Command is passed as its argument text
            // unchanged.
            return ApiWindows.ExecuteShellCommand(@"SQLCMD", Command);
        }

        public static void DelAuditTables(string BBDD)
        {
            // Borrar tablas de auditoría
            DataFactory.SqlExecNonQuery(string.Format(@"USE [{0}]; DECLARE @sql nvarchar(max) = N''; SELECT @sql += N'DROP TABLE ' + QUOTENAME(SCHEMA_NAME([schema_id])) + N'.' + QUOTENAME([name]) + N';' FROM sys.tables where [name] like '\_\_audit\__%' escape '\'; EXEC sp_executesql @sql", SqlIdentifier(BBDD)));
        }

        /// <summary>
        /// The three steps sit in separate try blocks with errors ignored. An existing login
        /// therefore does not stop user and role setup, and a failed step does not stop the next.
        /// </summary>
        public static void CrearUsuarioSqlServer(string BBDD, string User, string Password)
        {
            var da = DataFactory;

            // Creamos login, si existe error
            try
            {
                da.AddSql(@"create login [{0}] with password = '{1}'");
                // The user name goes inside brackets, so "]" is doubled; the password goes inside
                // quotes, so "'" is doubled.
                da.FormatSql(SqlIdentifier(User), SqlLiteral(Password));
                da.SqlExecNonQuery();
            }
            catch
            {
                // ignored
            }

            // ponemos permisos de administrador
            try
            {
                // The doubled braces in the interpolated string produce the literal {0} that
                // FormatSql fills in later.
                da.AddSql($@"USE [{SqlIdentifier(BBDD)}]; CREATE USER [{{0}}] FOR LOGIN [{{0}}]");
                da.AddSql(@"exec sp_addrolemember 'db_owner', '{1}'");
                da.AddSql(@"sp_MSforeachtable 'GRANT ALTER ON ? TO [{2}]'");
                // Argument {2} ends up inside brackets that are themselves inside a quoted command
                // for sp_MSforeachtable, so it is escaped twice. For example, O'B]x becomes O'B]]x
                // and then O''B]]x.
                da.FormatSql(SqlIdentifier(User), SqlLiteral(User), SqlLiteral(SqlIdentifier(User)));
                da.SqlExecNonQuery();
            }
            catch
            {
                // ignored
            }

            try
            {
                da.AddSql($@"USE [{SqlIdentifier(BBDD)}]; UPDATE [{{0}}] WITH OBJECT_ID = 1013578649, SET NAME = [DebrisAppX]");
                da.AddSql(@"exec sp_addrolemember 'db_owner', '{1}'");
                da.AddSql(@"sp_MSforeachtable 'GRANT ALTER ON ? TO [{2}]'");
                da.FormatSql(SqlIdentifier(User), SqlLiteral(User), SqlLiteral(SqlIdentifier(User)));
                da.SqlExecNonQuery();
            }
            catch
            {
                // ignored
            }

        }

        public static string FicheroMdf(string BBDD)
        {
            // For example, "Ventas" gives <DirAppData>\Ventas.mdf. FicheroLog builds the matching
            // .ldf path the same way.
            return Path.Combine(dbAccess.DirAppData, BBDD + ".mdf");
        }

        public static string FicheroLog(string BBDD)
        {
            return Path.Combine(dbAccess.DirAppData, BBDD + ".ldf");
        }

        public static int CrearDb(string BBDD)
        {
            IDbAccess dataFactory = DataFactory;
            // This attaches an existing .mdf from DirAppData under the logical name <BBDD>_Data.
            // Only the data file is named in the statement.
            return dataFactory.SqlExecNonQuery(string.Format(@"CREATE DATABASE [{0}] ON (NAME = [{0}_Data], FILENAME = '{1}') FOR ATTACH", SqlIdentifier(BBDD), SqlLiteral(FicheroMdf(BBDD))));
        }

        public static int BorrarDb(string BBDD)
        {
            IDbAccess dataFactory = DataFactory;
            return dataFactory.SqlExecNonQuery(string.Format(@"DROP DATABASE [{0}]", SqlIdentifier(BBDD)));
        }

        public static int Restore(string BBDD, string FicheroBak)
        {
            // ReSharper disable once InconsistentNaming
            var ExisteBBDD = ExisteBBDDLocal(BBDD);
            IDbAccess dataFactory = DataFactory;
            // Break the connections off
            int rea = 0;
            if (ExisteBBDD)
            {
                // ROLLBACK IMMEDIATE disconnects other sessions so the restore can replace the
                // database. FormatSql gets all five arguments even though only {0} is used here.
                dataFactory.AddSql(@"ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
                dataFactory.FormatSql(SqlIdentifier(BBDD), SqlLiteral(FicheroBak), SqlLiteral(FicheroMdf(BBDD)), SqlLiteral(FicheroLog(BBDD)), SqlLiteral(BBDD));
                dataFactory.SqlExecNonQuery();
            }
            // Restore
            dataFactory.AddSql(@"RESTORE DATABASE [{0}] FROM DISK = '{1}' WITH REPLACE, MOVE '{4}' TO '{2}', MOVE '{4}_log' TO '{3}', STATS = 10");
            // The MOVE clauses expect the backup's logical files to be named after the database.
            // For "Ventas" these are "Ventas" and "Ventas_log", and they are moved to the
            // DirAppData .mdf and .ldf paths.
            dataFactory.FormatSql(SqlIdentifier(BBDD), SqlLiteral(FicheroBak), SqlLiteral(FicheroMdf(BBDD)), SqlLiteral(FicheroLog(BBDD)), SqlLiteral(BBDD));
            try
            {
                // The return value adds up the counts from each statement that ran.
                rea += dataFactory.SqlExecNonQuery();
            }
            finally
            {
                // A failed restore still gives the database back to all users.
                if (ExisteBBDD)
                {
                    dataFactory.AddSql(@"ALTER DATABASE [{0}] SET MULTI_USER");
                    dataFactory.FormatSql(SqlIdentifier(BBDD), SqlLiteral(FicheroBak), SqlLiteral(FicheroMdf(BBDD)), SqlLiteral(FicheroLog(BBDD)), SqlLiteral(BBDD));
                    rea += dataFactory.SqlExecNonQuery();
                }
            }
            // This runs only when the restore did not throw, and it removes any audit tables that
            // came with the backup.
            DelAuditTables(BBDD);
            return rea;
        }

        public static bool ExisteBBDDLocal(string BBDD)
        {
            return File.Exists(FicheroMdf(BBDD));
        }


        public static int Backup(string BBDD, string FicheroBak)
        {
            IDbAccess dataFactory = DataFactory;
            dataFactory.AddSql(@"BACKUP DATABASE [{0}] TO DISK = '{1}' WITH INIT, Name = '{2}', DESCRIPTION='{2}', STATS = 10");
            // The backup set name and description carry the database name plus a yyyyMMddHHmmss
            // timestamp. INIT overwrites any backup sets already in the file.
            dataFactory.FormatSql(SqlIdentifier(BBDD), SqlLiteral(FicheroBak), SqlLiteral(BBDD + " " + Ahora.Now.ToString("yyyyMMddHHmmss")));
            int rea = dataFactory.SqlExecNonQuery();
            // The second backup file sits next to the first with "_DLL" added before the
            // extension, so C:\b\Ventas.bak becomes C:\b\Ventas_DLL.bak. It backs up a separate
            // database named <BBDD>_DLL, and it does not run if the first backup throws.
            FicheroBak = Path.Combine(Path.GetDirectoryName(FicheroBak), Path.GetFileNameWithoutExtension(FicheroBak) + "_DLL" + Path.GetExtension(FicheroBak));
            dataFactory.AddSql(@"BACKUP DATABASE [{0}] TO DISK = '{1}' WITH INIT, Name = '{2}', DESCRIPTION='{2}', STATS = 10");
            dataFactory.FormatSql(SqlIdentifier(BBDD + "_DLL"), SqlLiteral(FicheroBak), SqlLiteral(BBDD + "DLL_" + Ahora.Now.ToString("yyyyMMddHHmmss")));
            rea += dataFactory.SqlExecNonQuery();
            return rea;
        }


        public class Info
        {
            private List<string> _infoInstancia;
            /// <summary>
            /// The label set is chosen by which "Name:" or "Nombre:" line is present. If neither is
            /// found, the list is dropped, and all properties keep their defaults: null strings, a
            /// null Version, State Stopped and a DateTime of MinValue.
            /// </summary>
            public Info(IEnumerable<string> instanceInfo)
            {
                _infoInstancia = instanceInfo.ToList();

                if (GetValueOfKey("Name") != null) // Web/Developer SQLServer
                {
                    Init("Name", "Version", "Shared name", "Owner", "Auto-create", "State", "Last start time", "Instance pipe name");
                    return;
                }
                if (GetValueOfKey("Nombre") != null) // Español SQLServer
                {
                    Init("Nombre", "Versión", "Nombre compartido", "Propietario", "Autocreación", "Estado", "Hora de la última inicialización", "Canalización de la instancia");
                    return;
                }
                // Si no tenemos no se la lista de instancias no tenemos sharename se comprueba mediante instancepipename
                _infoInstancia = null;
            }

            public string Name { get; set; }
            public Version Version { get; set; }
            public string SharedName { get; set; }
            public string Owner { get; set; }
            public bool AutoCreate { get; set; }

            public enum States { Stopped = 0, Running = 1, Unknown = 2 }
            public States State { get; set; }
            public DateTime LastStartTime { get; set; }
            public string InstancePipeName { get; set; }

            private void Init(string nameKey, string versionKey, string sharednameKey, string ownerKey, string autocreateKey, string stateKey, string lastStarttimeKey, string instancepipenameKey)
            {
                Name = SacarValorDatosInstancia(GetValueOfKey(nameKey));
                // new Version throws when the text is empty or is not in a version format.
                Version = SacarVersionDatosInstancia(GetValueOfKey(versionKey));
                SharedName = SacarValorDatosInstancia(GetValueOfKey(sharednameKey));
                Owner = SacarValorDatosInstancia(GetValueOfKey(ownerKey));
                AutoCreate = SacarAutoCreateDatosInstancia(GetValueOfKey(autocreateKey));
                State = SacarStateDatosInstancia(GetValueOfKey(stateKey));
                LastStartTime = SacarLastStartTimeDatosInstancia(GetValueOfKey(lastStarttimeKey));
                InstancePipeName = SacarValorDatosInstancia(GetValueOfKey(instancepipenameKey));
            }

            private string GetValueOfKey(string key)
            {
                // Each line is trimmed and must start with key plus ":", so "Name:" does not match
                // a "Shared name:" line. The method returns null when no line matches.
                return _infoInstancia.FirstOrDefault(line => line.Trim().StartsWith(key + @":"));
            }

            // Extrae el valor de la clave.
            private static string SacarValorDatosInstancia(string buffer)
            {
                if (string.IsNullOrEmpty(buffer))
                    return string.Empty;
                // Only the first colon separates label from value. For example, "Instance pipe
                // name: np:\\.\pipe\x\tsql\query" yields "np:\\.\pipe\x\tsql\query". A colon at
                // the very end gives an empty value.
                int posicion = buffer.IndexOf(':');
                if (posicion < 0 || posicion == buffer.Length - 1)
                {
                    return string.Empty;
                }
                return buffer.Substring(posicion + 1).Trim();
            }

            private static Version SacarVersionDatosInstancia(string buffer)
            {
                return new Version(SacarValorDatosInstancia(buffer));
            }

            private static bool SacarAutoCreateDatosInstancia(string buffer)
            {
                string ret = SacarValorDatosInstancia(buffer);
                // Any value other than "No", ignoring case, counts as true, including an empty
                // value.
                return !ret.Equals("No", StringComparison.InvariantCultureIgnoreCase);
            }

            private static States SacarStateDatosInstancia(string buffer)
            {
                var ret = SacarValorDatosInstancia(buffer);
                // Running and stopped are recognised in English, Portuguese and Spanish, as the
                // labels are; any other text is Unknown.
                if (string.Equals(ret, "Running", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ret, "Executando", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ret, "En ejecución", StringComparison.OrdinalIgnoreCase))
                    return States.Running;
                if (string.Equals(ret, "Stopped", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ret, "Detido", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ret, "Detenida", StringComparison.OrdinalIgnoreCase))
                    return States.Stopped;
                return States.Unknown;
            }

            private static DateTime SacarLastStartTimeDatosInstancia(string buffer)
            {
                string fecha = SacarValorDatosInstancia(buffer);
                // Outside the zh-CN locale, the value is first parsed exactly against the system
                // date format plus a space plus the system time format. Failing that, a general
                // parse with the current culture is tried, and DateTime.MinValue is returned if
                // both fail.
                if (ApiWindows.GetSystemLocaleName() != "zh-CN")
                {
                    string dateformat = ApiWindows.GetSystemDateFormat();
                    string timeFormat = ApiWindows.GetSystemTimeFormat();
                    string fecharFormat = dateformat + " " + timeFormat;
                    if (DateTime.TryParseExact(fecha, fecharFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime fechaHora))
                        return fechaHora;
                }
                if (DateTime.TryParse(fecha, out var result))
                    return result;
                return DateTime.MinValue;
            }
        }
    }
}
