/*
 * Reads a report definition file as XML and exposes its name, description and a set of key=value
 * parameters taken from the description. Load fills the path, name, description and the
 * ReporteParams dictionary, and LoadAsync runs that same work on the thread pool. The remaining
 * properties only read the stored values, so they return empty values until a load has succeeded.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

namespace VelneMex.Impresion
{
    public class InfoRpt
    {
        private string _PathFichero = string.Empty;
        private string _Nombre = string.Empty;
        private string _Descripcion = string.Empty;
        public Dictionary<string, string> ReporteParams = new Dictionary<string, string>();

        public InfoRpt()
        {
        }

        public InfoRpt(string Fichero)
        {
            Load(Fichero);
        }


        public void Load(string Fichero)
        {
            // Every exception inside is swallowed, so a failed load leaves whatever fields were
            // set before the failure.
            try
            {
                // The path is stored before reading, so PathFichero reports the file even when the
                // load fails.
                _PathFichero = Fichero;

                using (StreamReader sr = new StreamReader(Fichero))
                {
                    XmlDocument xd = new XmlDocument();
                    // A null resolver stops the document from fetching external resources it
                    // references.
                    xd.XmlResolver = null;
                    string texto = sr.ReadToEnd();
                    xd.LoadXml(texto);
                    // If the root element is not named Report, this is null, and the next line
                    // throws into the empty catch.
                    var report = xd.SelectSingleNode("Report");
                    if (report.Attributes["ReportInfo.Name"] != null)
                    {
                        _Nombre = report.Attributes["ReportInfo.Name"].Value;
                    }

                    // The clear comes after the name is read, and a missing name attribute keeps
                    // the previous name.
                    ReporteParams.Clear();

                    if (report.Attributes["ReportInfo.Description"] != null)
                    {
                        _Descripcion = report.Attributes["ReportInfo.Description"].Value;
                        string[] lineasPropiedades = _Descripcion.Split('\n');
                        foreach (string Linea in lineasPropiedades)
                        {

                            // Only the first two pieces are used, so "a=b=c" stores "b". Keys are
                            // trimmed and lowercased: "MascaraNombre = Fac_{0}\r" becomes
                            // "mascaranombre" with value "Fac_{0}". A repeated key makes Add
                            // throw, which ends parsing and keeps the earlier entries.
                            string[] tmp = Linea.Replace("\r", "").Split('=');
                            if (tmp.Length >= 2 && !string.IsNullOrWhiteSpace((tmp[0])))
                                ReporteParams.Add(tmp[0].Trim().ToLower(), tmp[1].Trim());
                        }
                    }

                }
            }
            catch { }
        }

        public async Task LoadAsync(string Fichero)
        {
            // The load itself stays synchronous and runs on a pool thread.
            await Task.Run(() =>
             {
                 Load(Fichero);
             });
        }

        /// <summary>
        /// Path del fichero de reporte
        /// </summary>
        public string PathFichero
        {
            get
            {
                return _PathFichero;
            }
        }

        /// <summary>
        /// Nombre del reporte definido en el fichero
        /// </summary>
        public string Nombre
        {
            get
            {
                return _Nombre;
            }
        }

        /// <summary>
        /// Obtiene un listado de instrucciones para procesar el fichero de reporte
        /// </summary>
        public string Descripcion
        {
            get
            {
                return _Descripcion;
            }
        }

        /// <summary>
        /// Parametro en el que indica como componer el nombre del fichero a generar
        /// </summary>
        public string MascaraNombre
        {
            get
            {
                if (!ReporteParams.ContainsKey("mascaranombre"))
                {
                    return string.Empty;
                }
                return ReporteParams["mascaranombre"];
            }
        }

        public string[] ProCode
        {
            get
            {
                if (!ReporteParams.ContainsKey("procode"))
                    return new string[] { };
                // The pieces are not trimmed, so "1, 2" yields "1" and " 2".
                return ReporteParams["procode"].Split(',');
            }
        }

        public string[] PTiCode
        {
            get
            {
                if (!ReporteParams.ContainsKey("pticode"))
                    return new string[] { };
                return ReporteParams["pticode"].Split(',');
            }
        }

        public string Form
        {
            get
            {
                if (!ReporteParams.ContainsKey("form"))
                    return string.Empty;
                return ReporteParams["form"];
            }
        }


    }
}
