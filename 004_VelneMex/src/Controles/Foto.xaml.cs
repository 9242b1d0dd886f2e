/*
 * Shows an image tied to a table name and an origin id, read as bytes through DbCore, with a
 * bundled placeholder chosen by EsLogo when nothing can be shown. Setting ImaOrigenId starts a
 * load, and Cargada records whether a stored image is in place. A double click opens FotoShow
 * inside a BaseModal. If the dialog is accepted in edit mode with a change, the new image is
 * saved, encoded as PNG for logos and JPEG otherwise, or deleted when cleared. Either way
 * "Imagenes" is then notified.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VelneMex.Fotos;
using MahApps.Metro.IconPacks;


namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para Foto.xaml
    /// </summary>
    public partial class Foto : Base
    {

        private bool _EsLogo;
        private bool _ModoEdicion;
        public string ImaTabla { get; set; } = string.Empty;
        /// <summary>Si es false la foto sólo se puede ver, no cambiar.</summary>
        public bool PermitirChange { get; set; } = true;
        /// <summary>
        /// True only after stored bytes were decoded into the image; CargaImagen resets it before
        /// each load.
        /// </summary>
        public bool Cargada;
        private Guid _ImaOrigenId = Guid.Empty;
        /// <summary>
        /// Kept in step with EsLogo by its setter; the Jpeg default matches EsLogo false.
        /// </summary>
        private ImageFormat FormatoGuardado = ImageFormat.Jpeg;

        public Foto()
        {
            this.InitializeComponent();
            this.Loaded += Foto_Loaded;
        }

        private void Foto_Loaded(object sender, RoutedEventArgs e)
        {
            // The placeholder must not replace an image that finished loading before the control
            // was loaded.
            if (Cargada)
            {
                return;
            }
            if (!EsLogo)
            {
                Uri uriSource = new Uri(@"pack://application:,,,/VelneMex;component/Assets/Photos/FotoCarnet.jpg");
                ImageFoto.Source = new BitmapImage(uriSource);
            }
            else
            {
                Uri uriSource = new Uri(@"pack://application:,,,/VelneMex;component/Assets/Photos/SinLogo.png");
                ImageFoto.Source = new BitmapImage(uriSource);
            }

        }

        public Guid ImaOrigenId
        {
            get
            {
                return _ImaOrigenId;
            }
            set
            {
                _ImaOrigenId = value;
                // CargaImagen is not awaited, so the setter returns before the image is shown.
                CargaImagen();
            }
        }

        public bool EsLogo
        {
            get
            {
                return _EsLogo;
            }
            set
            {
                _EsLogo = value; FormatoGuardado = _EsLogo ? ImageFormat.Png : ImageFormat.Jpeg;
            }
        }

        public bool ModoEdicion
        {
            get
            {
                return _ModoEdicion;
            } 
            set
            {
                _ModoEdicion = value;IconoEdicion.Visibility = _ModoEdicion ? Visibility.Visible : Visibility.Collapsed;
             }
        }
        
        public async Task CargaImagen()
        {
            Cargada = false;
            ImageFoto.Source = await CargaBitmapSource(true);
        }

        public async Task<BitmapSource> CargaBitmapSource(bool Peque)
        {
            // A query runs if either the id or the table name is set, unlike GuardaImagen and
            // BorraImagen, which need both.
            if (_ImaOrigenId != Guid.Empty || ImaTabla!=string.Empty)
            {
                byte[] bImagen = await DbCore.GetImagen(ImaTabla,ImaOrigenId, Peque);
                try
                {
                    // Null or empty bytes, and any decoding error swallowed by the catch, fall
                    // through to the placeholder.
                    if (bImagen != null && bImagen.Length>0)

                    {
                        // The System.Drawing bitmap is disposed once it has been converted to a
                        // WPF BitmapSource.
                        using (System.Drawing.Bitmap mBmp = (Bitmap)FunImage.Bytes2Image(bImagen))
                        {
                            Cargada = true;
                            return  FunImage.ConvertToBitmapSource(mBmp, null);
                        }
                    }
                }
                catch { }
            }
            if (!EsLogo)
            {
                return new BitmapImage(new Uri(@"pack://application:,,,/VelneMex;component/Assets/Photos/FotoCarnet.jpg"));
            }
            else
            {
                return new BitmapImage(new Uri(@"pack://application:,,,/VelneMex;component/Assets/Photos/SinLogo.png"));
            }

        }
         public ImageSource Source
        {
            get
            {
                return ImageFoto.Source;
            }
            set
            {
                ImageFoto.Source = value;
            }
        }

        public async Task GuardaImagen()
        {
            // Without both an id and a table name nothing is written and no notification is sent.
            if (_ImaOrigenId == Guid.Empty || ImaTabla == string.Empty)
            {
                return;
            }

            // Whatever ImageFoto currently shows is encoded with FormatoGuardado.
            Bitmap Bmp = FunImage.ConvertToBitmap(ImageFoto.Source);

            await Base.DbCore.SetImagen(ImaTabla, ImaOrigenId, FunImage.Image2Bytes(Bmp,FormatoGuardado ));
            Bmp.Dispose();
            NotificarDatosGuardados(1, new string[] { "Imagenes" });

        }


        public async Task BorraImagen()
        {
            if (_ImaOrigenId == Guid.Empty || ImaTabla == string.Empty)
            {
                return;
            }

            Bitmap Bmp = FunImage.ConvertToBitmap(ImageFoto.Source);
            await Base.DbCore.DelImagen(ImaTabla, ImaOrigenId);
            Bmp.Dispose();
             // Reloading from DbCore after the delete makes ImageFoto and Cargada reflect what is
             // still stored.
             await  CargaImagen();
            NotificarDatosGuardados(1, new string[] { "Imagenes" });
                    }
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

          
        }
        private async void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button double click opens the viewer.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount >= 2)
            {
                // With no stored image and no edit mode there is nothing to view or change.
                if (!Cargada && !ModoEdicion)
                    return;

                var mBaseTab = this.FindParentBaseTab()   ;
                // The dialog does not open when the current item of the parent BaseTab is marked
                // NoVisible.
                if (mBaseTab!=null && mBaseTab.mBaseActual.NoVisible)
                {
                    return;
                }
                // Without a parent BaseTab the control is treated as writable.
                bool SoloLectura = false;
                if (mBaseTab != null)
                {
                     SoloLectura = mBaseTab.mBaseActual.SoloLectura;
                }


                // Editing is allowed only when all three hold. For example, ModoEdicion true with
                // SoloLectura true gives a view-only dialog.
                var control = new FotoShow(this, this.ModoEdicion && !SoloLectura && PermitirChange, this.EsLogo);
                var dlg = new BaseModal();
                var result = dlg.Abre("Foto", control , null, "Aceptar", "Cancelar", PackIconMaterialKind.Image, PackIconMaterialKind.SquareEditOutline, false, false, true);
                // Only an accepted dialog in edit mode with Cambiado set persists anything; a null
                // source there means the image was cleared.
                if (result == true && this.ModoEdicion && control.Cambiado)
                {
                    if (control.ImageFoto.Source != null)
                    {
                        ImageFoto.Source = control.ImageFoto.Source;
                        await GuardaImagen();
                    }
                    else
                    {
                        await BorraImagen();
                    }
                }
            }
        }
    }
}
