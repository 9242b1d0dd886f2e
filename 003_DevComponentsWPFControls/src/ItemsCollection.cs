using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The items of a table, tree node or group item; changes go to the bound source list, else to Items.
    /// </summary>
    public class ItemsCollection
    {
        private readonly ItemsControl _Owner;

        public ItemsCollection( ItemsControl owner )
        {
            _Owner = owner;
            ( (INotifyCollectionChanged)owner.Items.GroupDescriptions ).CollectionChanged += ( s, e ) =>
            {
                var handler = GroupsChanging;
                if( handler != null )
                    handler( this, new GroupsChangingEventArgs( _Owner.Items.GroupDescriptions.Count > 0 ) );
            };
        }

        /// <summary>
        /// Raised when grouping is turned on, changed or turned off, before the items are regrouped.
        /// </summary>
        public event EventHandler<GroupsChangingEventArgs> GroupsChanging;

        public bool IsGrouping
        {
            get { return _Owner.IsGrouping; }
        }

        public int Count
        {
            get { return _Owner.Items.Count; }
        }

        public IEnumerable SourceCollection
        {
            get { return _Owner.Items.SourceCollection; }
        }

        /// <summary>
        /// True when items can be inserted: the source is a list that can grow.
        /// </summary>
        public bool CanAddNewItem
        {
            get
            {
                var list = Source;
                return list != null && !list.IsReadOnly && !list.IsFixedSize;
            }
        }

        private IList Source
        {
            get { return _Owner.ItemsSource != null ? _Owner.ItemsSource as IList : _Owner.Items; }
        }

        public bool Contains( object item )
        {
            return _Owner.Items.Contains( item );
        }

        public int IndexOf( object item )
        {
            return _Owner.Items.IndexOf( item );
        }

        public void Insert( int index, object item )
        {
            Source.Insert( index, item );
        }

        public void Remove( object item )
        {
            Source.Remove( item );
        }

        /// <summary>
        /// Moves the item to newIndex, in one step when the source has a Move method (ObservableCollection).
        /// </summary>
        public void Move( object item, int newIndex )
        {
            var list = Source;
            var oldIndex = list.IndexOf( item );
            if( oldIndex < 0 || oldIndex == newIndex )
                return;

            var move = list.GetType().GetMethod( "Move", new[] { typeof( int ), typeof( int ) } );
            if( move != null )
            {
                move.Invoke( list, new object[] { oldIndex, Math.Min( newIndex, list.Count - 1 ) } );
                return;
            }

            list.RemoveAt( oldIndex );
            list.Insert( Math.Min( newIndex, list.Count ), item );
        }

        public class GroupsChangingEventArgs : EventArgs
        {
            public GroupsChangingEventArgs( bool isGrouping )
            {
                IsGrouping = isGrouping;
            }

            /// <summary>
            /// True when the items will be grouped.
            /// </summary>
            public bool IsGrouping { get; private set; }
        }
    }
}
