using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace VelneMex.Controles
{
    public partial class Base
    {
        /// <summary>
        /// Funciones generales del programa; las de la capa de datos se toman de TorleLio.Fun.
        /// </summary>
        public static partial class Fun
        {
            public static void RegistraError(string Clase, string Mensaje, string Pila, string BBDD, string Maquina, string Version, bool Sincronizado = false, bool Espera = false)
                => TorleLio.Fun.RegistraError(Clase, Mensaje, Pila, BBDD, Maquina, Version, Sincronizado, Espera);

            public static string RemoveInvalidXmlChars(string Texto) => TorleLio.Fun.RemoveInvalidXmlChars(Texto);

            public static bool EsNumero(object Valor) => TorleLio.Fun.EsNumero(Valor);

            public static bool IsNull(object Valor) => Valor == null || Valor == DBNull.Value || Valor.ToString() == string.Empty;

            public static bool IsNullOrDbNull(object Valor) => Valor == null || Valor == DBNull.Value;

            public static decimal ToDecimal(object Valor, decimal Defecto = 0)
                => Valor != null && Valor != DBNull.Value && decimal.TryParse(Valor.ToString(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal r) ? r : Defecto;

            public static Guid GuidorEmpty(object Valor) => Valor is Guid g ? g : Guid.TryParse(DBToString(Valor), out Guid r) ? r : Guid.Empty;

            /// <summary>Guid construido a partir de un número (valores de combos sin clave propia).</summary>
            public static Guid IntToGuid(int Valor)
            {
                byte[] b = new byte[16];
                BitConverter.GetBytes(Valor).CopyTo(b, 0);
                return new Guid(b);
            }

            private static readonly TorleLio.CommonHelpers Sql = new TorleLio.CommonHelpers();

            public static string ToSql(object Valor) => Sql.ToSql(Valor);

            public static string GuidToSql(Guid Valor) => Sql.ToSql(Valor);

            /// <summary>Añade Valor a Texto, con Separador si Texto no está vacío (con SinRepetir, solo si no está ya).</summary>
            public static void Concatena(ref string Texto, string Valor, string Separador = ", ", bool SinRepetir = false)
            {
                if (SinRepetir && !string.IsNullOrEmpty(Texto) && Texto.Split(new[] { Separador }, StringSplitOptions.None).Contains(Valor)) return;
                Texto = string.IsNullOrEmpty(Texto) ? Valor : Texto + Separador + Valor;
            }

            public static void Concatena(ref System.Text.StringBuilder Texto, string Valor, string Separador = ", ", bool SinRepetir = false)
            {
                string s = Texto.ToString();
                Concatena(ref s, Valor, Separador, SinRepetir);
                Texto.Clear().Append(s);
            }

            /// <summary>Inicial seguido de los elementos de la lista separados por Separador.</summary>
            public static string Concatena(System.Collections.Generic.IEnumerable<string> Lista, string Inicial, string Separador) => Inicial + string.Join(Separador, Lista);

            /// <summary>Texto rellenado por la izquierda con Relleno hasta Longitud caracteres.</summary>
            public static string MinLength(object Valor, int Longitud, char Relleno = ' ') => DBToString(Valor).PadLeft(Longitud, Relleno);

            public static string ToFechaString(object Valor) => Valor is DateTime f ? f.ToString("dd/MM/yyyy") : string.Empty;

            public static DateTime DateTimeToRomance(DateTime Fecha) => TorleLio.Fun.DateTimeToRomance(Fecha);

            public static double ConvertBytesToMegabytes(long Bytes) => TorleLio.Fun.ConvertBytesToMegabytes(Bytes);

            public static bool EsAlfa(string Texto) => Regex.IsMatch(Texto ?? string.Empty, @"^[\p{L} ]*$");

            public static bool EsAlfanum(string Texto) => Regex.IsMatch(Texto ?? string.Empty, @"^[\p{L}\d ]*$");

            /// <summary>Móvil español: 9 cifras que empiezan por 6 o 7 (con prefijo 34 opcional).</summary>
            public static bool EsMovil(string Telefono) => Regex.IsMatch(SoloNumero(Telefono), @"^(34)?[67]\d{8}$");

            public static string SoloNumero(string Texto) => new string((Texto ?? string.Empty).Where(char.IsDigit).ToArray());

            /// <summary>Teléfono sin espacios, puntos, guiones ni paréntesis.</summary>
            public static string Telefono(string Texto) => Regex.Replace(Texto ?? string.Empty, @"[\s.\-()]", string.Empty);

            public static bool ValidarNombreArchivoSinExtension(string Nombre)
                => !string.IsNullOrWhiteSpace(Nombre) && Nombre.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0 && !Nombre.Contains(".");

            /// <summary>Si otro proceso tiene el fichero abierto.</summary>
            public static bool FileLocked(string Fichero)
            {
                try
                {
                    using (System.IO.File.Open(Fichero, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) return false;
                }
                catch (System.IO.IOException)
                {
                    return true;
                }
            }

            public static T GetVisualChild<T>(DependencyObject Padre) where T : DependencyObject => Base.GetVisualChild<T>(Padre);

            public static System.Collections.Generic.Dictionary<string, object> DictionaryFromDataRow(System.Data.DataRow Fila)
                => Fila.Table.Columns.Cast<System.Data.DataColumn>().ToDictionary(c => c.ColumnName, c => Fila[c]);

            public static Visibility BoolToVisibility(bool Visible) => Visible ? Visibility.Visible : Visibility.Collapsed;

            public static string DBToString(object Valor) => Valor == null || Valor == DBNull.Value ? string.Empty : Valor.ToString();

            public static int ToInt(object Valor, int Defecto = 0)
            {
                if (Valor == null || Valor == DBNull.Value) return Defecto;
                return int.TryParse(Convert.ToString(Valor, CultureInfo.CurrentCulture), NumberStyles.Integer, CultureInfo.CurrentCulture, out int r) ? r
                    : decimal.TryParse(Convert.ToString(Valor, CultureInfo.CurrentCulture), out decimal d) ? (int)d : Defecto;
            }

            /// <summary>El texto recortado a Longitud caracteres.</summary>
            public static string MaxLength(object Valor, int Longitud)
            {
                string s = DBToString(Valor);
                return s.Length > Longitud ? s.Substring(0, Longitud) : s;
            }

            /// <summary>Posición de la primera letra o dígito (-1 si no hay).</summary>
            public static int IniLetra(string Texto)
            {
                for (int i = 0; i < Texto.Length; i++) if (char.IsLetterOrDigit(Texto[i])) return i;
                return -1;
            }

            /// <summary>Posición de la última letra o dígito (-1 si no hay).</summary>
            public static int FinLetra(string Texto)
            {
                for (int i = Texto.Length - 1; i >= 0; i--) if (char.IsLetterOrDigit(Texto[i])) return i;
                return -1;
            }

            /// <summary>Fecha aproximada respecto a hoy: Hoy, Ayer, Mañana, el día de la semana próximo o la fecha.</summary>
            public static string FechaAprox(DateTime Fecha)
            {
                int Dias = (Fecha.Date - TorleLio.Ahora.Today).Days;
                if (Dias == 0) return Traductor.Traduce("Hoy");
                if (Dias == -1) return Traductor.Traduce("Ayer");
                if (Dias == 1) return Traductor.Traduce("Mañana");
                if (Math.Abs(Dias) < 7) return Traductor.Traduce(CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(Fecha.DayOfWeek));
                return Fecha.ToString("dd/MM/yyyy");
            }

            public static bool ValidateEmail(string Email)
            {
                return Regex.IsMatch(Email ?? string.Empty, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
            }

            /// <summary>Mensaje de error del DNI/NIE/CIF, vacío si es válido.</summary>
            public static string ValidaDni(string Dni)
            {
                const string Letras = "TRWAGMYFPDXBNJZSQVHLCKE";
                Dni = (Dni ?? string.Empty).Trim().ToUpper();
                if (Regex.IsMatch(Dni, @"^[XYZ]?\d{7,8}[A-Z]$"))
                {
                    string Numero = Dni.Substring(0, Dni.Length - 1).Replace('X', '0').Replace('Y', '1').Replace('Z', '2');
                    return Letras[(int)(long.Parse(Numero) % 23)] == Dni[Dni.Length - 1] ? string.Empty : "Letra del DNI incorrecta";
                }
                if (Regex.IsMatch(Dni, @"^[ABCDEFGHJKLMNPQRSUVW]\d{7}[0-9A-J]$"))
                {
                    int Suma = 0;
                    for (int i = 1; i <= 7; i++)
                    {
                        int n = Dni[i] - '0';
                        if (i % 2 == 1) { n *= 2; n = n / 10 + n % 10; }
                        Suma += n;
                    }
                    int Control = (10 - Suma % 10) % 10;
                    char c = Dni[8];
                    return c == (char)('0' + Control) || c == "JABCDEFGHI"[Control] ? string.Empty : "Dígito de control del CIF incorrecto";
                }
                return "DNI incorrecto";
            }

            /// <summary>IBAN con dígitos de control correctos (módulo 97).</summary>
            public static bool ValidateBankAccount(string Iban)
            {
                Iban = (Iban ?? string.Empty).Replace(" ", string.Empty).ToUpper();
                if (!Regex.IsMatch(Iban, @"^[A-Z]{2}\d{2}[A-Z0-9]{10,30}$")) return false;
                string Reordenado = Iban.Substring(4) + Iban.Substring(0, 4);
                string Numerico = string.Concat(Reordenado.Select(c => char.IsLetter(c) ? (c - 'A' + 10).ToString() : c.ToString()));
                int Resto = 0;
                foreach (char c in Numerico) Resto = (Resto * 10 + (c - '0')) % 97;
                return Resto == 1;
            }

            /// <summary>Subcuenta contable: solo dígitos, entre 4 y 12.</summary>
            public static bool ValidateCuentaConta(string Cuenta)
            {
                return Regex.IsMatch(Cuenta ?? string.Empty, @"^\d{4,12}$");
            }
        }
    }

    /// <summary>Extensiones de formato SQL para el texto de las pantallas.</summary>
    public static class SqlExtensiones
    {
        /// <summary>Literal SQL del texto (entre comillas, con las comillas dobladas), como Base.Fun.ToSql.</summary>
        public static string ToSql(this string Valor) => Base.Fun.ToSql(Valor);
    }
}
