using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// What is dragged from a DragSource: set with DragDrop.DragHandler on the source element.
    /// </summary>
    public abstract class DragHandler
    {
        public UIElement DragSource { get; internal set; }

        /// <summary>
        /// The element the drag started on, inside DragSource.
        /// </summary>
        public DependencyObject OriginalDragSource { get; internal set; }

        /// <summary>
        /// The dragged data; null cancels the drag.
        /// </summary>
        public abstract object Data { get; }

        /// <summary>
        /// Removes the data from the source after it was dropped on another element.
        /// </summary>
        protected internal virtual void RemoveDataFromSource()
        {
        }

        protected internal virtual bool IsDisabled( DropHandler dropHandler, Point mousePosition )
        {
            return false;
        }

        protected virtual void OnDragComplete()
        {
        }

        internal void Complete()
        {
            OnDragComplete();
        }
    }
}
