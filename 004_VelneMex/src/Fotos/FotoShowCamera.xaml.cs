/*
 * Shows a live camera feed in a modal dialog and captures either a cropped photo or the images of
 * an identity card, returning the chosen image from Abre. Frames come from a DirectShow camera or
 * from FrameByDroid, and both paths go through Cam_NewFrame. That method keeps a clean clone in
 * LastBmp, draws the guide rectangle or detected polygon on the frame and shows it. A
 * self-rescheduling one-shot timer runs BuscaGlifos, which feeds each detection result to
 * Detectado; that method runs a per-second countdown that accepts a photo or stores the card's
 * front. For cards, MrzDni sends the MRZ image to a pool of BackgroundWorkers running OCR, and the
 * first non-null read triggers LanzaAlta. The Cerrando flag, shared by all these threads, stops
 * frame, search and OCR handling while the camera is released or the dialog closes.
 */
using AForge;
using AForge.Imaging;
using AForge.Imaging.Filters;
using AForge.Video;
using AForge.Video.DirectShow;
using TorleLio;
using MahApps.Metro.IconPacks;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using VelneMex.Alumnos;
using VelneMex.Comun;
using VelneMex.Controles;
using VelneMex.Dnis;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace VelneMex.Fotos
{
    /// <summary>
    /// Lógica de interacción para FotoShowCamera.xaml
    /// </summary>
    public partial class FotoShowCamera : BaseControlModal
    {
        /// <summary>
        /// Set by the constructor and cleared when the modal starts closing; BuscaGlifos compares
        /// it with this instance to decide whether to keep rescheduling while Cerrando is set.
        /// </summary>
        public static FotoShowCamera Current;
        /// <summary>
        /// Guards LastBmp between the capture thread, the search loop and the mouse-click crop.
        /// </summary>
        private readonly object BloqueoLastBmp = new object();
        /// <summary>
        /// Taken in Cam_NewFrame while the corners held by mGlifos are read and drawn on the frame.
        /// </summary>
        private readonly object BloqueoLastEsquinasGlifos = new object();
        /// <summary>
        /// Index into LoaclWebCamsCollection, stored per mode under "nWebCamFoto" or "nWebCamDni"
        /// when the dialog closes.
        /// </summary>
        private int nCamera;
        /// <summary>
        /// True captures a single photo; false reads an identity card through mDni.
        /// </summary>
        public bool ModoFoto;
        /// <summary>
        /// When true no local camera is enumerated and frames only arrive through FrameByDroid.
        /// </summary>
        public bool ModoDroid;
        public Dnis.LectorDni.Tipos TipoDni;
        private FilterInfoCollection LoaclWebCamsCollection;
        private VideoCaptureDevice LocalWebCam;
        private Glifos mGlifos;
        /// <summary>
        /// Created only in card mode, so null here is how the code tells photo mode apart when
        /// choosing the waiting message.
        /// </summary>
        private LectorDni mDni;

        /// <summary>
        /// La foto del lector
        /// </summary>
        private Bitmap LastBmp;

        /// <summary>
        /// Length of the confirmation countdown in seconds, overwritten from the slider; 0 makes
        /// Detectado skip all work.
        /// </summary>
        private int SegundosDetectado = 3;
        /// <summary>
        /// One-shot timer that drives BuscaGlifos; each search restarts it, so searches never
        /// overlap.
        /// </summary>
        private System.Timers.Timer mTimerBuscaGlifos;
        /// <summary>
        /// Deadline of the running countdown; DateTime.MinValue means no countdown is running.
        /// </summary>
        private DateTime Hora = DateTime.MinValue;
        /// <summary>
        /// Set once the card's front has been stored at the end of a countdown; while true,
        /// Detectado returns early until a pass with no detection resets it.
        /// </summary>
        private bool BloqueoDtector;
        /// <summary>
        /// Number of empty detection results still tolerated before the countdown is reset; set to
        /// 3 each time a countdown starts.
        /// </summary>
        private int ErroresDetectado;
        /// <summary>
        /// Last whole second that produced a beep while the progress bar is indeterminate.
        /// </summary>
        private int LastSegundo;
        /// <summary>
        /// Set while a Detectado pass runs, so further calls return without work.
        /// </summary>
        private bool EnDetectado;
        /// <summary>
        /// Manual crop box in frame pixels; Loaded replaces it with a 225 by 300 box that follows
        /// the mouse.
        /// </summary>
        private Rectangle Cuadro = new Rectangle(0, 0, 400, 300);

        /// <summary>
        /// El ala del carnet aprox
        /// </summary>
        private readonly double RelacionAspecto = 0.75;

        /// <summary>
        /// The wheel delta is divided by this: a standard notch of 120 widens the box by 12 pixels.
        /// </summary>
        private readonly int DivisorRueda = 10;
        /// <summary>
        /// Count of MRZ images handed to a worker; it is shown in LabelContador.
        /// </summary>
        private int nIntentosMRZ;
        /// <summary>
        /// Count of MRZ images dropped because every worker was busy.
        /// </summary>
        private int nIntentosMRZOcupados;
        /// <summary>
        /// Worker pool, built on the first MrzDni call.
        /// </summary>
        private List<BackgroundWorker> bgs;

        /// <summary>
        /// Reset by each new instance and set when an OCR pass returns a result.
        /// </summary>
        public static bool MrzCorrecto;

        /// <summary>
        /// Cuando uno se cierra ya no se comprueban el resto
        /// </summary>
        private bool Cerrando;

        /// <summary>
        /// El raton esta sobre la foto ?
        /// </summary>
        private bool RatonEnFoto;

        /// <summary>
        /// Image returned by Abre; set from a detected photo, from the manual crop or from the
        /// card's front.
        /// </summary>
        private BitmapSource BsResultado;

        /// <summary>
        /// Abre la cámara con marco para que sea mas facil buscar la zona
        /// </summary>
        /// <param name="ModoFoto">True = modo foto   False= Modo DNI</param>
        public static BitmapSource Abre(bool ModoFoto = true, Dnis.LectorDni.Tipos TipoDni = Dnis.LectorDni.Tipos.Dnie4, bool ModoDroid = false)
        {
            // The mode fields are set in the initializer, before Loaded reads them to choose the
            // capture path.
            FotoShowCamera mFoto = new FotoShowCamera() { ModoFoto = ModoFoto, TipoDni = TipoDni, ModoDroid = ModoDroid };
            BaseModal mBase = new BaseModal();

            bool? Acepto = mBase.Abre("Cámara Web", mFoto, null, "Aceptar", "Cancelar", PackIconMaterialKind.Check, PackIconMaterialKind.Close);

            // Only an explicit true gives back the captured image; a false or null result returns
            // null.
            if (Acepto != true)
            {
                return null;
            }

            return mFoto.BsResultado;
        }

        public FotoShowCamera()
        {
            this.InitializeComponent();
            // The flag is static, so each new dialog must clear the result of a previous one.
            MrzCorrecto = false;
            Current = this;
            this.Loaded += this.FotoShow_Loaded;
        }

        private void FotoShow_Loaded(object sender, RoutedEventArgs e)
        {
            this.BaseModal.Botonera.AddBoton("Ayuda", PackIconModernKind.InfoCircle, (b, c) => { this.AbrirAyudaAsync("WebCam"); }, false, false, false);
            // The box keeps the card's aspect: 300 × 0.75 gives 225 wide by 300 high.
            this.Cuadro = new Rectangle(0, 0, (int)(300 * this.RelacionAspecto), 300);
            this.BaseModal.Closing += (b, c) => { Current = null; };
            this.BaseModal.Closing += this.BaseModal_Closing;
            this.BaseModal.Closed += this.BaseModal_Closed;

            // Detector setup and camera enumeration run off the UI thread so the dialog shows at
            // once.
            Base.LanzaEnOtroHilo(
                (b, c) =>
                {
                    this.IniciaGlifos();

                    if (!this.ModoDroid)
                    {
                        this.InitCamsCollection();
                    }
                    else
                    {
                        // In external-frame mode there is no camera list; the search loop starts
                        // directly and waits for FrameByDroid frames.
                        this.PanelCamaras.Visibility = Visibility.Collapsed;
                        this.RepiteBuscaGlifos();
                    }
                });
        }

        protected override void ContentRendered()
        {
        }

        private void InitCamsCollection()
        {
            // The camera choice is stored separately for photo and card mode.
            this.nCamera = ConfigLocal.Read("nWebCam" + (this.ModoFoto ? "Foto" : "Dni"), 0);
            // Default countdown is 3 seconds for photos and 2 for cards.
            this.SliderContador.Value = ConfigLocal.Read("SegundosDetectar" + (this.ModoFoto ? "Foto" : "Dni"), this.ModoFoto ? 3 : 2);
            // Called by hand so SegundosDetectado and its label match the value just loaded.
            this.SliderContador_ValueChanged(null, null);
            // enumerate video devices
            this.LoaclWebCamsCollection = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            this.ListBoxCamaras.Items.Clear();

            // A saved index past the end is clamped to the last device; with no devices this gives
            // -1, which leaves the list unselected and no camera started.
            if (this.nCamera > this.LoaclWebCamsCollection.Count - 1)
            {
                this.nCamera = this.LoaclWebCamsCollection.Count - 1;
            }
            else if (this.nCamera == -1)
            {
                // A stored -1 is moved to the first device.
                this.nCamera = 0;
            }

            for (int x = 0; x < this.LoaclWebCamsCollection.Count; x++)
            {
                this.ListBoxCamaras.Items.Add(this.LoaclWebCamsCollection[x].Name);
            }

            // Selected before SelectionChanged is subscribed below, so this assignment does not
            // start InitCamera a second time.
            this.ListBoxCamaras.SelectedIndex = this.nCamera;
            // The camera is started only when at least one device exists.
            if (this.LoaclWebCamsCollection.Count > 0)
            {
                Base.LanzaEnOtroHilo(
                                (b, c) =>
                                {
                                    this.InitCamera();
                                });
            }

            this.ListBoxCamaras.SelectionChanged += this.ListBoxCamaras_SelectionChanged;
        }

        /// <summary>
        /// Arranca los glifos
        /// </summary>
        private void IniciaGlifos()
        {
            // Photo mode has no card reader, so the detector is built with a null reader.
            if (!this.ModoFoto)
            {
                this.mDni = new LectorDni(this.TipoDni, TiposGlifos.Glifos4EsquinasPeque);
            }

            this.mGlifos = new Glifos(this.mDni);
        }

        private void InitCamera()
        {
            // Any running camera is released first, so switching devices never leaves two feeds
            // writing to LastBmp.
            this.CerrarCam();
            // create video source
            this.LocalWebCam = new VideoCaptureDevice(this.LoaclWebCamsCollection[this.nCamera].MonikerString);
            this.LocalWebCam.NewFrame += this.Cam_NewFrame;

            //Busca la mejor resolucion de la camara
            int trx = 0;
            int trxY = 0;
            int reso = 0;
            // Picks the widest frame size, with ties broken by height: among 640x480, 1280x720 and
            // 1280x960 it chooses 1280x960.
            for (int xor = 0; xor < this.LocalWebCam.VideoCapabilities.Length; xor++)
            {
                if (this.LocalWebCam.VideoCapabilities[xor].FrameSize.Width > trx || (this.LocalWebCam.VideoCapabilities[xor].FrameSize.Width == trx && this.LocalWebCam.VideoCapabilities[xor].FrameSize.Height > trxY))
                {
                    trx = this.LocalWebCam.VideoCapabilities[xor].FrameSize.Width;
                    trxY = this.LocalWebCam.VideoCapabilities[xor].FrameSize.Height;
                    reso = xor;
                }
            }

            this.LocalWebCam.VideoResolution = this.LocalWebCam.VideoCapabilities[reso];

            this.LocalWebCam.Start();

            //Empieza el control
            this.RepiteBuscaGlifos();
        }

        /// <summary>
        /// Manda frames desde la app donde se ejecuta
        /// </summary>
        public void FrameByDroid(byte[] mFrame)
        {
            // If a local camera is running it is stopped, so only the external frames feed the
            // pipeline from then on.
            if (this.LocalWebCam != null)
            {
                this.CerrarCam();
                Base.LanzaEnOtroHilo((b, c) => { this.PanelCamaras.Visibility = Visibility.Collapsed; });
            }

            // The bytes are decoded on another thread and passed to Cam_NewFrame as if the camera
            // had raised them; the decoded bitmap is disposed once that call returns, since
            // Cam_NewFrame keeps its own clone.
            Base.LanzaEnOtroHilo(
            1,
            false,
            (b, c) =>
            {
                using (Bitmap mBmpFrame = (Bitmap)mFrame.Bytes2Image())
                {
                    NewFrameEventArgs mArgs = new NewFrameEventArgs(mBmpFrame);
                    this.Cam_NewFrame(this, mArgs);
                }
            });
        }

        private void Cam_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            BitmapSource BiMostrar = null;

            try
            {
                // Frames are dropped while the camera is being released or the dialog is closing.
                if (this.Cerrando)
                {
                    return;
                }

                Bitmap Frame = eventArgs.Frame;
                // LastBmp is replaced on every frame under its lock, so BuscaGlifos and the click
                // crop can copy it without racing the capture thread.
                lock (this.BloqueoLastBmp)
                {
                    //guarda el ultimo bitmap
                    this.LastBmp?.Dispose();
                    this.LastBmp = (Bitmap)eventArgs.Frame.Clone();
                }

                // The overlay is drawn on the incoming frame after the clone is taken, so LastBmp
                // stays free of markings for detection and cropping.
                lock (this.BloqueoLastEsquinasGlifos)
                {
                    //lo muestra en el pictureBox
                    if (this.mGlifos != null)
                    {
                        // The manual box is drawn only in photo mode, with the mouse over the
                        // image and no corners detected; otherwise the detected polygon is drawn,
                        // or nothing if there are no corners.
                        if (this.RatonEnFoto && this.mGlifos.EsquinasGlifos == null && this.ModoFoto)
                        {
                            this.PintaCuadroManual(Color.OrangeRed, Frame);
                        }
                        else
                        {
                            this.PintaCuadroAutomatico(this.mGlifos.EsquinasGlifos, Color.OrangeRed, Frame);
                        }
                    }
                }

                // Conversion happens on the capture thread; only the assignment to the image
                // control runs on the UI thread.
                BiMostrar = Frame.ConvertToBitmapSource(ImageFormat.Bmp);
            }
            catch (Exception mErr)
            {
                throw mErr;
            }

            Base.LanzaEnUI(
                 (b, c) =>
                 {
                     try
                     {
                         // Checked again because closing can begin between capture and this UI
                         // step.
                         if (this.Cerrando)
                         {
                             return;
                         }

                         this.ImageCamera.Source = BiMostrar;
                     }
                     catch
                     {
                     }
                 });
        }

        /// <summary>
        /// Y lanza de nuevo la busqueda
        /// </summary>
        private void RepiteBuscaGlifos()
        {
            if (this.mTimerBuscaGlifos == null)
            {
                // AutoReset is false, so each Start fires once after 5 ms; the Elapsed handler
                // runs on a pool thread.
                this.mTimerBuscaGlifos = new Timer() { Interval = 5, AutoReset = false };

                ElapsedEventHandler mDo = (b, c) => { this.BuscaGlifos(); };
                this.mTimerBuscaGlifos.Elapsed += mDo;
            }

            this.mTimerBuscaGlifos.Start();
        }

        private void BuscaGlifos()
        {
            if (this.Cerrando)
            {
                // While the window is still open the search is rescheduled, so it resumes once
                // the flag is cleared.
                if (Current == this)
                {
                    this.RepiteBuscaGlifos();
                }

                return;
            }

            try
            {
                // No frame has arrived yet, so the search simply tries again.
                if (this.LastBmp == null)
                {
                    this.RepiteBuscaGlifos();
                    return;
                }

                Bitmap mLastBmp;
                // A private copy is taken so detection can run while the capture thread keeps
                // replacing LastBmp.
                lock (this.BloqueoLastBmp)
                {
                    mLastBmp = (Bitmap)this.LastBmp.Clone();
                }

                // A null result, which Detectado treats as nothing detected, is passed on as well;
                // a using block accepts null.
                using (Bitmap mRes = this.mGlifos.DameGlifos(mLastBmp))
                {
                    this.Detectado(mRes);
                }

                mLastBmp?.Dispose();
            }
            catch (Exception mErr)
            {
                throw mErr;
            }
            finally
            {
                // Rescheduling in finally keeps the loop running after every pass.
                this.RepiteBuscaGlifos();
            }
        }

        /// <summary>
        /// El cuadro se ha detectado quieto, activamos la cuenta atras para confirmar
        /// </summary>
        private void Detectado(Bitmap BmpObjetivoEntrada)
        {
            if (this.Cerrando)
            {
                return;
            }

            if (this.EnDetectado)
            {
                return;
            }

            Bitmap BmpObjetivo = null;
            if (BmpObjetivoEntrada != null)
            {
                // The result is cloned because BuscaGlifos disposes it as soon as this method
                // returns, while the pass below runs later on another thread.
                BmpObjetivo = (Bitmap)BmpObjetivoEntrada.Clone();
            }

            //Se ejecuta en su propio hilo
            Base.LanzaEnOtroHilo(
             1,
             true,
             (b, c) =>
             {
                 // Set inside the worker and cleared in its finally block, so it spans the whole
                 // pass.
                 this.EnDetectado = true;
                 try
                 {
                     //Si las pasadas se activan
                     if (this.SegundosDetectado > 0)
                     {
                         //Si no hay nada detectado: Para
                         if (BmpObjetivo == null)
                         {
                             // Up to three empty results after a countdown starts are absorbed, so
                             // a few missed frames do not restart it.
                             if (this.ErroresDetectado > 0)
                             {
                                 this.ErroresDetectado--;
                                 return;
                             }

                             // Nothing detected: the countdown, the front lock and the panels
                             // return to the waiting state.
                             this.BloqueoDtector = false;
                             this.Hora = DateTime.MinValue;
                             // While the bar is indeterminate the label holds the MRZ attempt
                             // count, so it is left as it is.
                             if (!this.ProgressContador.IsIndeterminate)
                             {
                                 this.LabelContador.Content = string.Empty;
                             }

                             this.PanelContador.Visibility = Visibility.Collapsed;
                             this.PanelConfig.Visibility = Visibility.Visible;
                             this.PanelFoto.Visibility = Visibility.Collapsed;
                             // Once the front is stored, its panel stays visible while the back is
                             // awaited.
                             if (this.mDni == null || this.mDni.Anverso == null)
                             {
                                 this.PanelAnverso.Visibility = Visibility.Collapsed;
                             }

                             this.PanelReverso.Visibility = Visibility.Collapsed;

                             if (this.mDni != null)
                             {
                                 if (this.mDni.Anverso == null)
                                 {
                                     this.LabelTrabajo.Content = Traduce("Esperando anverso " + this.TipoDni.ToString());
                                 }
                                 else
                                 {
                                     this.LabelTrabajo.Content = Traduce("Esperando reverso " + this.TipoDni.ToString());
                                 }
                             }
                             else
                             {
                                 this.LabelTrabajo.Content = Traduce("Esperando foto");
                             }
                         }
                         else
                         {
                             //OBten un fotograma...
                             this.PanelContador.Visibility = Visibility.Visible;
                             this.PanelConfig.Visibility = Visibility.Collapsed;
                             // The first detection starts a countdown. With 3 seconds the deadline
                             // is 4 seconds ahead, and truncating the remaining time shows 3, 2, 1
                             // and then 0.
                             if (this.Hora == DateTime.MinValue)
                             {
                                 this.BloqueoDtector = false;
                                 this.Hora = DateTime.Now.AddSeconds(this.SegundosDetectado + 1);
                                 this.ErroresDetectado = 3;
                                 this.LastSegundo = -1;
                             }

                             // After the front has been stored, detections are ignored until a
                             // pass with no detection resets the countdown.
                             if (this.BloqueoDtector)
                             {
                                 return;
                             }

                             // Each pass replaces the preview and the result, so the value at
                             // acceptance is the last detection before zero.
                             if (this.ModoFoto)
                             {
                                 this.PanelFoto.Visibility = Visibility.Visible;
                                 this.BsResultado = FunImage.ConvertToBitmapSource(BmpObjetivo);
                                 this.ImageFoto.Source = this.BsResultado;
                             }
                             else
                             {
                                 // Single-sided card: every detected image is stored as the front
                                 // and sent to MRZ reading, and the bar turns indeterminate to
                                 // count attempts instead of seconds.
                                 if (!this.mDni.ConReverso)
                                 {
                                     this.mDni.Anverso = BmpObjetivo;
                                     this.MrzDni();
                                     this.ProgressContador.IsIndeterminate = true;
                                 }
                                 else
                                     if (this.mDni.Anverso == null)
                                 {
                                     // Two-sided card: before the front is stored, detections only
                                     // update its preview; the front itself is stored when the
                                     // countdown reaches zero.
                                     this.PanelAnverso.Visibility = Visibility.Visible;
                                     this.BsResultado = FunImage.ConvertToBitmapSource(BmpObjetivo);
                                     this.ImageAnverso.Source = this.BsResultado;
                                 }
                                 else
                                 {
                                     // With the front stored, each detected image is taken as the
                                     // back and sent to MRZ reading.
                                     this.PanelReverso.Visibility = Visibility.Visible;
                                     this.mDni.Reverso = BmpObjetivo;
                                     this.MrzDni();
                                     this.ProgressContador.IsIndeterminate = true;
                                 }
                             }

                             double Segundos = (this.Hora - DateTime.Now).TotalSeconds;
                             int Entero = (int)Segundos;

                             //Para los dnis el progressbar no va
                             if (!this.ProgressContador.IsIndeterminate)
                             {
                                 // Acts only when the whole second changes, beeping for each value
                                 // above 0.
                                 if (this.LabelContador.Content.ToString() != Entero.ToString())
                                 {
                                     this.LabelContador.Content = Entero.ToString();
                                     if (Entero > 0)
                                     {
                                         Sonidos.Neutral();
                                     }

                                     // At 0, photo mode accepts the dialog. In card mode the front
                                     // is stored and BloqueoDtector is set, so the back is not
                                     // taken until the card leaves view and the countdown
                                     // restarts.
                                     if (Entero == 0)
                                     {
                                         Base.LanzaEnUI((r, x) =>
                                         {
                                             Sonidos.Afirmativo();
                                             if (this.ModoFoto)
                                             {
                                                 this.Aceptar_Click(null, null);
                                             }
                                             else
                                             {
                                                 if (this.mDni.Anverso == null)
                                                 {
                                                     this.mDni.Anverso = BmpObjetivo;
                                                     this.BloqueoDtector = true;
                                                     this.PanelContador.Visibility = Visibility.Collapsed;
                                                     this.PanelReverso.Visibility = Visibility.Visible;
                                                 }
                                             }
                                         });
                                         return;
                                     }
                                 }
                             }
                             else
                             {
                                 // In reading mode the countdown never accepts anything; it only
                                 // beeps once per second, and completion comes from the OCR
                                 // workers.
                                 if (this.LastSegundo != Entero)
                                 {
                                     //Pita cada segundo
                                     Sonidos.Neutral();
                                     this.LastSegundo = Entero;
                                 }
                             }

                             // The bar runs from about 1 down to 0: with 3 seconds, 4 remaining
                             // gives (4 − 1) / 3 = 1, and 1 remaining gives 0 as the label reaches
                             // 0.
                             this.ProgressContador.Value = (Segundos - 1) / this.SegundosDetectado;
                         }
                     }
                 }
                 catch (Exception mErr)
                 {
                     throw mErr;
                 }
                 finally
                 {
                     this.EnDetectado = false;
                 }
             });
        }

        private void MrzDni()
        {
            if (this.Cerrando)
            {
                return;
            }

            // Pool size is the processor count minus two, at least one: 8 cores give 6 workers and
            // 2 cores give 1.
            if (this.bgs == null)
            {
                this.bgs = new List<BackgroundWorker>();
                int nBgs = Environment.ProcessorCount - 2;
                if (nBgs <= 0)
                {
                    nBgs = 1;
                }

                for (int qx = 0; qx < nBgs; qx++)
                {
                    BackgroundWorker bg = new BackgroundWorker();
                    bg.DoWork += this.Bg_DoWork;
                    bg.RunWorkerCompleted += this.Bg_RunWorkerCompleted;
                    this.bgs.Add(bg);
                }
            }

            bool Ocupados = true;
            // The MRZ image goes to the first idle worker; if all are busy this image is dropped
            // and counted as busy.
            foreach (BackgroundWorker Bg in this.bgs)
            {
                if (!Bg.IsBusy)
                {
                    Bg.RunWorkerAsync(this.mDni.MRZ);
                    Ocupados = false;
                    // Shows the MRZ image being read in the back-side preview.
                    this.ImageReverso.Source = ((Bitmap)this.mDni.MRZ).ConvertToBitmapSource();
                    break;
                }
            }

            if (Ocupados)
            {
                this.nIntentosMRZOcupados++;
            }
            else
            {
                this.nIntentosMRZ++;
            }

            this.LabelContador.Content = this.nIntentosMRZ.ToString();
        }

        private void Bg_DoWork(object sender, DoWorkEventArgs e)
        {
            if (this.Cerrando)
            {
                return;
            }

            // A new OCR instance per call, so concurrent workers share no OCR object; a null
            // result counts as a failed read.
            Bitmap mBmp = (Bitmap)e.Argument;
            iMRZ mMrz = new OCR().ProcessSimple(mBmp);

            e.Result = mMrz;
        }

        private void Bg_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // After the first successful read LanzaAlta sets Cerrando, so results from other
            // workers still running are ignored.
            if (this.Cerrando)
            {
                return;
            }

            if (e.Error != null)
            {
                throw e.Error;
            }

            iMRZ mMrz = (iMRZ)e.Result;
            if (mMrz != null)
            {
                // The first non-null read wins and starts the registration.
                MrzCorrecto = true;

                Sonidos.Afirmativo();
                this.LanzaAlta(mMrz);
            }
        }

        /// <summary>
        /// Lanza el alta alumno
        /// </summary>
        private void LanzaAlta(iMRZ mMrz)
        {
            byte[] aFoto;

            // Set first so frame handling, the search loop and pending OCR results stop before
            // navigation begins.
            this.Cerrando = true;

            try
            {
                // The card photo held by the reader is encoded as JPEG bytes to pass to the
                // details view.
                aFoto = this.mDni.Foto.Image2Bytes(ImageFormat.Jpeg);

                // A static hook run after registration: on another thread it loads the MRZ data
                // and photo into the details view, then saves the card images as Tipo_DNI in the
                // "Clientes" folder of the selected record.
                DatosPersonales.EventoTrasAlta = (sender, e) =>
                {
                    Base.LanzaEnOtroHilo(
                        1000,
                        (b, c) =>
                        {
                            try
                            {
                                var D = (DatosPersonales)sender;
                                D.CargaMrz(mMrz, aFoto);

                                this.GrabaFotos(Path.Combine(Path.Combine(Base.DbCore.DirDocs, "Clientes " + Base.DbCore.IdSeleccionado), this.mDni.Tipo + "_" + mMrz.DNI), this.mDni.Anverso, this.mDni.Reverso);
                            }
                            catch (Exception mErr)
                            {
                                Base.Alertas.Aviso(mErr);
                            }
                        });
                };

                // Reuses the current student tab when one is open; otherwise opens a new one on
                // the details page for a new record.
                TabAlumnos mTab = MainWindow.Current.ActualNavegacion as TabAlumnos;
                if (mTab != null)
                {
                    Base.DbCore.IdSeleccionado = Base.DbCore.ConstanteNuevoId;
                    mTab.CambiarTab("Detalles");
                }
                else
                {
                    MainWindow.Current.AddNavegacion(new TabAlumnos("Detalles"), false, Base.DbCore.ConstanteNuevoId);
                }
            }
            catch (Exception mErr)
            {
                throw mErr;
            }

            // Closes the dialog as accepted once the navigation is launched.
            this.Aceptar_Click(null, null);
        }

        /// <summary>
        /// Graba las fotos a disco
        /// </summary>
        /// <param name="Fichero">El nombre sin extensción</param>
        /// <param name="bmp1">En principal</param>
        /// <param name="bmp2">En secundario</param>
        private void GrabaFotos(string Fichero, Bitmap bmp1, Bitmap bmp2)
        {
            // Nothing is written when both images are null.
            if (bmp1 != null || bmp2 != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Fichero));

                // With both sides present they are merged into one JPEG; otherwise each side is
                // saved alone, the back with a "_reverso" suffix.
                if (bmp1 != null && bmp2 != null)
                {
                    Bitmap NBMP = FunImage.MergeTwoImages(bmp1, bmp2);
                    NBMP.Save(Fichero + ".jpg", ImageFormat.Jpeg);

                    //Lo sube
                    string Fich = Path.GetFileName(Fichero + ".jpg");
                    // The bytes are read before the upload is launched, so the background upload
                    // does not read the file again.
                    byte[] Contents = File.ReadAllBytes(Fichero + ".jpg");
                    string Server = Path.Combine("Clientes " + Base.DbCore.IdSeleccionado, Fich);
                    Base.LanzaEnOtroHilo(
                        100, false, async (b, c) =>
                        {
                            await TelmevexFileServer.UploadFileAsync(Path.Combine(Base.DbCore.BBDD, Server), Contents, true, Base.DbCore.BBDD, Base.DbCore.Maquina, Base.DbCore.AppVersion.ToString(), false);
                        });
                }
                else
                { //Uno a uno
                    if (bmp1 != null)
                    {
                        bmp1.Save(Fichero + ".jpg", ImageFormat.Jpeg);

                        //Lo sube
                        string Fich = Path.GetFileName(Fichero + ".jpg");
                        byte[] Contents = File.ReadAllBytes(Fichero + ".jpg");
                        string Server = Path.Combine("Clientes " + Base.DbCore.IdSeleccionado, Fich);
                        Base.LanzaEnOtroHilo(
                            100, false, async (b, c) =>
                            {
                                await TelmevexFileServer.UploadFileAsync(Path.Combine(Base.DbCore.BBDD, Server), Contents, true, Base.DbCore.BBDD, Base.DbCore.Maquina, Base.DbCore.AppVersion.ToString(), false);
                            });
                    }

                    if (bmp2 != null)
                    {
                        bmp2.Save(Fichero + "_reverso.jpg", ImageFormat.Jpeg);

                        //Lo sube
                        string Fich = Path.GetFileName(Fichero + "_reverso.jpg");
                        byte[] Contents = File.ReadAllBytes(Fichero + "_reverso.jpg");
                        string Server = Path.Combine("Clientes " + Base.DbCore.IdSeleccionado, Fich);
                        Base.LanzaEnOtroHilo(
                            100, false, async (b, c) =>
                            {
                                await TelmevexFileServer.UploadFileAsync(Path.Combine(Base.DbCore.BBDD, Server), Contents, true, Base.DbCore.BBDD, Base.DbCore.Maquina, Base.DbCore.AppVersion.ToString(), false);
                            });
                    }
                }

                // Refreshes the main window's document list after the files are written.
                MainWindow.Current.ActualizaFSDocumentos(true);
            }
        }

        private void PintaCuadroManual(Color color, Bitmap Bmp)
        {
            // Draws on the frame about to be displayed, never on LastBmp.
            var gx = Graphics.FromImage(Bmp);
            gx.DrawRectangle(new Pen(new SolidBrush(color), 2), this.Cuadro);
        }

        private void PintaCuadroAutomatico(List<IntPoint>[] EsquinasGlifos, Color color, Bitmap Bmp)
        {
            if (EsquinasGlifos == null)
            {
                return;
            }

            // AForge's Drawing.Polygon works on locked bitmap data, so every return path below
            // unlocks the bits again.
            BitmapData bmp = Bmp.LockBits(
                  new Rectangle(0, 0, Bmp.Width, Bmp.Height),
                  ImageLockMode.ReadWrite, Bmp.PixelFormat);
            List<IntPoint> Esquinas = new List<IntPoint>();
            // Photo mode needs exactly two glyphs and takes corners 0 and 3 of the first and 1 and
            // 2 of the second; card mode needs four glyphs; any other count draws nothing.
            if (this.ModoFoto)
            {
                if (EsquinasGlifos.Length != 2)
                {
                    Bmp.UnlockBits(bmp);
                    return;
                }

                Esquinas.Add(EsquinasGlifos[0][0]);
                Esquinas.Add(EsquinasGlifos[1][1]);
                Esquinas.Add(EsquinasGlifos[1][2]);
                Esquinas.Add(EsquinasGlifos[0][3]);
            }
            else
            {
                if (EsquinasGlifos.Length != 4)
                {
                    Bmp.UnlockBits(bmp);
                    return;
                }

                Esquinas.Add(EsquinasGlifos[0][1]);
                Esquinas.Add(EsquinasGlifos[1][0]);
                Esquinas.Add(EsquinasGlifos[2][0]);
                Esquinas.Add(EsquinasGlifos[3][1]);
            }

            Drawing.Polygon(bmp, Esquinas, color);
            Bmp.UnlockBits(bmp);
        }

        /// <summary>
        /// Apaga la cámara y su hilo
        /// </summary>
        private void CerrarCam()
        {
            if (this.LocalWebCam != null)
            {
                // Set so frame and search handling pause while the device is released on the UI
                // thread.
                this.Cerrando = true;

                // The UI-thread step detaches the frame handler, signals the device to stop and
                // clears Cerrando when done.
                Base.LanzaEnUI((b, c) =>
                {
                    // stop video device
                    this.LocalWebCam.NewFrame -= this.Cam_NewFrame;
                    this.LocalWebCam.SignalToStop();
                    this.LocalWebCam = null;
                    this.Cerrando = false;
                });

                // The caller blocks, polling every 100 ms, until that UI step clears the flag,
                // then waits another 100 ms.
                while (this.Cerrando)
                {
                    System.Threading.Thread.Sleep(100);
                }

                System.Threading.Thread.Sleep(100);
            }
        }

        private void BaseModal_Closing(object sender, CancelEventArgs e)
        {
            this.CerrarCam();
        }

        private void BaseModal_Closed(object sender, EventArgs e)
        {
            // Set for good so no late frame, search or OCR result touches the closed dialog.
            this.Cerrando = true;
            //guarda la configuracion si sha cambiado
            if (this.nCamera != ConfigLocal.Read("nWebCam" + (this.ModoFoto ? "Foto" : "Dni"), 0))
            {
                ConfigLocal.Write("nWebCam" + (this.ModoFoto ? "Foto" : "Dni"), this.nCamera);
            }

            if (this.SliderContador.Value != ConfigLocal.Read("SegundosDetectar" + (this.ModoFoto ? "Foto" : "Dni"), 3))
            {
                ConfigLocal.Write("SegundosDetectar" + (this.ModoFoto ? "Foto" : "Dni"), (int)this.SliderContador.Value);
            }
        }

        private void WebCam_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ImageCamera_MouseMove(object sender, MouseEventArgs e)
        {
            this.RatonEnFoto = true;
            if (this.ImageCamera.Source == null)
            {
                return;
            }

            // Display-to-frame ratio taken from the width and used for both axes: an 800-wide
            // display of a 1600-wide frame gives 0.5.
            double ConversionResolucion = this.ImageCamera.ActualWidth / this.ImageCamera.Source.Width;
            Point p = Mouse.GetPosition(this.ImageCamera);

            //Ojo
            double XReal = p.X / ConversionResolucion;
            double YReal = p.Y / ConversionResolucion;
            // Centres the box on the pointer: pointer (400,300) at 0.5 maps to (800,600), minus
            // half of 225x300 gives (688,450).
            XReal = (int)XReal - this.Cuadro.Width / 2;
            YReal = (int)YReal - this.Cuadro.Height / 2;

            // The clamps keep the whole box inside the frame.
            if (XReal < 0)
            {
                XReal = 0;
            }

            if (YReal < 0)
            {
                YReal = 0;
            }

            if (XReal + this.Cuadro.Width > this.ImageCamera.Source.Width)
            {
                XReal = (int)(this.ImageCamera.Source.Width - this.Cuadro.Width);
            }

            if (YReal + this.Cuadro.Height > this.ImageCamera.Source.Height)
            {
                YReal = (int)(this.ImageCamera.Source.Height - this.Cuadro.Height);
            }

            this.Cuadro.X = (int)XReal;
            this.Cuadro.Y = (int)YReal;
        }

        private void ImageCamera_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            this.Cuadro.Width += e.Delta / this.DivisorRueda;

            // The width is capped at the frame height, and the height always follows the aspect:
            // width 237 gives height round(316.0) = 316.
            if (this.Cuadro.Width > this.ImageCamera.Source.Height)
            {
                this.Cuadro.Width = (int)this.ImageCamera.Source.Height;
            }

            this.Cuadro.Height = (int)Math.Round(this.Cuadro.Width / this.RelacionAspecto, 0);
            // Recentres the resized box; MouseMove reads the pointer itself, so null arguments are
            // enough.
            this.ImageCamera_MouseMove(null, null);
        }

        private void ImageCamera_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // AForge crop with the current box, applied to the clean copy in LastBmp under its
            // lock, then the dialog is accepted.
            Crop mImageToFormatFilter = new Crop(this.Cuadro);
            lock (this.BloqueoLastBmp)
            {
                this.BsResultado = mImageToFormatFilter.Apply(this.LastBmp).ConvertToBitmapSource(null);
            }

            this.Aceptar_Click(null, null);
        }

        private void SliderContador_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // WPF can raise this while InitializeComponent is still building the controls, before
            // the named elements are assigned.
            if (this.LabelSliderContador == null || this.SliderContador == null)
            {
                return;
            }

            // Truncated to whole seconds; 0 shows "Desactivado" and disables the countdown.
            this.SegundosDetectado = (int)this.SliderContador.Value;

            if (this.SliderContador.Value > 0)
            {
                this.LabelSliderContador.Content = this.SliderContador.Value.ToString() + Traduce(" segundos");
            }
            else
            {
                this.LabelSliderContador.Content = Traduce("Desactivado");
            }
        }

        private void ImageCamera_MouseLeave(object sender, MouseEventArgs e)
        {
            this.RatonEnFoto = false;
        }

        private void ListBoxCamaras_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1, from a cleared list, is ignored.
            this.nCamera = this.ListBoxCamaras.SelectedIndex;
            if (this.nCamera >= 0)
            {
                this.InitCamera();
            }
        }

        private void BtnConfig_Click(object sender, MouseButtonEventArgs e)
        {
            Base.LanzaEnOtroHilo((b, c) =>
            {
                // Opens the DirectShow settings page of the device, owned by the main window's
                // handle.
                IntPtr WinParent = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle;
                this.LocalWebCam.DisplayPropertyPage(WinParent);
            });
        }
    }
}
