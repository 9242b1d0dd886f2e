global using VelneMex.Comun.ImageFuntions;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelneMex.Comun.ImageFuntions
{
    /// <summary>
    /// Conversiones de imágenes (GDI, WPF, bytes) y rutas de los iconos de estado según el tema.
    /// </summary>
    public static class FunImage
    {
        /// <summary>Máscara de los iconos de estado: {0} carpeta del tema, {1} código del estado.</summary>
        private const string MascaraEstados = "/Assets/Iconos/{0}EEs{1}_16.png";

        public static System.Drawing.Image Bytes2Image(this byte[] Datos)
        {
            // Bitmap copia los píxeles, así que el stream se puede cerrar.
            using (MemoryStream ms = new MemoryStream(Datos))
                return new Bitmap(ms);
        }

        public static byte[] Image2Bytes(this System.Drawing.Image Imagen, ImageFormat Formato)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Imagen.Save(ms, Formato);
                return ms.ToArray();
            }
        }

        /// <summary>Imagen WPF congelada de la imagen GDI, codificada en Formato (PNG si es null).</summary>
        public static BitmapSource ConvertToBitmapSource(this System.Drawing.Image Imagen, ImageFormat Formato = null)
        {
            BitmapImage bi = new BitmapImage();
            using (MemoryStream ms = new MemoryStream(Image2Bytes(Imagen, Formato ?? ImageFormat.Png)))
            {
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
            }
            bi.Freeze();
            return bi;
        }

        public static Bitmap ConvertToBitmap(ImageSource Imagen)
        {
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create((BitmapSource)Imagen));
            using (MemoryStream ms = new MemoryStream())
            {
                enc.Save(ms);
                return (Bitmap)Bytes2Image(ms.ToArray());
            }
        }

        /// <summary>Recurso del ensamblado por su ruta ("/Assets/...").</summary>
        public static BitmapImage LoadBitmapFromResource(string Ruta)
        {
            return new BitmapImage(new Uri("pack://application:,,,/VelneMex;component" + Ruta));
        }

        public static Bitmap CropImage(System.Drawing.Image Imagen, Rectangle Recorte)
        {
            Bitmap bmp = new Bitmap(Recorte.Width, Recorte.Height);
            using (Graphics g = Graphics.FromImage(bmp))
                g.DrawImage(Imagen, new Rectangle(0, 0, Recorte.Width, Recorte.Height), Recorte, GraphicsUnit.Pixel);
            return bmp;
        }

        /// <summary>Las dos imágenes una debajo de la otra (anverso y reverso en un solo fichero).</summary>
        public static Bitmap MergeTwoImages(System.Drawing.Image Imagen1, System.Drawing.Image Imagen2)
        {
            Bitmap bmp = new Bitmap(Math.Max(Imagen1.Width, Imagen2.Width), Imagen1.Height + Imagen2.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                g.DrawImage(Imagen1, 0, 0, Imagen1.Width, Imagen1.Height);
                g.DrawImage(Imagen2, 0, Imagen1.Height, Imagen2.Width, Imagen2.Height);
            }
            return bmp;
        }

        /// <summary>
        /// La máscara (vacía: la de estados) con la carpeta del tema ya puesta, de forma que solo queda {0} para el código.
        /// </summary>
        public static string MascaraConTema(string Mascara)
        {
            return string.Format(string.IsNullOrEmpty(Mascara) ? MascaraEstados : Mascara, MainWindow.Current.TemaClaro ? string.Empty : "Invertido/", "{0}");
        }

        /// <summary>Columna CampoImagen con la ruta del icono del código de Campo en cada fila (sin código, sin icono).</summary>
        public static void ColImagenesEstados(DataTable dt, string Campo, string CampoImagen, string Mascara = "")
        {
            string m = MascaraConTema(Mascara);
            if (!dt.Columns.Contains(CampoImagen)) dt.Columns.Add(CampoImagen, typeof(string));
            foreach (DataRow Row in dt.Rows)
                Row[CampoImagen] = Row[Campo] is DBNull ? (object)DBNull.Value : string.Format(m, Row[Campo]);
        }

        /// <summary>Columna CampoImagen con el icono IconoSi o IconoNo según el valor lógico de Campo; un nombre vacío no pone icono.</summary>
        public static void ColImagenesBoolean(DataTable dt, string Campo, string IconoSi, string IconoNo, string CampoImagen = "ImageFilePath", string Mascara = "/Assets/Iconos/{0}{1}_16.png")
        {
            string m = MascaraConTema(Mascara);
            if (!dt.Columns.Contains(CampoImagen)) dt.Columns.Add(CampoImagen, typeof(string));
            foreach (DataRow Row in dt.Rows)
            {
                string Icono = !(Row[Campo] is DBNull) && Convert.ToBoolean(Row[Campo]) ? IconoSi : IconoNo;
                Row[CampoImagen] = Icono == string.Empty ? (object)DBNull.Value : string.Format(m, Icono);
            }
        }

        /// <summary>
        /// En la fila del filtro, para cada código la casilla "EEs" + código y su icono en "IconoSource" + código.
        /// </summary>
        public static void dtAddIconoSource(DataTable dtFiltro, string[] Codigos, string Mascara = "")
        {
            string m = MascaraConTema(Mascara);
            foreach (string Codigo in Codigos)
            {
                if (!dtFiltro.Columns.Contains("EEs" + Codigo)) dtFiltro.Columns.Add("EEs" + Codigo, typeof(bool));
                if (!dtFiltro.Columns.Contains("IconoSource" + Codigo)) dtFiltro.Columns.Add("IconoSource" + Codigo, typeof(string));
                foreach (DataRow Row in dtFiltro.Rows) Row["IconoSource" + Codigo] = string.Format(m, Codigo);
            }
        }
    }
}
