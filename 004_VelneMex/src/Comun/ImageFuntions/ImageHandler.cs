using System.Drawing;
using System.Drawing.Imaging;

namespace VelneMex.Comun.ImageFuntions
{
    /// <summary>
    /// Imagen que se retoca y la de antes del último retoque, para que cada ajuste (brillo, contraste) se
    /// aplique sobre la original y no se acumule.
    /// </summary>
    public class ImageHandler
    {
        public Bitmap CurrentBitmap;
        private Bitmap anterior;

        public ImageHandler(Bitmap Imagen)
        {
            CurrentBitmap = Imagen;
        }

        public void RestorePrevious()
        {
            if (anterior != null) CurrentBitmap = anterior;
        }

        /// <summary>Aplica la matriz de color a la imagen actual, guardando la de antes.</summary>
        public void ProcessBitmap(ColorMatrix Matriz)
        {
            anterior = CurrentBitmap;
            Bitmap bmp = new Bitmap(anterior.Width, anterior.Height);
            using (ImageAttributes ia = new ImageAttributes())
            using (Graphics g = Graphics.FromImage(bmp))
            {
                ia.SetColorMatrix(Matriz);
                g.DrawImage(anterior, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, anterior.Width, anterior.Height, GraphicsUnit.Pixel, ia);
            }
            CurrentBitmap = bmp;
        }
    }

    /// <summary>Matriz de color de partida de los ajustes: la identidad.</summary>
    public static class CurrentColorMatrix
    {
        public static readonly float[][] Array =
        {
            new float[] { 1, 0, 0, 0, 0 },
            new float[] { 0, 1, 0, 0, 0 },
            new float[] { 0, 0, 1, 0, 0 },
            new float[] { 0, 0, 0, 1, 0 },
            new float[] { 0, 0, 0, 0, 1 }
        };
    }
}
