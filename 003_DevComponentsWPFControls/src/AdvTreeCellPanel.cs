/*
 * Places a tree node's cells so that the first visible column's cell begins after the node's tree
 * indent plus the widths of the other elements in the same parent Grid row to its left. The result
 * is cached in _FirstCellOffset. EnsureFirstCellOffset computes it lazily during measuring, cell
 * measuring, arrange-width and start-position calls. ResetFirstCellOffset clears it and
 * invalidates measure after a column width change, a reconnect or a visual style change. When the
 * wanted offset does not fit the first column, the panel shifts itself left with a negative margin
 * and a translate transform, clips the left-hand elements, and tells the owning AdvTreeNode
 * through OffsetAdjustment.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A specialized cell panel that is used for an <see cref="AdvTreeNode"/>
    /// </summary>
    [DesignTimeVisible(false)]
    public class AdvTreeCellPanel : AdvCellPanel
    {
        #region Public Constructor

        /// <summary>
        /// Initializes a new instance of the AdvTreeCellPanel class.
        /// </summary>
        public AdvTreeCellPanel()
        {
            // A style change can change the sizes of the elements to the left of the panel, so the
            // cached offset is dropped.
            VisualStyleManager.VisualStyleChanged.AddHandler(new WeakEventHandler<EventArgs>(HandleVisualStyleChanged));
        }

        #endregion

        private double _OffsetAdjustment;
        /// <summary>
        /// Holds the clamped first cell offset minus the offset that was wanted, so it becomes
        /// negative when the first column was too narrow.
        /// </summary>
        internal double OffsetAdjustment
        {
            get { return _OffsetAdjustment; }
            set
            {
                // Equal values return early, so the node is notified only on real changes.
                if(value == _OffsetAdjustment)
                    return;

                _OffsetAdjustment = value;
                AdvTreeNode node = ParentRow as AdvTreeNode;
                if (node != null)
                    node.NotifyCellPanelOffsetAdjustmentChanged(_OffsetAdjustment);
            }
        }

        /// <summary>
        /// NaN means the offset has not been computed since the last reset.
        /// </summary>
        private double _FirstCellOffset = double.NaN;

        /// <summary>
        /// Provides the measure pass of layout for the cell panel.
        /// </summary>
        /// <param name="availableSize">Available size is the size that this object can give to its children.</param>
        /// <returns>The size that this object determines it needs during layout, based on its calculations of child object allocated sizes.</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // When row is disconnected (removed from the collection) or displayed when
            // it does not have cell definitions then empty cell panel should be returned.
            if (!ParentRow.IsConnected || ParentRow.CellDefinitions == null)
                return new Size(0, 0);
            // Computed before the base measure, so the cell and position overrides called from it
            // find a cached value.
            EnsureFirstCellOffset();
            return base.MeasureOverride(availableSize);
        }

        protected override double GetStartingPositionAdjustmentForNonPinnedCells()
        {
            double d = base.GetStartingPositionAdjustmentForNonPinnedCells();

            // Only a virtualizing panel changes the starting position.
            if (!IsVirtualizing || ParentRow.CellDefinitions == null)
                return d;

            ColumnDefinition column = ParentRow.CellDefinitions.FirstVisibleColumn;
            // A virtualized first column moves the non-pinned cells left by the offset.
            if (column != null && column.IsColumnVirtualized)
                d -= EnsureFirstCellOffset();

            return d;
        }

        protected override Size MeasureCell(AdvCellControl cell, double measureHeight, int cellIndex)
        {
            // Only the first visible column's cell is measured with the offset; every other cell
            // gets 0.
            double firstCellOffset = IsFirstVisibleColumn(cell.CellDefinition) ? EnsureFirstCellOffset() : 0;
            return MeasureCell(cell, measureHeight, firstCellOffset);
        }

        protected override double GetArrangeWidth(AdvCellControl cell, int cellIndex)
        {
            double arrangeWidth = base.GetArrangeWidth(cell, cellIndex);

            if (IsFirstVisibleColumn(cell.CellDefinition))
                arrangeWidth -= EnsureFirstCellOffset();

            // For example, an arrange width of 100 with an offset of 30 gives 70, but an offset of
            // 120 gives -20, which is clamped to 0.
            if (arrangeWidth < 0)
                arrangeWidth = 0;

            return arrangeWidth;
        }

        /// <summary>
        /// Called when column render data is invalidated.
        /// </summary>
        /// <param name="sender">ColumnRenderData raising the event.</param>
        /// <param name="e">Event arguments</param>
        protected override void HandleColumnRenderDataInvalidated(object sender, ColumnRenderDataInvalidatedEventArgs e)
        {
            if (!ParentRow.IsConnected || ParentRow.CellDefinitions == null)
                return;

            base.HandleColumnRenderDataInvalidated(sender, e);

            if (e.Reason == ColumnRenderDataInvalidatedReason.ColumnPixelWidthChanged)
            {
                // The offset is clamped to the first column's width, so a width change there, or
                // one with no column given, needs a recompute.
                if (e.Column == null || (IsFirstVisibleColumn(e.Column) && !e.Column.IsColumnVirtualized))
                    ResetFirstCellOffset();
            }
        }

        internal override void Connect(ColumnDefinitionCollection cellDefinitions)
        {
            // Reset before connecting, so the offset is recomputed against the new cell
            // definitions.
            ResetFirstCellOffset();
            base.Connect(cellDefinitions);
        }

        internal override double GetRightBoundary()
        {
            AdvTabularControlPanel tcp = ParentRow.ParentTable.ItemsHost as AdvTabularControlPanel;
            if (tcp != null)
                return tcp.AvailableWidth + tcp.Margin.Left - _FirstCellOffset;
            return base.GetRightBoundary();
        }

        private double EnsureFirstCellOffset()
        {
            if (Double.IsNaN(_FirstCellOffset))
                CalculateFirstCellOffset();
            return _FirstCellOffset;
        }

        private void ResetFirstCellOffset()
        {
            _FirstCellOffset = Double.NaN;
            // Invalidating measure makes the next layout pass recompute the offset.
            InvalidateMeasure();
        }

        private void CalculateFirstCellOffset()
        {
            Grid parentGrid = Parent as Grid;
            // An early return leaves the value NaN, so the next Ensure call tries again.
            if (parentGrid == null || ParentRow == null || !ParentRow.IsConnected || ParentRow.CellDefinitions == null)
                return;

            ColumnDefinition column = ParentRow.CellDefinitions.FirstVisibleColumn;
            if (column == null)
                return;

            bool posibleClipCell = column.IsColumnVirtualized;
            double columnWidth = column.PixelWidth;
            // A NaN column width counts as unbounded, so neither the clamp nor the clipping
            // applies.
            if (Double.IsNaN(columnWidth))
                columnWidth = Double.PositiveInfinity;

            int row = Grid.GetRow(this), column1 = Grid.GetColumn(this);
            double CellIndent = ((AdvTreeNode)ParentRow).TreeIndent;
            // One slot for each grid column to the left of this panel.
            double[] widths = new double[column1];

            foreach (FrameworkElement child in parentGrid.Children)
            {
                // Counts only visible, single-span siblings in the same row and in a column left
                // of this panel.
                if (child == this || child.Visibility == Visibility.Collapsed || Grid.GetRow(child) != row || Grid.GetRowSpan(child) > 1)
                    continue;
                int childColumn = Grid.GetColumn(child);
                if (childColumn >= column1 || Grid.GetColumnSpan(child) > 1)
                    continue;

                double width;
                System.Windows.Controls.ColumnDefinition childColumnDef = parentGrid.ColumnDefinitions[childColumn];
                // An absolute column width is used as is; otherwise the child's desired width is
                // used, measuring it with unlimited space if needed.
                if (childColumnDef.Width.IsAbsolute)
                    width = childColumnDef.Width.Value;
                else
                {
                    if (!child.IsMeasureValid)
                        child.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                    width = child.DesiredSize.Width;
                }

                if (childColumnDef.MaxWidth < width)
                    width = childColumnDef.MaxWidth;

                if (width == 0)
                    continue;

                double leftPosition = child.TranslatePoint(new Point(), ParentRow.CellsColumnsPresenter ?? ParentRow.ParentTable).X;
                double availableWidth;

                // For example, a column width of 50, a left position of 30 and right padding of 5
                // leave 15; a child 20 wide is then clipped to 15. Children of a virtualized
                // column are never clipped.
                if (posibleClipCell || (availableWidth = Math.Max(0, columnWidth - leftPosition - column.Padding.Right)) >= width)
                    child.ClearValue(UIElement.ClipProperty);
                else
                    child.Clip = new RectangleGeometry { Rect = new Rect(0, 0, availableWidth, ParentRow.ActualHeight) };

                // Each grid column keeps the largest child width, and never less than its
                // MinWidth.
                widths[childColumn] = Math.Max(widths[childColumn], Math.Max(width, childColumnDef.MinWidth));
            }

            double treeWidth = widths.Sum();
            double offset = CellIndent + treeWidth;
            double gridLineWidth = column.ParentCollection.ShowGridLines ? column.GridLineWidth : 0;
            // For example, an indent of 16 and element widths of 4 wanted 20; a column 10 wide
            // with a 1 pixel grid line gives 9, so OffsetAdjustment is -11.
            _FirstCellOffset = Math.Min(offset, (columnWidth - gridLineWidth));

            if (_FirstCellOffset < 0 || Double.IsNaN(_FirstCellOffset))
                _FirstCellOffset = 0;

            OffsetAdjustment = _FirstCellOffset - offset;

            // Continuing that example, the margin can pull back at most the 4 pixels of element
            // width, so the margin is -4.
            double marginShift = Math.Min(-OffsetAdjustment, treeWidth);
            if (marginShift > 0)
                Margin = new Thickness(-marginShift, 0, 0, 0);
            else
                ClearValue(FrameworkElement.MarginProperty);

            // The rest of the shortfall, -11 + 4 = -7, is moved with a translate transform; X is 0
            // when the margin covers it all.
            double translateX = Math.Min(0, (OffsetAdjustment + marginShift));
            var translateTransform = this.GetTransform<TranslateTransform>(translateX < 0, false);
            if (translateTransform != null)
                translateTransform.X = translateX;
        }

         private void HandleVisualStyleChanged(object sender, EventArgs e)
        {
            // A disconnected row is skipped; Connect resets the offset anyway.
            if (!ParentRow.IsConnected)
                return;

            ResetFirstCellOffset();
        }
    }
}
