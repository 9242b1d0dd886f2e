/*
 * Lays out the row and group containers of an AdvGrid in one of two ways. The virtualized way
 * realizes only the rows that fit the viewport and measures in logical item units. The
 * non-virtualized way realizes every item, recursing into expanded groups, and measures in items
 * or pixels. UpdateLayout picks the path, works out view size, extent and any corrected offset,
 * and hands them to OnLayoutUpdated. Height and details-open values are saved per item when a
 * container is virtualized and put back when one is generated or recycled. While grouping without
 * virtualization, rows are kept in a dictionary keyed by item so that GetContainer can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    [Browsable(false), DesignTimeVisible(false)]
    public class AdvGridItemContainerManager : TabularControlItemContainerManager
    {

        /// <summary>
        /// Null unless grouping is active in non-virtualizing mode. OnGroupsChanging creates it and
        /// fills it from the panel's current rows, GetContainer reads and adds to it, and it is
        /// dropped when grouping ends.
        /// </summary>
        private Dictionary<Object, FrameworkElement> _GroupedRowsTemporaryCache;
        /// <summary>
        /// Holds per-item values that are saved on virtualizing and restored on generation or
        /// recycling, so a reused container gets back the item's own values.
        /// </summary>
        private readonly StoredContainerValues _StoredContainerValues = new StoredContainerValues();

        public AdvGridItemContainerManager(AdvGrid grid)
            : base(grid)
        {
            // Opening a row's details section or expanding a group changes the stacked heights, so
            // both handlers schedule a new layout pass.
            grid.AddHandler(AdvGridRow.IsDetailsSectionOpenChangedEvent, new RoutedEventHandler(HandleRowDetailsIsOpenedChanged));
            grid.AddHandler(AdvGroupItem.IsExpandedChangedEvent, new RoutedEventHandler(HandleGroupItemIsExpandedChanged));

            // Enables the early stop in the non-virtualizing walk, which estimates the extent and
            // finishes in a later pass instead of creating every row at once.
            BackgroundLoadNonVirtualizingRows = true;
        }

        public bool BackgroundLoadNonVirtualizingRows { get; set; }

        protected override void OnContainerVirtualizing(ItemContainerEventArgs e)
        {
            base.OnContainerVirtualizing(e);
            // Values are stored only when no handler marked the event handled.
            if (!e.Handled)
            {
                // Save these two values since they could be changed by user when not virtualizing, but they will be overriden
                // when we go into virtualized state and client code has not handled this container virtualizing event.
                _StoredContainerValues.StoreValues(e.Item, e.Container, new DependencyProperty[]
                                                                      {
                                                                          FrameworkElement.HeightProperty,
                                                                          AdvGridRow.IsDetailsSectionOpenProperty
                                                                      });
            }
        }

        protected override void OnContainerGenerated(ItemContainerEventArgs e)
        {
            // Restoring before the base call means any handling in the base class already sees the
            // item's saved height and details state.
            _StoredContainerValues.RestoreValues(e.Item, e.Container);
            base.OnContainerGenerated(e);
        }

        protected override void OnContainerRecycled(ItemContainerEventArgs e)
        {
            _StoredContainerValues.RestoreValues(e.Item, e.Container);
            base.OnContainerRecycled(e);

        }

        public override void UpdateLayout(double availableHeightChange = 0)
        {
            // Guards against re-entry while a pass is running.
            if (UpdatingLayout)
                return;

            if (ScrollViewer == null)
            {
                // Without a scroll viewer there is no viewport, so once the template is applied
                // every container is realized.
                if (((AdvGrid)HostContainer).IsTemplateApplied)
                    EnsureAllNodes();
                return;
            }

            // When content does not scroll by item, the scroll viewer works over the full content,
            // so every container must exist.
            if (!ScrollViewer.CanContentScroll)
            {
                EnsureAllNodes();
                return;
            }

            UpdatingLayout = true;

            if (IsVirtualizing)
                UpdateLayout_Virtualizing(ScrollViewer.VerticalOffset, availableHeightChange);
            else
                UpdateLayout_NonVirtualizing(ScrollViewer.VerticalOffset, availableHeightChange);

            UpdatingLayout = false;
        }

        /// <summary>
        /// Realizes the container for each index and marks the whole range visible. With no items
        /// the range passed is 0 to -1.
        /// </summary>
        private void EnsureAllNodes()
        {
            int itemsCount = ItemCount;
            for (int i = 0; i < itemsCount; i++)
            {
                ContainerFromIndex(i, true);
            }

            SetVisibleRange(0, itemsCount - 1);
        }

        protected override void HandleItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.HandleItemsChanged(sender, e);
            // Changes that arrive before the grid is initialized are ignored here.
            if (!((AdvGrid)HostContainer).IsInitialized)
                return;

            // A Reset lays out at once. Other changes are deferred to DataBind priority.
            if (e.Action == NotifyCollectionChangedAction.Reset)
                UpdateLayout(0);
            else
                ScheduleUpdateLayout(DispatcherPriority.DataBind);
        }

        protected override void OnGroupsChanging(ItemsCollection.GroupsChangingEventArgs args)
        {
            base.OnGroupsChanging(args);
            // The temporary row cache is used only by the non-virtualizing path.
            if (IsVirtualizing)
                return;

            if (args.IsGrouping)
            {
                if (_GroupedRowsTemporaryCache == null)
                {
                    _GroupedRowsTemporaryCache = new Dictionary<object, FrameworkElement>();
                    // The cache is filled only when it is first created. A second grouping change
                    // while it exists keeps the rows already stored.
                    SaveAllRowsForGrouping(Panel);
                }
            }
            else if (_GroupedRowsTemporaryCache != null)
            {
                _GroupedRowsTemporaryCache.Clear();
                _GroupedRowsTemporaryCache = null;
            }
        }

        /// <summary>
        /// Here the vertical offset is logical, meaning an item index plus a fraction of that item.
        /// </summary>
        private void UpdateLayout_Virtualizing(double verticalOffset, double availableHeightChange)
        {
            int itemCount;
            double availableHeight = GetAvailableHeight(out itemCount);
            double availableHeightRemaining = availableHeight;

            double actualOffset;
            double verticalViewSize = UpdateLayout_Virtualizing(verticalOffset, ref availableHeightRemaining, availableHeightChange, out actualOffset);

            double? adjustedVerticalOffset = null;
            // Extra space is corrected only when some height is left over and more items exist
            // than are shown, so earlier items can be brought in to fill it.
            if (availableHeightRemaining >= 0.1 && itemCount > verticalViewSize && !double.IsInfinity(availableHeightRemaining))
                AdjustForExcessRemainingHeight(availableHeight, availableHeightChange, availableHeightRemaining, itemCount, ref verticalViewSize, verticalOffset, ref adjustedVerticalOffset);

            FreeVirtualizedContainers(true);
            OnLayoutUpdated(verticalViewSize, itemCount, actualOffset, adjustedVerticalOffset, LayoutUnit.Logical);
        }

        private void UpdateLayout_NonVirtualizing(double verticalOffset, double availableHeightChange)
        {
            // The recursive walk is called with arguments in this order: the local viewSize
            // receives the walked extent, the local extent (starting at zero) serves as the
            // running alternation index, and alternationIndex holds the grid's AlternationCount.
            int alternationIndex = ((AdvGrid)HostContainer).AlternationCount;
            int extent = 0;
            double actualOffset = 0;

            bool scrollByItem = ScrollByItem;
            int itemCount;
            double availableHeight = GetAvailableHeight(out itemCount);
            double availableHeightRemaining = availableHeight;
            double viewSize = 0;
            int newlyCreatedCount = 0;

            double verticalViewSize = UpdateLayout_NonVirtualizing(this, verticalOffset, ref availableHeightRemaining, ref actualOffset, ref viewSize, ref extent, alternationIndex, scrollByItem, ref newlyCreatedCount);

            double? adjustedVerticalOffset = null;
            LayoutUnit layoutUnit;
            if (scrollByItem)
            {
                layoutUnit = LayoutUnit.Logical;
                // In logical mode the extent reported is the item count, not the number of items
                // walked.
                viewSize = itemCount;
                if (availableHeightRemaining > 0.1 && viewSize > verticalViewSize && !double.IsInfinity(availableHeightRemaining))
                    AdjustForExcessRemainingHeight(availableHeight, availableHeightChange, availableHeightRemaining, viewSize, ref verticalViewSize, verticalOffset, ref adjustedVerticalOffset);
            }
            else
            {
                layoutUnit = LayoutUnit.Pixel;
                // In pixel mode the viewport is the available height. A leftover of at least one
                // pixel means the offset is past the end, so it is pulled back. For example,
                // offset 500 with 120 left gives 380, never below 0.
                verticalViewSize = availableHeight;
                if (availableHeightRemaining >= 1)
                    adjustedVerticalOffset = Math.Max(0, verticalOffset - availableHeightRemaining);
            }
            OnLayoutUpdated(verticalViewSize, viewSize, actualOffset, adjustedVerticalOffset, layoutUnit);
        }

        /// <summary>
        /// With no height change, an offset within one item of the end is recomputed by filling
        /// from the bottom, for example extent 100, viewport 8.5, offset 92 gives 93 &gt; 91.5. An
        /// earlier offset is moved back by the items that fit the gap. When the height changed, the
        /// offset stays and the viewport grows by that many items.
        /// </summary>
        private void AdjustForExcessRemainingHeight(double availableHeight, double availableHeightChange, double availableHeightRemaining, double extent, ref double viewportHeight, double verticalOffset, ref double? adjustedVerticalOffset)
        {
            if (availableHeightChange == 0)
            {
                if (verticalOffset + 1 > extent - viewportHeight)
                {
                    adjustedVerticalOffset = DetermineOffsetToFillFromBottomUp(availableHeight, out viewportHeight);
                }
                else
                {
                    double verticalOffsetIncrease = DetermineOffsetToFillRemainingHeight(availableHeightRemaining, verticalOffset);
                    adjustedVerticalOffset = verticalOffset - verticalOffsetIncrease;
                }
            }
            else
            {
                double verticalOffsetIncrease = DetermineOffsetToFillRemainingHeight(availableHeightRemaining, verticalOffset);
                viewportHeight += verticalOffsetIncrease;
            }
        }

        /// <summary>
        /// Walks from the last item upward, counting items until the height is used up; the last
        /// one counts only the part that fits. Example: height 250, rows of 100, 20 items: after
        /// three rows 50 is over, so the viewport is 3 - 0.5 = 2.5 and the offset is 17.5. If all
        /// items fit, the viewport is the count and the offset is 0.
        /// </summary>
        private double DetermineOffsetToFillFromBottomUp(double availableHeight, out double viewportHeight)
        {
            double remainingHeight = availableHeight;
            int itemCount = ItemCountInternal;
            viewportHeight = 0;
            for (int i = itemCount - 1; i >= 0; i--)
            {
                bool newlyCreated;
                FrameworkElement container = GetContainer(this, i, out newlyCreated);

                var containerHeight = GetContainerStackingHeight(container);
                remainingHeight -= containerHeight;
                viewportHeight++;
                if (remainingHeight <= 0)
                {
                    viewportHeight += (remainingHeight / containerHeight);
                    break;
                }
            }

            return Math.Max(0, itemCount - viewportHeight);
        }

        /// <summary>
        /// Returns how many logical units to move the offset back so the remaining height is
        /// filled. It first uses the hidden part of the first visible item, then whole items above
        /// it. Example: offset 5.25, rows of 40, 100 left: 10 px of row 5, then rows 4 and 3, then
        /// 10/40 of row 2, giving 2.5, so the new offset is 2.75.
        /// </summary>
        private double DetermineOffsetToFillRemainingHeight(double remainingHeight, double logicalVerticalOffset)
        {
            double verticalOffsetIncrease = 0;
            int firstVisibleItemIndex = (int)Math.Floor(logicalVerticalOffset);
            // At the first item there is nothing above to bring in.
            if (firstVisibleItemIndex <= 0)
                return 0;

            double fractionalOffset = logicalVerticalOffset - firstVisibleItemIndex;

            if (firstVisibleItemIndex > ItemCountInternal - 1)
                firstVisibleItemIndex = ItemCountInternal - 1;

            bool newlyCreated;
            FrameworkElement container = GetContainer(this, firstVisibleItemIndex, out newlyCreated);
            if (container == null)
                return 0;

            double containerHeight = GetContainerStackingHeight(container);
            double fractionalPixelOffset = fractionalOffset * containerHeight;
            while (remainingHeight - fractionalPixelOffset > 0)
            {
                firstVisibleItemIndex--;
                if (firstVisibleItemIndex < 0)
                    break;

                verticalOffsetIncrease += fractionalOffset;
                remainingHeight -= fractionalPixelOffset;

                // A container that is not an AdvRowControl ends the walk.
                container = GetContainer(this, firstVisibleItemIndex, out newlyCreated) as AdvRowControl;
                if (container == null)
                    break;

                containerHeight = fractionalPixelOffset = GetContainerStackingHeight((FrameworkElement)container);
                fractionalOffset = 1;
            }

            verticalOffsetIncrease += remainingHeight / containerHeight;

            // A zero container height makes the division infinite, and then no adjustment is made.
            if (double.IsInfinity(verticalOffsetIncrease))
                return 0;

            return verticalOffsetIncrease;
        }

        private void HandleGroupItemIsExpandedChanged(object sender, RoutedEventArgs e)
        {
            ScheduleUpdateLayout(DispatcherPriority.Normal);
        }

        /// <summary>
        /// Stores each row under its item and descends into each group item's host panel, so rows
        /// in nested groups are stored too. A repeated item keeps the row seen last.
        /// </summary>
        private void SaveAllRowsForGrouping(Panel panel)
        {
            if (panel == null)
                return;

            foreach (var item in panel.Children)
            {
                AdvGridRow gridRow = item as AdvGridRow;
                if (gridRow != null)
                {
                    _GroupedRowsTemporaryCache[gridRow.Item] = gridRow;
                }
                else
                {
                    AdvGroupItem groupItem = item as AdvGroupItem;
                    if (groupItem != null)
                        SaveAllRowsForGrouping(groupItem.ItemsHost);
                }
            }
        }

        private void HandleRowDetailsIsOpenedChanged(object sender, RoutedEventArgs e)
        {
            ScheduleUpdateLayout(DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Realizes containers in item order and skips collapsed ones. The walk goes past the
        /// filled viewport so that the full extent is known. Pinned rows are counted as created but
        /// add no extent or height. Alternation runs through visible rows and group items in a
        /// cycle, and expanded groups are walked recursively with the shared state. Each manager
        /// marks indices 0 to the last walked as visible.
        /// </summary>
        private double UpdateLayout_NonVirtualizing(ItemContainerManager manager, double verticalOffset, ref double availableHeight, ref double layoutVerticalOffset, ref double extent, ref int alternationIndex, int alternationCount, bool scrollByItem, ref int newlyCreatedCount)
        {
            double viewSize = 0;
            int virtualizedImmediateCount = -1;
            while (virtualizedImmediateCount < manager.ItemCountInternal - 1)
            {
                virtualizedImmediateCount++;
                bool newlyCreated;
                FrameworkElement container = GetContainer(manager, virtualizedImmediateCount, out newlyCreated);
                if (container.Visibility == Visibility.Collapsed)
                    continue;

                double containerHeight = GetContainerStackingHeight(container);
                AdvGroupItem groupItem = null;

                AdvGridRow gridRow = container as AdvGridRow;
                if (gridRow != null)
                {
                    if (newlyCreated)
                        newlyCreatedCount++;

                    if (gridRow.Pin != Pinning.None)
                        continue;

                    if (alternationCount > 0 && gridRow.Visibility == Visibility.Visible)
                    {
                        gridRow.AlternationIndex = alternationIndex++;
                        if (alternationIndex >= alternationCount)
                            alternationIndex = 0;
                    }
                }
                else if ((groupItem = container as AdvGroupItem) != null && alternationCount > 0)
                {
                    groupItem.AlternationIndex = alternationIndex++;
                    if (alternationIndex >= alternationCount)
                        alternationIndex = 0;
                }
               
                if (scrollByItem)
                {
                    extent++;
                    if (extent <= verticalOffset)
                        layoutVerticalOffset -= containerHeight;
                    else if (availableHeight > 0)
                    {
                        double fraction = Math.Min(1, extent - verticalOffset);
                        availableHeight -= fraction * containerHeight;
                        layoutVerticalOffset -= containerHeight * (1 - fraction);
                        viewSize += fraction;

                        // When an item overflows the viewport, only its visible share counts.
                        // Example: height 40 with 30 left gives a fraction of 1 - 10/40, which is
                        // 0.75.
                        if (availableHeight < 0)
                            viewSize -= fraction * -availableHeight / containerHeight;
                    }
                }
                else
                {
                    // In pixel mode the extent is the running height. An item ending before the
                    // offset shifts the layout by its full height, and the item spanning the
                    // offset shifts it by its hidden part.
                    extent += containerHeight;
                    if (extent < verticalOffset)
                        layoutVerticalOffset -= containerHeight;
                    else if (availableHeight > 0)
                    {
                        double fractionHeight = Math.Min(containerHeight, extent - verticalOffset);
                        layoutVerticalOffset -= (containerHeight - fractionHeight);
                        availableHeight -= fractionHeight;
                    }
                }

                // This early stop applies only once the viewport is full, more than 30 rows were
                // created in this pass and at least three items are left. Example: 4000 px after
                // 50 of 200 items gives an extent of 16001.
                if (availableHeight < 0 && BackgroundLoadNonVirtualizingRows && newlyCreatedCount > 30 && virtualizedImmediateCount < manager.ItemCountInternal - 3)
                {
                    // Calculate extent based on the ratio of rows know to rows in whole result set.
                    // For 1 unit of extent, we know virtualizedImmediateCount units
                    extent = extent * ItemCount / (virtualizedImmediateCount + 1) + 1;
                    ScheduleUpdateLayout(DispatcherPriority.Render);
                    break;
                }

                if (groupItem != null && groupItem.HasItems && groupItem.IsExpanded)
                {
                    // A group without its own AlternationCount continues the shared alternation
                    // cycle. A group with one restarts at 0 using its own count.
                    if (DependencyExtensions.IsUnsetValue(AdvGroupItem.AlternationCountProperty, groupItem, true))
                        viewSize += UpdateLayout_NonVirtualizing(groupItem.ItemContainerManager, verticalOffset, ref availableHeight, ref layoutVerticalOffset, ref extent, ref alternationIndex, alternationCount, scrollByItem, ref newlyCreatedCount);
                    else
                    {
                        int groupAlternationIndex = 0;
                        viewSize += UpdateLayout_NonVirtualizing(groupItem.ItemContainerManager, verticalOffset, ref availableHeight, ref layoutVerticalOffset, ref extent, ref groupAlternationIndex, groupItem.AlternationCount, scrollByItem, ref newlyCreatedCount);
                    }
                }
            }

            manager.SetVisibleRange(0, virtualizedImmediateCount);
            return viewSize;
        }

        /// <summary>
        /// Start with floor(offset) plus the realized pinned rows at or above the offset, since
        /// pinned rows take no place in the scrolled stack. viewSize starts at minus the fraction
        /// hidden, so the first row counts only its visible part.
        /// </summary>
        private double UpdateLayout_Virtualizing(double logicalVerticalOffset, ref double availableHeight, double availableHeightChange, out double layoutVerticalOffset)
        {
            int firstNewlyRealizedIndex = (int)Math.Floor(logicalVerticalOffset);
            layoutVerticalOffset = 0;

            double viewSize = firstNewlyRealizedIndex - logicalVerticalOffset;
            var pinnedRows = 0;
            foreach (var row in RealizedContainers.OfType<AdvRowControl>().Where(r => r.Pin != Pinning.None))
            {
                if (IndexFromItem(row.Item) <= logicalVerticalOffset)
                {
                    pinnedRows++;
                }
            }
            firstNewlyRealizedIndex += pinnedRows;
            int lastNewlyRealizedIndex = firstNewlyRealizedIndex - 1;
            // On a plain scroll, containers leaving the range are virtualized. Scrolling up
            // releases them from the old bottom, and scrolling down releases them from the old top
            // up to the new first index.
            if (availableHeightChange == 0)
            {
                if (firstNewlyRealizedIndex < FirstVisibleIndex)
                {
                    for (int j = LastVisibleIndex; j >= (LastVisibleIndex - (FirstVisibleIndex - firstNewlyRealizedIndex - 1)) && j >= FirstVisibleIndex; j--)
                    {
                        VirtualizeContainer(j, true);
                    }
                }
                else if (firstNewlyRealizedIndex > FirstVisibleIndex)
                {
                    for (int j = FirstVisibleIndex; j < firstNewlyRealizedIndex && j <= LastVisibleIndex; j++)
                    {
                        VirtualizeContainer(j, true);
                    }
                }
            }

            int alternationCount = ((AdvGrid)HostContainer).AlternationCount;
            // Deriving the alternation from the item index keeps the same colouring whatever the
            // scroll position.
            int rowAlternationIndex = alternationCount > 1 ? firstNewlyRealizedIndex % alternationCount : 0;

            int itemCount = ItemCountInternal;
            while (availableHeight > 0 && lastNewlyRealizedIndex < itemCount - 1)
            {
                lastNewlyRealizedIndex++;
                bool newlyCreated;
                FrameworkElement container = GetContainer(this, lastNewlyRealizedIndex, out newlyCreated);
                var stackingHeight = GetContainerStackingHeight(container);
                AdvGridRow gridRow = container as AdvGridRow;
                // Only unpinned rows use up height or add to the view size.
                if (gridRow != null && gridRow.Pin == Pinning.None)
                {
                    if (alternationCount > 1 && container.Visibility == Visibility.Visible)
                    {
                        gridRow.AlternationIndex = rowAlternationIndex++;
                        if (rowAlternationIndex >= alternationCount)
                            rowAlternationIndex = 0;
                    }

                    viewSize++;
                    if (lastNewlyRealizedIndex == firstNewlyRealizedIndex)
                    {
                        // The first row is shifted up by its hidden part. Example: offset 3.25, no
                        // pins, height 40 gives -10, so 30 px of the height are used and viewSize
                        // becomes 0.75.
                        layoutVerticalOffset = (stackingHeight) * (firstNewlyRealizedIndex - pinnedRows - logicalVerticalOffset);
                        availableHeight -= (stackingHeight + layoutVerticalOffset);
                    }
                    else
                        availableHeight -= stackingHeight;

                    if (availableHeight < 0)
                        viewSize += availableHeight / stackingHeight;
                }
            }

            // The end is passed as -1 when nothing was realized.
            SetVisibleRange(firstNewlyRealizedIndex, lastNewlyRealizedIndex >= firstNewlyRealizedIndex ? lastNewlyRealizedIndex : -1);

            return viewSize;
        }

        private FrameworkElement GetContainer(ItemContainerManager manager, int itemIndex, out bool newlyCreated)
        {
            FrameworkElement container;
            // Inside a group that has no subgroups, the cached row for the item is reused and
            // assigned to the index. A row created there is added to the cache. The root manager
            // counts as having subgroups, so it never uses the cache.
            if (HostContainer.Items.IsGrouping && !HasSubGroups(manager) && _GroupedRowsTemporaryCache != null)
            {
                var item = manager.ItemFromIndexInternal(itemIndex);
                if (_GroupedRowsTemporaryCache.ContainsKey(item))
                {
                    newlyCreated = false;
                    container = _GroupedRowsTemporaryCache[item];
                    manager.SetContainerForIndex(itemIndex, container);
                }
                else
                {
                    container = manager.ContainerFromIndexInternal(itemIndex, true, out newlyCreated);
                    _GroupedRowsTemporaryCache[item] = container;
                }
            }
            else
            {
                container = manager.IsVirtualizing
                                ? manager.GetRecycleOrCreateContainerFromIndex(itemIndex, out newlyCreated)
                                : manager.ContainerFromIndexInternal(itemIndex, true, out newlyCreated);
            }

            return container;
        }

        private double GetContainerStackingHeight(FrameworkElement container)
        {
            // Table rows report their stacking height. Other containers, such as group items, are
            // measured with unlimited size and their desired height is used.
            ITableRow rowControl = container as ITableRow;
            if (rowControl != null)
                return rowControl.StackingHeight;

            container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return container.DesiredSize.Height;
        }

        private bool HasSubGroups(ItemContainerManager manager)
        {
            // The grid's own manager is treated as having subgroups.
            if (manager == this)
                return true;

            AdvGroupItem groupItem = manager.HostContainer as AdvGroupItem;
            return groupItem != null && groupItem.HasSubGroups;
        }
    }
}
