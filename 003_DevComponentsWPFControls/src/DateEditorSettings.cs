/*
 * Holds date-editor settings: a default, a minimum and a maximum date, plus a short-date display
 * format. The three dates are typed as object so they can be set from either DateTime values or
 * markup strings. Each setter accepts null, which resets it to its fallback, or a DateTime, or a
 * string. In a string, "Today" in any letter case means the current date, and any other text goes
 * through DateTime.Parse. The getters always return a boxed DateTime.
 */
using System;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class DateEditorSettings : EditorSettings
    {
        private DateTime _MinimumDate = DateTime.MinValue;
        private DateTime _MaximumDate = DateTime.MaxValue;
        /// <summary>
        /// Evaluated once when the instance is constructed, so the field keeps that day until
        /// DefaultDate is assigned again.
        /// </summary>
        private DateTime _DefaultDate = DateTime.Today;

        public object DefaultDate
        {
            get { return _DefaultDate; }
            set
            {
                // Null resets to today's date rather than throwing.
                if (value == null)
                {
                    _DefaultDate = DateTime.Today;
                }

                else if (value is DateTime)
                    _DefaultDate = (DateTime)value;
                else
                {
                    // Any value that is neither a DateTime nor a string, for example an int,
                    // throws InvalidOperationException.
                    string string_default_date = value as string;
                    if (string_default_date == null)
                        throw new InvalidOperationException(string.Format("Cannot convert {0} to DateTime", value));

                    // "TODAY" or "today" gives DateTime.Today; other text is parsed with the
                    // current culture, and text that does not parse makes DateTime.Parse throw
                    // FormatException.
                    _DefaultDate = string.Compare(string_default_date, "Today", StringComparison.OrdinalIgnoreCase) == 0 ?
                        DateTime.Today : DateTime.Parse(string_default_date);
                }
            }
        }

        public object MinimumDate
        {
            get { return _MinimumDate; }
            set
            {
                if (value == null)
                {
                    // Null restores DateTime.MinValue, which leaves no lower limit.
                    _MinimumDate = DateTime.MinValue;
                }

                else if (value is DateTime)
                    _MinimumDate = (DateTime)value;
                else
                {
                    string string_minimum_date = value as string;
                    if (string_minimum_date == null)
                        throw new InvalidOperationException(string.Format("Cannot convert {0} to DateTime", value));

                    _MinimumDate = string.Compare(string_minimum_date, "Today", StringComparison.OrdinalIgnoreCase) == 0 ?
                        DateTime.Today : DateTime.Parse(string_minimum_date);
                }


            }
        }

        public object MaximumDate
        {
            get { return _MaximumDate; }
            set
            {
                if (value == null)
                {
                    // Null restores DateTime.MaxValue, which leaves no upper limit.
                    _MaximumDate = DateTime.MaxValue;
                }
                else if (value is DateTime)
                    _MaximumDate = (DateTime)value;
                else
                {

                    string string_maximum_date = value as string;
                    if (string_maximum_date == null)
                        throw new InvalidOperationException(string.Format("Cannot convert {0} to DateTime", value));

                    _MaximumDate = string.Compare(string_maximum_date, "Today", StringComparison.OrdinalIgnoreCase) == 0 ?
                        DateTime.Today : DateTime.Parse(string_maximum_date);
                }

            }
        }

        public override string StringFormat
        {
            // With no format assigned, the standard short date pattern "d" is returned; assigning
            // null brings that fallback back.
            get { return base.StringFormat ?? "d"; }
            set { base.StringFormat = value; }
        }

        protected override ComponentResourceKey DefaultEditorStyleResourceKey
        {
            get { return EditingContentControl.DefaultDateEditorStyleKey; }
        }

    }
}
