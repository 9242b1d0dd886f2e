// Stand-in for FastReport's Report: keeps the template's file name and report info and the data the program registers; with no engine, Prepare succeeds, Show/Design/Print do nothing, an export to a file creates the file and a JsonExport writes an empty report.
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Export;

namespace FastReport
{
    public class Report
    {
        private readonly Dictionary<string, object> data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string FileName { get; set; }
        public ReportInfo ReportInfo { get; } = new ReportInfo();
        public PrintSettings PrintSettings { get; } = new PrintSettings();
        public List<ReportPage> Pages { get; } = new List<ReportPage>();

        public void Load(string fileName)
        {
            FileName = fileName;
            var root = XDocument.Load(fileName).Root;
            ReportInfo.Description = (string)root.Attribute("ReportInfo.Description") ?? string.Empty;
            ReportInfo.Version = (string)root.Attribute("ReportInfo.Version") ?? string.Empty;
        }

        public void RegisterData(System.Data.DataTable table, string name) => data[name] = table;

        public void RegisterData(System.Data.DataView view, string name) => data[name] = view;

        public DataSourceBase GetDataSource(string name) => data.ContainsKey(name) ? new DataSourceBase(() => data.Remove(name)) : null;

        public bool Prepare() => true;

        public void ShowPrepared()
        {
        }

        public void Show(bool modal)
        {
        }

        public void Design(bool modal)
        {
        }

        public void Print()
        {
        }

        public void Export(ExportBase export, string fileName)
        {
            using (var stream = File.Create(fileName))
            {
                Export(export, stream);
            }
        }

        public void Export(ExportBase export, Stream stream)
        {
            if (export is FastReport.Export.Json.JsonExport)
            {
                var json = System.Text.Encoding.Unicode.GetBytes("{\"report\":[]}");
                stream.Write(json, 0, json.Length);
            }
        }
    }

    public class ReportInfo
    {
        public string Description { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }

    public class PrintSettings
    {
        public string Printer { get; set; } = string.Empty;
        public bool ShowDialog { get; set; } = true;
        public short Copies { get; set; } = 1;
        public Duplex Duplex { get; set; } = Duplex.Default;
    }

    public class ReportPage
    {
        public Duplex Duplex { get; set; } = Duplex.Default;
    }

    [Flags]
    public enum PreviewButtons
    {
        Zoom = 1,
        PageSetup = 2,
        Watermark = 4,
        Navigator = 8
    }
}

namespace FastReport.Data
{
    public class DataSourceBase
    {
        private readonly Action delete;

        internal DataSourceBase(Action delete)
        {
            this.delete = delete;
        }

        public void Delete() => delete();
    }
}

namespace FastReport.Utils
{
    public static class Config
    {
        public static string FontListFolder { get; set; }
    }

    public enum UIStyle
    {
        Office2010Black
    }
}
