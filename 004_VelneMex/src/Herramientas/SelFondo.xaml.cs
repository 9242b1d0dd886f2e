using VelneMex.Controles;
using MahApps.Metro.Controls.Dialogs;
using TorleLio;
using VelneMex.Controles;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace VelneMex.Herramientas
{
    /// <summary>
    /// Interaction logic for SelFondo.xaml
    /// </summary>
    public partial class SelFondo : Base
    {
        /// <summary>
        /// The configuration key under which the chosen background's file name is stored, without
        /// any folder.
        /// </summary>
        public static readonly string KeyConfig = "AparienciaFondoImagen";

        public override bool SinControlPrivilegios()
        {
            //con esta clase no es necesario control privilegios
            return true;
        }


        /// <summary>
        /// Path.Combine returns Fichero unchanged when it is already rooted, so this accepts either
        /// a bare file name or the full path returned by Directory.GetFiles.
        /// </summary>
        public static Uri GetUriFondo(string Fichero)
        {
            return new Uri(System.IO.Path.Combine(dbAccess.DirAppData, "Reportes\\Fondos", Fichero));
        }

        public static BitmapImage GetFondoImagen
        {
            get
            {
                //La ruta de la imagen la toma del fichero configLocal (path relativo), en versiones anteriores estaba guardado el path absoluto y eso provoca error
                Uri uriFichero = GetUriFondo(ConfigLocal.Read(KeyConfig, "Defecto"));

                // If the stored file is missing (including the "Defecto" value when nothing was
                // ever chosen), the background embedded in the application is used instead.
                if (!File.Exists(uriFichero.LocalPath)) uriFichero = new Uri("pack://application:,,,/VelneMex;component/Assets/FondoDefecto.jpg");
                return new BitmapImage(uriFichero);
            }
        }


        public SelFondo()
        {
            InitializeComponent();
        }

        private void Base_Loaded(object sender, RoutedEventArgs e)
        {
            Botonera.AddBoton("Soporte|Incidencias", MahApps.Metro.IconPacks.PackIconModernKind.Question, AbrirAyuda);
            if (MainWindow.Current.HayFondoCorporativo)
            {
                Label lblFondo = new Label();
                lblFondo.Content = Traduce("Se ha especificado un fondo corporativo, no puedes personalizar tu fondo");
                MainPanel.Children.Add(lblFondo);
            }
            else
            {
                //Detectar las imagenes filtrando por extensión
                foreach (string fichero in Directory.GetFiles(System.IO.Path.Combine(dbAccess.DirAppData, "Reportes\\Fondos")))
                {
                    // ToLower makes the extension match case-insensitive, so ".JPG" and ".Png"
                    // files also get a thumbnail.
                    if (System.IO.Path.GetExtension(fichero).ToLower() == ".jpg" || System.IO.Path.GetExtension(fichero).ToLower() == ".png")
                    {
                        //Crear el miniatura
                        Button MCuadrado = new Button()
                        {
                            Width = 200, //200
                            Height = 125, //125
                            Margin = new Thickness(10)
                        };
                        MCuadrado.Click += MCuadrado_Click;
                        //Cargar la imagen
                        Uri uriFichero = GetUriFondo(fichero);

                        Image MImagen = new Image();
                        // Only the file name goes in Tag, so the click handler saves a relative
                        // name in the configuration.
                        MCuadrado.Tag = System.IO.Path.GetFileName(fichero);
                        MImagen.Source = new BitmapImage(uriFichero);
                        MImagen.Stretch = Stretch.UniformToFill;
                        MCuadrado.Content = MImagen;

                        //añadir la imagen al panel
                        MainPanel.Children.Add(MCuadrado);
                    }
                }
            }
        }

        private void MCuadrado_Click(object sender, RoutedEventArgs e)
        {
            //Id del fichero
            string MFichero = ((Control)sender).Tag.ToString();
            //para forzar el recargar la imagen así el fondo no se borra cuando se cambia de sección
            MainWindow.Current.FondoImagen.ImageSource = null;
            // ImageSource was set to null just before this, so a new image is always assigned even
            // when the same file is picked again.
            MainWindow.Current.FondoImagen.ImageSource = new BitmapImage(GetUriFondo(MFichero));
            ConfigLocal.Write(KeyConfig, MFichero); //guardar en el fichero de configuración la elección (sin path)
        }
    }
}
