/*
 * Runs a fingerprint time-clock screen inside a modal. The reader starts in the constructor, and
 * each captured template is matched against the active users' stored templates to record an entry
 * or an exit. Abre builds the control, refuses to show the modal when the reader failed to start,
 * and picks the title and buttons from IsKiosko. Captures arrive through the Captured event and
 * are handled on the UI thread, gated by IsClean so one result stays on screen until Clean_Record
 * runs two seconds later. A one-second DispatcherTimer drives the clock, and EndEngineZK stops
 * both the timer and the reader.
 */
using VelneMex.Controles;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Data;
using MahApps.Metro.IconPacks;
using TorleLio;
using System.Threading;

namespace VelneMex.Huellas
{
    /// <summary>
    /// Interaction logic for ModalRecordFingerprint.xaml
    /// </summary>
    public partial class ModalRecordFingerprint : BaseControlModal
    {
        bool Resultado { get; set; }
        /// <summary>
        /// Cancels the reader's capture loop. InitEngineZK replaces it, and EndEngineZK cancels and
        /// disposes it.
        /// </summary>
        CancellationTokenSource _cancel = new CancellationTokenSource();
        readonly FingerPrint FingerPrint = new FingerPrint();
        public DispatcherTimer m_DigitalClockTimer;
        /// <summary>
        /// Set true only after Init succeeds; Abre checks it to decide whether to show the modal.
        /// </summary>
        bool InitializeReader = false;
        /// <summary>
        /// True while no result is displayed; a capture that arrives while it is false is ignored.
        /// </summary>
        bool IsClean = true;
        bool IsKiosko = true;

        DataTable dUsuarios;

        public ModalRecordFingerprint()
        {
            InitializeComponent();
            // InitializeReader is always false on a new instance, so the reader is started on
            // every construction.
            if (!InitializeReader) { InitEngineZK(); }
            Digital_clock();
            Loaded += ModalRecordFingerprint_Loaded;
        }

        public static bool Abre(bool IsKiosko = true)
        {
            var c1 = new ModalRecordFingerprint()
            {
                IsKiosko = IsKiosko
            };

            // If the reader did not start, the clock timer started in the constructor is stopped
            // and no modal is shown.
            if (!c1.InitializeReader)
            {
                c1.m_DigitalClockTimer.Stop();
                return false;
            }

            var mModal = new BaseModal();
            bool? op;

            if (IsKiosko)
            {
                op = mModal.Abre("Control Horario", c1, null, "Aceptar", "Salir",
                PackIconMaterialKind.Fingerprint, PackIconMaterialKind.ExitToApp);

                return c1.Resultado;
            }

            op = mModal.Abre("Registro Huella", c1, null, "Aceptar", "Cancelar",
            PackIconMaterialKind.Fingerprint, PackIconMaterialKind.ExitToApp);

            return c1.Resultado;
        }

        #region FUNCIONALIDAD DEL SENSOR
        void InitEngineZK()
        {
            try
            {
                // Frees any earlier reader state before subscribing and initialising again.
                FingerPrint.Free();
                FingerPrint.Captured += FingerPrint_Captured;

                // Any earlier capture loop is cancelled and its token source replaced, so
                // StartCapture gets a fresh token.
                _cancel?.Cancel();
                _cancel?.Dispose();
                _cancel = new CancellationTokenSource();

                // A return of -1 from Init means the reader did not start; teardown leaves
                // InitializeReader false.
                if (FingerPrint.Init() == -1)
                {
                    EndEngineZK(); return;
                }
                InitializeReader = true;
                FingerPrint.StartCapture(_cancel.Token);
            }
            catch
            {
                // Any exception during start-up also tears down, so Abre sees InitializeReader
                // false.
                EndEngineZK();
            }
        }

