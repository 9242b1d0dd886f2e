using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// An ObservableCollection whose notifications inside DeferCollectionChanged() become one Reset at the end.
    /// </summary>
    public class DeferableObservableCollection<T> : ObservableCollection<T>
    {
        private int _DeferCount;
        private bool _HasDeferredChanges;

        public IDisposable DeferCollectionChanged()
        {
            _DeferCount++;
            return new DeferHelper( () =>
            {
                if( --_DeferCount == 0 && _HasDeferredChanges )
                {
                    _HasDeferredChanges = false;
                    OnCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
                }
            } );
        }

        protected override void OnCollectionChanged( NotifyCollectionChangedEventArgs e )
        {
            if( _DeferCount > 0 )
                _HasDeferredChanges = true;
            else
                base.OnCollectionChanged( e );
        }

        internal sealed class DeferHelper : IDisposable
        {
            private Action _OnDispose;

            public DeferHelper( Action onDispose )
            {
                _OnDispose = onDispose;
            }

            public void Dispose()
            {
                var action = _OnDispose;
                _OnDispose = null;
                if( action != null )
                    action();
            }
        }
    }
}
