/*
 * Modal dialog that enrolls one fingerprint for the record currently selected in DbCore, in the
 * table given to Abre, by driving a reader engine. On load it adds a "Registrar huella" button to
 * the modal's button bar. If a print is already stored it shows a message and waits for that
 * button; otherwise it starts the engine, subscribes to its events and begins capture under a
 * fresh cancellation token. ImageReady fills the three images and qualities of a Huella and
 * advances the UI. Registered waits for the third image, completes the object and saves it,
 * setting Resultado. Accept and Cancel shut the engine down before the dialog closes.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Comun;
using System;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.IconPacks;

namespace VelneMex.Huellas
{
    /// <summary>
    /// Lógica de interacción para ModalEnrollFingerprint.xaml
    /// </summary>
    public partial class ModalEnrollFingerprint : BaseControlModal
    {
        /// <summary>
        /// Hace que inicialice el motor por si solo (si no funciona el motor es porque no esta conectado el lector)
        /// </summary>
        private bool InitializeReader;
        /// <summary>
        /// Objeto de la huella
        /// </summary>
        private Huella huella_obj;
        /// <summary>
        /// Starts false, becomes true only after a successful save in FingerPrint_Registered, and
        /// is forced back to false by Cancel; Abre returns it.
        /// </summary>
        private bool Resultado { get; set; }
        /// <summary>
        /// tabla donde se consulta o actualiza la huella
        /// </summary>
        private string HueTabla { get; set; }
        /// <summary>
        /// Panel de "Registrar huella"
        /// </summary>
        protected StackPanel BtnRegistrar;
        /// <summary>
        /// Token usado para acceder al Motor
        /// </summary>
        private CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// Motor de la huella
        /// </summary>
        private readonly FingerPrint FingerPrint = new FingerPrint();
        //Construtores
        public ModalEnrollFingerprint()
        {
            // Setup waits for Loaded because HueTabla is assigned by Abre's object initializer,
            // which runs after this constructor, and because the load handler needs the host's
            // BaseModal button bar.
            InitializeComponent();
            Loaded += EnrollFingerprint_Loaded;
        }
        /// <summary>
        /// Abre la ventana modal para registrar la huella
        /// </summary>
        public static bool Abre(string HueTabla)
        {
            // HueTabla must be non-null before Loaded fires, since every message branch calls
            // HueTabla.Equals on it.
            var ventana = new ModalEnrollFingerprint { HueTabla = HueTabla };
            var modal = new BaseModal();
            // Whatever the modal returns, the caller receives Resultado, so Abre yields true only
            // when a template reached the database.
            var x = modal.Abre("Registrar Huella", ventana, null, "Aceptar", "Cancelar", PackIconMaterialKind.Check, PackIconMaterialKind.Close);

            if (x == true)
            {
                return ventana.Resultado;
            }

            return ventana.Resultado;
        }

        /// <summary>
        /// Inicializa el motor con la huella
        /// </summary>
        private void EnrollFingerprint_Loaded(object sender, RoutedEventArgs e)
        {
            // The button's parent StackPanel is kept so Init_status can disable it during capture
            // and Show_status_Unverify can re-enable it for a retry.
            var btn = BaseModal.Botonera.AddBoton("Registrar|huella", PackIconMaterialKind.FingerprintScan, RegistrarHuella_Click);
            BtnRegistrar = (StackPanel)btn.Parent;

            // An existing print means the engine is not started here; replacing it requires a
            // click on Registrar huella, which runs the same start sequence.
            if (DbCore.HayHuellaHueOrigenId(DbCore.IdSeleccionado, HueTabla))
            {
                // The "Clientes" table gets the student wording; any other table gets the user
                // wording. The comparison is ordinal and case-sensitive.
                if (HueTabla.Equals(@"Clientes"))
                {
                    TextBlockInformativo.Text = "El alumno ya dispone de huella registrada.\nUse Registrar huella para reemplazar por una nueva.";
                }
                else
                {
                    TextBlockInformativo.Text = "El usuario ya dispone de huella registrada.\nUse Registrar huella para reemplazar por una nueva.";
                }
            }
            else
            {
                // InitEngineZK sets InitializeReader only when the engine's Init does not return
                // -1, so the second test decides between capture and the "no reader" message.
                if (!InitializeReader)
                {
                    InitEngineZK();
                }

                if (InitializeReader)
                {
                    // A new Huella is created for each attempt so images from an earlier try are
                    // not mixed into this one; clearing DataContext drops the bindings to the old
                    // object.
                    Init_status();
                    huella_obj = new Huella();
                    enroll_finger.DataContext = null;
                }
                else
                {
                    if (HueTabla.Equals(@"Clientes"))
                    {
                        TextBlockInformativo.Text = "El alumno no dispone de ninguna la huella registrada." +
                                                    "\nNo hay ningún lector de huellas compatible conectado.";
                    }
                    else
                    {
                        TextBlockInformativo.Text = "El usuario no dispone de ninguna la huella registrada." +
                                                    "\nNo hay ningún lector de huellas compatible conectado.";
                    }
                }
            }
        }

        /// <summary>
        /// Inicializa el motor con la huella
        /// </summary>
        /// <remarks>
        /// Para que funcione el lector tiene que estar todo conectado y vacio de servicios
        /// </remarks>
        private void RegistrarHuella_Click(object sender, RoutedEventArgs e)
        {
            // When the engine is already running, InitEngineZK is skipped, and a click only resets
            // the UI and the Huella while the existing capture continues.
            if (!InitializeReader)
            {
                InitEngineZK();
            }

            if (InitializeReader)
            {
                Init_status();
                huella_obj = new Huella();
                enroll_finger.DataContext = null;
            }
            else
            {
                if (HueTabla.Equals(@"Clientes"))
                {
                    TextBlockInformativo.Text = "El alumno no dispone de ninguna la huella registrada." +
                                                "\nNo hay ningún lector de huellas compatible conectado.";
                }
                else
                {
                    TextBlockInformativo.Text =
                        "El usuario no dispone de ninguna la huella registrada.\nNo hay ningún lector de huellas compatible conectado.";
                }
            }
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Resultado is left unchanged, so a print saved before Accept is still reported as
            // true.
            if (InitializeReader)
                EndEngineZK();

            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // After a successful save, Show_status_verify disables Cancel, so in that flow this
            // false cannot overwrite a true result.
            Resultado = false;
            if (InitializeReader)
                EndEngineZK();

            base.Cancelar_Click(sender, e);
        }

        /// <summary>
        /// Inicializa el motor del lector de huellas
        /// </summary>
        /// <remarks>
        /// Relaciona el motor con la huella (lector de huella)
        /// </remarks>
        private void InitEngineZK()
        {
            try
            {
                // The handlers are attached before Init and StartCapture so no event from the new
                // capture is missed; EndEngineZK detaches them again, which keeps a later restart
                // from adding duplicates.
                FingerPrint.Free();
                FingerPrint.Registered += FingerPrint_Registered;
                FingerPrint.ImageReady += FingerPrint_ImageReady;

                // The previous token source is cancelled and disposed before it is replaced. The
                // null-conditional calls cover the state after EndEngineZK, which leaves _cancel
                // null.
                _cancel?.Cancel();
                _cancel?.Dispose();

                _cancel = new CancellationTokenSource();
                // A return of -1 counts as failure; EndEngineZK then leaves InitializeReader
                // false, and the caller shows the "no reader" message.
                var ret = FingerPrint.Init(0);
                FingerPrint._mode = "register";
                if (ret == -1)
                {
                    EndEngineZK();
                }
                else
                {
                    // The flag is raised before StartCapture; if StartCapture throws, the catch
                    // calls EndEngineZK, which lowers it again.
                    InitializeReader = true;
                    FingerPrint.StartCapture(_cancel.Token);
                }
            }
            catch
            {
                EndEngineZK();
            }
        }

        /// <summary>
        /// Finaliza el motor del lector de huella
        /// </summary>
        public void EndEngineZK()
        {
            try
            {
                // The token is cancelled first to stop capture, then the handlers are removed and
                // the flag cleared, and the engine is closed last.
                _cancel?.Cancel();
                _cancel?.Dispose();
                _cancel = null;

                FingerPrint.Registered -= FingerPrint_Registered;
                FingerPrint.ImageReady -= FingerPrint_ImageReady;
                InitializeReader = false;
                FingerPrint.CloseZK();
            }
            catch
            {
                // Even when shutdown throws, the flag is cleared, so the next Registrar click goes
                // through InitEngineZK again.
                InitializeReader = false;
            }
        }

        private void FingerPrint_ImageReady(object sender, ImageReadyEventArgs e)
        {
            // The engine raises this event; the updates go through Base.LanzaEnUI, the same path
            // the Registered handler relies on to see HueImage3 stored.
            Base.LanzaEnUI((b, c) =>
            {
                // EnrollIndex 1, 2 and 3 fill the matching slot of the Huella; any other value
                // only refreshes the binding below.
                if (e.EnrollIndex == 1)
                {
                    huella_obj.HueQuality1 = e.Quality;
                    // The image is stored as BMP bytes for the database, and a separate Bitmap
                    // built from e.Image feeds the on-screen preview.
                    huella_obj.HueImage1 = FunImage.Image2Bytes(e.Image, ImageFormat.Bmp);

                    ImageHueImage1.Source = FunImage.ConvertToBitmapSource(new System.Drawing.Bitmap(e.Image));
                    TextBlockQuality1.Text = "Calidad: " + e.Quality.ToString() + "%";
                    IconoResult1.Visibility = Visibility.Visible;
                    status_grid_verify.Visibility = Visibility.Visible;
                    TextBlockVerify.Text = "Huella leída. Ponga de nuevo el mismo dedo en el lector.";
                    // The progress bar steps to 1 and then 2; the third read swaps PanelProgreso1
                    // for PanelProgreso2 instead of moving the bar.
                    Progreso1.Value = 1;
                }
                else if (e.EnrollIndex == 2)
                {
                    huella_obj.HueQuality2 = e.Quality;
                    huella_obj.HueImage2 = FunImage.Image2Bytes(e.Image, ImageFormat.Bmp);

                    ImageHueImage2.Source = FunImage.ConvertToBitmapSource(new System.Drawing.Bitmap(e.Image));
                    TextBlockQuality2.Text = "Calidad: " + e.Quality.ToString() + "%";
                    IconoResult2.Visibility = Visibility.Visible;
                    TextBlockVerify.Text = "Huella leída. Ponga de nuevo el mismo dedo en el lector.";
                    Progreso1.Value = 2;
                }
                else if (e.EnrollIndex == 3)
                {
                    huella_obj.HueQuality3 = e.Quality;
                    huella_obj.HueImage3 = FunImage.Image2Bytes(e.Image, ImageFormat.Bmp);

                    ImageHueImage3.Source = FunImage.ConvertToBitmapSource(new System.Drawing.Bitmap(e.Image));
                    // Accept becomes available only once the third image arrives, which is also
                    // the condition FingerPrint_Registered waits on.
                    BaseModal.BtnAceptar.IsEnabled = true;
                    TextBlockQuality3.Text = "Calidad: " + e.Quality.ToString() + "%";
                    IconoResult3.Visibility = Visibility.Visible;
                    TextBlockVerify.Text = "Correcto. Huella registrada.";
                    PanelProgreso1.Visibility = Visibility.Collapsed;
                    PanelProgreso2.Visibility = Visibility.Visible;
                }

                // Huella has no change notification, so the DataContext is cleared and reassigned
                // to the same instance to make the bindings re-read its properties.
                enroll_finger.DataContext = null;
                enroll_finger.DataContext = huella_obj;
            });
        }

        /// <summary>
        /// Registra la huella
        /// </summary>
        /// <remarks>
        /// Actualiza o inserta la huella en la BBDD
        /// </remarks>
        private void FingerPrint_Registered(object sender, RegisteredEventArgs e)
        {
            // Waits on the engine's thread, not the UI's, for the third image to be stored,
            // because the template can be reported before ImageReady has filled HueImage3 on the
            // UI thread.
            while (huella_obj.HueImage3 == null) { Thread.Sleep(100); }
            Base.LanzaEnUI((b, c) =>
            {
                try
                {
                    // The template and the record identity are added at save time; the images and
                    // qualities were filled earlier by ImageReady.
                    Fill_object(e.TemplateRegistered);

                    // A return value greater than zero counts as a successful update or insert;
                    // zero or less takes the failure branch.
                    if (DbCore.SetHuellaNoAsync(huella_obj.HueOrigenId, huella_obj.HueTabla, huella_obj.HueTemplateStr,
                            huella_obj.HueImage1, huella_obj.HueImage2, huella_obj.HueImage3,
                            huella_obj.HueQuality1, huella_obj.HueQuality2, huella_obj.HueQuality3,
                            Convert.ToInt32(huella_obj.HueFingerId), huella_obj.HueHand, huella_obj.HueFAlta,
                            huella_obj.HueUsuId, huella_obj.HueActivo) > 0)
                    {
                        // On success the verify panel is shown, a sound plays, Resultado becomes
                        // true and a notification is raised with 1 and the table name.
                        Show_status_verify();
                        Sonidos.Afirmativo();
                        Resultado = true;
                        NotificarDatosGuardados(1, huella_obj.HueTabla);
                    }
                    else
                    {
                        // A failed save and an exception both end in Show_status_Unverify, which
                        // re-enables Registrar for another try; only the failed save plays the
                        // negative sound.
                        Sonidos.Negativo();
                        Show_status_Unverify();
                    }
                }
                catch
                {
                    Show_status_Unverify();
                }
            });
        }

        /// <summary>
        /// Resets the three slots and both status grids, disables Accept until the third image and
        /// Registrar while capture runs, and hides the information panel behind the registration
        /// panel.
        /// </summary>
        private void Init_status()
        {
            Progreso1.Value = 0;

            TextBlockQuality1.Text = @"Registro 1";
            TextBlockQuality2.Text = @"Registro 2";
            TextBlockQuality3.Text = @"Registro 3";

            IconoResult1.Visibility = Visibility.Collapsed;
            IconoResult2.Visibility = Visibility.Collapsed;
            IconoResult3.Visibility = Visibility.Collapsed;
            TextBlockVerify.Text = string.Empty;
            TextBlockQuality1.Foreground = new SolidColorBrush(Colors.Black);
            TextBlockQuality2.Foreground = new SolidColorBrush(Colors.Black);
            TextBlockQuality3.Foreground = new SolidColorBrush(Colors.Black);
            ImageHueImage1.Source = null;
            ImageHueImage2.Source = null;
            ImageHueImage3.Source = null;
            BaseModal.BtnAceptar.IsEnabled = false;
            BaseModal.BtnCancelar.IsEnabled = true;
            BtnRegistrar.IsEnabled = false;

            PanelInformativo.Visibility = Visibility.Hidden;
            PanelRegistrar.Visibility = Visibility.Visible;
            PanelProgreso1.Visibility = Visibility.Visible;
            PanelProgreso2.Visibility = Visibility.Collapsed;
            status_grid_verify.Visibility = Visibility.Collapsed;
            status_grid_unVerify.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Muestra el estatus cuando el registro de huella va ok
        /// </summary>
        private void Show_status_verify()
        {
            // Cancel is disabled after a save, so the dialog then closes through Accept, which
            // keeps Resultado true.
            BaseModal.BtnCancelar.IsEnabled = false;
            status_grid_verify.Visibility = Visibility.Visible;
            status_grid_unVerify.Visibility = Visibility.Collapsed;
            PanelProgreso2.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Muestra el estatus cuando el registro de huella va ko
        /// </summary>
        /// <remarks>
        /// No ha seguido el proceso definido.
        /// </remarks>
        private void Show_status_Unverify()
        {
            status_grid_verify.Visibility = Visibility.Collapsed;
            status_grid_unVerify.Visibility = Visibility.Visible;
            PanelProgreso2.Visibility = Visibility.Collapsed;
            // Re-enabling Registrar lets the user start again; that click restarts the engine only
            // if InitializeReader has dropped to false.
            BtnRegistrar.IsEnabled = true;
        }

        /// <summary>
        /// Rellena un objeto con el resultado de la verificación
        /// </summary>
        /// <remarks>
        /// Definirá la huella para operar
        /// </remarks>
        private void Fill_object(string TemplateAsString)
        {
            // The origin and user ids are read from DbCore's selection when the template arrives,
            // not when the dialog opened. Finger id 1 and hand "derecha" are fixed values.
            huella_obj.HueOrigenId = DbCore.IdSeleccionado;
            huella_obj.HueTabla = HueTabla;
            huella_obj.HueTemplateStr = TemplateAsString;
            huella_obj.HueFingerId = 1;
            huella_obj.HueHand = "derecha";
            huella_obj.HueFAlta = Ahora.Now;
            huella_obj.HueUsuId = DbCore.UsuIdSeleccionada;
            huella_obj.HueActivo = true;
        }
    }

    /// <summary>
    /// Plain data holder with no change notification, filled in stages by the dialog: the images
    /// and qualities come from ImageReady and the rest from Fill_object. HueId is not assigned by
    /// the dialog.
    /// </summary>
    public class Huella
    {
        public Guid HueId { get; set; }
        public Guid HueOrigenId { get; set; }
        public string HueTabla { get; set; }
        public string HueTemplateStr { get; set; }
        public byte[] HueImage1 { get; set; }
        public byte[] HueImage2 { get; set; }
        public byte[] HueImage3 { get; set; }
        public int HueQuality1 { get; set; }
        public int HueQuality2 { get; set; }
        public int HueQuality3 { get; set; }
        public int HueFingerId { get; set; }
        public string HueHand { get; set; }
        public DateTime HueFAlta { get; set; }
        public Guid HueUsuId { get; set; }
        public bool HueActivo { get; set; }
    }
}
