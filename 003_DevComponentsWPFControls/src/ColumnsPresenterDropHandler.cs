using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    internal class ColumnsPresenterDropHandler : ItemsControlDropHandler
    {
        #region Overrides

        private ColumnsPresenter ColumnsPresenter
        {
            get { return (ColumnsPresenter)this.DropTarget; }
        }

        /// <summary>
        /// Calculates whether the data can be dropped on the DropTarget
        /// using the current mouse position that is being hovered over
        /// the DropTarget.
        /// </summary>
        /// <param name="mousePosition">The mouse position.</param>
        protected internal override bool CanDrop(Point mousePosition)
        {
            ColumnDefinition coldef = this.Data as ColumnDefinition;

            if (null == coldef)
                return false;

            // Only columns of this presenter can be reordered here, so columns from another grid
            // are refused.
            if (!ColumnsPresenter.ColumnDefinitions.Contains(coldef))
                return false;

            Point p;
            UIElement header;
            Dock dock;

            var idx = this.GetInsertionIndex(mousePosition, out p, out header, out dock);

            // Moving left past a locked column is refused, so a column can never be placed in
            // front of locked columns.
            if (idx < coldef.ColumnIndex)
            {
                var headerPresenter = header as ColumnPresenter;
                if (null != headerPresenter && headerPresenter.ColumnDefinition.IsLocked)
                    return false;
            }

            // The drop must be within the header band vertically.
            return (mousePosition.Y < ColumnsPresenter.HeaderHeight && mousePosition.Y > 0);
        }

        /// <summary>
        /// Executes the drag operation for the DropHandler.
        /// </summary>
        /// <param name="mousePosition">The mouse position.</param>
        protected override void DoDrop(Point mousePosition)
        {
            // Columns cannot be moved between presenters, so a foreign drop does nothing.
            if (DropTarget != ActiveDragHandler.DragSource)
            {
                return;
            }

            int index = GetInsertionIndex(mousePosition);

            ((ColumnDefinition)(ActiveDragHandler.Data)).ColumnIndex = index;
        }

        /// <summary>
        /// Sets up the drag adorner.
        /// </summary>
        /// <returns>An <see cref="InsertionAdorner"/> adorner.</returns>
        protected override IDragDropAdorner CreateAdorner()
        {
            // Don't show the drag-drop adorner when dragging between windows
            if (DropTarget != ActiveDragHandler.DragSource)
            {
                return null;
            }

            var adorner = base.CreateAdorner();

            // The marker spans the full header height.
            adorner.Height = ColumnsPresenter.HeaderHeight;

            return adorner;
        }

        /// <summary>
        /// Called when the mouse position moves within the DropTarget.
        /// This method is responsible for updating the
        /// <see cref="IDragDropAdorner.Position"/> property.
        /// </summary>
        /// <param name="mousePosition">The new mouse position.</param>
        protected override void UpdateAdorner(Point mousePosition)
        {
            UIElement header;
            Point p;
            Dock dock;

            var insertionIndex = GetInsertionIndex(mousePosition, out p, out header, out dock);

            var headerPresenter = (ColumnPresenter)header;

            // No marker is moved over a locked header, and this leaves the adorner where it last
            // was rather than removing it.
            if (headerPresenter.ColumnDefinition.IsLocked)
                return;

            if (p.X >= 0 && p.X <= (ColumnsPresenter.ActualWidth) && insertionIndex >= 0 && !headerPresenter.ColumnDefinition.IsLocked)
            {

                DropAdorner.SetPosition(p);
            }
            else
            {
                RemoveAdorner();
            }
        }

        /// <summary>
        /// Handles the auto scrolling.
        /// </summary>
        /// <param name="mousePosition">The mouse position.</param>
        /// <returns><c>true</c> if scrolling; otherwise <c>false</c>.</returns>
        /// <remarks>
        /// <para>Header scrolling will occur if the mouse position is near the left or right bound for the 
        /// window.. When the mouse position is on the left edge of the window, ten pixels of scrolling is 
        /// performed via the <see cref="ScrollViewer.ScrollToHorizontalOffset"/> method.  Ten pixels of scrolling is
        /// also performed when the mouse position is near the right side of the window.</para>
        /// </remarks>
        protected override bool DoScroll(Point mousePosition)
        {
            ScrollViewer scrollViewer = this.ColumnsPresenter.ColumnsOwner.ScrollViewer;
            if (scrollViewer == null)
            {
                return false;
            }

            bool scrolled = false;

            // A 25 px band at each edge triggers scrolling by 10 px per call.
            if (mousePosition.X > (DropTarget.RenderSize.Width - 25))
            {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + 10);
                scrolled = true;
            }
            else if (mousePosition.X < 25)
            {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - 10);
                scrolled = true;
            }


            if (scrolled)
            {
                // Waits for a render pass so the next hit test sees the scrolled layout.
                DispatcherHelper.WaitForPriority(DispatcherPriority.Render);
            }

            return scrolled;
        }
        #endregion
    }
}
