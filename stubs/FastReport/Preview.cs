// Stand-in for FastReport.Preview.PreviewControl: a plain Windows Forms panel that lists the reports added to it and says that no preview can be drawn.
using System.Windows.Forms;
using FastReport.Utils;

namespace FastReport.Preview
{
    public class PreviewControl : UserControl
    {
        private readonly ListBox tabs = new ListBox { Dock = DockStyle.Fill };

        public PreviewControl()
        {
            Controls.Add(tabs);
            Controls.Add(new Label { Dock = DockStyle.Top, Text = "Vista previa no disponible: falta el motor de informes (FastReport)." });
        }

        public UIStyle UIStyle { get; set; }
        public PreviewButtons Buttons { get; set; }
        public bool StatusbarVisible { get; set; }

        public bool TabExists(string text) => tabs.Items.Contains(text);

        public void DeleteTab(string text) => tabs.Items.Remove(text);

        public void AddTab(Report report, string text) => tabs.Items.Add(text ?? string.Empty);
    }
}
