/*
 * Reads a machine-readable zone from a bitmap by handing it to a new OCR instance and returning
 * whatever iMRZ it produces.
 */
using System;
using System.Threading.Tasks;

namespace VelneMex.Android
{
    public class MRZ
    {
        public static async Task<iMRZ> ProcessImage(System.Drawing.Bitmap bmp)
        {
            OCR OCR = new OCR();
            return await OCR.ProcessImage(bmp);
        }
    }
}
