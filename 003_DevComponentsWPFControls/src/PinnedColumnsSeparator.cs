/*
 * Separates pinned columns from the scrolling ones and lets the user resize the pinned side by
 * dragging a Thumb in its template. The adjacent pinned column sets up a one-way binding from that
 * column's AllowColumnResize to IsResizeEnabled. For left pins it also hides the column's grid
 * lines while the separator is showing. EnsureColumnGridLineVisibility and the IsVisibleChanged
 * handler keep VisibleOnHeaderOnly and those grid lines in step with the visibility option of the
 * column's parent collection. Drag deltas become pixel widths, either on the one column or shared
 * out across star-sized columns on the same pin.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Control that is used to separate pinned rows and columns from non-pinned rows and columns
    /// </summary>
    [DesignTimeVisible(false)]
    public class PinnedColumnsSeparator : Control
    {
        /// <summary>
        /// Background resource key, used to theme the control.
        /// </summary>
        public static readonly ComponentResourceKey BackgroundKey = new ComponentResourceKey(typeof(PinnedColumnsSeparator), "BackgroundKey");

        /// <summary>
        /// BorderBrush resource key, used to theme the control.
        /// </summary>
        public static readonly ComponentResourceKey BorderBrushKey = new ComponentResourceKey(typeof(PinnedColumnsSeparator), "BorderBrushKey");

        /// <summary>
        /// BorderThickness resource key, used to theme the control.
        /// </summary>
        public static readonly ComponentResourceKey BorderThicknessKey = new ComponentResourceKey(typeof(PinnedColumnsSeparator), "BorderThicknessKey");

        /// <summary>
        /// Backing field for AdjacentPinnedColumn; assign through the property so the binding and
        /// grid-line state move with it.
        /// </summary>
        private ColumnDefinition _AdjacentPinnedColumn;

        static PinnedColumnsSeparator()
        {
            // Makes the theme look up a default style keyed to this type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PinnedColumnsSeparator), new FrameworkPropertyMetadata(typeof(PinnedColumnsSeparator)));
            IsTabStopProperty.OverrideMetadata(typeof(PinnedColumnsSeparator), new FrameworkPropertyMetadata(false));
        }

        /// <summary>
        /// Initializes a new instance of the Pinned Column Separator.
        /// </summary>
        public PinnedColumnsSeparator()
        {
            // DragDelta bubbles up from any Thumb inside the template and is handled in
            // HandleThumbDragDelta.
            AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(HandleThumbDragDelta));
            // On each visibility change, grid lines are reapplied and the column's pixel width
            // change is raised again, so layout that depends on the separator is refreshed.
            IsVisibleChanged += (a, b) =>
            {
                if (AdjacentPinnedColumn == null)
                    return;
                EnsureColumnGridLineVisibility();
                AdjacentPinnedColumn.RaisePixelWidthChanged();
            };
        }

        #region Dependency properties
        /// <summary>
        /// Defaults to false and follows the adjacent column's AllowColumnResize once one is
        /// assigned.
        /// </summary>
        internal static readonly DependencyProperty IsResizeEnabledProperty = DependencyProperty.Register(
            "IsResizeEnabled", typeof(bool), typeof(PinnedColumnsSeparator),
            new UIPropertyMetadata(false));

        /// <summary>
        /// Identifies the Pin dependency property
        /// </summary>
        public static readonly DependencyProperty PinProperty = DependencyProperty.Register(
            "Pin", typeof(ColumnPin), typeof(PinnedColumnsSeparator),
            new UIPropertyMetadata(ColumnPin.Left));

        #endregion

        #region Properties
        /// <summary>
        /// Written only by EnsureColumnGridLineVisibility; true only while the separator is visible
        /// and the option calls for header-only display.
        /// </summary>
        internal bool VisibleOnHeaderOnly
        {
            get;
            private set;
        }

        internal ColumnDefinition AdjacentPinnedColumn
        {
            get
            {
                return _AdjacentPinnedColumn;
            }
            set
            {
                if (_AdjacentPinnedColumn == value)
                    return;
                if (_AdjacentPinnedColumn != null && _AdjacentPinnedColumn.ParentCollection != null)
                {
                    // Only left-pinned separators change grid lines, so only they re-evaluate the
                    // old column's values before it is dropped.
                    if (Pin == ColumnPin.Left)
                    {
                        _AdjacentPinnedColumn.InvalidateProperty(ColumnDefinition.GridLineVisibilityProperty);
                        _AdjacentPinnedColumn.InvalidateProperty(ColumnDefinition.HeaderGridLineVisibilityProperty);
                    }
                    // The old binding is cleared only when the old column still has a parent
                    // collection.
                    this.ClearValue(PinnedColumnsSeparator.IsResizeEnabledProperty);
                }
                _AdjacentPinnedColumn = value;
                if (_AdjacentPinnedColumn != null)
                {
                    this.Bind(PinnedColumnsSeparator.IsResizeEnabledProperty, _AdjacentPinnedColumn, ColumnDefinition.AllowColumnResizeProperty, BindingMode.OneWay);
                }
                else
                    IsResizeEnabled = false;
            }
        }

        internal bool IsResizeEnabled
        {
            get { return (bool)GetValue(IsResizeEnabledProperty); }
            // SetCurrentValue changes the value without replacing the one-way binding set in
            // AdjacentPinnedColumn.
            set { SetCurrentValue(IsResizeEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets the side to which the columns separated by this PinnedColumnsSeparator are pinned.
        /// </summary>
        public ColumnPin Pin
        {
            get { return (ColumnPin)GetValue(PinProperty); }
            set { SetCurrentValue(PinProperty, value); }
        }

        #endregion

        #region Internal Implementation

        internal void EnsureColumnGridLineVisibility()
        {
            if (_AdjacentPinnedColumn == null)
                return;
            // Recomputed on every call, so it must run again after visibility, grouping or the
            // option changes.
            VisibleOnHeaderOnly = IsVisible && GetIsVisibleOnHeaderOnly();

            if (Pin != ColumnPin.Left)
                return;

            // While visible, the header grid line is always collapsed; the body grid line is
            // collapsed unless the separator shows on the header only, in which case the column's
            // own value is re-evaluated.
            if (IsVisible)
            {
                _AdjacentPinnedColumn.HeaderGridLineVisibility = Visibility.Collapsed;
                if (!VisibleOnHeaderOnly)
                    _AdjacentPinnedColumn.GridLineVisibility = Visibility.Collapsed;
                else
                    _AdjacentPinnedColumn.InvalidateProperty(ColumnDefinition.GridLineVisibilityProperty);
            }
            else
            {
                _AdjacentPinnedColumn.InvalidateProperty(ColumnDefinition.GridLineVisibilityProperty);
                _AdjacentPinnedColumn.InvalidateProperty(ColumnDefinition.HeaderGridLineVisibilityProperty);
            }

        }

        private bool GetIsVisibleOnHeaderOnly()
        {
            if (!IsVisible || _AdjacentPinnedColumn == null || _AdjacentPinnedColumn.ParentCollection == null)
                return false;
            var option = _AdjacentPinnedColumn.ParentCollection.PinnedColumnSeparatorVisibilityOption;
            // For example, HeaderOnlyWhenGrouping gives true only while the parent collection is
            // grouping.
            return option == PinnedColumnSeparatorVisibilityOption.HeaderOnly ||
                   (option == PinnedColumnSeparatorVisibilityOption.HeaderOnlyWhenGrouping &&
                    _AdjacentPinnedColumn.ParentCollection.IsGrouping);
        }



        private void HandleThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            // Checks the column's own AllowColumnResize directly as well as IsResizeEnabled, so a
            // drag does nothing when resizing is off.
            if (AdjacentPinnedColumn == null || !AdjacentPinnedColumn.AllowColumnResize)
                return;

            double horizChange = e.HorizontalChange;
            if(horizChange==0)
                return;

            // A right-pinned column grows when dragged left, so the delta is flipped to mean
            // growth.
            if (Pin == ColumnPin.Right)
                horizChange = -horizChange;

            // Don't allow the pinned column to take all of the space available
            if (horizChange > 0 && AdjacentPinnedColumn.ParentCollection != null)
            {
                var cc = AdjacentPinnedColumn.ParentCollection.Parent as AdvTabularControl;
                if (cc != null && cc.ScrollViewer != null && cc.ScrollViewer.ViewportWidth - horizChange <= 0)
                {
                    // The change is clamped to the viewport width: viewport 300 with a change of
                    // 350 gives 300 - 350 ≤ 0, so the change becomes 300.
                    horizChange = cc.ScrollViewer.ViewportWidth;
                    // A viewport with no width leaves nothing to give, so the drag is ignored.
                    if (horizChange <= 0)
                        return;
                }
            }

            if (AdjacentPinnedColumn.Width.IsStar && AdjacentPinnedColumn.ParentCollection != null)
            {
                // A star-sized column shares the change with every visible, resizable star column
                // on the same pin.
                var pinColumns = AdjacentPinnedColumn.ParentCollection.PinOrderedColumns.Where(c => c.Pin == Pin && c.Width.IsStar && c.Visibility == Visibility.Visible && c.AllowColumnResize).ToArray();
                var totalStars = pinColumns.Sum(c => c.Width.Value);
                foreach (var cd in pinColumns)
                {
                    // Shares follow star weight: stars 1 and 3 with a change of 40 give 10 and 30
                    // pixels.
                    double newPixelWidth = horizChange * cd.Width.Value / totalStars;
                    // Widths are clamped at zero, so the sum of applied changes can be less than
                    // the drag when a column shrinks past zero.
                    cd.UserSetPixelWidth(Math.Max(0, cd.PixelWidth + newPixelWidth));
                }
            }
            else
            {
                // Fixed or auto widths change the one adjacent column only, never going below
                // zero.
                double newSize = Math.Max(0, AdjacentPinnedColumn.PixelWidth + horizChange);
                AdjacentPinnedColumn.UserSetPixelWidth(newSize);
            }
        }
        #endregion
    }
}
