using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
            return NuevoAcceso(string.Format(connectionString, BBDD), EsSqlWS, urlForzada, BBDD, SystemAccess);
        }

        public Dal.IDbAccess GetDbAccess(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess NewAccess(bool SystemAccess = false) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess bcb(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess GetAccess(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess GetConexion(bool SystemAccess = false) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess Access2(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess CreateNewDbAccess(bool SystemAccess) => CreateDbAccess(SystemAccess);
        private Dal.IDbAccess CreateSqlAccess(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess dbGestioBaseMySQL(bool SystemAccess) => CreateDbAccess(SystemAccess);
        public Dal.IDbAccess getDatosGenerales(bool SystemAccess = false) => CreateDbAccess(SystemAccess);

        public Dal.IDbAccess getDatosClientes(object Leng)
        {
            Dal.IDbAccess P = getDatosGenerales(false);
            P.AddParam("@Leng", Leng);
            return P;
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

        private static string getHostIPv4Address()
        {
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                if (ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString();
            return string.Empty;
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
    }
}
