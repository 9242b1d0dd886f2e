using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    internal sealed class ColumnsPresenterDragHandler : ItemsControlDragHandler
    {
        #region Overrides


        private object _Data;

        /// <summary>
        /// Gets the column item being dragged. Returns null if the drag did not start
        /// on a column header or the column is locked.
        /// </summary>
        public override object Data
        {
            get
            {
                if (_Data == null)
                {
                    SetData();
                }
                return _Data;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a drop is possible at the given position.
        /// </summary>
        /// <param name="dropHandler">The drop handler responding to the drag.</param>
        /// <param name="mousePosition">The drop position.</param>
        /// <returns><c>true</c> if a drop is possible at the given position; otherwise <c>false</c>.</returns>
        protected internal override bool IsDisabled(DropHandler dropHandler, Point mousePosition)
        {
            if (dropHandler is ColumnsPresenterDropHandler)
                return base.IsDisabled(dropHandler, mousePosition);

            // A column may be dropped on a plain items-control target, which the method treats as
            // a group-by area, only if it allows grouping.
            ColumnDefinition _coldef = this.Data as ColumnDefinition;

            if (null != _coldef && dropHandler.GetType() == typeof(ItemsControlDropHandler))
            {
                return !_coldef.CanGroupBy;
            }
            return base.IsDisabled(dropHandler, mousePosition);
        }
        #endregion

        #region Helper Code
        private void SetData()
        {
            var itemsControl = (ItemsControl)this.DragSource;

            var p = itemsControl.ContainerFromElement(this.OriginalDragSource) as ColumnPresenter;

            // Locked columns yield no data, so their drag is never started. Clicks outside any
            // header also yield null, which is re-checked on each read.
            if (null != p && !p.ColumnDefinition.IsLocked)
            {
                // The bound item, not the presenter container, is the drag data.
                _Data = itemsControl.ItemContainerGenerator.ItemFromContainer(p);
            }
        }
        #endregion
    }
}
