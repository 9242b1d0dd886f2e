/*
 * WPF user control that shows FastReport previews inside its fpViewer panel. On load it creates a
 * styled preview host and stores it in _host. VisualizaReporte prepares a report and adds it as a
 * tab named after the report's file name. With Rapido it reuses _host; otherwise it creates a new
 * host. Refresh and the Rapido path need _host, which is set only by Loaded or by a call that is
 * not Rapido.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Impresion
{
    /// <summary>
    /// Interaction logic for BaseFastReport.xaml
    /// </summary>
    public partial class BaseFastReport : UserControl
    {
        private FastReportWrap _host;

        public BaseFastReport()
        {
            InitializeComponent();
            Loaded += BaseFastReport_Loaded;
        }

        private void BaseFastReport_Loaded(object sender, RoutedEventArgs e)
        {
            this.GetFastReportWrap();
        }

        /// <summary>
        /// Each call adds one more host to fpViewer and replaces _host, so earlier hosts stay in
        /// the panel.
        /// </summary>
        private FastReportWrap GetFastReportWrap()
        {
            var vfastReportWrap = new FastReportWrap();

            fpViewer.Children.Add(vfastReportWrap);

            vfastReportWrap.WrapControl.UIStyle = FastReport.Utils.UIStyle.Office2010Black;
            vfastReportWrap.WrapControl.Buttons = FastReport.PreviewButtons.Zoom | FastReport.PreviewButtons.PageSetup | FastReport.PreviewButtons.Watermark | FastReport.PreviewButtons.Navigator;
            vfastReportWrap.WrapControl.Visible = true;
            vfastReportWrap.WrapControl.StatusbarVisible = true;

            _host = vfastReportWrap;

            return vfastReportWrap;
        }

        public void Refresh()
        {
            _host.WrapControl.Refresh();
        }

        public bool VisualizaReporte(FastReport.Report report, bool Rapido = false)
        {
            FastReportWrap vfastReportWrap;

            if (Rapido)
            {
                vfastReportWrap = _host;
                
                // Removing an existing tab first keeps a single tab per file name on the reused
                // host.
                if (vfastReportWrap.WrapControl.TabExists(report.FileName))
                {
                    vfastReportWrap.WrapControl.DeleteTab(report.FileName);
                }
            }
            else
            {
                vfastReportWrap = GetFastReportWrap();
            }

            // The tab is added even when Prepare returns false; that result is only passed back to
            // the caller.
            bool ok = report.Prepare();

            vfastReportWrap.WrapControl.AddTab(report, report.FileName);

            return ok;
        }
    }
}
