using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

namespace TorleLio
{
    /// <summary>
    /// Formateo de valores para SQL y XML, y utilidades comunes de la capa de datos.
    /// </summary>
    public class CommonHelpers
    {
        #region SQL

        /// <summary>Literal SQL del valor: NULL para null y DBNull.</summary>
        public string ToSql(object Valor)
        {
            if (IsNullOrDbNull(Valor)) return "NULL";
            switch (Valor)
            {
                case string s: return "'" + s.Replace("'", "''") + "'";
                case Guid g: return "'" + g.ToString() + "'";
                case DateTime d: return "'" + d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case bool b: return b ? "1" : "0";
                case char c: return ToSql(c.ToString());
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return ToSql(Valor.ToString());
            }
        }

        public string ToSql(Guid Valor) { return ToSql((object)Valor); }
        public string ToSql(string Valor) { return ToSql((object)Valor); }
        public string ToSql(DateTime Valor) { return ToSql((object)Valor); }
        public string ToSql(bool Valor) { return ToSql((object)Valor); }
        public string ToSql(int Valor) { return ToSql((object)Valor); }
        public string ToSql(long Valor) { return ToSql((object)Valor); }
        public string ToSql(decimal Valor) { return ToSql((object)Valor); }

        /// <summary>Literal SQL de la fecha sin hora.</summary>
        public string ToSqlFecha(DateTime Fecha)
        {
            return "'" + Fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>Literal SQL del Guid, también para Guid.Empty.</summary>
        public string GuidToSql(Guid Valor)
        {
            return "'" + Valor.ToString() + "'";
        }

        /// <summary>Texto SQL seguido del valor, o vacío si el valor es nulo.</summary>
        public string ToSqlWhere(string Sql, object Valor)
        {
            return IsNull(Valor) ? string.Empty : Sql + ToSql(Valor);
        }

        /// <summary>Lista de literales separada por comas, a partir de códigos separados por comas o punto y coma.</summary>
        public string DevuelveConComasCadena(string Codigos)
        {
            return string.Join(",", (Codigos ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim()).Where(c => c != string.Empty).Select(c => ToSql(c)));
        }

        /// <summary>Campo en el idioma de trabajo (castellano, ver dbAccess.CulturaES).</summary>
        public string SqlIdiomaField(string Campo)
        {
            return Campo;
        }

        public string SqlIdiomaFieldAs(string Campo, string Alias)
        {
            return SqlIdiomaField(Campo) + " AS " + Alias;
        }

        /// <summary>Nombre en mayúsculas, sin acentos ni espacios repetidos; con ParaSql, comillas dobladas.</summary>
        public string NombreNormalizado(object Nombre, bool ParaSql)
        {
            string s = string.Join(" ", (Nombre?.ToString() ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Normalize(NormalizationForm.FormD);
            s = new string(s.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
                .Normalize(NormalizationForm.FormC).ToUpperInvariant();
            return ParaSql ? s.Replace("'", "''") : s;
        }

        #endregion

        #region Valores

        /// <summary>Nulo: null, DBNull, texto vacío, Guid.Empty o DateTime.MinValue.</summary>
        public bool IsNull(object Valor)
        {
            return IsNullOrDbNull(Valor) || (Valor is string s && s == string.Empty)
                || (Valor is Guid g && g == Guid.Empty) || (Valor is DateTime d && d == DateTime.MinValue);
        }

        public bool IsNullOrDbNull(object Valor)
        {
            return Valor == null || Valor is DBNull;
        }

        public int ToInt(object Valor, int Defecto)
        {
            if (IsNullOrDbNull(Valor)) return Defecto;
            if (Valor is IConvertible && !(Valor is string))
            {
                try { return Convert.ToInt32(Valor, CultureInfo.InvariantCulture); }
                catch { return Defecto; }
            }
            return int.TryParse(Valor.ToString().Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int r) ? r : Defecto;
        }

        public decimal ToDecimal(object Valor, decimal Defecto)
        {
            if (IsNullOrDbNull(Valor)) return Defecto;
            if (Valor is IConvertible && !(Valor is string))
            {
                try { return Convert.ToDecimal(Valor, CultureInfo.InvariantCulture); }
                catch { return Defecto; }
            }
            return decimal.TryParse(Valor.ToString().Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal r) ? r : Defecto;
        }

        public bool EsNumero(object Valor)
        {
            return !IsNullOrDbNull(Valor) && decimal.TryParse(Valor.ToString().Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out _);
        }

        /// <summary>Guid con el número en su último grupo, como ConstanteNuevoId (1).</summary>
        public Guid IntToGuid(int Valor)
        {
            return new Guid("00000000-0000-0000-0000-" + ((uint)Valor).ToString("x12", CultureInfo.InvariantCulture));
        }

        public Guid GuidorEmpty(object Valor)
        {
            return Valor is Guid g ? g : (IsNullOrDbNull(Valor) || !Guid.TryParse(Valor.ToString(), out g) ? Guid.Empty : g);
        }

        public object GuidorNull(Guid Valor)
        {
            return Valor == Guid.Empty ? (object)DBNull.Value : Valor;
        }

        public string MaxLength(object Valor, int Longitud)
        {
            string s = IsNullOrDbNull(Valor) ? string.Empty : Valor.ToString();
            return s.Length > Longitud ? s.Substring(0, Longitud) : s;
        }

        #endregion

        #region Concatena

        /// <summary>Añade Valor a Cadena con Separador delante si Cadena no está vacía; con SinVacios ignora valores vacíos.</summary>
        public void Concatena(ref string Cadena, string Valor, string Separador = ", ", bool SinVacios = false, string Delimitador = "")
        {
            if (SinVacios && string.IsNullOrEmpty(Valor)) return;
            Cadena = (string.IsNullOrEmpty(Cadena) ? string.Empty : Cadena + Separador) + Delimitador + Valor + Delimitador;
        }

        public void Concatena(ref StringBuilder Cadena, string Valor, string Separador = ", ", bool SinVacios = false, string Delimitador = "")
        {
            if (SinVacios && string.IsNullOrEmpty(Valor)) return;
            if (Cadena.Length > 0) Cadena.Append(Separador);
            Cadena.Append(Delimitador).Append(Valor).Append(Delimitador);
        }

        public string Concatena(IEnumerable<string> Valores, string Cadena, string Separador = ", ", bool SinVacios = false)
        {
            foreach (var v in Valores ?? Enumerable.Empty<string>()) Concatena(ref Cadena, v, Separador, SinVacios);
            return Cadena;
        }

        #endregion

        #region XML

        public static string RemoveInvalidXmlChars(string Texto)
        {
            if (string.IsNullOrEmpty(Texto)) return Texto;
            var sb = new StringBuilder(Texto.Length);
            for (int i = 0; i < Texto.Length; i++)
            {
                char c = Texto[i];
                if (char.IsHighSurrogate(c) && i + 1 < Texto.Length && char.IsLowSurrogate(Texto[i + 1])) { sb.Append(c).Append(Texto[++i]); }
                else if (XmlConvert.IsXmlChar(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        public Dictionary<string, object> DictionaryFromDataRow(DataRow Fila)
        {
            return Fila.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => Fila[c] is DBNull ? null : Fila[c]);
        }

        /// <summary>XML con un elemento por columna; con ConNulos también las columnas nulas (vacías).</summary>
        public string DictionaryToXmlString(DataRow Fila, bool ConNulos)
        {
            var x = new XElement("Dictionary");
            foreach (var kv in DictionaryFromDataRow(Fila))
            {
                if (kv.Value == null && !ConNulos) continue;
                x.Add(new XElement("Item", new XAttribute("Key", kv.Key), RemoveInvalidXmlChars(ValorXml(kv.Value))));
            }
            return x.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>XML con esquema de la tabla, con el nombre dado.</summary>
        public string DataTableToXml(string Nombre, DataTable Tabla)
        {
            Tabla.TableName = Nombre;
            using (var sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                Tabla.WriteXml(sw, XmlWriteMode.WriteSchema);
                return sw.ToString();
            }
        }

        /// <summary>Tabla a partir de un XML de DataSet (con o sin esquema); con ConEsquema se lee el esquema que trae.</summary>
        public DataTable XElementToDataTable(string Nombre, XElement Xml, bool ConEsquema)
        {
            var ds = new DataSet();
            if (Xml != null)
            {
                using (var r = Xml.CreateReader())
                    ds.ReadXml(r, ConEsquema ? XmlReadMode.ReadSchema : XmlReadMode.InferSchema);
            }
            DataTable dt = ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
            ds.Tables.Remove(dt);
            dt.TableName = Nombre;
            return dt;
        }

        /// <summary>Valores de los elementos hoja del documento, enteros si lo son.</summary>
        public List<object> XDocumentToList(XDocument Xml)
        {
            return Xml == null ? new List<object>() : Xml.Descendants().Where(e => !e.HasElements)
                .Select(e => int.TryParse(e.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? (object)i : e.Value).ToList();
        }

        /// <summary>Sentencias INSERT de las filas de un XML de DataSet (un elemento por fila, un hijo por columna).</summary>
        public string XmlToInsert(XmlDocument Xml)
        {
            var sb = new StringBuilder();
            if (Xml?.DocumentElement == null) return string.Empty;
            foreach (XmlNode fila in Xml.DocumentElement.ChildNodes)
            {
                var campos = fila.ChildNodes.OfType<XmlElement>().ToList();
                if (fila.NodeType != XmlNodeType.Element || campos.Count == 0 || fila.LocalName == "schema") continue;
                sb.AppendLine("INSERT INTO [" + fila.LocalName.Replace("]", "]]") + "] (" + string.Join(", ", campos.Select(c => "[" + c.LocalName.Replace("]", "]]") + "]"))
                    + ") VALUES (" + string.Join(", ", campos.Select(c => ToSql(c.InnerText))) + ");");
            }
            return sb.ToString();
        }

        /// <summary>Cabecera de las llamadas al servicio: usuario y máquina.</summary>
        public string GetXmlWSHeader(Privilegios Privilegios)
        {
            return new XElement("Header",
                new XElement("UsuId", Privilegios.UsuId),
                new XElement("Maquina", Environment.MachineName)).ToString(SaveOptions.DisableFormatting);
        }

        private static string ValorXml(object Valor)
        {
            switch (Valor)
            {
                case null: return string.Empty;
                case DateTime d: return XmlConvert.ToString(d, XmlDateTimeSerializationMode.Unspecified);
                case bool b: return XmlConvert.ToString(b);
                case byte[] a: return Convert.ToBase64String(a);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return Valor.ToString();
            }
        }

        #endregion

        #region Errores y mensajes

        /// <summary>Envía el error al servicio; un fallo al enviarlo no se propaga.</summary>
        public void RegistraError(string Clase, Exception e, object Origen, string Info, bool Sincronizado, string BBDD)
        {
            dbAccess db = Origen as dbAccess;
            string msg = RemoveInvalidXmlChars(e?.Message + (string.IsNullOrEmpty(Info) ? string.Empty : Environment.NewLine + Info));
            Fun.RegistraError(Clase, msg, RemoveInvalidXmlChars(e?.StackTrace), BBDD ?? db?.BBDD, db?.Maquina ?? Environment.MachineName, db?.AppVersion?.ToString(), Sincronizado);
        }

        public static MessageBoxResult msgPregunta(Window Owner, string Texto)
        {
            return Owner == null ? MessageBox.Show(Texto, string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(Owner, Texto, string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        #endregion
    }
}
