using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.IO;
using Dal.Password;

namespace TorleLio
{
    public partial class dbAccess
    {
        /// <summary>Filtros de la consulta de caducidades.</summary>
        public class ParamCaducidades
        {
            public Guid CliId = Guid.Empty;
            public Guid SecId = Guid.Empty;
            public bool Aptos = true;
            public bool Tasas = true;
            public bool DNI = true;
            public bool Contrato = true;
            public bool RecMedi = true;
            public bool CirA12 = true;
            /// <summary>null: activos e inactivos.</summary>
            public int? Activo;
        }

        public class ProxPruebaCliente
        {
            public bool Finalizado;
            public Guid ReTId;
            public int ReRCode;
            public bool Estado;
            public bool EstadoAux;
        }

        public class AccesoUsuarioRespuesta
        {
            public string Error;
            public string MensajeCambioPassword;
            public Guid UsuId = Guid.Empty;
        }

        public enum DirOrden { Arriba, Abajo, Subir = Arriba, asc = Arriba, desc = Abajo }
    }

    public class ResultadoRelaciones_ConvocatoriasDGT
    {
        public string Mensaje = string.Empty;
        public string SqlPost = string.Empty;
    }

    public class DatosFacturacion
    {
        public string Nombre = string.Empty;
        public string Cif = string.Empty;
        public string Direccion = string.Empty;
        public int CliNumeracion;
        public object CliId = DBNull.Value;
        public object DirId = DBNull.Value;

        public DatosFacturacion() { }

        public DatosFacturacion(string nombre, string cif, string direccion)
        {
            Nombre = nombre; Cif = cif; Direccion = direccion;
        }

        public override string ToString()
        {
            List<string> l = new List<string>();
            foreach (string s in new[] { Nombre, Cif, Direccion })
                if (!string.IsNullOrEmpty(s)) l.Add(s);
            return string.Join(Environment.NewLine, l);
        }
    }

    public class ItemTasa
    {
        public string Tipo;
        public string Numero;
        public decimal Importe;
        public int Orden;
    }

    public class AlertaRelacion
    {
        public bool Bloquea;
        public bool FaltanDetalleAlumno;
        public string Mensaje;
        /// <summary>La alerta pide una nueva solicitud: el expediente pasa a código "N".</summary>
        public bool NuevaSolitud;
    }

    public enum TiposAccion { SinDefinir }

    /// <summary>El valor indexa dbAccess.syncTableNames (columna de permiso del usuario).</summary>
    public enum UsuarioTiposAccesos { AccesoPrograma, AccesoWeb, AccesoApp }

    public enum ETarifaCargoNivel { SEMANAS = 1, MESES = 2 }

    public enum EMetodoCobroExperto { LIQUIDAR = 1, CARGAR = 2 }

    /// <summary>Identificadores propios de cada instalación: se leen de la configuración local.</summary>
    public static class Constantes
    {
        public static string CTE_GUID_RLX_PRF { get { return ConfigLocal.Read("Constantes", "CTE_GUID_RLX_PRF", string.Empty); } }
        public static string CTE_GUID_AUX_PLUS { get { return ConfigLocal.Read("Constantes", "CTE_GUID_AUX_PLUS", string.Empty); } }
        public static string CTE_GUID_EMB_INF { get { return ConfigLocal.Read("Constantes", "CTE_GUID_EMB_INF", string.Empty); } }
    }

    /// <summary>Códigos de conceptos y tipos de cliente: se leen de la configuración local.</summary>
    public static class ConstsAgora
    {
        public const string FILTRO_IN = "IN ({0})";

        public static int[] CUENTA_MANUAL { get { return Lista(ConfigLocal.Read("ConstsAgora", "CUENTA_MANUAL", string.Empty)); } }

        public static Guid PERMISO_CONCEPTO_COMUN
        {
            get { Guid g; return Guid.TryParse(ConfigLocal.Read("ConstsAgora", "PERMISO_CONCEPTO_COMUN", string.Empty), out g) ? g : Guid.Empty; }
        }

        private static int[] Lista(string valor)
        {
            return valor.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => int.Parse(v.Trim())).ToArray();
        }

