/*
 * Changes an image's brightness through ImageHandler. It calls RestorePrevious, clamps the level
 * to -255..255, and builds a ColorMatrix from CurrentColorMatrix.Array. It then sets that matrix's
 * translation row and passes it to ProcessBitmap.
 */
using System.Drawing.Imaging;

namespace VelneMex.Comun.ImageFuntions
{
    public class BrightnessHandler
    {
        private readonly ImageHandler imageHandler;

        public BrightnessHandler(ImageHandler imageHandler)
        {
            this.imageHandler = imageHandler;
        }

        public void SetBrightness(int brightness)
        {
            imageHandler.RestorePrevious();
            if (brightness < -255)
            {
                brightness = -255;
            }
            if (brightness > 255)
            {
                brightness = 255;
            }

            ColorMatrix cmPicture = new ColorMatrix(CurrentColorMatrix.Array);
            // Row 4 of a ColorMatrix is added to each channel in 0–1 units. For example, a level
            // of 51 adds 0.2 to R, G and B. Alpha (Matrix43) is not set here.
            cmPicture.Matrix40 = cmPicture.Matrix41 = cmPicture.Matrix42 = (float)brightness / 255;
            imageHandler.ProcessBitmap(cmPicture);
        }

    }
}
