using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Holds the application's visual style; controls that size themselves from styled parts listen to VisualStyleChanged.
    /// </summary>
    public static class VisualStyleManager
    {
        private static object _VisualStyle;

        public static readonly WeakEvent<EventArgs> VisualStyleChanged = new WeakEvent<EventArgs>();

        public static object VisualStyle
        {
            get { return _VisualStyle; }
            set
            {
                _VisualStyle = value;
                VisualStyleChanged.Raise( null, EventArgs.Empty );
            }
        }
    }
}
