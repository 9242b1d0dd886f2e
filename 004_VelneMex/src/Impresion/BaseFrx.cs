/*
 * Loads FastReport report definitions from the application's Reportes folder and fills them with
 * data. Callers add tables through AddTable, which applies any column deletions and renames queued
 * beforehand, and can add images through CargaFoto. The prepared report can then be printed,
 * shown, designed, exported to PDF, Excel, RTF or raw text, emailed, or uploaded for signing.
 * LibreOffice exports the report as JSON and writes its values into the placeholders of a matching
 * .ods template, then records any tasas it finds. Every export first points FastReport's global
 * font list folder at the app data FastReport directory.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TorleLio;
using VelneMex.Controles;
using VelneMex.Enviar;
using Newtonsoft.Json.Linq;
using FastReport.Export.Pdf;
using System.Drawing.Imaging;
using System.Drawing;
using Dal.Encryption;
using FastReport.Export.Json;
using FastReport.Export.OoXML;
using FastReport.Export.RichText;
using FastReport.Export.Text;
using System.Threading.Tasks;
using FastReport;
using FastReport.Utils;
using System.Xml;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Globalization;
#endregion

namespace VelneMex.Impresion
{
    /// <summary>
    /// Wraps one FastReport Report instance. Both the report and the queued column changes live on
    /// the instance, so one object is set up and then used for a single print or export.
    /// </summary>
    public class BaseFrx : Controles.Base
    {
        #region Propiedades

        /// <summary>
        /// Full path of the loaded .frx. It is set only by the file constructors and by
        /// CargaReporte. The export, email, signing and ods methods derive their default file names
        /// from it.
        /// </summary>
        public string PathFichero { get; private set; } = string.Empty;
        public string MascaraNombre { get; set; } = string.Empty;
        public string DocTabla { get; set; } = string.Empty;
        /// <summary>
        /// Root for every relative report name passed to the constructors or to CargaReporte.
        /// </summary>
        public static string DirReportes => Path.Combine(dbAccess.DirAppData, "Reportes");
        /// <summary>
        /// The FastReport report that every print, show and export method prepares and outputs.
        /// </summary>
        public Report report;
        /// <summary>
        /// Single-row table with one byte-array column per image. ClearFoto creates it, or
        /// CargaFoto creates it on first use.
        /// </summary>
        public DataTable dtImagenes;
        private readonly IntPtr m_Handle = IntPtr.Zero;
        #endregion
        #region Constructor
        /// <summary>
        /// Loads the report at once. Unlike CargaReporte, it does not check first whether the file
        /// exists.
        /// </summary>
        public BaseFrx(IntPtr Handle, string File)
        {
            m_Handle = Handle;
            report = new Report();
            PathFichero = Path.Combine(DirReportes, File);
            report.Load(PathFichero);
        }
        /// <summary>
        /// Same as the handle overload but leaves m_Handle at IntPtr.Zero.
        /// </summary>
        public BaseFrx(string File)
        {
            report = new Report();
            PathFichero = Path.Combine(DirReportes, File);
            report.Load(PathFichero);
        }
        /// <summary>
        /// Creates an empty report, so CargaReporte must be called before anything is prepared.
        /// </summary>
        public BaseFrx(IntPtr Handle)
        {
            m_Handle = Handle;

            report = new Report();
        }
        public BaseFrx()
        {
            report = new Report();
        }
        #endregion

        #region visor
        /// <summary>
        /// Fichero is relative to DirReportes. On success it replaces the report layout and updates
        /// PathFichero.
        /// </summary>
        public bool CargaReporte(string Fichero)
        {
            Fichero = Path.Combine(DirReportes, Fichero);
            // A missing file shows an info toast and returns false, leaving PathFichero and the
            // current layout unchanged.
            if (!File.Exists(Fichero))
            {
                Alertas.Toast("Fichero de reporte no encontrado \nRevise la Configuración de impresiones\n" + Fichero, ToastTipos.Info);
                return false;
            }
            PathFichero = Fichero;
            report.Load(Fichero);
            return true;
        }
        #endregion
        #region Preparar recursos
        /// <summary>
        /// Column names queued by DelCampo. A leading '*' makes the name a suffix match. AddTable
        /// consumes the queue and empties it.
        /// </summary>
        private List<string> delCampos = new List<string>();
        /// <summary>
        /// Old-to-new column names queued by RenCampo and applied by AddTable after deletions.
        /// </summary>
        private Dictionary<string, string> RenCampos = new Dictionary<string, string>();
        /// <summary>
        /// Queues names for the next AddTable call only. A name like "*Id" removes every column
        /// whose name ends in "Id".
        /// </summary>
        public void DelCampo(params string[] Campos)
        {
            for (int i = 0; i < Campos.Length; i++)
            {
                delCampos.Add(Campos[i]);
            }
        }
        /// <summary>
        /// Uses Dictionary.Add, so queuing the same old name twice before AddTable throws
        /// ArgumentException.
        /// </summary>
        public void RenCampo(string Nombre, string NewNombre)
        {
            RenCampos.Add(Nombre, NewNombre);
        }

        /// <summary>
        /// Registers a copy of dataTable under nombre, so the caller's table is never altered.
        /// Pending deletions and renames are applied to the copy, then both queues are cleared.
        /// </summary>
        public void AddTable(string nombre, DataTable dataTable)
        {
            // The copy keeps only column names and types. Expressions and constraints of the
            // source columns are not carried over.
            DataTable dtImpresion = new DataTable(nombre);
            foreach (DataColumn campo in dataTable.Columns)
            {
                dtImpresion.Columns.Add(campo.ColumnName, campo.DataType);
            }
            foreach (DataRow dr in dataTable.Rows)
            {
                dtImpresion.Rows.Add(dr.ItemArray);
            }

            // Ordinals are gathered for all names first, sorted ascending and then removed from
            // the highest index down, so earlier removals do not shift the remaining ordinals.
            List<int> deletedIndexes = new List<int>();

            // A queued name that matches no column adds nothing, so unknown names are ignored
            // silently.
            foreach (var campo in delCampos)
            {
                // Example: "*Fecha" collects the ordinals of "AltaFecha" and "BajaFecha" but not
                // of "FechaAlta".
                if (campo.StartsWith("*"))
                {
                    // Remueve el asterisco
                    string suffix = campo.Substring(1);
                    deletedIndexes.AddRange(dtImpresion.Columns.Cast<DataColumn>()
                        .Where(c => c.ColumnName.EndsWith(suffix))
                        .Select(c => c.Ordinal));
                }
                else
                {
                    deletedIndexes.AddRange(dtImpresion.Columns.Cast<DataColumn>()
                        .Where(c => c.ColumnName == campo)
                        .Select(c => c.Ordinal));
                }
            }

            deletedIndexes.Sort();
            for (int i = deletedIndexes.Count - 1; i >= 0; i--)
            {
                dtImpresion.Columns.RemoveAt(deletedIndexes[i]);
            }

            // Renames look up the names that remain after deletion. Renaming a deleted or missing
            // column makes the indexer return null and throws NullReferenceException.
            foreach (var renombrar in RenCampos)
            {
                dtImpresion.Columns[renombrar.Key].ColumnName = renombrar.Value;
            }
            report.RegisterData(dtImpresion, nombre);
            // The queues are cleared only after a successful registration, so an exception above
            // leaves them queued for the next call.
            delCampos.Clear();
            RenCampos.Clear();
        }

        /// <summary>
        /// Pairs a name with an image.
        /// </summary>
        private class Imagen
        {
            public string Nombre;
            public System.Drawing.Image MyImagen;
            public Imagen(string Nombre, System.Drawing.Image MyImagen)
            {
                this.Nombre = Nombre;
                this.MyImagen = MyImagen;
            }
        }
        /// <summary>
        /// Discards earlier images. The new table has one empty row and no columns, so CargaFoto
        /// can write into row 0.
        /// </summary>
        public void ClearFoto()
        {
            dtImagenes = new DataTable("Imagenes");
            dtImagenes.Rows.Add(dtImagenes.NewRow());
        }
        /// <summary>
        /// Each image becomes its own column in row 0, named Nombre and holding JPEG bytes. Loading
        /// the same name twice without ClearFoto throws DuplicateNameException from Columns.Add.
        /// </summary>
        public void CargaFoto(string Nombre, System.Drawing.Image Imagen)
        {
            if (dtImagenes == null)
            {
                ClearFoto();
            }
            dtImagenes.Columns.Add(new DataColumn(Nombre, System.Type.GetType("System.Byte[]")));
            dtImagenes.Rows[0][Nombre] = FunImage.Image2Bytes(Imagen, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        #endregion

        #region Printer
        /// <summary>
        /// Prints through FastReport's own print path. Errors are reported with a toast and are not
        /// rethrown.
        /// </summary>
        public void PrintReport()
        {
            try
            {
                report.Print();
            }
            catch (Exception ex)
            {
                // An exception whose message equals exactly this text is swallowed without any
                // toast. Every other exception is shown.
                if (!ex.Message.Equals("Referencia a objeto no establecida como instancia de un objeto."))
                {
                    Alertas.Toast("Error en reporte CargaDatos", ex);
                }
            }
        }
        /// <summary>
        /// Renders the report as plain text in code page 437, rewrites marker sequences with
        /// BuscaEsc, and sends the raw bytes to a printer chosen by name.
        /// </summary>
        public void PrintReportMatricial()
        {
            string NomImpresora = report.PrintSettings.Printer;
            // The dialog opens when the report asks for it or when no printer is stored.
            // Cancelling returns before anything is prepared.
            if (report.PrintSettings.ShowDialog | NomImpresora == string.Empty)
            {
                var printDialog = new PrintDialog { ShowHelp = false, AllowPrintToFile = false, AllowSelection = false, AllowSomePages = false, AllowCurrentPage = false };
                if (printDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                NomImpresora = printDialog.PrinterSettings.PrinterName;
                printDialog.Dispose();
                printDialog = null;
            }

            // This is a global FastReport setting, so it affects every report in the process, not
            // just this one.
            FastReport.Utils.Config.FontListFolder = Path.Combine(dbAccess.DirAppData, "FastReport");
            // EmptyLines keeps blank lines in the text output so the vertical layout survives on
            // the printer.
            var expText = new TextExport
            {
                Encoding = Encoding.GetEncoding(437),
                EmptyLines = true
            };
            report.Prepare();
            MemoryStream ms = new MemoryStream();
            report.Export(expText, ms);


            byte[] NewStream = new byte[ms.Length];
            // BuscaEsc edits the array from ToArray in place and returns that same array.
            NewStream = BuscaEsc(ms.ToArray());
            ms.Dispose();
            ms = null;
            // The printer name comes from the report settings or from the dialog above.
            TextExportPrint.PrintStream(NomImpresora, "VelneMex", 1, new MemoryStream(NewStream));
        }
        /// <summary>
        /// Scans for a 3-byte pattern of 60, a letter, and 62, first with 'N' and then with 'B'.
        /// Each match is overwritten with 27, the letter 'E', and the pattern's index. So 60 'N' 62
        /// becomes 27 'E' 0, and 60 'B' 62 becomes 27 'E' 1.
        /// </summary>
        private static byte[] BuscaEsc(byte[] buffer)
        {
            char[] EscParams =
            {
                'N',
                'B'
            };
            char[] EscParamsBis =
            {
                'E',
                'E'
            };
            for (int i = 0; i < EscParams.Length; i++)
            {
                // The bound stops six bytes before the end, so a pattern that starts in the last
                // six bytes is left as is. Buffers shorter than seven bytes pass through
                // unchanged.
                for (int j = 0; j < buffer.Length - 6; j++)
                {
                    if (buffer[j] == 60 && buffer[j + 1] == EscParams[i] && buffer[j + 2] == 62)
                    {
                        buffer[j] = 27;
                        buffer[j + 1] = (byte)EscParamsBis[i];
                        // The index i becomes the third byte: 0 for the 'N' pass and 1 for the 'B'
                        // pass.
                        buffer[j + 2] = Convert.ToByte(i);
                    }
                }
            }
            return buffer;
        }

        #endregion
        #region Mostrar reporte
        /// <summary>
        /// Shows the report modally.
        /// </summary>
        public void ShowReport()
        {
            report.Show(true);
        }

        /// <summary>
        /// Opens the FastReport designer modally on this report.
        /// </summary>
        public void DesignReport()
        {
            report.Design(true);
        }
        #endregion
        #region EMail Firma
        /// <summary>
        /// Exports the report to a PDF in the temp folder and lets the user edit the recipient
        /// list. It mails the PDF and then hands a delete callback for the temp file to
        /// LanzaEnOtroHilo. As an async void method, its exceptions cannot be awaited by callers.
        /// </summary>
        public async void EMail(List<string> ListaEmails = null)
        {
            // The temp name reuses the report's file name, so an earlier PDF with the same name is
            // deleted first.
            string DirRepo = Path.GetTempPath();
            string Fichero = DirRepo + "\\" + Path.GetFileNameWithoutExtension(PathFichero) + ".pdf";
            if (File.Exists(Fichero))
            {
                File.Delete(Fichero);
            }
            FastReport.Utils.Config.FontListFolder = Path.Combine(dbAccess.DirAppData, "FastReport");
            var pdfExport = new PDFExport();
            report.Prepare();
            report.Export(pdfExport, Fichero);

            // Prefills the prompt with the given addresses joined by ';'. An empty answer from the
            // prompt skips sending.
            string destinatarios = ListaEmails != null && ListaEmails.Count > 0 ? string.Join(";", ListaEmails) : string.Empty;
            destinatarios = ModalTexto.Abre(destinatarios, "Enviar PDF", "Destinatarios (separados con ; )");

            if (!string.IsNullOrEmpty(destinatarios))
            {

                // Every ';'-separated part must pass ValidateEmail. One invalid address cancels
                // the whole send and lists the rejects.
                List<string> emailsInvalidos = destinatarios.Split(';')
                                     .Where(correo => !Fun.ValidateEmail(correo))
                                     .ToList();

                if (emailsInvalidos.Count > 0)
                {
                    Alertas.Toast("Hay " + emailsInvalidos.Count + " emails no válidos:\n" + string.Join(", ", emailsInvalidos), ToastTipos.Warning, true);
                    return;
                }

                using (var mEmail = new EmisorEmail())
                {
                    await mEmail.Iniciar();
                    mEmail.Add(destinatarios);
                    mEmail.Titulo = "Nuevo documento de " + await DbCore.GetCampo("Secciones", "SecSMSRemitente", DbCore.SecIdSeleccionada) + " para Firmar: " + Path.GetFileName(Fichero);
                    mEmail.Adjuntar(Fichero);
                    await mEmail.Enviar();
                }
            }

            // Passes 5000 and a callback that deletes the temp PDF only if it still exists.
            LanzaEnOtroHilo(5000, false, (b, c) =>
            {
                if (File.Exists(Fichero))
                {
                    File.Delete(Fichero);
                }
            });
        }

        /// <summary>
        /// Saves a timestamped PDF in the entity's document folder and asks for one recipient
        /// email. It uploads the PDF to the file server and emails a link to a signing page whose
        /// parameters are encrypted. An upload failure is logged and stops before any email is
        /// sent.
        /// </summary>
        public async void Firmar(string Email = null, string NombreReporteSeleccionado = null)
        {
            // For the generic "ReportePersonalizado.frx" layout, the caller-supplied name is used.
            // Otherwise the .frx name without extension is used, so "Factura.frx" gives "Factura".
            string nombre = Path.GetFileName(PathFichero).ToString() == "ReportePersonalizado.frx" ? NombreReporteSeleccionado : Path.GetFileName(PathFichero).Replace(".frx", string.Empty);

            // The timestamp goes down to milliseconds in yyyyMMddHHmmssfff form, which keeps
            // repeated signings of one report apart.
            string Fichero = nombre + "_" + Ahora.Now.ToString("yyyyMMddHHmmssfff") + ".pdf";

            // Creates, if needed, the folder "<DocTabla or Clientes> <IdSeleccionado>" under
            // DbCore.DirDocs. The PDF stays there even when no email is sent.
            string DirEntidad = DirDoc(string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla, true);

            string DirReal = Path.Combine(DirEntidad, Path.GetFileName(Fichero));

            if (File.Exists(DirReal))
            {
                File.Delete(DirReal);
            }

            FastReport.Utils.Config.FontListFolder = Path.Combine(dbAccess.DirAppData, "FastReport");
            var pdfExport = new PDFExport();
            report.Prepare();
            report.Export(pdfExport, DirReal);

            string Destinatario = !string.IsNullOrEmpty(Email) ? Email : string.Empty;


            Destinatario = ModalTexto.Abre(Destinatario, "Enviar a Firmar", "Email del destinatario");

            if (!string.IsNullOrEmpty(Destinatario))
            {
                if (!Fun.ValidateEmail(Destinatario))
                {
                    Alertas.Toast("Email inválido", ToastTipos.Warning, true);
                    return;
                }

                // The upload sends the copy just written to disk, read back as bytes.
                byte[] bytes = File.ReadAllBytes(DirReal);

                // The server path is "<BBDD>\<DocTabla or Clientes> <IdSeleccionado>\<Fichero>",
                // mirroring the local folder layout under a database-name root.
                string fileName = (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + "\\" + Fichero;
                fileName = DbCore.BBDD + "\\" + fileName;

                try
                {
                    await TelmevexFileServer.UploadFileAsync(fileName, bytes, true, DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                }
                catch (Exception ex)
                {
                    // Logs the message and stack with invalid XML characters removed. It then
                    // shows an error toast and returns without emailing.
                    TorleLio.Fun.RegistraError("BaseFrx.Firmar", TorleLio.Fun.RemoveInvalidXmlChars(ex.Message) + Environment.NewLine + "No se ha podido subir el fichero: \\" + DbCore.BBDD + "\\" + (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado.ToString() + "\\" + fileName, TorleLio.Fun.RemoveInvalidXmlChars(ex.StackTrace), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                    Alertas.Toast("No se ha podido guardar el documento en el servidor, intente de nuevo.", ToastTipos.Error, true);
                    return;
                }

                using (var mEmail = new EmisorEmail())
                {
                    await mEmail.Iniciar();
                    mEmail.Add(Destinatario);
                    mEmail.Titulo = "Solicitud de firma que contiene - " + nombre;

                    var remitente = (await DbCore.GetCampo("Secciones", "SecSMSRemitente", DbCore.SecIdSeleccionada)).ToString();
                    // Placeholders for string.Format: {0} is the sender section name, {1} the PDF
                    // file name and {2} the signing URL. Any literal brace added to this markup
                    // must be doubled, or Format throws FormatException.
                    string htmlTemplate = @"
                    <table align=""center"">
                       <tbody>
                          <tr>
                             <td align=""center"">
                                <table border=""0"" bgcolor=""#ffffff"" style=""margin:18px 0 8px!important;padding:17px 16px 18px 17px!important;width:550px!important;background-color:#ffffff;border:solid 1px #ebf2fa;border-radius:4px;border-collapse:separate;border-spacing:0"">
                                   <tbody>
                                      <tr>
                                         <td class=""m_932520759248914854note"" border=""0"" bgcolor=""#ffffff"" style=""display:block!important;background-color:#ffffff;clear:both!important"">
                                            <table border=""0"" bgcolor=""#ffffff"" style=""width:100%;color:#0f3e4d;font-size:14px;font-weight:normal;font-stretch:normal;font-style:normal;line-height:1.29;letter-spacing:normal"">
                                               <tbody>
                                                  <tr>
                                                     <td>
                                                        <p>Hola,</p>
                                                        <p>{0} ha enviado los siguientes documentos solicitando tu firma a través de VelneMex.</p>
                                                        <ul>
                                                           <li>{1}</li>
                                                        </ul>
                                                        <p>Para proceder con la lectura y firma del documento presiona el siguiente botón: </p>
                                                        <table style=""width:100%;max-width:550px;display:inline-table"">
                                                           <tbody>
                                                              <tr>
                                                                 <td style=""margin-top:75px;text-align:center"">
                                                                    <table style=""height:32px;margin:auto;text-align:center;padding:8px;background-color:#8fce3d;border:0;border-radius:4px"">
                                                                       <tbody>
                                                                          <tr>
                                                                             <td>
                                                                                <a href=""{2}"" style=""color:#ffffff;height:16px;font-size:14px;font-weight:500;font-stretch:normal;font-style:normal;line-height:normal;letter-spacing:normal;text-align:center;text-decoration:none"" target=""_blank"">
                                                                                Firmar ahora
                                                                                </a>
                                                                             </td>
                                                                          </tr>
                                                                       </tbody>
                                                                    </table>
                                                                 </td>
                                                              </tr>
                                                           </tbody>
                                                        </table>
                                                     </td>
                                                  </tr>
                                               </tbody>
                                            </table>
                                         </td>
                                      </tr>
                                   </tbody>
                                </table>
                             </td>
                          </tr>
                       </tbody>
                    </table>";

                    // The signing link points at the uploaded file under a "Documentos" root.
                    fileName = "Documentos\\" + fileName;
                    // The id, recipient and section id are each encrypted and then URL-encoded, so
                    // the encrypted text survives as query-string values.
                    string url = ConfigLocal.AdminUrl + "/document/Sign.aspx?id=" + System.Web.HttpUtility.UrlEncode(Encryption.EncryptData(fileName)) + "&d=" + System.Web.HttpUtility.UrlEncode(Encryption.EncryptData(Destinatario)) + "&f=" + System.Web.HttpUtility.UrlEncode(Encryption.EncryptData(DbCore.SecIdSeleccionada.ToString()));

                    mEmail.Cuerpo = string.Format(htmlTemplate, remitente, Fichero, url);

                    await mEmail.Enviar();
                }
            }
        }
        #endregion
        #region LibreOffice

        /// <summary>
        /// Fills the .ods template that sits beside the .frx with the report's values and saves the
        /// result where the user chooses. It then marks every tasa found in the report as used and
        /// opens the file.
        /// </summary>
        public async void LibreOffice()
        {
            SaveFileDialog fileDialog = new SaveFileDialog() { Filter = "Ods|*.ods", FileName = MascaraNombre };

            if (fileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // The template must be the same path with .ods in place of .frx. File.Copy below
            // throws if it is missing.
            string sourceFilePath = PathFichero.Replace(".frx", ".ods");

            string destination = fileDialog.FileName;

            // A destination locked by another program stops the export before the report is
            // prepared.
            if (File.Exists(fileDialog.FileName) && Fun.FileLocked(fileDialog.FileName))
            {
                await Alertas.Aviso("El fichero " + destination + " está abierto por otra aplicación.\nDebe cerrarlo previamente para poder continuar.\n");
                return;
            }

            Dictionary<string, string> valores = new Dictionary<string, string>();

            Dictionary<string, Guid> tasasUsadas = new Dictionary<string, Guid>();

            FastReport.Utils.Config.FontListFolder = Path.Combine(dbAccess.DirAppData, "FastReport");
            var jsonExport = new JsonExport();
            MemoryStream memoryStream = new MemoryStream();
            jsonExport.OpenAfterExport = false;

            report.Prepare();
            report.Export(jsonExport, memoryStream);
            // The JSON export is repaired by DeserializeFromStream. Its "report" member is read as
            // an array of pages, each with an "items" array.
            IEnumerable<JToken> arrayReport = JArray.Parse(DeserializeFromStream(memoryStream)["report"].ToString()).Children();

            foreach (var page in arrayReport)
            {
                IEnumerable<JToken> textObjects = JArray.Parse(page["items"].ToString()).Children();

                string txtTasa = string.Empty;

                Guid cliId = DbCore.IdSeleccionado;

                foreach (var textObject in textObjects)
                {
                    // Each item's text must be "KEY$VALUE". An item without '$' makes valor[1]
                    // throw IndexOutOfRangeException.
                    var valor = textObject["TextObject"].ToString().Split('$');
                    if (valor[0].Contains("TASA_MARCAR"))
                    {
                        // If several TASA_MARCAR items appear on one page, the last one is kept.
                        // Only one tasa per page is recorded.
                        txtTasa = valor[1];
                    }
                    // A CLIID item sets the client for this page's tasa. Text that is not a GUID
                    // falls back to the selected client.
                    if (valor[0].Contains("CLIID"))
                    {
                        try
                        {
                            cliId = new Guid(valor[1]);
                        }
                        catch
                        {
                            cliId = DbCore.IdSeleccionado;
                        }
                    }
                    // Keys become "[[KEY]]" to match the template placeholders. One key repeated
                    // on any page makes Add throw ArgumentException.
                    valores.Add("[[" + valor[0] + "]]", valor[1] ?? string.Empty);
                }
                // The same tasa on two pages makes Add throw ArgumentException.
                if (!string.IsNullOrEmpty(txtTasa))
                {
                    tasasUsadas.Add(txtTasa, cliId);
                }
            }

            // The template is copied over any existing file of the chosen name, and the copy is
            // then edited inside the zip.
            File.Copy(sourceFilePath, destination, true);

            using (FileStream zipToOpen = new FileStream(destination, FileMode.Open))
            using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Only content.xml is rewritten. Styles and other parts of the package stay as
                    // they are in the template.
                    if (entry.FullName.Equals("content.xml"))
                    {
                        Stream sreamIn = entry.Open();
                        try
                        {
                            XmlDocument xDoc = new XmlDocument { XmlResolver = null };
                            xDoc.Load(sreamIn);
                            string texComam = xDoc.OuterXml;
                            Regex rxTags = new Regex("(<[^>]+>)");
                            // Because the pattern has a capture group, Regex.Split keeps each tag
                            // as its own element, alternating with the text between tags.
                            // "<c><p>[[X]]</p>" splits into "", "<c>", "", "<p>", "[[X]]", "</p>",
                            // "".
                            string[] textos = rxTags.Split(texComam);
                            string[] aBorrar = (string[])textos.Clone();

                            // j tracks x's index in textos. Edits go into aBorrar so that
                            // lookbacks see the original neighbours.
                            int j = 0;
                            StringBuilder stReturn = new StringBuilder();

                            foreach (var x in textos)
                            {
                                // Only a text piece that is exactly "[[KEY]]", with nothing else
                                // between its tags, counts as a placeholder.
                                if (valores.ContainsKey(x))
                                {
                                    // From the split pattern above, j - 3 is the cell's opening
                                    // tag. That holds when the placeholder is the only text in a
                                    // paragraph placed directly inside the cell. Numeric values
                                    // retype that cell as float.
                                    if (valores[x] != string.Empty && Controles.Base.Fun.EsNumero(valores[x]))
                                    {
                                        aBorrar[j] = valores[x];
                                        // The office:value drops leading zeros, so "0042" is
                                        // stored as 42 and "000" as 0. The shown text keeps the
                                        // zeros.
                                        string valorNumero = valores[x].TrimStart('0');
                                        if (valorNumero == string.Empty) valorNumero = "0";
                                        // The full pattern with the calcext attribute is tried
                                        // first. Once it matches, the plain pattern below no
                                        // longer finds "string", so it only acts on cells without
                                        // calcext.
                                        aBorrar[j - 3] = aBorrar[j - 3].Replace("office:value-type=\"string\" calcext:value-type=\"string\"", "office:value-type=\"float\" office:value=\"" + valorNumero + "\" calcext:value-type=\"float\"");
                                        aBorrar[j - 3] = aBorrar[j - 3].Replace("office:value-type=\"string\"", "office:value-type=\"float\" office:value=\"" + valorNumero + "\"");
                                    }
                                    else if (DateTime.TryParseExact(valores[x].ToString().Trim(), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fechaConvertida))
                                    {
                                        // The text must match dd/MM/yyyy exactly. The cell then
                                        // gets an ISO yyyy-MM-dd date value, so the spreadsheet
                                        // treats it as a date.
                                        aBorrar[j] = valores[x].ToString().Trim();
                                        aBorrar[j - 3] = aBorrar[j - 3].Replace("office:value-type=\"string\" calcext:value-type=\"string\"", "office:value-type=\"date\" office:date-value=\"" + fechaConvertida.ToString("yyyy-MM-dd") + "\" calcext:value-type=\"date\"");
                                        aBorrar[j - 3] = aBorrar[j - 3].Replace("office:value-type=\"string\"", "office:value-type=\"date\" office:date-value=\"" + fechaConvertida.ToString("yyyy-MM-dd") + "\"");
                                    }
                                    else
                                    {
                                        // Keys ending in ESTUDIOS are replaced by the template's
                                        // numbered labels. Any value not listed, empty included,
                                        // falls to the first label.
                                        if (x.EndsWith("ESTUDIOS]]"))
                                        {
                                            switch (valores[x])
                                            {
                                                case "Sin estudios":
                                                    aBorrar[j] = "1.Sin estutidos";
                                                    break;
                                                case "ESO":
                                                    aBorrar[j] = "2.ESO";
                                                    break;
                                                case "Bachillerato":
                                                    aBorrar[j] = "3.Bachillerato";
                                                    break;
                                                case "Titulado medio":
                                                    aBorrar[j] = "4.Titulado medio";
                                                    break;
                                                case "Titulado superior":
                                                    aBorrar[j] = "5.Titulado Superior";
                                                    break;
                                                default:
                                                    aBorrar[j] = "1.Sin estutidos";
                                                    break;
                                            }
                                        }
                                        else

                                            aBorrar[j] = valores[x];
                                    }
                                }
                                else
                                {
                                    // A piece is dropped if it starts with "[[" or ends with "]]".
                                    // This removes template placeholders for which the report had
                                    // no value.
                                    aBorrar[j] = ((!x.StartsWith("[[") && !x.EndsWith("]]")) ? x : "");
                                }
                                j++;
                            }
                            // Emptied pieces are skipped, and all other pieces are joined back
                            // into the XML text.
                            foreach (var st in aBorrar)
                            {
                                if (st != string.Empty)
                                {
                                    stReturn.Append(st);
                                }
                            }

                            // For each i from 1 to 15, when key "[[i-iPROFESOR]]" exists, e.g.
                            // "[[3-3PROFESOR]]", the table named "PROFESOR 3" switches from style
                            // ta2 to ta1.
                            for (int i = 1; i <= 15; i++)
                            {
                                if (valores.ContainsKey("[[" + i + "-" + i + "PROFESOR]]"))
                                {
                                    stReturn.Replace("<table:table table:name=\"PROFESOR " + i + "\" table:style-name=\"ta2\"", "<table:table table:name=\"PROFESOR " + i + "\" table:style-name=\"ta1\"");
                                }
                            }

                            texComam = stReturn.ToString();

                            // Truncates the entry before writing, so no old bytes remain after
                            // shorter content. StreamWriter writes UTF-8 by default.
                            sreamIn.SetLength(0);
                            using (StreamWriter sw = new StreamWriter(sreamIn))
                            {
                                sw.Write(texComam);
                            }
                        }

                        finally
                        {
                            sreamIn.Close();
                        }
                    }
                }
            }

            // The .frx base name starts the usage text recorded for each tasa.
            string txtModelo = Path.GetFileName(PathFichero).Replace(".frx", "");

            // The two arrays are parallel. The first view with a row for the tasa's client
            // supplies its matching field, and the search stops there.
            string[] vistas = { "vistaClientes", "vistaSecciones", "vistaUsuarios", "vistaVehiculos" };
            string[] campos = { "_CliIdentificador", "_SecIdentificador", "_UsuIdentificador", "_VehNombre" };

            foreach (KeyValuePair<string, Guid> it in tasasUsadas)
            {
                DataTable dt;
                string Valor = txtModelo;
                for (int j = 0; j < vistas.Length; j++)
                {
                    dt = DbCore.getTableNoAsync(vistas[j], it.Value, "", "");
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        Valor += Environment.NewLine + dt.Rows[0][campos[j]]?.ToString();
                        break;
                    }
                }

                // The tasa key must be a GUID, or new Guid throws FormatException. The usage is
                // stamped with the current user and the built text.
                DbCore.SetUsoTasa(new Guid(it.Key), Ahora.Now, DbCore.UsuIdSeleccionada, Valor);
            }
            // The toast and notification appear only when at least one tasa was recorded.
            if (tasasUsadas.Count > 0)
            {
                Alertas.Toast("Tasas marcadas como usadas.", ToastTipos.Warning, true, true);
                NotificarDatosGuardados(1, new List<string>() { "Tasas" });
            }


            // Opens the saved .ods with the default program. Any failure only shows a toast.
            try
            {
                System.Diagnostics.Process.Start(fileDialog.FileName);
            }
            catch (Exception ex)
            {
                VelneMex.Controles.Base.Alertas.Toast(ex.Message, ToastTipos.Info, true, false);
            }
        }
        #endregion
        #region Visualizar Sólo
        /// <summary>
        /// Shows the prepared report only when Prepare succeeds.
        /// </summary>
        public void Preview()
        {
            if (report.Prepare())
            {
                report.ShowPrepared();
            }
        }
        #endregion

        #region Utilidades
        /// <summary>
        /// Reads the whole stream as UTF-16 from position 0 and inserts commas between object
        /// closings so JObject.Parse can read it. The caller's stream position is restored. An
        /// empty stream yields an empty JObject.
        /// </summary>
        public JObject DeserializeFromStream(Stream stream)
        {
            JObject o = new JObject();

            var startingStreamPosition = stream.Position;
            stream.Position = 0;
            using (var sr = new StreamReader(stream, Encoding.Unicode, false, 4096, leaveOpen: true))
            {
                string text = sr.ReadToEnd();
                // Every "} gets a trailing comma. Where one already followed, the next line
                // reduces the doubled comma, so `"a"}{` becomes `"a"},{` while `"a"},` stays as it
                // was.
                text = text.Replace("\"}", "\"},");
                text = text.Replace("\"},,", "\"},");
                if (!string.IsNullOrEmpty(text))
                {
                    o = JObject.Parse(text);
                }
                stream.Position = startingStreamPosition;
            }
            return o;
        }

        /// <summary>
        /// Builds "&lt;DirDocs&gt;\&lt;DocTabla or Clientes&gt; &lt;IdSeleccionado&gt;".
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        public static string DirDoc(string DocTabla, bool CrearDir = false)
        {
            var Ruta = DbCore.DirDocs;
            Ruta = Path.Combine(Ruta, (string.IsNullOrEmpty(DocTabla) ? "Clientes" : DocTabla) + " " + DbCore.IdSeleccionado);
            if (CrearDir)
            {
                Directory.CreateDirectory(Ruta);
            }
            return Ruta;
        }
        #endregion

        #region Exportar a Excel, Rtf y Pdf
        /// <summary>
        /// Saves the report as xlsx at a user-chosen path. Locked files and missing fonts are
        /// reported as notices, and any other exception is rethrown to the awaiting caller.
        /// </summary>
        public async Task Excel()
        {
            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "Xlsx|*.xlsx";
                saveFileDialog.FileName = Path.GetFileNameWithoutExtension(PathFichero);
                if (saveFileDialog.ShowDialog() != DialogResult.OK)//(guarda excel)
                {
                    return;
                }
                string filePath = saveFileDialog.FileName;
                try
                {
                    // An existing file that another program holds open is refused before the
                    // report is prepared.
                    if (File.Exists(filePath) && Fun.FileLocked(filePath))
                    {
                        await Alertas.Aviso("El fichero: " + filePath + " esta abierto por otra aplicación.\nDebe cerrarlo previamente para poder continuar.");
                        return;
                    }
                    FastReport.Utils.Config.FontListFolder = Path.Combine(dbAccess.DirAppData, "FastReport");
                    using (Excel2007Export excel2007Export = new Excel2007Export())
                    {
                        report.Prepare();
                        report.Export(excel2007Export, filePath);
                    }
                }
                catch (Exception ex)
                {
                    // Both cases are recognised by message text. The second check catches a lock
                    // that happens between the check above and the write.
                    if (ex.Message.Contains("Unable add font"))
                    {
                        await Alertas.Aviso("Fuente del informe no encontrada en el Sistema. Si el error persiste contacte con VelneMex\n");
                        return;
                    }
                    else if (ex.Message.Contains("La operación solicitada no se puede realizar en un archivo con una sección asignada a usuario abierta."))
                    {
                        await Alertas.Aviso("El fichero: " + filePath + " esta abierto por otra aplicación.\nDebe cerrarlo previamente para poder continuar.");
                        return;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Same flow as Excel but writes RTF through RTFExport, with the same handling for locks,
        /// fonts and rethrown errors.
        /// </summary>
        public async Task Rtf()
        {
            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "Rtf|*.rtf";
                saveFileDialog.FileName = Path.GetFileNameWithoutExtension(PathFichero);
                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                string filePath = saveFileDialog.FileName;
                try
                {
                    if (File.Exists(filePath) && Fun.FileLocked(filePath))
                    {
                        await Alertas.Aviso("El fichero: " + filePath + " esta abierto por otra aplicación.\nDebe cerrarlo previamente para poder continuar.");
                        return;
                    }
                    FastReport.Utils.Config.FontListFolder = Path.Combine(dbAccess.DirAppData, "FastReport");
                    using (RTFExport rtfExport = new RTFExport())
                    {
                        report.Prepare();
                        report.Export(rtfExport, filePath);
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("Unable add font"))
                    {
                        await Alertas.Aviso("Fuente del informe no encontrada en el Sistema. Si el error persiste contacte con VelneMex\n");
                        return;
                    }
                    else if (ex.Message.Contains("La operación solicitada no se puede realizar en un archivo con una sección asignada a usuario abierta."))
                    {
                        await Alertas.Aviso("El fichero: " + filePath + " esta abierto por otra aplicación.\nDebe cerrarlo previamente para poder continuar.");
                        return;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Same flow as Excel but writes PDF through PDFExport, with the same lock and font
        /// handling.
        /// </summary>
        public async Task Pdf()
        {
            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "Pdf|*.pdf";
                saveFileDialog.FileName = Path.GetFileNameWithoutExtension(PathFichero);
                if (saveFileDialog.ShowDialog() != DialogResult.OK)//(guarda Pdf)
                {
                    return;
                }
                string filePath = saveFileDialog.FileName;
                try
                {
                    if (File.Exists(filePath) && Fun.FileLocked(filePath))
                    {
                        await Alertas.Aviso("El fichero: " + filePath + " esta abierto por otra aplicación.\nDebe cerrarlo previamente para poder continuar.");
                        return;
                    }
                    FastReport.Utils.Config.FontListFolder = Path.Combine(dbAccess.DirAppData, "FastReport");
                    using (PDFExport pdfExport = new PDFExport())
                    {
                        report.Prepare();
                        report.Export(pdfExport, filePath);
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("Unable add font"))
                    {
                        await Alertas.Aviso("Fuente del informe no encontrada en el Sistema. Si el error persiste contacte con VelneMex\n");
                        return;
                    }
                    else if (ex.Message.Contains("La operación solicitada no se puede realizar en un archivo con una sección asignada a usuario abierta."))
                    {
                        await Alertas.Aviso("El fichero: " + filePath + " esta abierto por otra aplicación.\nDebe cerrarlo previamente para poder continuar.");
                        return;
                    }
                    throw;
                }
            }
        }
        #endregion
        /// <summary>
        /// Shows the report modally, exactly as ShowReport does.
        /// </summary>
        public void SMS()
        {
            report.Show(true);
        }
    }
}
