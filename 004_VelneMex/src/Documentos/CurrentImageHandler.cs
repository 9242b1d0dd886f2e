using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace VelneMexClasses
{
    /// <summary>Imagen en edición del visor de documentos: carga y grabación, recorte, giro y escala de grises.</summary>
    public class CurrentImageHandler
    {
        public Bitmap CurrentBitmap { get; set; }
        public FileHandler CurrentFileHandler { get; }
        public CropHandler CurrentCropHandler { get; }
        public RotationHandler CurrentRotationHandler { get; }
        public GrayscaleHandler CurrentGrayscaleHandler { get; }

        public CurrentImageHandler()
        {
            CurrentFileHandler = new FileHandler(this);
            CurrentCropHandler = new CropHandler(this);
            CurrentRotationHandler = new RotationHandler(this);
            CurrentGrayscaleHandler = new GrayscaleHandler(this);
        }

        private void Sustituye(Bitmap Nuevo)
        {
            Bitmap anterior = CurrentBitmap;
            CurrentBitmap = Nuevo;
            if (anterior != null && !ReferenceEquals(anterior, Nuevo)) anterior.Dispose();
        }

        public class FileHandler
        {
            private readonly CurrentImageHandler owner;
            internal FileHandler(CurrentImageHandler Owner) { owner = Owner; }

            /// <summary>Carga una copia de la imagen, de modo que el fichero queda libre para grabarlo después.</summary>
            public void Load(string Fichero)
            {
                using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(Fichero))))
                    owner.Sustituye(new Bitmap(img));
            }

            /// <summary>Graba la imagen en el formato que indica la extensión del fichero.</summary>
            public void Save(string Fichero)
            {
                switch (Path.GetExtension(Fichero).ToLowerInvariant())
                {
                    case ".png": owner.CurrentBitmap.Save(Fichero, ImageFormat.Png); break;
                    case ".bmp": owner.CurrentBitmap.Save(Fichero, ImageFormat.Bmp); break;
                    case ".gif": owner.CurrentBitmap.Save(Fichero, ImageFormat.Gif); break;
                    case ".tif": case ".tiff": owner.CurrentBitmap.Save(Fichero, ImageFormat.Tiff); break;
                    default: owner.CurrentBitmap.Save(Fichero, ImageFormat.Jpeg); break;
                }
            }
        }

        public class CropHandler
        {
            private readonly CurrentImageHandler owner;
            internal CropHandler(CurrentImageHandler Owner) { owner = Owner; }

            /// <summary>Deja solo el rectángulo entre los bordes dados (en píxeles), ajustado a la imagen.</summary>
            public void Crop(int Izquierda, int Arriba, int Derecha, int Abajo)
            {
                Rectangle rect = Rectangle.Intersect(Rectangle.FromLTRB(Izquierda, Arriba, Derecha, Abajo), new Rectangle(0, 0, owner.CurrentBitmap.Width, owner.CurrentBitmap.Height));
                if (rect.Width <= 0 || rect.Height <= 0) return;
                owner.Sustituye(owner.CurrentBitmap.Clone(rect, owner.CurrentBitmap.PixelFormat));
            }
        }

        public class RotationHandler
        {
            private readonly CurrentImageHandler owner;
            internal RotationHandler(CurrentImageHandler Owner) { owner = Owner; }

            public void Flip(RotateFlipType Tipo)
            {
                owner.CurrentBitmap.RotateFlip(Tipo);
            }
        }

        public class GrayscaleHandler
        {
            private readonly CurrentImageHandler owner;
            internal GrayscaleHandler(CurrentImageHandler Owner) { owner = Owner; }

            /// <summary>Pasa la imagen a grises por luminancia (0,299 R + 0,587 G + 0,114 B).</summary>
            public void SetGrayscale()
            {
                Bitmap origen = owner.CurrentBitmap;
                Bitmap gris = new Bitmap(origen.Width, origen.Height);
                ColorMatrix matriz = new ColorMatrix(new[]
                {
                    new[] { 0.299f, 0.299f, 0.299f, 0, 0 },
                    new[] { 0.587f, 0.587f, 0.587f, 0, 0 },
                    new[] { 0.114f, 0.114f, 0.114f, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { 0, 0, 0, 0, 1 }
                });
                using (Graphics g = Graphics.FromImage(gris))
                using (ImageAttributes atributos = new ImageAttributes())
                {
                    atributos.SetColorMatrix(matriz);
                    g.DrawImage(origen, new Rectangle(0, 0, origen.Width, origen.Height), 0, 0, origen.Width, origen.Height, GraphicsUnit.Pixel, atributos);
                }
                owner.Sustituye(gris);
            }
        }
    }
}
