using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Makes, keeps and virtualizes by index the item containers of a table, tree node or group item.
    /// </summary>
    public class ItemContainerManager
    {
        /// <summary>
        /// Where a row is pinned: kept in view at the top or bottom instead of scrolling.
        /// </summary>
        public enum Pinning
        {
            None,
            Top,
            Bottom
        }

        public static readonly RoutedEvent ContainerGeneratedEvent = EventManager.RegisterRoutedEvent( "ContainerGenerated", RoutingStrategy.Bubble, typeof( EventHandler<ItemContainerEventArgs> ), typeof( ItemContainerManager ) );
        public static readonly RoutedEvent ContainerRecycledEvent = EventManager.RegisterRoutedEvent( "ContainerRecycled", RoutingStrategy.Bubble, typeof( EventHandler<ItemContainerEventArgs> ), typeof( ItemContainerManager ) );
        public static readonly RoutedEvent ContainerVirtualizingEvent = EventManager.RegisterRoutedEvent( "ContainerVirtualizing", RoutingStrategy.Bubble, typeof( EventHandler<ItemContainerEventArgs> ), typeof( ItemContainerManager ) );

        private const int RecycledContainersToKeep = 4;

        private readonly ItemsControl _Host;
        private Dictionary<int, FrameworkElement> _Realized = new Dictionary<int, FrameworkElement>();
        private bool _IsUpdateLayoutScheduled;

        public ItemContainerManager( ItemsControl host )
        {
            _Host = host;
            ScrollByItem = true;
            FirstVisibleIndex = -1;
            LastVisibleIndex = -1;
            Items = new ItemsCollection( host );
            Items.GroupsChanging += ( s, e ) => OnGroupsChanging( e );
            ( (INotifyCollectionChanged)host.Items ).CollectionChanged += HandleItemsChanged;
        }

        public IItemContainerHost HostContainer
        {
            get { return (IItemContainerHost)_Host; }
        }

        public ItemsCollection Items { get; private set; }

        /// <summary>
        /// The panel holding the containers; set by the panel when it becomes the host's items panel.
        /// </summary>
        public AdvTabularControlPanel Panel { get; internal set; }

        /// <summary>
        /// True to scroll a whole item at a time; false to scroll by pixels.
        /// </summary>
        public bool ScrollByItem { get; set; }

        public virtual bool IsVirtualizing
        {
            get { return false; }
        }

        protected bool UpdatingLayout { get; set; }

        /// <summary>
        /// The number of items, or of groups when the host groups its items.
        /// </summary>
        public int ItemCount
        {
            get { return Source.Count; }
        }

        private System.Collections.IList Source
        {
            get { return _Host.IsGrouping ? (System.Collections.IList)_Host.Items.Groups : _Host.Items; }
        }

        internal int ItemCountInternal
        {
            get { return ItemCount; }
        }

        public int FirstVisibleIndex { get; private set; }

        public int LastVisibleIndex { get; private set; }

        /// <summary>
        /// The containers made for items, in item order.
        /// </summary>
        public IEnumerable<FrameworkElement> RealizedContainers
        {
            get { return _Realized.OrderBy( p => p.Key ).Select( p => p.Value ).ToArray(); }
        }

        private IItemContainerGenerator Generator
        {
            get { return _Host.ItemContainerGenerator; }
        }

        public int IndexFromItem( object item )
        {
            return Source.IndexOf( item );
        }

        public int IndexFromContainer( DependencyObject container )
        {
            foreach( var pair in _Realized )
                if( pair.Value == container )
                    return pair.Key;
            return _Host.ItemContainerGenerator.IndexFromContainer( container );
        }

        public FrameworkElement ContainerFromIndex( int index, bool create )
        {
            bool newlyCreated;
            return ContainerFromIndexInternal( index, create, out newlyCreated );
        }

        /// <summary>
        /// The container of the item, searched also among the nodes below when the host is a tree.
        /// </summary>
        public FrameworkElement ContainerFromItem( object item, bool create )
        {
            var index = IndexFromItem( item );
            if( index >= 0 )
                return ContainerFromIndex( index, create );

            foreach( var node in RealizedContainers.OfType<AdvTreeNode>() )
            {
                var container = node.ItemContainerManager.ContainerFromItem( item, create );
                if( container != null )
                    return container;
            }

            return null;
        }

        internal object ItemFromIndexInternal( int index )
        {
            return Source[ index ];
        }

        internal FrameworkElement ContainerFromIndexInternal( int index, bool create, out bool newlyCreated )
        {
            newlyCreated = false;
            FrameworkElement container;
            if( _Realized.TryGetValue( index, out container ) )
                return container;

            if( !create || Panel == null || index < 0 || index >= ItemCount )
                return null;

            bool isNewlyRealized;
            using( Generator.StartAt( Generator.GeneratorPositionFromIndex( index ), GeneratorDirection.Forward, true ) )
                container = Generator.GenerateNext( out isNewlyRealized ) as FrameworkElement;
            if( container == null )
                return null;

            var wasChild = Panel.ContainsContainer( container );
            if( isNewlyRealized )
            {
                if( !wasChild )
                    Panel.AddContainer( container );
                Generator.PrepareItemContainer( container );
            }

            _Realized[ index ] = container;
            newlyCreated = isNewlyRealized && !wasChild;
            var args = new ItemContainerEventArgs( newlyCreated ? ContainerGeneratedEvent : ContainerRecycledEvent, container, ItemFromIndexInternal( index ), _Host );
            if( newlyCreated )
                OnContainerGenerated( args );
            else if( isNewlyRealized )
                OnContainerRecycled( args );
            return container;
        }

        internal FrameworkElement GetRecycleOrCreateContainerFromIndex( int index, out bool newlyCreated )
        {
            return ContainerFromIndexInternal( index, true, out newlyCreated );
        }

        /// <summary>
        /// Uses the given container, kept from earlier, for the item at index.
        /// </summary>
        internal void SetContainerForIndex( int index, FrameworkElement container )
        {
            _Realized[ index ] = container;
            if( Panel != null && !Panel.ContainsContainer( container ) )
                Panel.AddContainer( container );
        }

        /// <summary>
        /// Sets the items in view; when virtualizing, containers outside the range are let go.
        /// </summary>
        internal void SetVisibleRange( int first, int last )
        {
            FirstVisibleIndex = first;
            LastVisibleIndex = last;
            if( IsVirtualizing )
            {
                foreach( var index in _Realized.Keys.Where( i => i < first || i > last ).ToArray() )
                {
                    var row = _Realized[ index ] as AdvRowControl;
                    if( row == null || row.Pin == Pinning.None )
                        VirtualizeContainer( index, true );
                }
            }
            if( Panel != null )
                Panel.InvalidateArrange();
        }

        protected void VirtualizeContainer( int index, bool recycle )
        {
            FrameworkElement container;
            if( !_Realized.TryGetValue( index, out container ) )
                return;

            OnContainerVirtualizing( new ItemContainerEventArgs( ContainerVirtualizingEvent, container, ItemFromIndexInternal( index ), _Host ) );
            _Realized.Remove( index );

            var position = Generator.GeneratorPositionFromIndex( index );
            if( position.Offset != 0 )
                return;
            var table = _Host as AdvTabularControl;
            if( recycle && table != null && table.VirtualizingMode == TableVirtualizingMode.Recycling )
                ( (IRecyclingItemContainerGenerator)Generator ).Recycle( position, 1 );
            else
            {
                Generator.Remove( position, 1 );
                if( Panel != null )
                    Panel.RemoveContainer( container );
            }
        }

        /// <summary>
        /// Takes recycled containers out of the panel, keeping a few when asked.
        /// </summary>
        protected void FreeVirtualizedContainers( bool keepSome )
        {
            if( Panel == null )
                return;
            var idle = Panel.Containers.Where( c => !_Realized.ContainsValue( c ) ).ToArray();
            foreach( var container in idle.Skip( keepSome ? RecycledContainersToKeep : 0 ) )
                Panel.RemoveContainer( container );
        }

        protected void ScheduleUpdateLayout( DispatcherPriority priority )
        {
            if( _IsUpdateLayoutScheduled )
                return;
            _IsUpdateLayoutScheduled = true;
            _Host.Dispatcher.BeginInvoke( priority, (Action)( () =>
            {
                _IsUpdateLayoutScheduled = false;
                if( Panel != null )
                    Panel.InvalidateMeasure();
                else
                    UpdateLayout();
            } ) );
        }

        /// <summary>
        /// Hands a layout pass to the panel: viewport and extent, first row offset and, when it moved, the new scroll offset.
        /// </summary>
        protected void OnLayoutUpdated( double viewportHeight, double extentHeight, double layoutOffset, double? adjustedVerticalOffset, LayoutUnit layoutUnit )
        {
            if( Panel != null )
                Panel.SetVerticalScrollData( viewportHeight, extentHeight, layoutOffset, adjustedVerticalOffset, layoutUnit );
        }

        /// <summary>
        /// Lays the items out; this base realizes every item.
        /// </summary>
        public virtual void UpdateLayout( double availableHeightChange = 0 )
        {
            for( int i = 0; i < ItemCount; i++ )
                ContainerFromIndex( i, true );
            SetVisibleRange( 0, ItemCount - 1 );
        }

        /// <summary>
        /// Re-indexes the kept containers after the items changed, dropping those whose item is gone.
        /// </summary>
        protected virtual void HandleItemsChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            var realized = new Dictionary<int, FrameworkElement>();
            foreach( var container in _Realized.Values )
            {
                var index = _Host.ItemContainerGenerator.IndexFromContainer( container );
                if( index >= 0 )
                    realized[ index ] = container;
                else if( Panel != null )
                    Panel.RemoveContainer( container );
            }
            _Realized = realized;
        }

        protected virtual void OnGroupsChanging( ItemsCollection.GroupsChangingEventArgs args )
        {
        }

        protected virtual void OnContainerGenerated( ItemContainerEventArgs e )
        {
            _Host.RaiseEvent( e );
        }

        protected virtual void OnContainerRecycled( ItemContainerEventArgs e )
        {
            _Host.RaiseEvent( e );
        }

        protected virtual void OnContainerVirtualizing( ItemContainerEventArgs e )
        {
            _Host.RaiseEvent( e );
        }
    }
}
