/*
 * Adjusts System.Drawing colors in HSL space. The extension methods read a color's hue, saturation
 * and brightness, scale the brightness by a fraction, clamp it, and rebuild the color through
 * FromHsl while keeping the alpha. FromHsl checks its inputs and returns grays directly. For other
 * colors it computes the largest, smallest and middle channel values and places them into R, G and
 * B according to the 60-degree hue sextant.
 */
using System;
using System.Drawing;
using System.Linq;

namespace VelneMex.Comun
{
    public static class ColorExtensiones
    {
        /// <summary>
        /// Brightness is scaled by (1 + percent), so 0.4 with percent 0.5 becomes 0.6. A result
        /// above 1 is capped at 1, and a result of zero or below becomes 0.1. A black input
        /// therefore lightens to brightness 0.1 instead of staying black.
        /// </summary>
        public static Color Lighten(this Color color, float percent)
        {
            // aclarar
            float brightness = color.GetBrightness();
            brightness += brightness * percent;

            if (brightness > 1)
                brightness = 1;

            else if (brightness <= 0.0f)
                brightness = 0.1f;
            return ColorHelper.FromHsl(color.A, color.GetHue(), color.GetSaturation(), brightness);
        }

        /// <summary>
        /// Brightness is scaled by (1 - percent), so 0.6 with percent 0.25 becomes 0.45. A percent
        /// above 1 would make it negative, and that is clamped to 0. A negative percent can push it
        /// past 1, and that is capped at 1.
        /// </summary>
        public static Color Darken(this Color color, float percent)
        {
            // oscurecer
            float brightness = color.GetBrightness();
            brightness -= brightness * percent;

            if (brightness > 1)
                brightness = 1;
            else if (brightness <= 0.0f)
                brightness = 0;
            return ColorHelper.FromHsl(color.A, color.GetHue(), color.GetSaturation(), brightness);
        }
    }

    /// <summary>
    /// Converts Hsl color values to RGB color values.
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>
        /// Creation of a System.Drawing.Color from alpha, hue, saturation and lighting.
        /// </summary>
        /// <param name="alpha">The alpha component of the color.</param>
        /// <param name="hue">The hue of the value, must be between 0 and 360.</param>
        /// <param name="saturation">The saturation, in percent - between 0 and 1.0.</param>
        /// <param name="lighting">The luminosity of the hsl value, in percent.</param>
        /// <returns>A System.Drawing.Color of the given hsl alpha value.</returns>
        public static Color FromHsl(int alpha, float hue, float saturation, float lighting)
        {
            // Any component out of range throws ArgumentOutOfRangeException naming that parameter.
            // Both ends of each range are accepted, including hue 360.
            if (alpha < 0 || alpha > 255)
                throw new ArgumentOutOfRangeException("alpha");
            if (hue < 0f || hue > 360f)
                throw new ArgumentOutOfRangeException("hue");
            if (saturation < 0f || saturation > 1f)
                throw new ArgumentOutOfRangeException("saturation");
            if (lighting < 0f || lighting > 1f)
                throw new ArgumentOutOfRangeException("lighting");

            // With zero saturation the color is a gray with all three channels equal. For example,
            // lighting 0.5 gives Convert.ToInt32(127.5), which rounds to the even value 128.
            if (0f == saturation)
            {
                return Color.FromArgb(alpha, Convert.ToInt32(lighting * 255), Convert.ToInt32(lighting * 255), Convert.ToInt32(lighting * 255));
            }

            float fMax, fMin;

            // fMax and fMin are the brightest and darkest channel levels, and both branches keep
            // fMax + fMin = 2 * lighting. For example, lighting 0.25 and saturation 0.5 give fMax
            // 0.375 and fMin 0.125.
            if (0.5 < lighting)
            {
                fMax = lighting - (lighting * saturation) + saturation;
                fMin = lighting + (lighting * saturation) - saturation;
            }
            else
            {
                fMax = lighting + (lighting * saturation);
                fMin = lighting - (lighting * saturation);
            }


            // The sextant runs from 0 to 5. Hue 360 gives 6, which reaches the default case and
            // renders like hue 0.
            int iSextant = (int)Math.Floor(hue / 60f);
            if (300f <= hue)
            {
                hue -= 360f;
            }
            hue /= 60f;
            // After this step the offset lies in [0,1) for even sextants and in [-1,0) for odd
            // ones. Hues of 300 and above were shifted negative so that sextant 5 lands in [-1,0).
            // For example, hue 90 is sextant 1 and 1.5 - 2 = -0.5, so fMed = fMin + 0.5 * (fMax -
            // fMin).
            hue -= 2f * (float)Math.Floor(((iSextant + 1f) % 6f) / 2f);
            float fMed;
            // In even sextants the middle channel rises from fMin toward fMax as hue grows. In odd
            // sextants it falls from fMax toward fMin.
            if (0 == iSextant % 2)
            {
                fMed = (hue * (fMax - fMin)) + fMin;
            }
            else
            {
                fMed = fMin - (hue * (fMax - fMin));
            }

            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even value.
            int iMax = Convert.ToInt32(fMax * 255);
            int iMid = Convert.ToInt32(fMed * 255);
            int iMin = Convert.ToInt32(fMin * 255);

            // Each sextant assigns the max, mid and min levels to different channels. For example,
            // sextant 1 (60 to 120 degrees) has green at max and red as the falling middle
            // channel.
            switch (iSextant)
            {
                case 1:
                    return Color.FromArgb(alpha, iMid, iMax, iMin);
                case 2:
                    return Color.FromArgb(alpha, iMin, iMax, iMid);
                case 3:
                    return Color.FromArgb(alpha, iMin, iMid, iMax);
                case 4:
                    return Color.FromArgb(alpha, iMid, iMin, iMax);
                case 5:
                    return Color.FromArgb(alpha, iMax, iMin, iMid);
                default:
                    return Color.FromArgb(alpha, iMax, iMid, iMin);
            }
        }
    }
}
