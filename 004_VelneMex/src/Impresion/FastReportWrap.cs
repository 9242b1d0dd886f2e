/*
 * Wraps a FastReport Windows Forms preview control in a WindowsFormsHost so a WPF layout can hold
 * it, exposing that single control through WrapControl.
 */
using System.Windows.Forms.Integration;

using PviewControl = FastReport.Preview.PreviewControl;

namespace VelneMex.Impresion
{
    public class FastReportWrap : WindowsFormsHost
    {
        private readonly PviewControl _wrapControl;

        public FastReportWrap()
        {
            _wrapControl = new PviewControl();

            this.Child = _wrapControl;
        }

        public PviewControl WrapControl { get { return _wrapControl; } }
    }
}
