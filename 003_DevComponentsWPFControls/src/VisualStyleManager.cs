using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The visual-style change event that controls sizing themselves from styled parts listen to.
    /// </summary>
    public static class VisualStyleManager
    {
        public static readonly WeakEvent<EventArgs> VisualStyleChanged = new WeakEvent<EventArgs>();
    }
}
