/*
 * Modal WPF control that composes a message and sends it by email, SMS or WhatsApp, either to
 * recipients loaded from the database or to addresses typed by hand, and that also serves to mail
 * an error report. Abre builds the control and its modal, Loaded turns the selected rows into a
 * quoted id list, and a deferred Carga fetches the recipients, normalizes and validates them and
 * splits them into valid and invalid tables. Resumen keeps the active count in nEnvios, which
 * Aceptar_Click checks before handing title, body, attachments and recipients to the current
 * IEmisor. Each radio click replaces Emisor and reloads the recipients, because both the query and
 * the validation depend on the channel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Alertas;
using static VelneMex.Controles.Base;
using MahApps.Metro.Controls;
using TorleLio;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using MahApps.Metro.IconPacks;

namespace VelneMex.Enviar
{
    /// <summary>
    /// Interaction logic for PreEmisor.xaml
    /// </summary>
    public partial class PreEmisor : BaseControlModal
    {
        /// <summary>
        /// Type name of the page that was on screen when the dialog opened; only used in the
        /// incident report text.
        /// </summary>
        private string TituloBase = string.Empty;
        /// <summary>
        /// Set by the constructor and cleared on Unload, so it refers to the open dialog only while
        /// one is shown.
        /// </summary>
        public static PreEmisor Current;
        /// <summary>
        /// dt holds the caller's selected rows; dtDestinatarios and dtDestinatariosInvalidos are
        /// rebuilt by Carga, or by TextDestinatarios_TextChanged in manual mode.
        /// </summary>
        private DataTable dt, dtDestinatarios, dtDestinatariosInvalidos;
        private Guid mId;
        private string Prefijo;
        /// <summary>
        /// Count shown in the summary; Aceptar_Click uses it to tell a WhatsApp recipient that was
        /// invalid apart from a missing one.
        /// </summary>
        private int Invalidos;
        /// <summary>
        /// When set, the dialog is in incident-report mode: fixed recipient and title, and the
        /// exception is appended to the body.
        /// </summary>
        private Exception ExInformar;
        public PreEmisor()
        {
            InitializeComponent();
            Current = this;
            Loaded += SelAlumno_Loaded;
            Unloaded += delegate (object sender, RoutedEventArgs e)
            {
                Current = null;
                if (Emisor != null)
                {
                    // Persists the last chosen channel so the next dialog opens with it.
                    ConfigLocal.Write("TipoEnvio", (int) Emisor.TipoEnvio);
                }
            };
            // The setting is read twice with different defaults: a value of 1 gives email, 2 gives
            // SMS, and any other stored value gives WhatsApp.
            Emisor = ((ConfigLocal.Read("TipoEnvio", 1) == 1)
                       ? (IEmisor) new EmisorEmail()
                       : (ConfigLocal.Read("TipoEnvio", 2) == 2)
                           ? (IEmisor) new EmisorSms()
                           : (IEmisor) new EmisorWhatsApp());
            RaEmail.IsChecked = (Emisor.TipoEnvio == dbAccess.TiposEnvio.Email);
            RaSms.IsChecked = (Emisor.TipoEnvio == dbAccess.TiposEnvio.SMS);
            RaWhatsApp.IsChecked = (Emisor.TipoEnvio == dbAccess.TiposEnvio.WhatsApp);
        }
        /// <summary>
        /// Returns true only when the modal closes with a true result, which Aceptar_Click gives
        /// after a successful send. Manual mode applies when the caller passes no id, no table and
        /// no prefix; a missing mId falls back to DbCore.IdSeleccionado.
        /// </summary>
        public static bool Abre(string Prefijo = null, DataTable dt = null, object mId = null, Exception ExInformar = null)
        {
            PreEmisor c = new PreEmisor()
            {
                dt = dt, ExInformar = ExInformar, TituloBase = MainWindow.Current.ActualNavegacion != null ? MainWindow.Current.ActualNavegacion.GetType().ToString() : "",
                mId = (object)mId != null ? (Guid) mId : DbCore.IdSeleccionado, Prefijo = Prefijo, ModoManual = ((object) mId == null && dt == null && string.IsNullOrEmpty(Prefijo))
            };
            if (c.ModoManual)
            {
                // Manual mode swaps the recipient list for a free text box that takes over both
                // grid rows.
                c.TextDestinatarios.Visibility = Visibility.Visible;
                c.TextDestinatarios.SetValue(Grid.RowSpanProperty, 2);
                c.ListDestinatarios.Visibility = Visibility.Hidden;
                c.DestinatariosIvalidos.Visibility = Visibility.Hidden;
            }
            BaseModal d = new BaseModal();
            Button b = d.Botonera.AddBoton("Enviar", PackIconModernKind.Send, c.Aceptar_Click, true);
            Button e = d.Botonera.AddBoton("Cancelar", PackIconMaterialKind.Cancel, c.Cancelar_Click, false, true);
            return d.Abre("Enviar", c, null, b, e) == true;
        }
        private void SelAlumno_Loaded(object sender, RoutedEventArgs e)
        {
            // WhatsApp has no title, so the title box is hidden; the click handler is called with
            // a null sender so it sets up the layout without starting a second load.
            Titulo.Visibility = RaWhatsApp.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
            if (RaWhatsApp.IsChecked == true)
            {
                RadioWhatsApp_Click(null, null);
            }
            StringBuilder o = new StringBuilder();
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Rows with a null or empty id are skipped, so Ids holds only quoted ids
                    // joined through Fun.Concatena with ", "; without a table it is the single
                    // quoted mId, or the literal null for an empty Guid.
                    if (dr[Prefijo + "Id"] != DBNull.Value && !string.IsNullOrEmpty(dr[Prefijo + "Id"]?.ToString()))
                        Fun.Concatena(ref o, "'" + dr[Prefijo + "Id"]?.ToString() + "'", ", ");
                }
            }
            else o.Append(mId != Guid.Empty ? "'" + mId + "'" : "null");
            Ids = o.ToString();
            if (ListDestinatarios.IsVisible)
            {
                Botonera1.AddBoton("Todos", PackIconMaterialKind.CheckboxMarkedOutline, Todo_Click);
                Botonera1.AddBoton("Ninguno", PackIconMaterialKind.CheckboxBlankOutline, Nada_Click);
            }
            else if (ExInformar == null) Botonera1.AddBoton("Introducción manual", PackIconMaterialKind.KeyboardVariant);
            else
            {
                Botonera1.AddBoton("Informar incidencia", PackIconMaterialKind.AlertCircleOutline);
                // Incident reports cannot go out by SMS.
                RaSms.Visibility = Visibility.Hidden;
            }
            BotoneraAdjuntar.AddBoton("Adjuntar", PackIconModernKind.Attachment, BtnAdd_Click);
            BotoneraAdjuntar.AddBoton("Eliminar", PackIconModernKind.AddAttach, BtnDel_Click);
            // Counters are attached only now, after the layout has been set up.
            Titulo.TextChanged += Titulo_TextChanged;
            Cuerpo.TextChanged += Cuerpo_TextChanged;
            // The load is handed to Base.LanzaEnOtroHilo with a delay of 200 instead of running
            // inside Loaded.
            Base.LanzaEnOtroHilo(200, CargaDiferida);
        }

        private async void CargaDiferida(object b=null,EventArgs c=null)
        {
            await Carga();
            if (Emisor.TipoEnvio == dbAccess.TiposEnvio.SMS)
            {
                // For SMS the title box holds the sender name, taken from the selected section.
                Titulo.Text = (await DbCore.GetCampo("Secciones", "SecSMSRemitente", DbCore.SecIdSeleccionada)).ToString();
            }
        }

        private async Task Carga()
        {
            // The SMS balance is fetched without being awaited; until it arrives SaldoSMS stays 0,
            // so the balance check in Aceptar_Click rejects SMS sends made before then.
            Base.LanzaEnOtroHilo(async delegate 
            {
                SaldoSMS = await DbCore.GetSaldoSMS("");
                RaSms.Content = "SMS Saldo actual: " + SaldoSMS;
            });
            if (!ModoManual)
            {
                dtDestinatarios = await DbCore.GetEnviar(Prefijo, Ids, Emisor.TipoEnvio);
                dtDestinatariosInvalidos = (DataTable)dtDestinatarios.Clone();
                //Limpieza duplicado
                Guid idAnterior = Guid.Empty;
                for (int n = 0; dtDestinatarios.Rows.Count > n; n++)
                {
                    // Phone channels drop dots, spaces and hyphens, so "600 12-34.56" becomes
                    // "600123456"; email addresses only lose spaces.
                    dtDestinatarios.Rows[n]["Destinatario"] = (Emisor.TipoEnvio == dbAccess.TiposEnvio.SMS  || Emisor.TipoEnvio == dbAccess.TiposEnvio.WhatsApp ) ? dtDestinatarios.Rows[n]["Destinatario"].ToString().Replace(".", "").Replace(" ", "").Replace("-", "") : dtDestinatarios.Rows[n]["Destinatario"].ToString().Replace(" ", "");
                    // idAnterior only advances on a valid row, so a row whose first column matches
                    // the last valid row's id is marked invalid; for one contact with several
                    // consecutive addresses only the first valid one is kept.
                    if (idAnterior == (Guid)dtDestinatarios.Rows[n][0] || !Emisor.Valido(dtDestinatarios.Rows[n]["Destinatario"].ToString()))
                        dtDestinatarios.Rows[n]["EsValido"] = false;
                    else
                    {
                        idAnterior = (Guid)dtDestinatarios.Rows[n][0];
                        dtDestinatarios.Rows[n]["EsValido"] = true;
                    }
                }
                // Commits the edits before the rows are split into the two tables.
                dtDestinatarios.AcceptChanges();
                // CopyToDataTable throws on an empty sequence, hence the Clone fallback that gives
                // an empty table with the same columns.
                dtDestinatariosInvalidos = dtDestinatarios.Select("EsValido=false").Length > 0 ? dtDestinatarios.Select("EsValido=false").CopyToDataTable() : dtDestinatarios.Clone();
                dtDestinatarios = dtDestinatarios.Select("EsValido=true").Length > 0 ? dtDestinatarios.Select("EsValido=true").CopyToDataTable() : dtDestinatarios.Clone();
                //Controla Duplicados en válidos e inválidos
                List<DataRow> l = new List<DataRow>();
                foreach (DataRow i in dtDestinatariosInvalidos.Rows)
                {
                    // A contact that still has exactly one valid address is dropped from the
                    // invalid list, so only contacts with no usable address are reported.
                    if (dtDestinatarios.Select(Prefijo + "Id='" + i[Prefijo + "Id"]?.ToString() + "'").Length == 1) l.Add(i);
                }
                foreach (DataRow dr in l)
                {
                    dtDestinatariosInvalidos.Rows.Remove(dr);
                }

                Invalidos = dtDestinatariosInvalidos.Rows.Count;
                DataGridIvalidos.DataContext = dtDestinatariosInvalidos.DefaultView;

                ComboUtils.CargaItemsSource(ListDestinatarios, dtDestinatarios);
                Resumen();


                // Toggling Activo on any row refreshes the counts; each reload subscribes on the
                // new table.
                dtDestinatarios.RowChanged += delegate
                {
                    Resumen();
                };
            }
            else
            {
                // Fetched with an empty id list for its columns; the text handler clears and
                // refills the rows from what the user types.
                dtDestinatarios=await DbCore.GetEnviar("Cli", "", Emisor.TipoEnvio);
                TextDestinatarios_TextChanged(null, null);
            }
            if (ExInformar != null)
            {
                // In incident mode the title counter is detached and the binding cleared so the
                // generated title stays fixed and read-only.
                Titulo.TextChanged -= Titulo_TextChanged;
                TextDestinatarios.Text = "soporte@empresa.example";
                TextDestinatarios.IsEnabled = false;
                BindingOperations.ClearBinding(Titulo, TextBox.TextProperty);
                // The title joins the company name from the database with the current time in
                // dd/MM/yyyy HH:mm form.
                Titulo.Text = "Reporte de inicidencia de " + (await DbCore.getAutoescuelaBBDD()).Rows[0]["AutNombre"] +
                              " el " + Ahora.Now.ToString("dd/MM/yyyy HH:mm");
                Titulo.IsEnabled = false;
                LabelError.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Returns an empty string outside incident mode; otherwise two blank lines, the session
        /// and machine details and the formatted exception, appended to the body when sending.
        /// </summary>
        private string TextoIncidencia()
        {
            return ExInformar == null
                ? ""
                : Environment.NewLine + Environment.NewLine
                  + "Base=" + TituloBase + Environment.NewLine +
                  "BBDD=" + DbCore.BBDD + Environment.NewLine +
                  "IdSeleccionado=" + DbCore.IdSeleccionado + Environment.NewLine +
                  "SecIdSeleccionada=" + DbCore.SecIdSeleccionada + Environment.NewLine +
                    "UsuIdSeleccionada=" + DbCore.UsuIdSeleccionada + Environment.NewLine +
                    "Maquina=" + DbCore.Maquina + Environment.NewLine +
                    "AppVersion=" + DbCore.AppVersion + Environment.NewLine +
                    "OSVersion=" + Environment.OSVersion + Environment.NewLine +
                    "Arquitectura=" + (Environment.Is64BitProcess ? "x64" : "x86") + Environment.NewLine +
                  Environment.NewLine + Alertas.ExceptionToString(ExInformar);
        }
     

        
        /// <summary>
        /// Wraps an attachment path for the attachment list, giving its file name and a lazily
        /// built shell icon.
        /// </summary>
        public class FileToImageIconConverter
        {
            private ImageSource icon;
            public string FileName
            {
                get { return Path.GetFileName(FilePath); }
            }

            public string FilePath { get; private set; }

            public ImageSource Icon
            {
                get
                {
                    // The icon is built once and cached; it stays null while the file does not
                    // exist, and is retried on the next read.
                    if (icon == null && File.Exists(FilePath))
                    {
                        using (System.Drawing.Icon ficon = System.Drawing.Icon.ExtractAssociatedIcon(FilePath))
                        {
                            // The System.Drawing icon is disposed once the bitmap source has been
                            // created from its handle.
                            icon = Imaging.CreateBitmapSourceFromHIcon(ficon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        }
                    }

                    return icon;
                }
            }

            public FileToImageIconConverter(string filePath)
            {
                FilePath = filePath;
            }


        }
        /// <summary>
        /// Attachment paths; rebuilt from the list's ItemsSource on every add, and only used for
        /// email.
        /// </summary>
        private List<string> listaFicheros = new List<string>();
        private string Ids;
        private IEmisor Emisor;
        private int SaldoSMS = 0;
        private bool ModoManual;
        /// <summary>
        /// Number of active recipients, as counted by Resumen.
        /// </summary>
        private int nEnvios;

        #region EventoBotonera Cuerpo

        private void Cuerpo_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 160 is the SMS body limit shown in the counter; exceeding it only adds a warning,
            // e.g. "165/160 Sobrepasado", and does not block sending.
            const int l = 160;
            CarCuerpo.Content = Cuerpo.Text.Length.ToString() + "/" + l;
            if (Cuerpo.Text.Length > l)
            {
                CarCuerpo.Content += " Sobrepasado";
            }
        }

        private void Titulo_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same warning counter for the SMS sender, limited to 11 characters.
            const int l = 11;
            CarTitulo.Content = Titulo.Text.Length.ToString() + "/" + l;
            if (Titulo.Text.Length > l)
            {
                CarTitulo.Content += " Sobrepasado";
            }
        }
        #endregion

        private void RadioEmail_Click(object sender, RoutedEventArgs e)
        {
            Emisor = new EmisorEmail();
            CarTitulo.Visibility = Visibility.Hidden;
            CarCuerpo.Visibility = Visibility.Hidden;
            PanelAdjunto.Visibility = Visibility.Visible;
            Titulo.Visibility = Visibility.Visible;
            Titulo.SetValue(TextBoxHelper.WatermarkProperty, Traduce("Título"));
            Titulo.SetValue(Grid.ColumnSpanProperty, 2);
            TextDestinatarios.SetValue(TextBoxHelper.WatermarkProperty, Traduce("Destinatarios (Separado con ; )"));
            // A null sender means a call from code during set-up; only real clicks reload
            // recipients for the new channel, and that reload is not awaited.
            if (sender != null) Carga();
        }
        private async void RadioSms_Click(Object sender, RoutedEventArgs e)
        {
            Emisor = new EmisorSms();
            CarTitulo.Visibility = Visibility.Visible;
            CarCuerpo.Visibility = Visibility.Visible;
            PanelAdjunto.Visibility = Visibility.Hidden;
            Titulo.Visibility = Visibility.Visible;
            Titulo.SetValue(TextBoxHelper.WatermarkProperty, Traduce("Remitente"));
            Titulo.SetValue(Grid.ColumnSpanProperty, 1);

            TextDestinatarios.SetValue(TextBoxHelper.WatermarkProperty, Traduce("Destinatarios (Separado con ; )"));
            if (sender != null) Carga();

            // The sender name is only filled in if the user has not typed one.
            if (Titulo.Text == string.Empty)
            {
                Titulo.Text = (await DbCore.GetCampo("Secciones", "SecSMSRemitente", DbCore.SecIdSeleccionada)).ToString();
            }
        }
        private void RadioWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            Emisor = new EmisorWhatsApp();
            CarTitulo.Visibility = Visibility.Hidden;
            CarCuerpo.Visibility = Visibility.Visible;
            PanelAdjunto.Visibility = Visibility.Hidden;
            Titulo.Visibility = Visibility.Hidden;
            // WhatsApp allows one recipient, which Aceptar_Click enforces.
            TextDestinatarios.SetValue(TextBoxHelper.WatermarkProperty, "Introduce un único destinatario");
            if (sender != null) Carga();
        }

        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Iniciar must succeed first; its argument is false in incident mode.
            if (await Emisor.Iniciar(ExInformar == null))
            {
                if (Emisor.TipoEnvio == dbAccess.TiposEnvio.WhatsApp)
                {
                    // With no valid rows, a nonzero Invalidos count means an address was typed but
                    // rejected, not missing.
                    if (dtDestinatarios.Rows.Count == 0 && Invalidos > 0)
                    {
                        Alertas.Aviso("El destinatario no parece válido");
                        return;
                    }
                    if (dtDestinatarios.Rows.Count == 0)
                    {
                        Alertas.Aviso("Falta el destinatario del WhatsApp");
                        return;
                    }
                    if (dtDestinatarios.Rows.Count > 1)
                    {
                        Alertas.Aviso("Sólo un destinatario de WhatsApp está permitido");
                        return;
                    }
                }
                //Comprobaciones de saldo
                if (Emisor.TipoEnvio == dbAccess.TiposEnvio.SMS && SaldoSMS < nEnvios)
                {
                    Alertas.Aviso("No tiene suficiente saldo de SMS para realizar el envío");
                    return;
                }
                // Attachments go only with email, and paths whose file has since disappeared are
                // skipped.
                if (Emisor.TipoEnvio == dbAccess.TiposEnvio.Email && listaFicheros.Count > 0)
                {
                    foreach (string s in listaFicheros)
                    {
                        if (File.Exists(s)) Emisor.Adjuntar(s);
                    }
                }

                Emisor.Titulo = Titulo.Text;
                Emisor.Cuerpo = Cuerpo.Text;
                Emisor.Cuerpo += TextoIncidencia();
                foreach (DataRow dr in dtDestinatarios.Rows)
                {
                    // Rows built from typed text have no EsValido value, so they count as valid.
                    if (dr["EsValido"].IsNullOrDbNull()) dr["EsValido"] = true;//Para cuadro en modo manual
                    // Only rows that are both active and valid become recipients.
                    if ((bool) dr["Activo"] && (bool) dr["EsValido"])
                        Emisor.Add(dr["Destinatario"].ToString(), dr["Display"].ToString());
                }
                // The modal is closed through the base handler only when sending succeeds, so a
                // failure keeps the dialog open with its contents.
                if (await Emisor.Enviar())
                {
                    base.Aceptar_Click(sender,e);
                    if (ExInformar != null) await Alertas.Aviso("Reporte de incidencia enviado correctamente");
                }
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();

            // The dialog starts in the person's documents folder, e.g. DirDocs plus "Clientes "
            // and the selected id, only when the dialog was opened for one client or user and that
            // folder exists.
            if (dt == null)
            {
                if (Prefijo == "Cli" || Prefijo == "Usu")
                {
                    string dir = Path.Combine(DbCore.DirDocs, ((Prefijo == "Cli") ? "Clientes" : "Usuarios") + " " + DbCore.IdSeleccionado);

                    if (Directory.Exists(dir))
                    {
                        dialog.InitialDirectory = dir;
                    }
                }
            }

            dialog.DefaultExt = "*.*";

            if (dialog.ShowDialog() == true)
            {
                List<FileToImageIconConverter> lista = new List<FileToImageIconConverter>();
                listaFicheros = new List<string>();
                List<FileToImageIconConverter> olista = (ListAdjuntar.ItemsSource as List<FileToImageIconConverter>);
                // listaFicheros is rebuilt from what the list shows, and a path already there is
                // not added twice.
                if (olista != null) foreach (var ll in olista) if (ll != null) listaFicheros.Add(ll.FilePath);
                if (!listaFicheros.Contains(dialog.FileName)) listaFicheros.Add(dialog.FileName);
                foreach (var ll in listaFicheros) lista.Add(new FileToImageIconConverter(ll));
                ListAdjuntar.ItemsSource = lista;
            }
        }
        protected void BtnDel_Click(object sender, RoutedEventArgs e)
        {
            FileToImageIconConverter fich = ListAdjuntar.SelectedItem as FileToImageIconConverter;
            if (fich != null)
            {
                List<FileToImageIconConverter> lista = new List<FileToImageIconConverter>();
                // Removes the selected path and rebuilds the wrappers from the remaining paths.
                listaFicheros.Remove(fich.FilePath);
                foreach (var ll in listaFicheros) lista.Add(new FileToImageIconConverter(ll));
                ListAdjuntar.ItemsSource = lista;
            }
        }

        private void Nada_Click(object sender, RoutedEventArgs e)
        {
            // Each change raises RowChanged, so Resumen runs once per row.
            foreach (DataRow dr in dtDestinatarios.Rows) dr["Activo"] = false;
        }
        private void Todo_Click(object sender, RoutedEventArgs e)
        {
            foreach (DataRow dr in dtDestinatarios.Rows) dr["Activo"] = true;
        }
        /// <summary>
        /// Picks the prefix from the first id column found in column order: "Cli" for CliId, "Usu"
        /// for UsuId, and null when neither column exists.
        /// </summary>
        public static String ValidoSource(DataTable dt)
        {
            foreach (DataColumn colum in dt.Columns)
            {
                if (colum.ColumnName == "CliId") return "Cli";
                if (colum.ColumnName == "UsuId") return "Usu";
            }
            return null;
        }
     
        private void Resumen()
        {
            // Counts the rows with Activo set; Aceptar_Click compares this with the SMS balance.
            nEnvios= dtDestinatarios.Select("Activo=true").Length;
            LavelDestinoResumen.Content = string.Format("Destinatarios: {0}/{1} Inválidos: {2}", nEnvios, dtDestinatarios.Rows.Count, Invalidos);
            
            // The modal title shows the current channel beneath "Enviar".
            BaseModal.LabelTitulo.Text = "Enviar" + Environment.NewLine + Emisor.TipoEnvio;
        }

        #region Eventos
        private void TextDestinatarios_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns while the recipient table has not been loaded yet.
            if (dtDestinatarios == null) return;
            string[] destinatarios = TextDestinatarios.Text.Split(';');
            Invalidos = 0;
            dtDestinatarios.Rows.Clear();
            foreach (string destinatario in destinatarios)
            {
                if (destinatario.Trim() != string.Empty)
                {
                    string mdestinatario;
                    if (Emisor.TipoEnvio == dbAccess.TiposEnvio.SMS)
                    {
                        // Only SMS strips dots and hyphens here; WhatsApp and email entries only
                        // lose spaces.
                        mdestinatario = destinatario.Replace(".", "").Replace(" ", "").Replace("-", "");
                    }
                    else
                    {
                        mdestinatario = destinatario.Replace(" ", "");
                    }


                    if (Emisor.Valido(mdestinatario))
                    {
                        DataRow dr = dtDestinatarios.NewRow();
                        dr["Destinatario"] = mdestinatario;
                        dr["Display"] = string.Empty;
                        dr["Activo"] = true;
                        dtDestinatarios.Rows.Add(dr);
                    }
                    else Invalidos++;
                }
            }
            Resumen();
        }

        #endregion

        private void ListDestinatarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection below raises this event again with no added item, which this
            // check ignores.
            if (e.AddedItems.Count > 0)
            {
                DataRowView d = (DataRowView)e.AddedItems[0];
                foreach (DataColumn c in d.DataView.Table.Columns)
                {
                    if (c.ColumnName.EndsWith("Activo"))
                    {
                        // Clicking a recipient flips every column whose name ends in Activo; the
                        // selection is then cleared so clicking the same recipient again toggles
                        // it back.
                        d[c.Ordinal] = !(bool)d[c.Ordinal];
                    }
                }



            }
            ((ListBox)sender).SelectedItem = null;
            
        }
    }
}
