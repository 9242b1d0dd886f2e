/*
 * Picks a time display format from Is24Hour and ShowSeconds unless StringFormat was assigned
 * explicitly. Turning on ShowSeconds also upgrades an assigned short-time format to the long one.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class TimeOfDayEditorSettings : EditorSettings
    {
        private bool _ShowSeconds;
        public bool ShowSeconds
        {
            get { return _ShowSeconds; }
            set
            {
                _ShowSeconds = value;
                // Only an explicit "t" (short time) becomes "T" (long time); turning seconds off
                // again does not undo the change.
                if (value && StringFormat == "t")
                    StringFormat = "T";
            }
        }

        protected override ComponentResourceKey DefaultEditorStyleResourceKey
        {
            get { return EditingContentControl.DefaultTimeOfDayEditorStyleKey; }
        }

        public bool Is24Hour { get; set; }

        public override string StringFormat
        {
            get
            {
                string foundation = base.StringFormat;
                if (foundation != null)
                    return foundation;
                // Example: with Is24Hour and ShowSeconds the format is "HH:mm:ss", such as
                // 14:05:09; with neither it is "h:mm tt", such as 2:05 PM.
                if (Is24Hour)
                    foundation = ShowSeconds ? "HH:mm:ss" : "HH:mm";
                else
                    foundation = ShowSeconds ? "h:mm:ss tt" : "h:mm tt";

                return foundation;
            }
            set
            {
                base.StringFormat = value;
            }
        }
    }
}
