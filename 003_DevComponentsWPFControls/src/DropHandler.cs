using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Takes dragged data on a DropTarget: set with DragDrop.DropHandler on the target element.
    /// </summary>
    public abstract class DropHandler
    {
        public FrameworkElement DropTarget { get; internal set; }

        public DragHandler ActiveDragHandler { get; internal set; }

        public object Data
        {
            get { return ActiveDragHandler != null ? ActiveDragHandler.Data : null; }
        }

        protected IDragDropAdorner DropAdorner { get; private set; }

        protected internal abstract bool CanDrop( Point mousePosition );

        protected abstract void DoDrop( Point mousePosition );

        /// <summary>
        /// Scrolls the target when the mouse is near its edge; true when it scrolled.
        /// </summary>
        protected virtual bool DoScroll( Point mousePosition )
        {
            return false;
        }

        protected virtual IDragDropAdorner CreateAdorner()
        {
            return null;
        }

        protected virtual void UpdateAdorner( Point mousePosition )
        {
            DropAdorner.SetPosition( mousePosition );
        }

        protected internal void RemoveAdorner()
        {
            if( DropAdorner != null )
                DropAdorner.Detach();
            DropAdorner = null;
        }

        protected virtual void OnDragComplete()
        {
        }

        internal void Over( Point mousePosition )
        {
            DoScroll( mousePosition );
            if( !CanDrop( mousePosition ) )
            {
                RemoveAdorner();
                return;
            }

            if( DropAdorner == null )
                DropAdorner = CreateAdorner();
            if( DropAdorner != null )
                UpdateAdorner( mousePosition );
        }

        internal bool Drop( Point mousePosition )
        {
            if( !CanDrop( mousePosition ) )
                return false;
            DoDrop( mousePosition );
            return true;
        }

        internal void Complete()
        {
            RemoveAdorner();
            OnDragComplete();
            ActiveDragHandler = null;
        }
    }
}