        public static class ClientesTipos
        {
            /// <summary>Códigos de tipo de cliente del tipo de producto, separados por comas.</summary>
            public static string GetComboClienteTipos(int PTiCode)
            {
                return string.Join(",", Lista(ConfigLocal.Read("ConstsAgora", "ClientesTipos" + PTiCode, string.Empty)));
            }
        }
    }

    public static class Rentautomatico
    {
        public static string FormatCliCodeEdit { get { return ConfigLocal.Read("Rentautomatico", "FormatCliCodeEdit", string.Empty); } }
    }

    namespace Cultura
    {
        public static class IdiomaUI
        {
            public static string Codigo { get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; } }
        }
    }

    /// <summary>
    /// Fragmentos SQL de la ficha del cliente: juntos, de SelectIdYCodigo a DesdeClientesYEditable, son la fila de la
    /// búsqueda de alumnos (BuscarClientes), a la que se añaden condiciones "and ...". Facturación, pago, datos
    /// completos, complementarios y optativas no añaden columnas: quien lee la fila lee el id, el código, los
    /// datos básicos y Editable. UpdateFotoGrandeEnlazados ({0}: nombre de la foto grande sin usuario) abre la
    /// sincronización con TuAutoescuela dejando ese nombre en los alumnos enlazados; la sincronización da luego
    /// a cada alumno de la plataforma el suyo (NombreFicheroFotoGrande + usuario + extensión).
    /// </summary>
    public static class FichaClienteSql
    {
        public static string SelectIdYCodigo { get { return "SELECT C.CliId, C.CliCode"; } }
        public static string UpdateFotoGrandeEnlazados { get { return "UPDATE CliEntes SET CliFoto = {0} WHERE CliId IN (SELECT CliId FROM CliTuAutoescuela);"; } }
        public static string PaginarDatosBasicos { get { return ", C.CliNombre, C.CliApellido1, C.CliApellido2, C.CliIdentificador, C.CliActivo"; } }
        public static string PaginarFacturacion { get { return string.Empty; } }
        public static string PaginarPago { get { return string.Empty; } }
        public static string PaginarDatosCompletos { get { return string.Empty; } }
        public static string PaginarDatosComplementarios { get { return string.Empty; } }
        public static string PaginarOptativas { get { return string.Empty; } }
        public static string DesdeClientesYEditable { get { return ", CASE WHEN EXISTS (SELECT NULL FROM CliTuAutoescuela Cta WHERE Cta.CliId = C.CliId) THEN 0 ELSE 1 END AS Editable FROM Clientes C WHERE 1 = 1"; } }
        public static string Ficha { get { return SelectIdYCodigo + PaginarDatosBasicos + PaginarFacturacion + PaginarPago + PaginarDatosCompletos + PaginarDatosComplementarios + PaginarOptativas + DesdeClientesYEditable; } }
        public static string NombreFicheroFotoGrande { get { return "FotoCarnet"; } }
        public static string Ficheroextension(string extension) { return "." + (string.IsNullOrEmpty(extension) ? "jpg" : extension.TrimStart('.')); }
    }

    /// <summary>
    /// Sustituto del cliente de tuautoescuela.net: el servicio externo y su API no están aquí ni los
    /// describe el código, así que cada operación devuelve un resultado vacío de su tipo (tabla sin
    /// filas, cadena vacía, 0, false) sin llamar a nada; la ficha de un alumno (ViewAlumno) trae las
    /// claves que lee la pestaña del alumno, vacías y los días a 0. Las credenciales son las de la
    /// configuración de la autoescuela.
    /// </summary>
    public class TuAutoescuelaReader
    {
        private readonly string email;
        private readonly string clave;
        private readonly List<KeyValuePair<string, string>> parametros = new List<KeyValuePair<string, string>>();
        private static readonly string[] ClavesAlumno = { "permisos", "email", "dias_caducidad", "conectado", "dias_caducidad_sistema", "limite_test", "limite_repeticiones",
            "acceso_videos", "explicaciones_previas", "bloqueo_resolucion_test", "correccion_test_auto", "manual", "manuala1", "manualam", "estado" };

        public TuAutoescuelaReader(dbAccess db)
            : this(db.Privilegios.GetConfig("tuautoescuela_email"), db.Privilegios.GetConfig("tuautoescuela_password")) { }

        public TuAutoescuelaReader(string email, string clave)
        {
            this.email = email ?? string.Empty;
            this.clave = clave ?? string.Empty;
        }

        public bool Configurado { get { return email != string.Empty && clave != string.Empty; } }

        public string Auth_aux { get { return Llamada<string>("Auth_aux"); } }

        /// <summary>Parámetro en forma "nombre=valor".</summary>
        public void AddParam(string parametro)
        {
            int i = parametro.IndexOf('=');
            AddParam(i < 0 ? parametro : parametro.Substring(0, i), i < 0 ? string.Empty : parametro.Substring(i + 1));
        }

        public void AddParam(string nombre, string valor)
        {
            parametros.Add(new KeyValuePair<string, string>(nombre, valor));
        }

        public DataTable ListadoUsuarios() { return Llamada<DataTable>("ListadoUsuarios"); }
        public Task<DataTable> ListaAlumnos() { return Task.Run(() => Llamada<DataTable>("ListaAlumnos")); }
        public Task<DataTable> Permisos() { return Task.Run(() => Llamada<DataTable>("Permisos")); }
        public Task<Dictionary<string, string>> ViewAlumno(int id) { return Task.Run(() => Llamada<Dictionary<string, string>>("ViewAlumno")); }
        public Task<DataTable> Estadistica(int id) { return Task.Run(() => Llamada<DataTable>("Estadistica")); }
        public Task<int> CrearAlumno() { return Task.Run(() => Llamada<int>("CrearAlumno")); }
        public bool ModificarAlumno(int id) { return Llamada<bool>("ModificarAlumno"); }
        public bool CambiarPassword(int id) { return Llamada<bool>("CambiarPassword"); }
        public bool EliminarUsuario(int id) { return Llamada<bool>("EliminarUsuario"); }
        public string CambiarDatosAcceso(int id) { return Llamada<string>("CambiarDatosAcceso"); }

        private T Llamada<T>(string operacion)
        {
            if (!Configurado) throw new InvalidOperationException("tuautoescuela.net no está configurado.");
            parametros.Clear();
            if (typeof(T) == typeof(string)) return (T)(object)string.Empty;
            if (typeof(T) == typeof(DataTable)) return (T)(object)new DataTable(operacion);
            if (typeof(T) == typeof(Dictionary<string, string>)) return (T)(object)ClavesAlumno.ToDictionary(c => c, c => c.StartsWith("dias_") ? "0" : string.Empty);
            return default(T);
        }
    }

    /// <summary>
    /// Administradores de las licencias propias: se comprueban siempre contra el servicio web
    /// (AccesoSuper); no hay clave local.
    /// </summary>
    public static class LicenciasPropias
    {
        public static bool ValidaAdministrador<T>(string Rut, string Token, out T Autenticacion)
        {
            WS.AccesoSuperRespuesta r = BaseWS.WS.AccesoSuper(Rut, Token);
            Autenticacion = (T)(object)r.AccesoAutenticacion;
            return string.IsNullOrEmpty(r.Error);
        }
    }

    /// <summary>Políticas de contraseña en uso por la aplicación (el servicio devuelve también este tipo).</summary>
    public partial class PassPolicities
    {
        public static PassPolicy Usuarios = new PassPolicy();

        /// <summary>Política de los usuarios (cadena de PassPolicy.LoadPolicity) que envía el servicio.</summary>
        public string StringUsuarios { get; set; }

        /// <summary>
        /// Pide al servicio la política de los usuarios con el checksum de la cargada y la carga si trae una;
        /// los intentos fallidos ya registrados se conservan.
        /// </summary>
        public static void Inicia()
        {
            PassPolicities Servidor = BaseWS.WS.getPassPolicity(PassPolicy.GetCheckSum(Usuarios.StringPolicity));
            if (!string.IsNullOrEmpty(Servidor?.StringUsuarios))
            {
                PassPolicy Nueva = new PassPolicy();
                Nueva.LoadPolicity(Servidor.StringUsuarios);
                Usuarios = Nueva;
            }
        }
    }

    public static class ImageTools
    {
        public static Image LoadImage(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (Image img = Image.FromStream(ms))
                return new Bitmap(img);
        }

        /// <summary>Reduce la imagen para que ningún lado pase de max píxeles; sin cambios si ya cabe.</summary>
        public static byte[] ShrinkImage(byte[] data, int max = 200)
        {
            using (Image img = LoadImage(data))
            {
                if (img.Width <= max && img.Height <= max) return data;
                double f = Math.Min((double)max / img.Width, (double)max / img.Height);
                int w = Math.Max(1, (int)(img.Width * f)), h = Math.Max(1, (int)(img.Height * f));
                using (Bitmap bmp = new Bitmap(w, h))
                using (MemoryStream ms = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            }
        }
    }
}
