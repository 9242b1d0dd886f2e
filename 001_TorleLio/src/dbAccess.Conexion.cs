using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
    public partial class dbAccess
    {
        #region Conexión

        public Guid aux_LdbId;
        public string aux_BBDDAlias = string.Empty;
        public string BBDDAux = string.Empty;
        public bool ModoInvisible;

        private string urlForzada = string.Empty;

        /// <summary>
        /// Fuerza el servicio web SQL de la url dada (modo super); una cadena vacía vuelve a la conexión configurada.
        /// </summary>
        public void ConexionForzada(string Url)
        {
            urlForzada = Url ?? string.Empty;
        }

        /// <summary>
        /// Acceso a la base de datos según el modo de conexión: servicio web SQL (url forzada o cadena "Server=http..."),
        /// o SQL Server, local o remoto, con la cadena de conexión ya resuelta en el constructor.
        /// </summary>
        public static Dal.IDbAccess NuevoAcceso(string Cadena, bool EsSqlWS, string UrlForzada, string Usuario, bool SystemAccess)
        {
            Dal.IDbAccess db;
            if (!string.IsNullOrEmpty(UrlForzada) || EsSqlWS)
            {
                DbConnectionStringBuilder cnn = new DbConnectionStringBuilder { ConnectionString = Cadena };
                cnn.TryGetValue("Server", out object servidor);
                cnn.TryGetValue("Password", out object clave);
                db = new WSDbAccess(Cadena, string.IsNullOrEmpty(UrlForzada) ? Convert.ToString(servidor) : UrlForzada, Usuario, Convert.ToString(clave));
            }
            else
            {
                db = new SqlDbAccess(Cadena);
            }
            db.SystemAccess = SystemAccess;
            return db;
        }

        public Dal.IDbAccess CreateDbAccess(bool SystemAccess)
        {
            Dal.IDbAccess db = NuevoAcceso(string.Format(connectionString, BBDD), EsSqlWS, urlForzada, BBDD, SystemAccess);
            db.Prefijo = BBDDAux;
            return db;
        }

        public Dal.IDbAccess GetDbAccess(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess NewAccess(bool SystemAccess = false) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess CreaDbAccess(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess GetAccess(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess GetConexion(bool SystemAccess = false) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess Access2(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess CreateNewDbAccess(bool SystemAccess) => CreateDbAccess(SystemAccess);
        private Dal.IDbAccess CreateSqlAccess(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess dbGestioBaseMySQL(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess getDatosGenerales(bool SystemAccess = false) => CreateDbAccess(SystemAccess);

        public BusquedaClientes getDatosClientes(object Leng)
        {
            BusquedaClientes P = new BusquedaClientes(getDatosGenerales(false));
            P.AddParam("@Leng", Leng);
            return P;
        }

        /// <summary>
        /// Búsqueda de clientes: la ficha de FichaClienteSql con las condiciones dadas unidas con AND;
        /// {prefijo} es el del acceso, {0} y {1} filtran tipo y sección, y un @P_ no dado vale NULL. Cada consulta
        /// vuelve a dar todos los parámetros, con el último valor de cada nombre.
        /// </summary>
        public sealed class BusquedaClientes
        {
            private readonly Dal.IDbAccess db;
            private readonly List<string> condiciones = new List<string>();
            private readonly Dictionary<string, Action> parametros = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);

            public BusquedaClientes(Dal.IDbAccess Db)
            {
                db = Db;
            }

            public void AddSql(string Condicion) => condiciones.Add(Condicion.Trim());

            public void AddParam(string Nombre, object Valor) => parametros[Nombre.TrimStart('@')] = () => db.AddParam(Nombre, Valor);

            public void AddParam(bool Condicion, string Nombre, object Valor) => parametros[Nombre.TrimStart('@')] = () => db.AddParam(Condicion, Nombre, Valor);

            public Task<DataTable> SqlSelectDTAsync()
            {
                string sql = FichaClienteSql.Ficha;
                foreach (string c in condiciones)
                    sql += c.StartsWith("and ", StringComparison.OrdinalIgnoreCase) ? " " + c : " and (" + c + ")";
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(sql, @"@P_\w+"))
                    if (!parametros.ContainsKey(m.Value.Substring(1))) AddParam(m.Value, DBNull.Value);
                db.ClearParam();
                foreach (Action a in parametros.Values) a();
                return db.SqlSelectDTAsync(string.Format(sql.Replace("{prefijo}", db.Prefijo), " and Z.TipId=@P_Tipo", " and Z.SecId=@P_Seccion", string.Empty));
            }
        }

        #endregion

        #region Contexto

        private dbAccess Contexto => this;

        public readonly Guid SesionActual = Guid.NewGuid();

        public Dal.IDbAccess NuevoDbContexto() => CreateDbAccess(false);
        public Dal.IDbAccess NuevoDbContexto2() => CreateDbAccess(false);
        public Dal.IDbAccess NuevoDbContextoParaComunicacionesApp() => CreateDbAccess(false);

        /// <summary>Avisa al sincronizador de que la tabla ha cambiado.</summary>
        public void TriggerAltaBorradoActualizacion(string Tabla, Guid Id)
        {
            ConServer.DatosGuardados(1, new List<string> { Tabla }, false);
        }

        public sealed class UsuarioSesion
        {
            private readonly dbAccess owner;
            public Guid TerId;
            public Guid EmpId;

            internal UsuarioSesion(dbAccess Owner)
            {
                owner = Owner;
            }

            public Guid UserId => owner.UsuIdSeleccionada;
        }

        private UsuarioSesion usuarioActual;
        public UsuarioSesion UsuarioActual => usuarioActual ?? (usuarioActual = new UsuarioSesion(this));

        #endregion

        #region Utilidades

        public static void CulturaES()
        {
            CultureInfo cultura = new CultureInfo("es-ES");
            Thread.CurrentThread.CurrentCulture = cultura;
            CultureInfo.DefaultThreadCurrentCulture = cultura;
        }

        /// <summary>Deja en el campo solo sus primeras Lineas líneas de texto.</summary>
        public static void DtCampoSoloUnaLinea(DataTable dt, string Campo, int Lineas)
        {
            if (dt == null || !dt.Columns.Contains(Campo)) return;
            foreach (DataRow dr in dt.Rows)
            {
                if (dr[Campo] is string texto)
                {
                    string[] partes = texto.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                    if (partes.Length > Lineas) dr[Campo] = string.Join(Environment.NewLine, partes, 0, Lineas);
                }
            }
        }

        /// <summary>Dirección IPv4 del equipo como literal SQL ('x.x.x.x'), NULL si no tiene.</summary>
        private static string getHostIPv4Address()
        {
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                if (ip.AddressFamily == AddressFamily.InterNetwork) return "'" + ip.ToString() + "'";
            return "NULL";
        }

        /// <summary>Límites de un día para los filtros de fecha (datetime de SQL Server redondea a 3 ms).</summary>
        private static class SqlDb
        {
            public static DateTime datecero(DateTime Fecha) => Fecha.Date;
            public static DateTime dateUno(DateTime Fecha) => Fecha.Date.AddDays(1).AddMilliseconds(-3);
        }

        private sealed class ConcatenatedLinesQuery
        {
            public dbAccess Owner;
            public string FirstValue;
            public string SecondValue;
            public string ThirdValue;

            internal string JoinNotes() => Owner.JoinNotes(FirstValue, SecondValue, ThirdValue);
        }

        private sealed class DetailedTableQuery
        {
            public dbAccess Owner;
            public int Mode;
            public object CodeFilter, StatusFilter, TypeFilter, CategoryFilter, GroupFilter, RegionFilter, ZoneFilter, BranchFilter;
            public DateTime FromDate, ToDate;
            public string Text;

            internal DataTable DetailTable() => Owner.DetailTable(Mode, CodeFilter, FromDate, ToDate, StatusFilter, TypeFilter, CategoryFilter, GroupFilter, RegionFilter, ZoneFilter, BranchFilter, Text);
        }

        #endregion

        #region Sincronización y consultas síncronas

        private dbAccess Self => this;
        private dbAccess ServiciosRest => this;
        private FunSerVeh SerVehUltimo => new FunSerVeh { Owner = this };
        private FunSerVeh dbFunSerVeh => SerVehUltimo;
        private FunSync dbFunSync => new FunSync { Owner = this };
        public Guid DbLdbId => aux_LdbId;

        private void UpdateSyncLog(string mBBDD, string Tabla, Guid LdbId, DateTime Fecha, Guid NextLdbId)
        {
            IDbAccess db = CreateSqlAccess(mBBDD);
            string clave = Tabla == "Txn" ? "LsyLdbId" : "LdbId";
            db.AddParam("@LdbId", LdbId);
            db.AddParam("@Fecha", Fecha);
            db.AddParam("@NextLdbId", NextLdbId);
            db.SqlExecNonQuery("UPDATE Syn" + Tabla + " SET LsyLdtFecha = @Fecha" + (NextLdbId != Guid.Empty ? ", " + clave + " = @NextLdbId" : string.Empty) + " WHERE " + clave + " = @LdbId");
        }

        public void SyncTable()
        {
            ServerSincroniza(BBDD).GetAwaiter().GetResult();
        }

        private async Task RunAliveTasksAsync()
        {
            await ServerSincroniza(BBDD).ConfigureAwait(false);
        }

        private bool TriggerEvaluacionRegistro()
        {
            ConServer.DatosGuardados(1, new List<string> { "Evaluacion" }, false);
            return true;
        }

        private DataTable DataMostradoSyncNoAsync()
        {
            return CreateDbAccess(false).SqlSelectDT("SELECT LdnEstado, COUNT(*) AS Cantidad FROM SynTxnN GROUP BY LdnEstado");
        }

        public DataTable GetPobMunCodPosNoAsync(int CodPos)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CodPos", CodPos);
            return db.SqlSelectDT("SELECT PblId, PblMunId AS Value, PblNombre AS PobNombre FROM Poblaciones WHERE PblCodPos = @CodPos ORDER BY PblNombre");
        }

        public DataTable GetDataSetEvaluacionPuntosNoAsync(string Clave)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Clave", Clave);
            return db.SqlSelectDT("SELECT * FROM EvaluacionPuntos WHERE EvPClave = @Clave");
        }

        public DataTable GetTasaSeccionesNoAsync(Guid CliId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            return db.SqlSelectDT("SELECT Tasas.* FROM Tasas INNER JOIN SecCli ON SecCli.SecId = Tasas.TasSecId WHERE SecCli.CliId = @CliId");
        }

        public DataTable GetCategoriasNoAsync()
        {
            return CreateDbAccess(false).SqlSelectDT("SELECT * FROM Categorias");
        }

        public bool NeedUpdateTarifaNoAsync(Guid CliId, Guid TarId, Guid TaOId)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@CliId", CliId);
            db.AddParam("@TarId", TarId);
            db.AddParam("@TaOId", TaOId);
            return Convert.ToInt32(db.SqlOneField("SELECT COUNT(*) FROM Clientes WHERE CliId = @CliId AND (CliTarId <> @TarId OR CliTaOId <> @TaOId)")) > 0;
        }

        public DataTable getComboZonasNoAsync(bool ConVacio)
        {
            string stSql = "SELECT ZonId AS Value, ZonNombre AS Display FROM Zonas";
            if (ConVacio) stSql = "SELECT CONVERT(uniqueidentifier, @Vacio) AS Value, '' AS Display UNION ALL " + stSql;
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Vacio", Guid.Empty);
            return db.SqlSelectDT(stSql + " ORDER BY Display");
        }

        public DataTable GetModelo347(int Anio, bool PorTrimestre)
        {
            IDbAccess db = CreateDbAccess(false);
            db.AddParam("@Anio", Anio);
            string trimestre = PorTrimestre ? ", DATEPART(quarter, FacFecha)" : string.Empty;
            return db.SqlSelectDT("SELECT FacCliId" + trimestre + (PorTrimestre ? " AS Trimestre" : string.Empty) + ", SUM(FacImporte) AS Importe FROM Facturas WHERE YEAR(FacFecha) = @Anio"
                + " GROUP BY FacCliId" + trimestre + (PorTrimestre ? string.Empty : " HAVING SUM(FacImporte) > 3005.06"));
        }

        #region Tu Autoescuela, listados e históricos

        private void SetPermisoTuAutoescuela(IDbAccess P, string Permiso, string CliId, Guid UsuId)
        {
            P.AddParam("@CliId", new Guid(CliId));
            P.AddParam("@Permiso", Permiso);
            P.AddParam("@UsuId", UsuId);
            P.SqlExecNonQuery("UPDATE CliEntes SET CliIdPermiso = (SELECT TOP 1 PerId FROM comPermisos WHERE PerDescripcion = @Permiso), CliUsuIdModif = @UsuId WHERE CliId = @CliId");
        }

        private void SetFotoTuAutoescuela(IDbAccess P, string Usuario, string CliId)
        {
            P.AddParam("@CliId", new Guid(CliId));
            P.AddParam("@Foto", FichaClienteSql.NombreFicheroFotoGrande + Usuario + FichaClienteSql.Ficheroextension(""));
            P.SqlExecNonQuery("UPDATE CliEntes SET CliFoto = @Foto WHERE CliId = @CliId");
        }

        private string CompletarTuAutoEscuela()
        {
            return "IF OBJECT_ID('myOrdenTuAuto') IS NULL EXEC('CREATE VIEW myOrdenTuAuto AS SELECT C.*, T.CliTuAutoescuela, T.CliTuAutoescuela AS code, T.CliTuAutoescuela AS id_alumno, C.CliEMail AS email FROM Clientes C INNER JOIN CliTuAutoescuela T ON T.CliId = C.CliId');";
        }

        private DataTable getListadoClientes(object Tipo, object Seccion, object Permiso, object Tarifa, object Grupo, int Activo, string Orden, List<string> Filtros)
        {
            IDbAccess P = getDatosGenerales(false);
            P.AddParam(Tarifa != null, "@Tarifa", Tarifa);
            return P.SqlSelectDT("SELECT DISTINCT A.* FROM Clientes A LEFT JOIN TipCli B ON B.CliId = A.CliId LEFT JOIN SecCli C ON C.CliId = A.CliId"
                + " WHERE (@Tarifa IS NULL OR A.CliIdTarifa = @Tarifa)" + ListadoClientesFiltro(Tipo, Seccion, Permiso, Grupo, Activo, Filtros)
                + (string.IsNullOrEmpty(Orden) ? string.Empty : " ORDER BY " + string.Join(", ", Orden.Split(',').Select(DelimitaIdentificador))));
        }

        private DataTable getValesDetalles(int Filtro, Guid ValId, Guid VLiId, Guid CliId, object TipId, object PerId, object TarId, object ConId,
            int NSerie, object SecId, int Filtro2, DateTime Desde, DateTime Hasta, object UsuId, bool NoImp, bool Imp, bool ReImp)
        {
            IDbAccess P = getDatosGenerales(false);
            System.Text.StringBuilder sql = new System.Text.StringBuilder("SELECT V.CliId, V.ValId, L.VLiId, C._CliIdentificador, V.ValFecha, V.ValNSerie, L.VLiNombre, L.VLiUnidades, L.Activo,"
                + " I.VImFecha, I.VImUsuario, CONVERT(bit, CASE WHEN I.Veces > 1 THEN 1 ELSE 0 END) AS VImReImp"
                + " FROM Vales AS V INNER JOIN ValesLineas AS L ON L.ValId = V.ValId INNER JOIN vistaClientes AS C ON C.CliId = V.CliId"
                + " OUTER APPLY (SELECT MAX(VImFecha) AS VImFecha, MAX(VImUsuario) AS VImUsuario, COUNT(*) AS Veces FROM ValesImpresiones WHERE VImVLiId = L.VLiId) AS I WHERE 1 = 1");
            RelRango(P, sql, Filtro == 1 ? "I.VImFecha" : "V.ValFecha", Desde, Hasta);
            RelFiltro(P, sql, "V.ValId", ValId);
            RelFiltro(P, sql, "L.VLiId", VLiId);
            RelFiltro(P, sql, "V.CliId", CliId);
            RelFiltro(P, sql, "C.CliTipId", TipId);
            RelFiltro(P, sql, "C.CliPerId", PerId);
            RelFiltro(P, sql, "C.CliTarId", TarId);
            RelFiltro(P, sql, "L.VLiConId", ConId);
            RelFiltro(P, sql, "V.SecId", SecId);
            RelFiltro(P, sql, "V.UsuId", UsuId);
            if (NSerie > 0) RelFiltro(P, sql, "V.ValNSerie", NSerie);
            List<string> impresos = new List<string>();
            if (NoImp) impresos.Add("I.Veces = 0");
            if (Imp) impresos.Add("I.Veces = 1");
            if (ReImp) impresos.Add("I.Veces > 1");
            sql.Append(" AND (" + (impresos.Count == 0 ? "1 = 0" : string.Join(" OR ", impresos)) + ") ORDER BY V.ValFecha, L.VLiId");
            return P.SqlSelectDT(sql.ToString());
        }

        /// <summary>
        /// Saldo de vales por alumno y concepto de vale: vales comprados menos clases dadas. Filtro 1 pide la última clase en el periodo,
        /// 2 el último vale, 3 ambos; Negativo/Positivo, solo uno de ellos, deja los saldos de ese signo.
        /// </summary>
        private DataTable getValesPendientes(int Filtro, object TipId, object PerId, object GruId, object TarId, object ConId, int Activo, object SecId,
            int Filtro2, DateTime Desde, DateTime Hasta, bool Negativo, bool Positivo)
        {
            IDbAccess P = getDatosGenerales(false);
            System.Text.StringBuilder sql = new System.Text.StringBuilder("SELECT C.CliId, C._CliIdentificador, Co.ConNombre, V.Vales, K.Clases, V.Vales - K.Clases AS Pendientes, V.UltimoVale, K.UltimaClase, Co.ConId"
                + " FROM vistaClientes AS C CROSS JOIN Conceptos AS Co"
                + " CROSS APPLY (SELECT COUNT(*) AS Vales, MAX(Va.ValFecha) AS UltimoVale FROM ValesLineas AS L INNER JOIN Vales AS Va ON Va.ValId = L.ValId WHERE Va.CliId = C.CliId AND L.VLiConId = Co.ConId) AS V"
                + " CROSS APPLY (SELECT COUNT(*) AS Clases, MAX(Cl.ClaFecha) AS UltimaClase FROM Clases AS Cl WHERE Cl.ClaCliId = C.CliId AND Cl.ClaConId = Co.ConId) AS K"
                + " WHERE Co.ConVale = 1 AND (V.Vales > 0 OR K.Clases > 0)");
            if (Filtro == 1 || Filtro == 3) RelRango(P, sql, "K.UltimaClase", Desde, Hasta);
            if (Filtro == 2 || Filtro == 3) RelRango(P, sql, "V.UltimoVale", Desde, Hasta);
            RelFiltro(P, sql, "C.CliTipId", TipId);
            RelFiltro(P, sql, "C.CliPerId", PerId);
            RelFiltro(P, sql, "C.CliGruId", GruId);
            RelFiltro(P, sql, "C.CliTarId", TarId);
            RelFiltro(P, sql, "Co.ConId", ConId);
            RelFiltro(P, sql, "C.CliSecId", SecId);
            if (Activo >= 0) RelFiltro(P, sql, "C.CliActivo", Activo == 1);
            if (Negativo != Positivo) sql.Append(Negativo ? " AND V.Vales - K.Clases < 0" : " AND V.Vales - K.Clases > 0");
            return P.SqlSelectDT(sql + " ORDER BY C._CliIdentificador, Co.ConNombre");
        }

        /// <summary>
        /// Clases solapadas (más entidades que plazas del profesor, o del vehículo), por profesor o vehículo y día;
        /// NoAutorizado deja solo las pendientes de autorizar, sin fechas, profesor, vehículo ni zona (la pantalla los oculta).
        /// </summary>
        private DataTable getSolapamientoDiario(DateTime Desde, DateTime Hasta, object PrfUsuId, object VehId, object ZonId, bool EsVehiculo, bool NoAutorizado)
        {
            IDbAccess P = getDatosGenerales(false);
            string Num = EsVehiculo ? "NV" : "NP";
            System.Text.StringBuilder sql = new System.Text.StringBuilder("SELECT Z.CliId, Z.ClaId, Z.ClaPrfUId AS ClaPrfUsuId, U.PrfUsuTitulo AS _PrfUsuIdentificador, U.PrfUsuTitulo AS Profesor,"
                + " Z.VehId AS ClaVehId, V.VehAlias AS _VehNombre, CAST(CAST(Z.ClaFdesde AS date) AS datetime) AS ClaFecha, Z.ClaFdesde AS _ClaFecha,"
                + " DATEDIFF(minute, Z.ClaFdesde, Z.ClaFhasta) AS ClaMinutos, Z.L_Autorizado AS ClaSolapado, Z.ClaCEsCode,"
                + " LTRIM(RTRIM(ISNULL(Cl.CliNombre, '') + ' ' + ISNULL(Cl.CliApellido1, '') + ' ' + ISNULL(Cl.CliApellido2, ''))) AS Cliente"
                + " FROM ZonClaves AS Z LEFT JOIN PerUsr AS U ON U.PrfUsuId = Z.ClaPrfUId LEFT JOIN Vehiculos AS V ON V.VehId = Z.VehId"
                + " LEFT JOIN Clientes AS Cl ON Cl.CliId = Z.CliId"
                + " WHERE Z.Cla" + Num + " < (SELECT COUNT(*) FROM AgCalEntidades WHERE ClaId" + Num + " = Z.ClaId)"
                + (EsVehiculo ? " AND Z.VehId IS NOT NULL" : " AND Z.ClaPrfUId IS NOT NULL"));
            if (NoAutorizado)
                sql.Append(" AND Z.L_Autorizado = 0");
            else
            {
                RelRango(P, sql, "Z.ClaFdesde", Desde, Hasta);
                RelFiltro(P, sql, "Z.ClaPrfUId", PrfUsuId);
                RelFiltro(P, sql, "Z.VehId", VehId);
                RelFiltro(P, sql, "Z.ClaZonId", ZonId);
            }
            return P.SqlSelectDT(sql + (EsVehiculo ? " ORDER BY Z.VehId, ClaFecha, Z.ClaFdesde" : " ORDER BY Z.ClaPrfUId, ClaFecha, Z.ClaFdesde"));
        }

        /// <summary>Clases del periodo; TipoAgrupado 1 por alumno, 2 por profesor, 3 por días y profesor, con Numero las clases de cada grupo.</summary>
        private DataTable getHisDiario(DateTime Desde, DateTime Hasta, object PrfUsuId, object PerId, object ConId, object SecId, object TipId, object TarId,
            object GruId, object ZonId, string Estados, object UsuId, int TipoAgrupado)
        {
            IDbAccess P = getDatosGenerales(false);
            System.Text.StringBuilder where = new System.Text.StringBuilder(" WHERE 1 = 1");
            RelRango(P, where, "Cl.ClaFecha", Desde, Hasta);
            RelFiltro(P, where, "Cl.ClaPrfUsuId", PrfUsuId);
            RelFiltro(P, where, "C.CliPerId", PerId);
            RelFiltro(P, where, "Cl.ClaConId", ConId);
            RelFiltro(P, where, "Cl.ClaSecId", SecId);
            RelFiltro(P, where, "C.CliTipId", TipId);
            RelFiltro(P, where, "C.CliTarId", TarId);
            RelFiltro(P, where, "C.CliGruId", GruId);
            RelFiltro(P, where, "Cl.ClaZonId", ZonId);
            RelFiltro(P, where, "Cl.ClaUsuId", UsuId);
            RelEnLista(P, where, "Cl.ClaCEsCode", Estados);
            string from = " FROM Clases AS Cl INNER JOIN vistaClientes AS C ON C.CliId = Cl.ClaCliId LEFT OUTER JOIN Permisos AS P ON P.PerId = C.CliPerId"
                + " LEFT OUTER JOIN Conceptos AS Co ON Co.ConId = Cl.ClaConId LEFT OUTER JOIN vistaUsuarios AS Prf ON Prf.UsuId = Cl.ClaPrfUsuId";
            string clave = "Cl.ClaCEsCode, Cl.ClaConId, C.CliPerId, P.PerOrden, Co.ConOrden, P.PerNombre, Co.ConNombre";
            string campos = "Cl.ClaCEsCode, Cl.ClaConId, C.CliPerId AS PerId, P.PerOrden, Co.ConOrden, P.PerNombre, Co.ConNombre, P.PerNombre + ' ' + Co.ConNombre AS _PerCon";
            string[] grupos = { null, "Cl.ClaCliId, C._CliIdentificador", "Cl.ClaPrfUsuId, Prf._UsuIdentificador", "Cl.ClaPrfUsuId, Prf._UsuIdentificador, CAST(Cl.ClaFecha AS date)" };
            string[] claves = { null, "Cl.ClaCliId AS CliId, C._CliIdentificador", "CAST(NULL AS uniqueidentifier) AS CliId, Cl.ClaPrfUsuId, Prf._UsuIdentificador AS _Profesor",
                "CAST(NULL AS uniqueidentifier) AS CliId, Cl.ClaPrfUsuId, Prf._UsuIdentificador AS _Profesor, CAST(Cl.ClaFecha AS date) AS Fecha" };
            string sql = TipoAgrupado > 0 && TipoAgrupado < grupos.Length
                ? "SELECT " + claves[TipoAgrupado] + ", " + campos + ", COUNT(*) AS Numero" + from + where + " GROUP BY " + clave + ", " + grupos[TipoAgrupado] + " ORDER BY " + grupos[TipoAgrupado]
                : "SELECT Cl.ClaCliId AS CliId, Cl.ClaId, Cl.ClaFecha, C._CliIdentificador, Cl.ClaPrfUsuId, Prf._UsuIdentificador AS _Profesor, U._UsuIdentificador AS _Usuario, Cl.ClaObs, "
                  + campos + ", 1 AS Numero" + from + " LEFT OUTER JOIN vistaUsuarios AS U ON U.UsuId = Cl.ClaUsuId" + where + " ORDER BY Cl.ClaFecha";
            return P.SqlSelectDT(sql);
        }

        #endregion

        #region Clases auxiliares de las consultas

        private static class Caracteres
        {
            public static readonly char[] caracteres = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
            public static int Total => caracteres.Length;
        }

        private sealed class Cli
        {
            private string asignacion = string.Empty;

            public void Asigna(string Asignacion) { asignacion = Asignacion; }

            public string Insert(IDbAccess P, bool ReturnIdentity)
            {
                Guid CliId = Guid.NewGuid();
                P.AddParam("@CliId", CliId);
                P.AddParam("@CliCode", asignacion.Split('=')[0].Trim('\''));
                P.SqlInsert("CliEntes", ReturnIdentity);
                return CliId.ToString();
            }

            public static string SqlUpdCliCambiado(string CliId) => "UPDATE CliEntes SET CliCambiado = 1 WHERE CliId = " + CliId + ";";
            public static string SqlUpdCli(string CliId) => "UPDATE CliEntes SET CliFOpt = GETDATE() WHERE CliId = " + CliId + ";";
            public static string SqlUpdCliStandby(string CliId) => "UPDATE CliEntes SET CliStandby = 0 WHERE CliId = " + CliId + ";";
        }

        private sealed class FunSync
        {
            public dbAccess Owner;

            public Task<bool> SincronizadorRecibir(bool FuerzaSync) => Owner.ServerSincroniza(Owner.BBDD);
            public Task<bool> LimpiaTablasAsync(string mBBDD) => BaseWS.WS.LimpiaTablasAsync(mBBDD);
            public Task<bool> PropagaGuid(string Tabla, Guid Id, bool Borrado) => BaseWS.WS.PropagaGuidAsync(Owner.BBDD, Id, Tabla);
            public Task<string> ReparaSincronizadoTablas(bool FuerzaServer) => Owner.GetTablasErrorPropagacionAsync(FuerzaServer);
        }

        private sealed class FunSerVeh
        {
            public dbAccess Owner;

            public int DescargarPlazas(string Filtro)
            {
                return Owner.CreateDbAccess(false).SqlExecNonQuery("UPDATE SerVeh SET SerPlazasDescargadas = 1 WHERE " + Filtro);
            }

            public int ActualizaCarnets()
            {
                return Owner.CreateDbAccess(false).SqlExecNonQuery("DELETE FROM CarVehLen WHERE SerId NOT IN (SELECT SerId FROM SerVeh); DELETE FROM CarVehCar WHERE SerId NOT IN (SELECT SerId FROM SerVeh)");
            }
        }

        private sealed class RetryContext
        {
            public dbAccess Owner;
            public DataTable Result;

            internal DataTable LoadTable()
            {
                Result = Owner.DataMostradoSyncNoAsync();
                return Result;
            }
        }

        internal sealed class ActivityDateQuery
        {
            public dbAccess Owner;
            public Guid ClientId;
            public Guid ItemId;

            internal string GetFormattedDate()
            {
                IDbAccess db = Owner.CreateDbAccess(false);
                db.AddParam("@CliId", ClientId);
                db.AddParam("@ItemId", ItemId);
                object fecha = db.SqlOneField("SELECT MAX(ClaFInicio) FROM Clases WHERE ClaCliId = @CliId AND ClaId = @ItemId");
                return fecha is DateTime f ? f.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) : string.Empty;
            }
        }

        internal sealed class FirstIdRequest
        {
            public dbAccess Owner;
            public string Code;
            public int Number;

            internal Guid GetFirstId()
            {
                IDbAccess db = Owner.CreateDbAccess(false);
                string prefijo = Code.Substring(0, 3);
                db.AddParam("@Numero", Number);
                object id = db.SqlOneField("SELECT TOP 1 [" + prefijo + "Id] FROM " + DelimitaIdentificador(Code) + " WHERE [" + prefijo + "Code] = @Numero");
                return id is Guid g ? g : Guid.Empty;
            }
        }

        internal sealed class DateRangeArgs3
        {
            public dbAccess Database;
            public DateTime StartDate;
            public DateTime EndDate;

            internal DataTable Execute()
            {
                IDbAccess db = Database.CreateDbAccess(false);
                db.AddParam("@Desde", SqlDb.datecero(StartDate));
                db.AddParam("@Hasta", SqlDb.dateUno(EndDate));
                return db.SqlSelectDT("SELECT * FROM Clases WHERE ClaFInicio BETWEEN @Desde AND @Hasta ORDER BY ClaFInicio");
            }
        }

        private sealed class ClientSearchQuery
        {
            public dbAccess Owner;
            public Guid Identifier;

            internal DataTable SearchClients()
            {
                IDbAccess db = Owner.CreateDbAccess(false);
                db.AddParam("@CliId", Identifier);
                return db.SqlSelectDT("SELECT * FROM Clientes WHERE CliId = @CliId");
            }
        }

        private sealed class GuidFlagArgs2
        {
            public dbAccess Owner;
            public bool Flag;
            public Guid Id;

            internal DataTable Load()
            {
                IDbAccess db = Owner.CreateDbAccess(false);
                db.AddParam("@CliId", Id);
                db.AddParam("@Activo", Flag);
                return db.SqlSelectDT("SELECT * FROM Clientes WHERE CliId = @CliId AND CliActivo = @Activo");
            }
        }

        private sealed class DateRangeArgs
        {
            public dbAccess Owner;
            public string Name;
            public DateTime FromDate;
            public DateTime ToDate;
            public object Filter1;
            public object Filter2;

            internal DataTable Load()
            {
                IDbAccess db = Owner.CreateDbAccess(false);
                string prefijo = Name.Substring(0, 3);
                db.AddParam("@Desde", SqlDb.datecero(FromDate));
                db.AddParam("@Hasta", SqlDb.dateUno(ToDate));
                db.AddParam("@Filtro1", Filter1);
                db.AddParam("@Filtro2", Filter2);
                return db.SqlSelectDT("SELECT * FROM " + DelimitaIdentificador(Name) + " WHERE [" + prefijo + "Fecha] BETWEEN @Desde AND @Hasta"
                    + " AND (@Filtro1 IS NULL OR [" + prefijo + "SecId] = @Filtro1) AND (@Filtro2 IS NULL OR [" + prefijo + "UsuId] = @Filtro2)");
            }
        }

        private sealed class ItemInsertQuery
        {
            public dbAccess Database;
            public List<ItemTasa> Items;
            public DateTime Date;
            public string Reference;
            public DataTable Template;

            internal int Execute()
            {
                IDbAccess db = Database.CreateDbAccess(false);
                int n = 0;
                foreach (ItemTasa item in Items)
                {
                    db.AddParam("@TasTipo", item.Tipo);
                    db.AddParam("@TasNumero", item.Numero);
                    db.AddParam("@TasImporte", item.Importe);
                    db.AddParam("@TasOrden", item.Orden);
                    db.AddParam("@TasFecha", Date);
                    db.AddParam("@TasReferencia", Reference);
                    n += db.SqlInsert(string.IsNullOrEmpty(Template?.TableName) ? "Tasas" : Template.TableName);
                }
                return n;
            }
        }

        private sealed class DistinctRowsQuery2
        {
            public dbAccess Owner;
            public Guid Id;
            public List<string> Names;
            public object Value;
            public bool IncludeSelected;

            internal DataTable SelectDistinctRows()
            {
                IDbAccess db = Owner.CreateDbAccess(false);
                db.AddParam("@Id", Id);
                db.AddParam("@Valor", Value);
                string campos = string.Join(", ", Names.Select(DelimitaIdentificador));
                return db.SqlSelectDT("SELECT DISTINCT " + campos + " FROM Clientes WHERE (@Valor IS NULL OR CliIdTarifa = @Valor)" + (IncludeSelected ? string.Empty : " AND CliId <> @Id"));
            }
        }

        private sealed class ChecksumTableRequest
        {
            public dbAccess Owner;
            public string TableName;
            public string KeyName;
            public string ValueName;

            internal DataTable GetChecksumTable()
            {
                string clave = DelimitaIdentificador(KeyName), valor = DelimitaIdentificador(ValueName);
                return Owner.CreateDbAccess(false).SqlSelectDT("SELECT " + clave + ", sys.fn_varbintohexstr(ISNULL(CHECKSUM_AGG(HASHBYTES('SHA1', ISNULL(CONVERT(NVARCHAR(256), " + valor + "), ''))), 0)) AS CheckSum FROM "
                    + DelimitaIdentificador(TableName) + " GROUP BY " + clave);
            }
        }

        #endregion

        #endregion
    }
}
