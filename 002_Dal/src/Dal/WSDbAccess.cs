using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Dal
{
    /// <summary>
    /// IDbAccess cuyas sentencias van al servicio web SQL del servidor (WSSqlDbAccess.asmx), por SOAP 1.1.
    /// Cada sentencia viaja con sus parámetros comunes; el servicio no admite transacciones.
    /// </summary>
    public class WSDbAccess : DbBase, IDbAccess, IDisposable
    {
        private const string Ns = "https://tempuri.org/";
        private readonly string url;
        private readonly string usuario;
        private readonly string clave;

        public WSDbAccess(string CnnString, string Url, string Usuario, string Clave) : base(CnnString)
        {
            url = Url;
            usuario = Usuario;
            clave = Clave;
        }

        public int DataSetManager(DataSet ds, bool EliminaInexitentes) => ExecDataSetManager(this, ds, EliminaInexitentes);

        public int DataTableManager(DataTable dt, bool EliminaInexitentes) => ExecDataTableManager(this, dt, EliminaInexitentes);

        public bool BeginTransaction() => SinTransacciones();

        public bool AbortTransaction() => SinTransacciones();

        public bool EndTransaction() => SinTransacciones();

        private bool SinTransacciones()
        {
            _lastError = "Transacciones no soportadas por el servicio web";
            return false;
        }

        /// <summary>Envía la operación con la sentencia y los parámetros pendientes que nombra, y devuelve el resultado.</summary>
        private XElement Llamar(string operacion, string stSql)
        {
            var parametros = new XElement(XName.Get("parametros", Ns),
                TomarParams(stSql).Select(p => new XElement(XName.Get("Parametro", Ns),
                    new XElement(XName.Get("Nombre", Ns), p.Nombre),
                    Valor(p.Valor))));
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            var sobre = new XElement(soap + "Envelope", new XElement(soap + "Body",
                new XElement(XName.Get(operacion, Ns),
                    new XElement(XName.Get("cadena", Ns), strConn),
                    new XElement(XName.Get("usuario", Ns), usuario),
                    new XElement(XName.Get("clave", Ns), clave),
                    new XElement(XName.Get("sql", Ns), ConPrefijo(stSql)),
                    parametros)));
            try
            {
                var peticion = (HttpWebRequest)WebRequest.Create(url);
                peticion.Method = "POST";
                peticion.ContentType = "text/xml; charset=utf-8";
                peticion.Headers.Add("SOAPAction", "\"" + Ns + operacion + "\"");
                byte[] cuerpo = Encoding.UTF8.GetBytes(sobre.ToString(SaveOptions.DisableFormatting));
                using (Stream s = peticion.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);
                using (var respuesta = (HttpWebResponse)peticion.GetResponse())
                using (Stream s = respuesta.GetResponseStream())
                {
                    return XDocument.Load(s).Descendants(XName.Get(operacion + "Result", Ns)).First();
                }
            }
            catch (Exception e)
            {
                SetError(e, operacion + ": " + stSql);
                return null;
            }
        }

        /// <summary>El valor como lo lee el servicio: NULL con xsi:nil, byte[] en Base64 (xsd:base64Binary), el resto como texto.</summary>
        private static XElement Valor(object v)
        {
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            var valor = new XElement(XName.Get("Valor", Ns));
            if (v == null || v is DBNull)
                valor.Add(new XAttribute(xsi + "nil", true));
            else if (v is byte[] bytes)
                valor.Add(new XAttribute(xsi + "type", "xsd:base64Binary"), new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"), Convert.ToBase64String(bytes));
            else
                valor.Add(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
            return valor;
        }

        private void SetError(Exception e, string txt)
        {
            _lastError = e.Message + " - " + txt;
            if (_logError) WriteLogError(13);
            if (_ExceptionError) throw new ArgumentException(_lastError, e);
        }

        public DateTime GetDbCurrentTime() => (DateTime)SqlOneField("SELECT GetDate()");

        public object SqlOneField()
        {
            try { return SqlOneField(spSql.ToString()); }
            finally { ClearSql(); }
        }

        public object SqlOneField(string stSql)
        {
            DataTable dt = SqlSelectDT(stSql);
            if (dt == null || dt.Rows.Count == 0) return null;
            if (dt.Rows.Count > 1) throw new Exception("Más de un registro encontrado. Se acepta un sólo registro");
            return dt.Rows[0][0];
        }

        public bool ExistTable(string Table)
        {
            AddParam("Tabla", Table);
            return SqlOneField("SELECT TOP 1 1 FROM information_schema.tables WHERE table_name = @Tabla") != null;
        }

        public DataTable SqlSelectDT()
        {
            try { return SqlSelectDT(spSql.ToString()); }
            finally { ClearSql(); }
        }

        public DataTable SqlSelectDT(string stSql)
        {
            DataSet ds = SqlSelectDS(stSql);
            DataTable dt = ds == null ? null : ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
            // Libre de su DataSet, como la da SqlDbAccess: las pantallas la añaden al suyo.
            dt?.DataSet?.Tables.Remove(dt);
            return dt;
        }

        public DataSet SqlSelectDS()
        {
            try { return SqlSelectDS(spSql.ToString()); }
            finally { ClearSql(); }
        }

        /// <summary>El resultado es el DataSet serializado con su esquema (WriteXml con XmlWriteMode.WriteSchema).</summary>
        public DataSet SqlSelectDS(string stSql)
        {
            XElement res = Llamar("SqlSelectDS", stSql);
            if (res == null) return null;
            var ds = new DataSet();
            using (var lector = new StringReader(res.Value)) ds.ReadXml(lector, XmlReadMode.ReadSchema);
            foreach (DataTable dt in ds.Tables) if (AutoTrim) TrimData(dt);
            ds.AcceptChanges();
            return ds;
        }

        public int SqlExecNonQuery()
        {
            try { return SqlExecNonQuery(spSql.ToString()); }
            finally { ClearSql(); }
        }

        public int SqlExecNonQuery(string stSql)
        {
            XElement res = Llamar("SqlExecNonQuery", stSql);
            return res == null ? -1 : int.Parse(res.Value);
        }

        public int SqlUpdate(string tbName) => SqlUpdate(tbName, string.Empty);

        public int SqlUpdate(string tbName, string tbWhere) => SqlUpdate(tbName, spParamNamesComun, spParamValuesComun, tbWhere);

        public int SqlUpdate(string tbName, List<string> tbFields, List<object> tbValues, string tbWhere)
        {
            SetComunes(tbFields, tbValues);
            string stSql = "UPDATE " + tbName + " SET " + string.Join(", ", spParamNamesComun.Select(f => "[" + f + "] = @" + f));
            if (tbWhere != string.Empty) stSql += ConWhere(tbWhere);
            return SqlExecNonQuery(stSql);
        }

        public int SqlUpdateInsert(string tbName, string tbWhere)
        {
            var campos = new List<string>(spParamNamesComun);
            var valores = new List<object>(spParamValuesComun);
            int rows = SqlUpdate(tbName, tbWhere);
            return rows != 0 ? rows : SqlInsert(tbName, campos, valores, false);
        }

        public int SqlDelete(string tbName) => SqlDelete(tbName, string.Empty);

        public int SqlDelete(string tbName, string tbWhere) => SqlExecNonQuery("DELETE FROM " + tbName + (tbWhere != string.Empty ? ConWhere(tbWhere) : string.Empty));

        public int SqlInsert(string tbName) => SqlInsert(tbName, spParamNamesComun, spParamValuesComun, false);

        public int SqlInsert(string tbName, bool ReturnIdentity) => SqlInsert(tbName, spParamNamesComun, spParamValuesComun, ReturnIdentity);

        public int SqlInsert(string tbName, List<string> tbFields, List<object> tbValues) => SqlInsert(tbName, tbFields, tbValues, false);

        public int SqlInsert(string tbName, List<string> tbFields, List<object> tbValues, bool ReturnIdentity)
        {
            SetComunes(tbFields, tbValues);
            string stSql = "INSERT INTO " + tbName + " (" + string.Join(", ", spParamNamesComun.Select(f => "[" + f + "]")) + ") VALUES ("
                + string.Join(", ", spParamNamesComun.Select(f => "@" + f)) + ")";
            if (!ReturnIdentity) return SqlExecNonQuery(stSql);
            return Convert.ToInt32(SqlOneField(stSql + "; SELECT CAST(SCOPE_IDENTITY() AS int)"));
        }

        private void SetComunes(List<string> tbFields, List<object> tbValues)
        {
            if (ReferenceEquals(tbFields, spParamNamesComun)) return;
            ClearParam();
            for (int i = 0; i < tbFields.Count; i++) AddParam(tbFields[i], tbValues[i]);
        }
    }
}
