/*
 * Changes an image's contrast through ImageHandler. It calls RestorePrevious, then maps a
 * -100..100 level to a squared scale factor. It writes that factor on the matrix diagonal and a
 * matching offset in the translation row before calling ProcessBitmap.
 */
using System.Drawing.Imaging;

namespace VelneMex.Comun.ImageFuntions
{
    public class ContrastHandler
    {
        private readonly ImageHandler imageHandler;

        public ContrastHandler(ImageHandler imageHandler)
        {
            this.imageHandler = imageHandler;
        }
        public void SetContrast(float contrast)
        {
            imageHandler.RestorePrevious();
            if (contrast < -100)
            {
                contrast = -100;
            }
            if (contrast > 100)
            {
                contrast = 100;
            }
            // The level becomes ((100 + c) / 100) squared. So -100 gives 0, 0 gives 1, 50 gives
            // 2.25 and 100 gives 4.
            contrast = (100.0f + contrast) / 100.0f;
            contrast *= contrast;

            ColorMatrix cmPicture = new ColorMatrix(CurrentColorMatrix.Array);
            // The offset (1 - c) / 2 keeps mid-gray fixed, since 0.5 * c + (1 - c) / 2 = 0.5. For
            // c = 4 the offset is -1.5. For c = 1 it is 0, which leaves the image unchanged.
            float factor = (1.0f - contrast) / 2f;
            cmPicture.Matrix00 =
                cmPicture.Matrix11 =
                    cmPicture.Matrix22 = contrast;
            cmPicture.Matrix40 =
                cmPicture.Matrix41 =
                    cmPicture.Matrix42 = factor;

            imageHandler.ProcessBitmap(cmPicture);
        }
    }
}
