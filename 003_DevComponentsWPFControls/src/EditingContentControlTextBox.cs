/*
 * Text box for in-cell editing that lets arrow keys leave it at its edges. When there is no
 * selection and directional navigation is Continue, the preview handler flags Left at the start,
 * Right at the end, Up on the first line and Down on the last line. A KeyDown handler that also
 * receives handled events then clears Handled for flagged keys, so they keep routing to ancestors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevComponents.WPF.Controls;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    [DesignTimeVisible(false)]
    public class EditingContentControlTextBox : TextBox
    {
        private bool _SpecialHandled;

        public EditingContentControlTextBox()
        {
            // The last argument is true, so this handler runs even after the TextBox has marked
            // the key as handled.
            AddHandler(KeyDownEvent, new KeyEventHandler(HandleKeyDown), true);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Read-only boxes let the press keep routing to ancestors.
            if (IsReadOnly)
            {
                e.Handled = false;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (SelectionLength > 0 || KeyboardNavigation.GetDirectionalNavigation(this) != KeyboardNavigationMode.Continue)
            {
                return;
            }
            _SpecialHandled = false;
            switch (e.Key)
            {
                case Key.Left:
                    _SpecialHandled = (SelectionStart == 0);
                    return;
                case Key.Right:
                    _SpecialHandled = (Text == null || SelectionStart == Text.Length);
                    break;
                default:
                    return;
                case Key.Up:
                    if (LineCount == 1 || GetLineIndexFromCharacterIndex(SelectionStart) == 0)
                    {
                        _SpecialHandled = true;
                        return;
                    }
                    break;
                case Key.Down:
                    if (LineCount == 1 || GetLineIndexFromCharacterIndex(SelectionStart) == LineCount - 1)
                    {
                        _SpecialHandled = true;
                    }
                    return;
            }
        }

        protected override bool HandlesScrolling
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The flag is consumed and reset on each flagged key, so it affects only one KeyDown.
        /// </summary>
        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            if (!_SpecialHandled)
                return;
            _SpecialHandled = false;
            e.Handled = false;
        }
    }
}
