using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Items panel of tables, tree nodes and group items: stacks the realized rows, pinned rows kept in view.
    /// </summary>
    public class AdvTabularControlPanel : VirtualizingPanel, IScrollInfo
    {
        private double _LayoutOffset;
        private double _VerticalOffset;
        private double _HorizontalOffset;
        private Size _Extent;
        private Size _Viewport;
        private LayoutUnit _LayoutUnit;
        private double _LastAvailableHeight;
        private bool _HasScrollData;

        /// <summary>
        /// The width the rows were given in the last measure.
        /// </summary>
        public double AvailableWidth { get; private set; }

        internal double AvailableHeight { get; private set; }

        internal IEnumerable<FrameworkElement> Containers
        {
            get { return InternalChildren.OfType<FrameworkElement>().ToArray(); }
        }

        private ItemContainerManager Manager
        {
            get
            {
                var owner = ItemsControl.GetItemsOwner( this );
                var table = owner as AdvTabularControl;
                if( table != null )
                {
                    table.ItemsHost = this;
                    return table.ItemContainerManager;
                }
                var node = owner as AdvTreeNode;
                if( node != null )
                    return node.ItemContainerManager;
                var group = owner as AdvGroupItem;
                return group != null ? group.ItemContainerManager : null;
            }
        }

        /// <summary>
        /// True when the ScrollViewer moves this whole panel sideways, so cells must not apply the offset themselves.
        /// </summary>
        public bool ShouldArrangeUsingHorizontalOffset()
        {
            return ScrollOwner == null;
        }

        internal bool ContainsContainer( UIElement container )
        {
            return InternalChildren.Contains( container );
        }

        internal void AddContainer( UIElement container )
        {
            AddInternalChild( container );
        }

        internal void RemoveContainer( UIElement container )
        {
            var index = InternalChildren.IndexOf( container );
            if( index >= 0 )
                RemoveInternalChildRange( index, 1 );
        }

        internal void SetVerticalScrollData( double viewport, double extent, double layoutOffset, double? adjustedOffset, LayoutUnit unit )
        {
            _LayoutUnit = unit;
            _Viewport.Height = viewport;
            _Extent.Height = extent;
            _LayoutOffset = layoutOffset;
            _HasScrollData = true;
            if( adjustedOffset != null )
                _VerticalOffset = adjustedOffset.Value;
            if( ScrollOwner != null )
                ScrollOwner.InvalidateScrollInfo();
        }

        protected override Size MeasureOverride( Size availableSize )
        {
            var manager = Manager;
            if( manager == null )
                return default( Size );
            manager.Panel = this;

            AvailableWidth = double.IsInfinity( availableSize.Width ) ? ( ScrollOwner != null ? ScrollOwner.ViewportWidth : 0 ) : availableSize.Width;
            AvailableHeight = availableSize.Height;
            var heightChange = double.IsInfinity( AvailableHeight ) || _LastAvailableHeight == 0 ? 0 : AvailableHeight - _LastAvailableHeight;
            _LastAvailableHeight = double.IsInfinity( AvailableHeight ) ? 0 : AvailableHeight;

            if( ScrollOwner == null )
                _VerticalOffset = 0;
            _HasScrollData = false;
            manager.UpdateLayout( heightChange );

            var desired = new Size();
            foreach( var container in manager.RealizedContainers )
            {
                container.Measure( new Size( double.PositiveInfinity, double.PositiveInfinity ) );
                desired.Width = Math.Max( desired.Width, container.DesiredSize.Width );
                desired.Height += container.DesiredSize.Height;
            }

            if( ScrollOwner != null )
            {
                _Extent.Width = desired.Width;
                _Viewport.Width = AvailableWidth;
                if( !_HasScrollData )
                {
                    // the manager laid out every item: scroll by pixels over their total height
                    _LayoutUnit = LayoutUnit.Pixel;
                    _Extent.Height = desired.Height;
                    _Viewport.Height = AvailableHeight;
                }
                ScrollOwner.InvalidateScrollInfo();
                return new Size( Math.Min( desired.Width, AvailableWidth ), double.IsInfinity( AvailableHeight ) ? desired.Height : AvailableHeight );
            }

            return desired;
        }

        protected override Size ArrangeOverride( Size finalSize )
        {
            var manager = Manager;
            if( manager == null )
                return finalSize;

            var realized = manager.RealizedContainers.ToList();
            var rows = realized.Select( c => new { Container = c, Pin = c is AdvRowControl ? ( (AdvRowControl)c ).Pin : ItemContainerManager.Pinning.None } ).ToList();
            var width = Math.Max( finalSize.Width, _Extent.Width );
            var offsetX = ShouldArrangeUsingHorizontalOffset() ? 0 : -_HorizontalOffset;

            double top = 0;
            foreach( var row in rows.Where( r => r.Pin == ItemContainerManager.Pinning.Top ) )
            {
                row.Container.Arrange( new Rect( offsetX, top, width, row.Container.DesiredSize.Height ) );
                top += row.Container.DesiredSize.Height;
            }

            double bottom = finalSize.Height;
            foreach( var row in rows.Where( r => r.Pin == ItemContainerManager.Pinning.Bottom ).Reverse() )
            {
                bottom -= row.Container.DesiredSize.Height;
                row.Container.Arrange( new Rect( offsetX, bottom, width, row.Container.DesiredSize.Height ) );
            }

            var y = top + ( ScrollOwner == null ? 0 : _LayoutUnit == LayoutUnit.Pixel ? -_VerticalOffset : _LayoutOffset );
            foreach( var row in rows.Where( r => r.Pin == ItemContainerManager.Pinning.None ) )
            {
                var index = manager.IndexFromContainer( row.Container );
                var height = row.Container.Visibility == Visibility.Collapsed ? 0 : row.Container.DesiredSize.Height;
                if( ScrollOwner != null && _LayoutUnit == LayoutUnit.Logical && index < manager.FirstVisibleIndex )
                {
                    row.Container.Arrange( new Rect() );
                    continue;
                }
                row.Container.Arrange( new Rect( offsetX, y, width, height ) );
                y += height;
            }

            foreach( var idle in Containers.Except( realized ) )
                idle.Arrange( new Rect() );

            if( ScrollOwner != null && ( top > 0 || bottom < finalSize.Height ) )
                Clip = new RectangleGeometry( new Rect( 0, 0, finalSize.Width, finalSize.Height ) );
            return finalSize;
        }

        #region IScrollInfo

        public bool CanVerticallyScroll { get; set; }

        public bool CanHorizontallyScroll { get; set; }

        public double ExtentWidth { get { return _Extent.Width; } }

        public double ExtentHeight { get { return _Extent.Height; } }

        public double ViewportWidth { get { return _Viewport.Width; } }

        public double ViewportHeight { get { return _Viewport.Height; } }

        public double HorizontalOffset { get { return _HorizontalOffset; } }

        public double VerticalOffset { get { return _VerticalOffset; } }

        public ScrollViewer ScrollOwner { get; set; }

        private double LineHeight
        {
            get { return _LayoutUnit == LayoutUnit.Logical ? 1 : 16; }
        }

        public void LineUp() { SetVerticalOffset( VerticalOffset - LineHeight ); }
        public void LineDown() { SetVerticalOffset( VerticalOffset + LineHeight ); }
        public void LineLeft() { SetHorizontalOffset( HorizontalOffset - 16 ); }
        public void LineRight() { SetHorizontalOffset( HorizontalOffset + 16 ); }
        public void PageUp() { SetVerticalOffset( VerticalOffset - ViewportHeight ); }
        public void PageDown() { SetVerticalOffset( VerticalOffset + ViewportHeight ); }
        public void PageLeft() { SetHorizontalOffset( HorizontalOffset - ViewportWidth ); }
        public void PageRight() { SetHorizontalOffset( HorizontalOffset + ViewportWidth ); }
        public void MouseWheelUp() { SetVerticalOffset( VerticalOffset - 3 * LineHeight ); }
        public void MouseWheelDown() { SetVerticalOffset( VerticalOffset + 3 * LineHeight ); }
        public void MouseWheelLeft() { LineLeft(); }
        public void MouseWheelRight() { LineRight(); }

        public void SetHorizontalOffset( double offset )
        {
            offset = Math.Max( 0, Math.Min( offset, ExtentWidth - ViewportWidth ) );
            if( offset == _HorizontalOffset )
                return;
            _HorizontalOffset = offset;
            if( ScrollOwner != null )
                ScrollOwner.InvalidateScrollInfo();
            InvalidateArrange();
        }

        public void SetVerticalOffset( double offset )
        {
            offset = Math.Max( 0, Math.Min( offset, ExtentHeight - ViewportHeight ) );
            if( offset == _VerticalOffset )
                return;
            _VerticalOffset = offset;
            if( ScrollOwner != null )
                ScrollOwner.InvalidateScrollInfo();
            InvalidateMeasure();
        }

        public Rect MakeVisible( Visual visual, Rect rectangle )
        {
            return rectangle;
        }

        #endregion
    }
}
