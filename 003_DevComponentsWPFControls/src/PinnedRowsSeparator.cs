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
    public class PinnedRowsSeparator : Control
    {
        /// <summary>
        /// Background resource key, used to theme the control.
        /// </summary>
        public static readonly ComponentResourceKey BackgroundKey = new ComponentResourceKey(typeof(PinnedRowsSeparator), "BackgroundKey");

        /// <summary>
        /// BorderBrush resource key, used to theme the control.
        /// </summary>
        public static readonly ComponentResourceKey BorderBrushKey = new ComponentResourceKey(typeof(PinnedRowsSeparator), "BorderBrushKey");

        /// <summary>
        /// BorderThickness resource key, used to theme the control.
        /// </summary>
        public static readonly ComponentResourceKey BorderThicknessKey = new ComponentResourceKey(typeof(PinnedRowsSeparator), "BorderThicknessKey");

        private AdvRowControl _AdjacentPinnedRow;

        static PinnedRowsSeparator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PinnedRowsSeparator), new FrameworkPropertyMetadata(typeof(PinnedRowsSeparator)));
            IsTabStopProperty.OverrideMetadata(typeof(PinnedRowsSeparator), new FrameworkPropertyMetadata(false));
        }

        /// <summary>
        /// Initializes a new instance of the Pinned Rows Separator.
        /// </summary>
        public PinnedRowsSeparator()
        {
            AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(HandleThumbDragDelta));
        }
        #region Dependency Properties

        /// <summary>
        /// Identifies the Pin dependency property
        /// </summary>
        public static readonly DependencyProperty PinProperty = DependencyProperty.Register(
            "Pin", typeof(RowPin), typeof(PinnedRowsSeparator),
            new UIPropertyMetadata(RowPin.Top));

        internal static readonly DependencyProperty IsResizeEnabledProperty = DependencyProperty.Register(
            "IsResizeEnabled", typeof(bool), typeof(PinnedRowsSeparator),
            new UIPropertyMetadata(false));

        #endregion

        #region Properties

        internal AdvRowControl AdjacentPinnedRow
        {
            get { return _AdjacentPinnedRow; }
            set
            {
                if (_AdjacentPinnedRow == value)
                    return;

                _AdjacentPinnedRow = value;
                // Only AdvGridRow has LockHeight to bind to. Any other row type, or null, turns
                // resizing off.
                if (_AdjacentPinnedRow is AdvGridRow)
                {
                    // The old binding is cleared before the new row's LockHeight is bound.
                    this.ClearValue(PinnedRowsSeparator.IsResizeEnabledProperty);
                    this.Bind(PinnedRowsSeparator.IsResizeEnabledProperty, _AdjacentPinnedRow, AdvGridRow.LockHeightProperty, BindingMode.OneWay);
                }
                else
                    IsResizeEnabled = false;
            }
        }

        /// <summary>
        /// Gets or sets the side to which the rows separated by this PinnedRowsSeparator are pinned.
        /// </summary>
        public RowPin Pin
        {
            get { return (RowPin)GetValue(PinProperty); }
            set { SetCurrentValue(PinProperty, value); }
        }

        internal bool IsResizeEnabled
        {
            get { return (bool)GetValue(IsResizeEnabledProperty); }
            set { SetCurrentValue(IsResizeEnabledProperty, value); }
        }

        #endregion

        #region Internal Implementation

        private void HandleThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            // Unlike the column separator, this handler does not check IsResizeEnabled before
            // resizing.
            if (AdjacentPinnedRow == null)
                return;

            double vertChange = e.VerticalChange;
            // For bottom-pinned rows, dragging up grows the row, so the sign is flipped and
            // positive always means growth.
            if (Pin == RowPin.Bottom)
                vertChange = -vertChange;

            // Don't allow the pinned row to take all of the space available
            if (vertChange > 0 && AdjacentPinnedRow.ActualHeight > 0)
            {
                var im = AdjacentPinnedRow.ParentTable.ItemContainerManager as TabularControlItemContainerManager;
                if (im != null)
                {
                    var availableHeight = im.GetAvailableHeight();
                    // When the drag exceeds the remaining height, the step is reduced to that
                    // height, so the pinned rows cannot push past the space the item manager
                    // reports.
                    if (availableHeight - vertChange < 0)
                        vertChange = availableHeight;
                }
            }

            // The new height never drops below the row's MinHeight. For example, MinHeight 20,
            // ActualHeight 30 and a drag of -25 gives 20.
            double newSize = Math.Max(AdjacentPinnedRow.MinHeight, AdjacentPinnedRow.ActualHeight + vertChange);
            AdjacentPinnedRow.UserSetHeight(newSize);
        }

        #endregion
    }
}
