/*
 * Lays out one row's cells side by side, keeping a cell control for each column in pin order and,
 * when the table virtualizes columns, disconnecting cells whose columns are virtualized. The
 * nested CellCollection keys realized cells by their pin-ordered column index and keeps
 * disconnected cells as panel children in a list, so they can be reused before new cells are
 * created. Connect subscribes to column render-data and scroll events and runs an update, and
 * Disconnect reverses this and virtualizes the cells. Measuring sums the cell widths; arranging
 * places right-pinned cells from the right edge, left-pinned cells from zero, then scrolls the
 * middle cells and clips them against both pinned areas.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    [DesignTimeVisible(false)]
    public class AdvCellPanel : Panel
    {
        /// <summary>
        /// Shared by every panel: when CleanUpVirtualizedCells is asked to keep padding, this many
        /// of the most recently virtualized cells stay as children for reuse, and older ones are
        /// removed.
        /// </summary>
        public static int NumberVirtualizedCellsToKeep = 8;

        /// <summary>
        /// Holds both the realized cells and the disconnected cells kept for reuse.
        /// </summary>
        private readonly CellCollection _CellCollection = new CellCollection();
        private AdvRowControl _ParentRow;
        /// <summary>
        /// Lets SchedualUpdateCells queue at most one dispatcher update at a time; cleared when the
        /// queued update runs.
        /// </summary>
        private bool _IsUpdateCellsPending;
        /// <summary>
        /// Width from the last arrange pass; the base GetRightBoundary returns it as the starting
        /// right edge for right-pinned cells.
        /// </summary>
        private double _ArrangeWidth;

        internal AdvRowControl ParentRow
        {
            // Found in the visual tree on first use and cached; the setter can replace or clear
            // the cached row.
            get { return _ParentRow ?? (_ParentRow = this.GetVisualParent<AdvRowControl>(null, true, false)); }
            set { _ParentRow = value; }
        }

        internal IEnumerable<AdvCellControl> RealizedCells
        {
            get { return _CellCollection.RealizedCells; }
        }

        protected bool IsVirtualizing
        {
            get
            {
                // Virtualization needs a parent row and table, a mode other than None, and the
                // table not suppressing cell virtualization.
                return ParentRow != null && ParentRow.ParentTable != null &&
                       ParentRow.ParentTable.VirtualizingMode != TableVirtualizingMode.None &&
                      !ParentRow.ParentTable.SuppressCellVirtualization;
            }
        }

        /// <summary>
        /// Only the first Visible column in pin order counts, so hidden or collapsed columns before
        /// it are passed over; returns false with no definitions or no visible column.
        /// </summary>
        protected bool IsFirstVisibleColumn(ColumnDefinition column)
        {
            if (ParentRow.CellDefinitions == null)
                return false;
            foreach (ColumnDefinition columnDefinition in ParentRow.CellDefinitions.PinOrderedColumns)
            {
                if (columnDefinition.Visibility == Visibility.Visible)
                    return columnDefinition == column;
            }
            return false;
        }

        /// <summary>
        /// Set by Connect and Disconnect; while false, measure and arrange return a zero size.
        /// </summary>
        internal bool IsConnected { get; private set; }

        private bool ParentAppliesHorizontalOffset
        {
            get
            {
                // When the items host arranges using the horizontal offset, ArrangeOverride leaves
                // the middle cells unshifted and MeasureOverride reserves the width of leading
                // virtualized columns.
                AdvTabularControlPanel itemHost = (this.ParentRow.ParentTable.ItemsHost as AdvTabularControlPanel);
                return itemHost != null && itemHost.ShouldArrangeUsingHorizontalOffset();
            }
        }

        /// <summary>
        /// Measures the realized cells in column order, summing widths and keeping the tallest
        /// height, then adds both pin separator widths before clamping to the available width.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (!IsConnected)
            {
                return default(Size);
            }
            if (InternalChildren.Count == 0)
                return base.MeasureOverride(availableSize);

            int i = 0;
            double height = 0;
            double desiredWidth = 0;

            // Measuring auto-sized columns registers new widths on the column definitions, so the
            // whole loop runs inside this suspension scope, which ends with the using block.
            using (ParentRow.CellDefinitions.SuspendRenderDataInvalidated(false))
            {
                foreach (AdvCellControl cell in _CellCollection.RealizedCells)
                {
                    // The running counter i is the cell's position among realized cells, not its
                    // column index, since virtualized columns have no entry here.
                    Size measureCell = MeasureCell(cell, availableSize.Height, i++);
                    desiredWidth += measureCell.Width;
                    height = Math.Max(height, measureCell.Height);
                }
            }

            var columnsPresenter = ParentRow.CellsColumnsPresenter;
            if (columnsPresenter != null)
            {
                double separatorWidth = columnsPresenter.RightPinSeparatorWidth +
                                        columnsPresenter.LeftPinSeparatorWidth;
                desiredWidth += separatorWidth;
            }

            // For example, a summed width of 500 with 400 available gives 400; an infinite
            // available width leaves the sum unclamped.
            if (!double.IsInfinity(availableSize.Width) && desiredWidth > availableSize.Width)
                desiredWidth = availableSize.Width;
            if (ParentAppliesHorizontalOffset)
                desiredWidth += GetStartingPositionAdjustmentForNonPinnedCells();

            return new Size(desiredWidth, height);
        }

        /// <summary>
        /// Runs three passes over a snapshot of the realized cells: right-pinned cells from the
        /// end, left-pinned cells from the start, then the middle cells shifted by the scroll
        /// offset and clipped against the pinned areas.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (!IsConnected)
            {
                return default(Size);
            }
            if (InternalChildren.Count == 0)
                return base.ArrangeOverride(finalSize);

            // Only X and Width change from here on; every cell gets the full final height.
            Rect finalRect = new Rect(0, 0, 0, finalSize.Height);
            _ArrangeWidth = finalSize.Width;
            double pinnedLeftmostCellRight = 0;

            // we'll keep track of the left side of the right pinned cells so we know where to clip
            double pinnedRightmostCellsLeft = double.PositiveInfinity;
            double pinnedRightmostCellsRight = 0;
            int pinnedRightCount = 0;
            int pinnedLeftCount = 0;

            // Exactly one of the items host and this panel applies the horizontal scroll offset.
            bool scrolllingAppliesHorizontalOffset = !ParentAppliesHorizontalOffset;
            double horizontalOffset = (ParentRow.ParentTable.ScrollViewer != null)
                                          ? ParentRow.ParentTable.ScrollViewer.HorizontalOffset
                                          : 0d;

            // Snapshot taken once; array positions, not column indices, are what the passes pass
            // to GetArrangeWidth.
            AdvCellControl[] realizedCells = _CellCollection.RealizedCells.ToArray();

            // Walks back from the end only while cells are right-pinned, so right-pinned cells are
            // expected at the tail of the ordered cells.
            for (int i = realizedCells.Length - 1; i >= 0; i--)
            {
                AdvCellControl cell = realizedCells[i];
                if (cell == null || cell.CellDefinition.Pin != ColumnPin.Right)
                    break;

                pinnedRightCount++;

                // Pinned cells are never clipped, so any clip left over from an earlier arrange as
                // a middle cell is cleared.
                cell.ClearValue(UIElement.ClipProperty);

                // A count of one means no right-pinned cell has been placed yet, so the starting X is
                // set only once, from the panel's right edge.
                if (pinnedRightCount == 1)
                {
                    pinnedRightmostCellsRight = GetRightBoundary();
                    finalRect.X = pinnedRightmostCellsRight;
                    if (!scrolllingAppliesHorizontalOffset)
                        finalRect.X += horizontalOffset;
                }
                finalRect.Width = GetArrangeWidth(cell, i);
                // Each cell sits left of the one before: with a boundary of 600 and widths 100
                // then 80, the cells land at 500 and 420.
                finalRect.X = finalRect.X - finalRect.Width;
                cell.Arrange(finalRect);
            }

            // X is non-zero only once right-pinned cells were placed; otherwise the right clip
            // edge stays infinite and middle cells are never clipped on the right.
            if (finalRect.X != 0)
            {
                pinnedRightmostCellsLeft = finalRect.X;
                var cpColumnsPresenter = ParentRow.CellsColumnsPresenter;
                if (cpColumnsPresenter != null)
                    pinnedRightmostCellsLeft -= cpColumnsPresenter.RightPinSeparatorWidth;

                finalRect.X = 0;
            }

            // Left-pinned cells run from X 0 and stop at the first cell that is not left-pinned.
            for (int i = 0; i < realizedCells.Length; i++)
            {
                AdvCellControl cell = realizedCells[i];
                if (cell == null || cell.CellDefinition.Pin != ColumnPin.Left)
                    break;

                pinnedLeftCount++;
                cell.ClearValue(UIElement.ClipProperty);
                finalRect.Width = GetArrangeWidth(cell, i);
                cell.Arrange(finalRect);

                finalRect.X += finalRect.Width;
            }

            // if any were pinned, then we need to advence the X just a bit to leave room
            // for the cell & separator
            if (pinnedLeftCount > 0)
            {
                var cpColumnsPresenter = ParentRow.CellsColumnsPresenter;
                if (cpColumnsPresenter != null)
                    finalRect.X += cpColumnsPresenter.LeftPinSeparatorWidth;

                // Middle cells starting left of this edge are clipped on their left side.
                pinnedLeftmostCellRight = finalRect.X;
            }

            // at this point, remaining space if any is in the middle so we will reservere
            finalRect.X += GetStartingPositionAdjustmentForNonPinnedCells();

            if (scrolllingAppliesHorizontalOffset)
                finalRect.X = finalRect.X - Math.Round(horizontalOffset);

            // Covers only the cells between the two pinned groups; null entries are skipped.
            for (int i = pinnedLeftCount; i < realizedCells.Length - pinnedRightCount; i++)
            {
                AdvCellControl cell = realizedCells[i];
                if (cell == null)
                    continue;

                finalRect.Width = GetArrangeWidth(cell, i);

                // we clip if needed against pinned areas
                double leftClip = finalRect.X < pinnedLeftmostCellRight
                                      ? pinnedLeftmostCellRight - finalRect.Left
                                      : 0d;
                // For example, a cell at X 350 of width 100 with right-pinned cells starting at
                // 420 keeps a visible width of 70; a cell wholly past that edge gets 0.
                double rWidth = (finalRect.X + finalRect.Width) > pinnedRightmostCellsLeft
                                    ? Math.Max(0, pinnedRightmostCellsLeft - finalRect.X)
                                    : finalRect.Width;

                if (leftClip > 0 || rWidth < finalRect.Width)
                {
                    cell.Clip = new RectangleGeometry(new Rect(leftClip, 0, rWidth, finalRect.Height));
                }
                else
                {
                    cell.ClearValue(UIElement.ClipProperty);
                }
                cell.Arrange(finalRect);
                finalRect.X += finalRect.Width;
            }

            // for all remaining cells, we will arrange them outside of the panel's bounds just so they are kept realized,
            // but not take any space on screen
            finalRect.Width = 0;
            foreach (var cell in _CellCollection.VirtualizedCells)
            {
                cell.Arrange(finalRect);
            }

            return finalSize;
        }

        /// <summary>
        /// Returns zero for a disconnected or collapsed cell, a collapsed column, or a virtualized
        /// column while virtualizing; otherwise the column's pixel width.
        /// </summary>
        protected virtual double GetArrangeWidth(AdvCellControl cell, int cellIndex)
        {
            if (!cell.IsConnected || cell.Visibility == Visibility.Collapsed)
            {
                return 0;
            }

            if ((IsVirtualizing && cell.CellDefinition.IsColumnVirtualized) || cell.CellDefinition.Visibility == Visibility.Collapsed)
            {
                return 0;
            }

            return cell.CellDefinition.PixelWidth;
        }

        /// <summary>
        /// Overridable hook; the base version forwards to the internal overload with a zero cell
        /// offset.
        /// </summary>
        protected virtual Size MeasureCell(AdvCellControl cell, double measureHeight, int cellIndex)
        {
            return MeasureCell(cell, measureHeight);
        }

        /// <summary>
        /// Measures one cell against its column width less cellOffset; auto-sized columns are
        /// measured unconstrained and then report the cell's width back to the column.
        /// </summary>
        internal Size MeasureCell(AdvCellControl cell, double measureHeight, double cellOffset = 0)
        {
            // A disconnected cell is still measured, at zero, so it reports no size.
            if (!cell.IsConnected)
            {
                Size noSize = new Size(0, 0);
                cell.Measure(noSize);
                return noSize;
            }

            ColumnDefinition cellDef = cell.CellDefinition;
            if (cellDef.Visibility == Visibility.Collapsed)
            {
                cell.Measure(default(Size));
                return default(Size);
            }

            double width = cellDef.PixelWidth;
            bool autoSizing = cellDef.IsAutoSizing;
            double widthLessCellOffset;
            // A NaN width means the column has no pixel width, so the cell is measured
            // unconstrained and keeps its own desired width in the result.
            if (autoSizing || double.IsNaN(width))
            {
                widthLessCellOffset = double.PositiveInfinity;
            }
            else
            {
                // For example, width 100 and offset 30 give 70; an offset larger than the width
                // gives 0.
                widthLessCellOffset = Math.Max(0, width - cellOffset);
            }

            cell.Measure(new Size(widthLessCellOffset, measureHeight));
            if (autoSizing)
            {
                // Registers the desired width plus 2 plus the offset: a desired width of 90 at
                // offset 10 registers 102, and the column's resulting pixel width is then read
                // back.
                cellDef.RegisterWidthForAutoSize(cell.DesiredSize.Width + 2 + cellOffset, true);
                width = cellDef.PixelWidth;
            }
            Size size = cell.DesiredSize;
            if (!double.IsNaN(width))
            {
                // The returned width follows the column width, not the cell's desired width.
                size.Width = Math.Max(0, width - cellOffset);
            }
            return size;
        }

        /// <summary>
        /// Sums pixel widths of the leading virtualized unpinned columns: left-pinned and collapsed
        /// columns are skipped and the sum stops at the first column that is not virtualized.
        /// </summary>
        protected virtual double GetStartingPositionAdjustmentForNonPinnedCells()
        {
            if (!IsVirtualizing || ParentRow.CellDefinitions == null)
                return 0;

            double pos = 0;
            foreach (ColumnDefinition cd in ParentRow.CellDefinitions.PinOrderedColumns)
            {
                if (cd.Pin == ColumnPin.Left || cd.Visibility == Visibility.Collapsed)
                    continue;
                if (cd.IsColumnVirtualized)
                    pos += cd.PixelWidth;
                else
                    break;
            }
            return pos;
        }

        /// <summary>
        /// Cells with validation errors, focus, selection or unsaved changes stay realized even
        /// when their column is virtualized.
        /// </summary>
        protected virtual bool ShouldVirtualize(AdvCellControl cell)
        {
            if (Validation.GetHasError(cell))
                return false;

            return IsVirtualizing && !cell.IsFocused && !cell.IsSelected && !cell.IsDirty;
        }

        protected virtual void HandleScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Vertical-only scrolling does not change cell positions, so it does not re-arrange.
            if (e.HorizontalChange != 0 || e.ViewportWidthChange != 0)
                InvalidateArrange();
        }

        protected virtual void HandleColumnRenderDataInvalidated(object sender, ColumnRenderDataInvalidatedEventArgs e)
        {
            switch (e.Reason)
            {
                case ColumnRenderDataInvalidatedReason.ColumnIsVirtualizedChanged:
                    // before we call update we will recheck the column virtualization against all changed columns
                    _CellCollection.Update(this, e.Columns ?? new List<ColumnDefinition>() {e.Column});
                    break;
                case ColumnRenderDataInvalidatedReason.CollectionChanged:
                    _CellCollection.Update(this, null);
                    break;
                case ColumnRenderDataInvalidatedReason.ColumnPixelWidthChanged:
                    // Width changes only need a new measure of this panel and the row, not a
                    // rebuild of the cells.
                    InvalidateMeasure();
                    if (ParentRow != null)
                        ParentRow.InvalidateMeasure();
                    break;
                default:
                    // Other reasons are merged into a single deferred full update.
                    SchedualUpdateCells();
                    break;
            }
        }

        /// <summary>
        /// Overridable so right-pinned cells can start from a different edge than the arranged
        /// width.
        /// </summary>
        internal virtual double GetRightBoundary()
        {
            return _ArrangeWidth;
        }

        /// <summary>
        /// Unsubscribes and disconnects the cells, which stay as children in the virtualized list
        /// for later reuse; calling it again does nothing.
        /// </summary>
        internal void Disconnect(ColumnDefinitionCollection cellDefinitions)
        {
            if (!IsConnected)
                return;
            IsConnected = false;
            if (cellDefinitions != null)
                cellDefinitions.RenderDataInvalidated -= HandleColumnRenderDataInvalidated;
            // Dereferences ParentRow.ParentTable, so both must still be set.
            if (ParentRow.ParentTable.ScrollViewer != null)
                ParentRow.ParentTable.ScrollViewer.ScrollChanged -= HandleScrollChanged;
            _CellCollection.VirtualizeAllCells();
        }

        /// <summary>
        /// Subscribes only on the first connect, but always runs an update, so repeated calls
        /// resynchronize the cells with the columns.
        /// </summary>
        internal virtual void Connect(ColumnDefinitionCollection cellDefinitions)
        {
            if (!IsConnected)
            {
                IsConnected = true;
                cellDefinitions.RenderDataInvalidated += HandleColumnRenderDataInvalidated;
                if (ParentRow.ParentTable.ScrollViewer != null)
                    ParentRow.ParentTable.ScrollViewer.ScrollChanged += HandleScrollChanged;
            }
            _CellCollection.Update(this, null);
        }

        /// <summary>
        /// Without create, only realized cells are searched; with create, the column's pin-ordered
        /// index is found and a cell is reused or made for it.
        /// </summary>
        internal AdvCellControl GetCell(ColumnDefinition cellDefinition, bool create)
        {
            if (!create)
                return _CellCollection.RealizedCells.FirstOrDefault(c => c.CellDefinition == cellDefinition);

            // this is used by the row to key navigate, so in this case
            // we want to keep or create all cells
            int index = ParentRow.CellDefinitions.PinOrderedColumns.IndexOf(cellDefinition);
            // A column missing from the pin-ordered list yields null.
            if (index < 0)
                return null;

            return _CellCollection.GetCell(this, cellDefinition, index, true);
        }

        /// <summary>
        /// The caller supplies the pin-ordered index, and a cell is made only when create is true.
        /// </summary>
        internal AdvCellControl GetCell(ColumnDefinition cellDefinition, bool create, int index)
        {
            return _CellCollection.GetCell(this, cellDefinition, index, create);
        }

        private void SchedualUpdateCells()
        {
            if (_IsUpdateCellsPending)
                return;

            _IsUpdateCellsPending = true;
            // Runs at Render priority; the flag is cleared before updating so a later change can
            // queue again.
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                _IsUpdateCellsPending = false;
                _CellCollection.Update(this, null);
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Keys realized cells by pin-ordered column index; keys can have gaps where columns are
        /// virtualized.
        /// </summary>
        private class CellCollection
        {
            // using a dictionary will allow us to add and remove on the fly without
            // shifting of the list, which in turn allows us to keep focus
            private readonly Dictionary<int, AdvCellControl> _RealizedCells =
                new Dictionary<int, AdvCellControl>();

            /// <summary>
            /// Disconnected cells that remain panel children, oldest first; created on first use
            /// and searched before a new cell is made.
            /// </summary>
            private List<AdvCellControl> _VirtualizedCells;
            /// <summary>
            /// Set while RealizedCells is being enumerated so Update returns early instead of
            /// changing the dictionary under the loop.
            /// </summary>
            private bool _SupressUpdate;

            public IEnumerable<AdvCellControl> RealizedCells
            {
                get
                {
                    // must return ordered cells or wrong focus issues accure
                    _SupressUpdate = true;
                    try
                    {
                        // Keys are copied and sorted so cells come out in column order; the flag
                        // resets when enumeration ends or the enumerator is disposed.
                        foreach (int i in _RealizedCells.Keys.OrderBy(k => k).ToArray())
                        {
                            yield return _RealizedCells[i];
                        }
                    }
                    finally
                    {
                        _SupressUpdate = false;
                    }
                }
            }

            public IEnumerable<AdvCellControl> VirtualizedCells
            {
                get { return _VirtualizedCells ?? Enumerable.Empty<AdvCellControl>(); }
            }

            /// <summary>
            /// Walks all pin-ordered columns, finding, moving, reusing or creating each column's
            /// cell, virtualizes cells the rules allow, drops cells keyed past the last column,
            /// trims the virtualized list and requests a new measure.
            /// </summary>
            public void Update(AdvCellPanel panel, IEnumerable<ColumnDefinition> virtualizedChangedColumns)
            {
                if (_SupressUpdate)
                    return;

                bool isVirtualizing = panel.IsVirtualizing;

                // With no row or no definitions, a virtualizing panel disconnects all cells and
                // keeps no spare cells; otherwise nothing changes.
                if (panel.ParentRow == null || panel.ParentRow.CellDefinitions == null)
                {
                    if (isVirtualizing)
                    {
                        VirtualizeAllCells();
                        CleanUpVirtualizedCells(panel, false);
                    }
                    return;
                }

                // leaving virtuailzed reuse vs. new object creation as is, but
                // this optimization could possibly be revisited to take into
                // account column reordering (which is probably rare)
                IList<ColumnDefinition> pinOrderedColumns = panel.ParentRow.CellDefinitions.PinOrderedColumns;

                if (virtualizedChangedColumns != null && isVirtualizing)
                {
                    // Cells of columns that just became virtualized are disconnected first, so the
                    // walk below does not find them at their keys.
                    VirtualizeCells(panel, pinOrderedColumns, virtualizedChangedColumns);
                }

                int columnIndex = -1;
                int visibleCells = 0;

                foreach (ColumnDefinition cd in pinOrderedColumns)
                {
                    bool columnCanBeVirtualized = isVirtualizing && cd.IsColumnVirtualized;

                    // New cells are made only for columns that cannot be virtualized; the last
                    // flag tells recycling that the update came from a virtualization change.
                    AdvCellControl cell = GetCell(panel, cd, ++columnIndex, !columnCanBeVirtualized,
                                                  virtualizedChangedColumns != null);
                    
                    // Null means a virtualizable column with no existing cell, so it needs no
                    // cell.
                    if (cell == null)
                        continue;

                    // A cell that ShouldVirtualize keeps, such as a focused one, stays realized
                    // and is counted as visible.
                    columnCanBeVirtualized &= panel.ShouldVirtualize(cell);
                    if (columnCanBeVirtualized)
                        VirtualizeCell(cell, columnIndex);
                    else
                        visibleCells++;
                }

                if (_RealizedCells.Count > visibleCells)
                {
                    // columnIndex now holds the last column's index, so higher keys belong to
                    // removed columns: with five columns shrunk to three, keys 3 and 4 are
                    // virtualized.
                    foreach (int i in _RealizedCells.Keys.Where(k => k > columnIndex).ToArray())
                    {
                        VirtualizeCell(_RealizedCells[i], i);
                    }
                }
                CleanUpVirtualizedCells(panel, true);
                panel.InvalidateMeasure();
            }

            /// <summary>
            /// Acts only on changed columns that are now virtualized and have a realized cell that
            /// ShouldVirtualize allows to go.
            /// </summary>
            private void VirtualizeCells(AdvCellPanel panel, IList<ColumnDefinition> pinOrderedColumns, IEnumerable<ColumnDefinition> virtualizedChangedColumns)
            {
                foreach (ColumnDefinition c in virtualizedChangedColumns)
                {
                    if (!c.IsColumnVirtualized) continue;
                    AdvCellControl cell;
                    int i = pinOrderedColumns.IndexOf(c);
                    if (_RealizedCells.TryGetValue(i, out cell))
                    {
                        if (panel.ShouldVirtualize(cell))
                        {
                            VirtualizeCell(cell, i);
                        }
                    }
                }
            }

            /// <summary>
            /// Looks up the key; if empty, takes this column's cell from another key; if the key
            /// holds another column's cell, swaps it away or virtualizes it; falls back to
            /// recycling, then creating.
            /// </summary>
            public AdvCellControl GetCell(AdvCellPanel panel, ColumnDefinition column, int columnIndex, bool create, bool wasColumnVirtualized = false)
            {
                AdvCellControl cell;
                if (!_RealizedCells.TryGetValue(columnIndex, out cell))
                    cell = FindExistingRealizedCell(column, columnIndex, null);
                else if (cell.CellDefinition != column)
                {
                    // cell at current index is no longer the correct cell.  figure out of any other cell
                    // needed to take its place, and if anything still needs the cell that was here,
                    // move it out of the way, else virtualize it
                    AdvCellControl swap = FindExistingRealizedCell(column, columnIndex, cell);
                    if (swap == null)
                        VirtualizeCell(cell, columnIndex);
                    cell = swap;
                }

                if (cell != null)
                {
                    // An existing cell is reconnected while the row is connecting.
                    if (panel.ParentRow.IsConnecting)
                        cell.Connect(panel.ParentRow, column);
                }
                else if (create)
                {
                    cell = RecycleCell(panel.ParentRow, column, columnIndex, wasColumnVirtualized)
                           ?? CreateCell(panel, column, columnIndex);
                }
                return cell;
            }

            /// <summary>
            /// Moves the column's cell to moveTo, putting swapWith in its old key or removing that
            /// key; it returns right after changing the dictionary, so the loop never resumes.
            /// </summary>
            private AdvCellControl FindExistingRealizedCell(ColumnDefinition column, int moveTo, AdvCellControl swapWith)
            {
                foreach (int index in _RealizedCells.Keys)
                {
                    AdvCellControl cell = _RealizedCells[index];
                    if (cell.CellDefinition == column)
                    {
                        _RealizedCells[moveTo] = cell;
                        if (swapWith != null)
                            _RealizedCells[index] = swapWith;
                        else
                            _RealizedCells.Remove(index);
                        return cell;
                    }
                }
                return null;
            }

            /// <summary>
            /// Keeps the last count cells in the list, the most recent, and removes older ones from
            /// the children: 11 cells with 8 kept removes positions 2, 1 and 0.
            /// </summary>
            private void CleanUpVirtualizedCells(AdvCellPanel panel, bool keepPadding)
            {
                if (_VirtualizedCells == null || _VirtualizedCells.Count == 0)
                    return;
                int count = keepPadding ? AdvCellPanel.NumberVirtualizedCellsToKeep : 0;
                int i = 0;
                for (int cellIndex = (this._VirtualizedCells.Count - 1); cellIndex >= 0; cellIndex--)
                {
                    if (i++ >= count)
                    {
                        panel.InternalChildren.Remove(this._VirtualizedCells[cellIndex]);
                        _VirtualizedCells.RemoveAt(cellIndex);
                    }
                }
            }

            /// <summary>
            /// Only connected cells are moved; disconnected ones stay under their keys.
            /// </summary>
            public void VirtualizeAllCells()
            {
                foreach (int cellIndex in _RealizedCells.Keys.ToArray())
                {
                    AdvCellControl cell = _RealizedCells[cellIndex];
                    if (cell.IsConnected)
                        VirtualizeCell(cell, cellIndex);
                }
            }

            /// <summary>
            /// The cell is disconnected and listed but stays in the panel's children.
            /// </summary>
            private void VirtualizeCell(AdvCellControl cell, int columnIndex)
            {
                if (_VirtualizedCells == null)
                    _VirtualizedCells = new List<AdvCellControl>();
                cell.Disconnect();
                _VirtualizedCells.Add(cell);
                _RealizedCells.Remove(columnIndex);
            }

            /// <summary>
            /// A fresh cell is added to the children, connected to the row and stored under its
            /// column index.
            /// </summary>
            private AdvCellControl CreateCell(AdvCellPanel panel, ColumnDefinition column, int columnIndex)
            {
                AdvCellControl cell = panel.ParentRow.CreateCell(column);
                panel.InternalChildren.Add(cell);
                cell.Connect(panel.ParentRow, column);
                _RealizedCells[columnIndex] = cell;
                return cell;
            }

            /// <summary>
            /// Reuses a cell last used for this column if one is listed; otherwise the search stops
            /// at the last entry, the newest, and that cell is reused.
            /// </summary>
            private AdvCellControl RecycleCell(AdvRowControl row, ColumnDefinition column, int columnIndex, bool wasColumnVirtualized)
            {
                if (_VirtualizedCells == null || _VirtualizedCells.Count <= 0)
                    return null;

                int i = 0;
                AdvCellControl cell = _VirtualizedCells[0];
                while (cell.CellDefinition != column && i < _VirtualizedCells.Count - 1)
                {
                    i++;
                    cell = _VirtualizedCells[i];
                }

                // clear the last measure on the cell, so it will be remeasured
                // as it comes into visibility after being virtualized
                if (wasColumnVirtualized && i == _VirtualizedCells.Count - 1)
                {
                    cell.Measure(default(Size));
                }

                // The reused cell leaves the list, takes the column's key and is connected to the
                // column.
                _VirtualizedCells.RemoveAt(i);
                _RealizedCells[columnIndex] = cell;
                cell.Connect(row, column);
                return cell;
            }
        }
    }
}
