using System;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A SortDescriptionCollection with a public CollectionChanged that DeferCollectionChanged() gathers into one Reset.
    /// </summary>
    public class DeferableSortDescriptionCollection : SortDescriptionCollection
    {
        private int _DeferCount;
        private bool _HasDeferredChanges;

        public DeferableSortDescriptionCollection()
        {
            ( (INotifyCollectionChanged)this ).CollectionChanged += ( s, e ) =>
            {
                if( _DeferCount > 0 )
                    _HasDeferredChanges = true;
                else
                    RaiseCollectionChanged( e );
            };
        }

        public new event NotifyCollectionChangedEventHandler CollectionChanged;

        public IDisposable DeferCollectionChanged()
        {
            _DeferCount++;
            return new DeferableObservableCollection<SortDescription>.DeferHelper( () =>
            {
                if( --_DeferCount == 0 && _HasDeferredChanges )
                {
                    _HasDeferredChanges = false;
                    RaiseCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
                }
            } );
        }

        private void RaiseCollectionChanged( NotifyCollectionChangedEventArgs e )
        {
            var handler = CollectionChanged;
            if( handler != null )
                handler( this, e );
        }
    }
}
