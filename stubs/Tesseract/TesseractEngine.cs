// Stand-in for the Tesseract OCR engine wrapper (Tesseract.dll). There is no OCR engine here: every page
// is recognised as empty text.
using System;
using System.Drawing;

namespace Tesseract
{
    public class TesseractEngine : IDisposable
    {
        public TesseractEngine(string datapath, string language)
        {
        }

        public bool SetVariable(string name, string value)
        {
            return true;
        }

        public bool SetVariable(string name, bool value)
        {
            return true;
        }

        public Page Process(Bitmap image)
        {
            return new Page();
        }

        public void Dispose()
        {
        }
    }

    public class Page : IDisposable
    {
        public string GetText()
        {
            return string.Empty;
        }

        public void Dispose()
        {
        }
    }
}