        private void FingerPrint_Captured(object sender, CapturedEventArgs e)
        {
            // The handling goes through LanzaEnUI because it updates on-screen controls.
            LanzaEnUI((b, c) =>
            {
                try
                {
                    // Drops captures while an earlier result is still shown; IsClean becomes true
                    // again only in Clean_Record.
                    if (!IsClean) return;
                    Clean_Record();
                    IsClean = false;

                    dUsuarios = DbCore.getUsuariosActivosHuellaAsync();
                    var fingerprintTemplate = e.TemplateCapture;

                    // Users are checked in table order, and the first one whose stored template
                    // matches wins; the return below ends the loop.
                    foreach (DataRow ver in dUsuarios.Rows)
                    {
                        if (FingerPrint.VerFingerFromStr(ver["HueTemplateStr"].ToString(), fingerprintTemplate))
                        {
                            var record = DbCore.getLastRecordNoAsync((Guid)ver["Id"], ver["HueTabla"].ToString());

                            // With no earlier record, this mark is an entry. Otherwise the flag
                            // column is the first two characters of HueTabla plus REntrada, so a
                            // table XyTabla gives XyREntrada. A true flag means the last mark was
                            // an entry, which makes this one an exit.
                            if (record == null)
                            {
                                IconClock.Kind = PackIconModernKind.Login;
                            }
                            else
                            {
                                IconClock.Kind = (bool)record[ver["HueTabla"].ToString().Substring(0, 2) + "REntrada"] ?
                                    PackIconModernKind.Logout : PackIconModernKind.Login;
                            }

                            // The icon chosen above is the only thing that decides whether this
                            // mark is saved as an entry.
                            bool Entrada = IconClock.Kind.Equals(PackIconModernKind.Login);

                            TextBlockSavedRecord.Text = Entrada ? "Registro de ENTRADA completado:" : "Registro de SALIDA completado:";

                            DateTime date;
                            // Server time is used when the web service answers; otherwise the
                            // local clock is used.
                            try
                            {
                                TorleLio.BaseWS.WS.Alive();
                                date = TorleLio.BaseWS.WS.Ahora();
                            }
                            catch
                            {
                                date = Ahora.Now;
                            }

                            DbCore.SetRecord(ver["HueTabla"].ToString(), (Guid)ver["Id"], Entrada, date);
                            FingerPrint.Light("green", 500);

                            IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.Green);
                            TxtBox_Name.Text = Fun.DBToString(ver["NombreCompleto"]).ToUpper();
                            FotoRecord.ImaOrigenId = (Guid)ver["Id"];
                            FotoRecord.ImaTabla = ver["HueTabla"].ToString();

                            Show_Record();
                            // Notifies with the table name plus Registros, then returns so the red
                            // no-match path below does not run.
                            NotificarDatosGuardados(1, ver["HueTabla"].ToString() + "Registros"); return;
                        }
                    }
                    // Reached only when no user matched: red light, a retry message, and a reset
                    // after two seconds.
                    FingerPrint.Light("red", 500);
                    IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.Red);
                    TxtBox_Name.Text = "NO VERIFICADO, INTENTE DE NUEVO";
                    DbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 2), true, (a, s) => { Clean_Record(); });
                }
                catch
                {
                    // An error also shows red and schedules the reset, because IsClean may already
                    // be false and only Clean_Record sets it back.
                    FingerPrint.Light("red", 500);
                    IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.Red);
                    DbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 2), true, (a, s) => { Clean_Record(); });
                }
            });
        }
        #endregion

        private void ModalRecordFingerprint_Loaded(object sender, RoutedEventArgs e)
        {
            // Kiosk mode keeps only the exit button; otherwise only the accept button is shown.
            if (IsKiosko)
            {
                BaseModal.BtnAceptar.Visibility = Visibility.Collapsed;
            }
            else
            {
                BaseModal.BtnCancelar.Visibility = Visibility.Collapsed;
            }
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // The reader and clock are stopped before the modal closes.
            EndEngineZK();
            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // Closes the modal through the accept path, shows a closing screen, and shuts the
            // application down after 3000 ms.
            EndEngineZK();
            base.Aceptar_Click(sender, e);
            MainWindow.Current.AddNavegacion(new Inicio.TituloPantallaCompleta("Cerrando..."));
            LanzaEnOtroHilo(3000, (b, c) => { App.CerrarAplicacion(); });
        }

        #region RELOJ
        void Digital_clock()
        {
            m_DigitalClockTimer = new DispatcherTimer();
            // Ticks every second; the date below is set only once, when the timer starts.
            m_DigitalClockTimer.Interval = new TimeSpan(0, 0, 1);
            m_DigitalClockTimer.Tick += new EventHandler(MyDispatcherTimer_Tick);
            m_DigitalClockTimer.Start();
            try
            {
                // Alive is called before Ahora; if either throws, the local date is shown instead.
                TorleLio.BaseWS.WS.Alive();
                TextBlockDate.Text = TorleLio.BaseWS.WS.Ahora().ToString("dd-MMM-yyyy");
            }
            catch
            {
                TextBlockDate.Text = DateTime.Today.ToString("dd-MMM-yyyy");
            }
        }

        private void MyDispatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Each tick asks the web service for the time and falls back to the local clock
                // when the call throws.
                TorleLio.BaseWS.WS.Alive();
                TextBlockClock.Text = TorleLio.BaseWS.WS.Ahora().ToString("HH:mm:ss tt");
            }
            catch
            {
                TextBlockClock.Text = Ahora.Now.ToString("HH:mm:ss tt");
            }
        }
        #endregion

        #region DISPOSE
        public void EndEngineZK()
        {
            // The timer is stopped outside the try, so the clock halts even if reader teardown
            // throws.
            m_DigitalClockTimer?.Stop();
            try
            {
                _cancel?.Cancel();
                _cancel?.Dispose();
                // Detaches the capture handler before the reader is closed.
                FingerPrint.Captured -= FingerPrint_Captured;
                InitializeReader = false;
                FingerPrint.CloseZK();

            }
            catch
            {
                // InitializeReader ends false whether or not teardown succeeded.
                InitializeReader = false;
            }
        }
        #endregion

        #region FUNCIONALIDAD RECORD
        void Clean_Record()
        {
            TxtBox_Name.Text = string.Empty;
            TextBlockClockRecord.Text = string.Empty;
            TextBlockSavedRecord.Visibility = Visibility.Hidden;
            DockPanelSavedRecord.Visibility = Visibility.Hidden;
            IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.White);
            // Restores the placeholder photo from the application's own resources.
            Uri uriSource = new Uri("pack://application:,,,/VelneMex;component/Assets/Photos/FotoCarnet.jpg");
            FotoRecord.Source = new BitmapImage(uriSource);
            // Re-enables capture handling; after construction, this is the only place IsClean is
            // set to true.
            IsClean = true;
        }

        void Show_Record()
        {
            // Loads the matched user's photo using the ImaOrigenId and ImaTabla set by the capture
            // handler.
            FotoRecord.CargaImagen();
            // Copies the current clock text as the time shown for this record.
            TextBlockClockRecord.Text = TextBlockClock.Text;
            TextBlockSavedRecord.Visibility = Visibility.Visible;
            DockPanelSavedRecord.Visibility = Visibility.Visible;
            // Clears the result after two seconds, which opens capture handling again.
            DbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 2), true, (a, b) => { Clean_Record(); });
        }
        #endregion

    }
}
