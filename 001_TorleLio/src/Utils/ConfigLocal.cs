using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace TorleLio
{
    /// <summary>
    /// Protección de un valor guardado en la configuración local.
    /// </summary>
    public enum ConCheckSum
    {
        /// <summary>Texto plano.</summary>
        No,
        /// <summary>Con suma de control; si no cuadra se lee el valor por defecto.</summary>
        Si,
        /// <summary>Texto plano, nunca con suma de control.</summary>
        Nunca,
        /// <summary>Con suma de control, como Si.</summary>
        Dialogo,
        /// <summary>Cifrado para el usuario de Windows.</summary>
        Encrypt
    }

    /// <summary>
    /// Configuración local del puesto: fichero XML en la carpeta de datos del usuario,
    /// por grupos y claves. La clave de las sumas de control se lee de appSettings (ConCheckSum).
    /// </summary>
    public static class ConfigLocal
    {
        private const string GrupoGeneral = "General";
        private const string GrupoAdmin = "Admin";
        private static readonly object bloqueo = new object();

        public static string Fichero => Path.Combine(dbAccess.DirUserData, "ConfigLocal.xml");

        #region Admin

        public static string AdminUrl => Read(GrupoAdmin, "Url", string.Empty);
        public static string AdminUrlWebService => Read(GrupoAdmin, "UrlWebService", string.Empty);
        public static string AdminUrlWebServiceFS => Read(GrupoAdmin, "UrlWebServiceFS", string.Empty);
        public static string AdminUrlWebSocket => Read(GrupoAdmin, "UrlWebSocket", string.Empty);
        public static string AdminUrlUpdate => Read(GrupoAdmin, "UrlUpdate", string.Empty);
        public static string AdminUrlUpdateBackup => Read(GrupoAdmin, "UrlUpdateBackup", string.Empty);
        public static string AdminUrlGetDateTimeUTC => Read(GrupoAdmin, "UrlGetDateTimeUTC", string.Empty);
        public static string AdminCadenaConexion => Read(GrupoAdmin, "CadenaConexion", string.Empty);
        public static string AdminUsuarioConexion => Read(GrupoAdmin, "UsuarioConexion", string.Empty, ConCheckSum.Encrypt);
        public static string AdminUsuarioSincronizadoConexion => Read(GrupoAdmin, "UsuarioSincronizadoConexion", string.Empty, ConCheckSum.Encrypt);
        public static bool AdminShareLocaDB => Read(GrupoAdmin, "ShareLocaDB", false);
        public static bool AdminNoInstallSqlLocal => Read(GrupoAdmin, "NoInstallSqlLocal", false);
        public static bool AdminNuevosLiterales => Read(GrupoAdmin, "NuevosLiterales", false);
        public static bool AdminEditorReportes => Read(GrupoAdmin, "EditorReportes", false);

        #endregion

        #region Read / Write

        public static string Read(string Clave, string Defecto, ConCheckSum CheckSum)
        {
            return Read<string>(GrupoGeneral, Clave, Defecto, CheckSum);
        }

        public static T Read<T>(string Clave, T Defecto, ConCheckSum CheckSum = ConCheckSum.No)
        {
            return Read(GrupoGeneral, Clave, Defecto, CheckSum);
        }

        public static T Read<T>(string Grupo, string Clave, T Defecto, ConCheckSum CheckSum = ConCheckSum.No)
        {
            string texto;
            lock (bloqueo)
            {
                texto = (string)Nodo(Carga(), Grupo, Clave, false)?.Attribute("Valor");
            }
            if (texto == null) return Defecto;
            try
            {
                texto = Desprotege(Grupo, Clave, texto, CheckSum);
                if (texto == null) return Defecto;
                Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (t == typeof(string)) return (T)(object)texto;
                if (t == typeof(Guid)) return (T)(object)Guid.Parse(texto);
                if (t == typeof(DateTime)) return (T)(object)DateTime.Parse(texto, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (t.IsEnum) return (T)Enum.Parse(t, texto);
                return (T)Convert.ChangeType(texto, t, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { return Defecto; }
            catch (CryptographicException) { return Defecto; }
        }

        public static void Write(string Clave, string Valor, ConCheckSum CheckSum)
        {
            Write<string>(GrupoGeneral, Clave, Valor, CheckSum);
        }

        public static void Write<T>(string Clave, T Valor, ConCheckSum CheckSum = ConCheckSum.No)
        {
            Write(GrupoGeneral, Clave, Valor, CheckSum);
        }

        public static void Write<T>(string Grupo, string Clave, T Valor, ConCheckSum CheckSum = ConCheckSum.No)
        {
            string texto = Valor is DateTime d ? d.ToString("o", CultureInfo.InvariantCulture)
                : Convert.ToString(Valor, CultureInfo.InvariantCulture) ?? string.Empty;
            texto = Protege(Grupo, Clave, texto, CheckSum);
            lock (bloqueo)
            {
                XDocument doc = Carga();
                Nodo(doc, Grupo, Clave, true).SetAttributeValue("Valor", texto);
                Directory.CreateDirectory(Path.GetDirectoryName(Fichero));
                doc.Save(Fichero);
            }
        }

        #endregion

        private static XDocument Carga()
        {
            return File.Exists(Fichero) ? XDocument.Load(Fichero) : new XDocument(new XElement("Config"));
        }

        private static XElement Nodo(XDocument Doc, string Grupo, string Clave, bool Crear)
        {
            XElement g = Doc.Root.Elements("Grupo").FirstOrDefault(x => (string)x.Attribute("Nombre") == Grupo);
            if (g == null && Crear) Doc.Root.Add(g = new XElement("Grupo", new XAttribute("Nombre", Grupo)));
            XElement c = g?.Elements("Clave").FirstOrDefault(x => (string)x.Attribute("Nombre") == Clave);
            if (c == null && Crear) g.Add(c = new XElement("Clave", new XAttribute("Nombre", Clave)));
            return c;
        }

        private static string Protege(string Grupo, string Clave, string Texto, ConCheckSum CheckSum)
        {
            switch (CheckSum)
            {
                case ConCheckSum.Si:
                case ConCheckSum.Dialogo:
                    return Texto + "|" + Suma(Grupo, Clave, Texto);
                case ConCheckSum.Encrypt:
                    return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Texto), null, DataProtectionScope.CurrentUser));
                default:
                    return Texto;
            }
        }

        /// <summary>Texto guardado sin protección, o null si la suma de control no cuadra.</summary>
        private static string Desprotege(string Grupo, string Clave, string Texto, ConCheckSum CheckSum)
        {
            switch (CheckSum)
            {
                case ConCheckSum.Si:
                case ConCheckSum.Dialogo:
                    int i = Texto.LastIndexOf('|');
                    // configBBDD se escribe con Si (MainWindow, LisAE) y con Encrypt (BusAutoescuelas): se lee de las dos formas.
                    if (i < 0) return CheckSum == ConCheckSum.Si ? Desprotege(Grupo, Clave, Texto, ConCheckSum.Encrypt) : null;
                    string valor = Texto.Substring(0, i);
                    return Suma(Grupo, Clave, valor) == Texto.Substring(i + 1) ? valor : null;
                case ConCheckSum.Encrypt:
                    if (Texto.Contains("|")) return Desprotege(Grupo, Clave, Texto, ConCheckSum.Si);
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Texto), null, DataProtectionScope.CurrentUser));
                default:
                    return Texto;
            }
        }

        private static string Suma(string Grupo, string Clave, string Texto)
        {
            string clave = ConfigurationManager.AppSettings["ConCheckSum"];
            if (string.IsNullOrEmpty(clave))
                throw new InvalidOperationException("The ConCheckSum key is not configured (appSettings 'ConCheckSum').");
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(clave)))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(Grupo + "\n" + Clave + "\n" + Texto)));
        }
    }
}
