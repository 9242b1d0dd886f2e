/*
 * Shows a photo in a modal and, in edit mode, lets the user replace it from a file or webcam,
 * clear it, or save it to disk. One constructor only displays a given image source. The other
 * wraps a Foto and takes edit-mode and logo flags. On Loaded, the flags decide which buttons
 * appear: the cancel panel is hidden outside edit mode, and the webcam button is left out for
 * logos. Each action that changes the shown image sets Cambiado, which callers can read after the
 * modal closes.
 */
using VelneMex.Controles;
using VelneMex.Dnis;
using System;
using System.Windows;
using System.Windows.Media;
using Color = System.Drawing.Color;
using Image = System.Windows.Controls.Image;
using AForge.Video;
using AForge.Video.DirectShow;
using MahApps.Metro.IconPacks;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Drawing;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using System.Windows.Media.Imaging;
using static VelneMex.Dnis.LectorDni;
using Microsoft.Win32;
using System.IO;

namespace VelneMex.Fotos
{
    /// <summary>
    /// Lógica de interacción para FotoShow.xaml
    /// </summary>
    public partial class FotoShow : BaseControlModal
    {

        /// <summary>
        /// Left at false by the display-only constructor, so that path never shows edit buttons and
        /// keeps the webcam out of nothing.
        /// </summary>
        readonly bool EsLogo;
        readonly bool ModoEdicion;
        /// <summary>
        /// Set to true by Limpiar, Cargar and a successful webcam capture; nothing here resets it.
        /// </summary>
        public bool Cambiado;
        /// <summary>
        /// Null when built from a bare ImageSource, which makes ContentRendered skip its
        /// asynchronous load.
        /// </summary>
        readonly Foto mFoto;
        /// <param name="Source">Imagen que quieres mostrar, es un origen de imagen que puedes usar la propiedad Source de una imagen WPF Image.</param>
        public FotoShow(ImageSource Source, bool ConScroll = false)
        {
            InitializeComponent();
            Loaded += FotoShow_Loaded;
            // With ConScroll the image goes to the scrollable Image control instead, so ImageFoto
            // stays empty in that case.
            if (!ConScroll) ImageFoto.Source = Source; else ImageFotoScroll.Source = Source;
        }

        public FotoShow(Foto mFoto, bool ModoEdicion, bool EsLogo)
        {
            this.EsLogo = EsLogo;
            this.ModoEdicion = ModoEdicion;

            InitializeComponent();

            this.mFoto = mFoto;

            // Shows an already loaded source at once; ContentRendered later replaces it with a
            // freshly loaded bitmap.
            if (mFoto.Cargada)
            {
                ImageFoto.Source = mFoto.Source;
            }
            if (EsLogo)
            {
                // Logos are drawn at their native pixel size rather than stretched to fit.
                ImageFoto.Stretch = Stretch.None;
            }
            Loaded += FotoShow_Loaded;
        }

        private void FotoShow_Loaded(object sender, RoutedEventArgs e)
        {
            // Without edit mode the cancel button's whole panel is collapsed, leaving only the
            // modal's remaining buttons.
            if (!ModoEdicion)
            {
                (BaseModal.BtnCancelar.Parent as StackPanel).Visibility = Visibility.Collapsed;
            }
            else
            {
                if (!EsLogo)
                {
                    BaseModal.Botonera.AddBoton("Cámara Web", PackIconMaterialKind.CameraEnhance, WebCam_Click);
                }
                BaseModal.Botonera.AddBoton("Cargar", PackIconFontAwesomeKind.FolderOpenRegular, Cargar_Click);
                BaseModal.Botonera.AddBoton("Guardar", PackIconFontAwesomeKind.SaveSolid, Guardar_Click);
                BaseModal.Botonera.AddBoton("Limpiar", PackIconModernKind.DeleteClean, Limpiar_Click);
                BaseModal.Botonera.AddBoton("Ayuda", PackIconModernKind.Help, ((b, c) => AbrirAyudaAsync("TomarFoto")));
            }
            BaseModal.Closing += BaseModal_Closing;
        }

        void BaseModal_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        void Limpiar_Click(object sender, RoutedEventArgs e)
        {
            ImageFoto.Source = null;
            Cambiado = true;
        }

        void Guardar_Click(object sender, RoutedEventArgs e)
        {
            // With no image shown, the save dialog is not opened.
            if (ImageFoto.Source == null) return;

            var saveFileDialog = new SaveFileDialog
            {
                DefaultExt = ".jpg",
                Filter = "JPG Files (*.jpg)|*.jpg" +
                          "|JPEG Files (*.jpeg)|*.jpeg" +
                          "|PNG Files (*.png)|*.png" +
                          "|GIF Files (*.gif)|*.gif"
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                using (FileStream foto = new FileStream(saveFileDialog.FileName, FileMode.Create))
                {
                    // The PNG encoder is used whatever filter or extension the user picked in the
                    // dialog.
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create((BitmapSource)ImageFoto.Source));
                    encoder.Save(foto);
                }
            }
        }

        void Cargar_Click(object sender, RoutedEventArgs e)
        {
            var op = new OpenFileDialog
            {
                DefaultExt = ".jpg",
                Filter = "JPG Files (*.jpg)|*.jpg" +
                          "|JPEG Files (*.jpeg)|*.jpeg" +
                          "|PNG Files (*.png)|*.png" +
                          "|GIF Files (*.gif)|*.gif"
            };
            if (op.ShowDialog() == true)
            {
                // The loaded GDI+ bitmap is converted to a WPF BitmapSource before display.
                var Carga = (System.Drawing.Bitmap)System.Drawing.Bitmap.FromFile(op.FileName);
                ImageFoto.Source = FunImage.ConvertToBitmapSource(Carga);
                Cambiado = true;
            }
        }

        void WebCam_Click(object sender, RoutedEventArgs e)
        {
            var SoloFaceTracking = true;
            var Dnie = Tipos.Dnie4;
            BitmapSource Bmp = null;
            // A null result leaves the current image and Cambiado untouched.
            Bmp = FotoShowCamera.Abre(SoloFaceTracking, Dnie);

            if (Bmp != null)
            {
                Cambiado = true;
                ImageFoto.Source = Bmp;
            }
        }

        /// <summary>
        /// Runs after the modal has rendered, so the await does not delay opening; its result
        /// replaces whatever the constructor set.
        /// </summary>
        protected override async void ContentRendered()
        {
            if (mFoto != null)
            {
                var Carga = await mFoto.CargaBitmapSource(false);
                ImageFoto.Source = Carga;
            }
        }
    }
}
