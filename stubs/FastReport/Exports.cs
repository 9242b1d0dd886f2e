// Stand-in for the FastReport exports (Pdf, OoXML, RichText, Json, Text): option holders only.
using System;
using System.IO;
using System.Text;

namespace FastReport.Export
{
    public abstract class ExportBase : IDisposable
    {
        public bool OpenAfterExport { get; set; }

        public void Dispose()
        {
        }
    }
}

namespace FastReport.Export.Pdf
{
    public class PDFExport : ExportBase
    {
    }
}

namespace FastReport.Export.OoXML
{
    public class Excel2007Export : ExportBase
    {
    }
}

namespace FastReport.Export.RichText
{
    public class RTFExport : ExportBase
    {
    }
}

namespace FastReport.Export.Json
{
    public class JsonExport : ExportBase
    {
    }
}

namespace FastReport.Export.Text
{
    public class TextExport : ExportBase
    {
        public Encoding Encoding { get; set; }
        public bool EmptyLines { get; set; }
    }

    public static class TextExportPrint
    {
        public static void PrintStream(string printerName, string documentName, int copies, Stream stream)
        {
        }
    }
}
