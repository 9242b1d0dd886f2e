/*
 * Holds a text together with an optional selection length and caret index, both nullable.
 */
namespace DevComponents.WPF.Controls
{
    public class CoerceTextInfo
    {
        public string Text { get; set; }

        public int? SelectionLength { get; set; }

        public int? CaretIndex { get; set; }

    }
}
