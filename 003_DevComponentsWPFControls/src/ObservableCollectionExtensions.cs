using System.Collections;
using System.Collections.ObjectModel;

namespace DevComponents.WPF.Controls
{
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Makes the collection hold the source's items in order, touching only what differs; true when it changed.
        /// </summary>
        public static bool SynchronizeWith<T>( this ObservableCollection<T> collection, IList source )
        {
            bool changed = false;
            for( int i = 0; i < source.Count; i++ )
            {
                var item = (T)source[ i ];
                if( i < collection.Count && Equals( collection[ i ], item ) )
                    continue;

                int existing = collection.IndexOf( item );
                if( existing > i )
                    collection.Move( existing, i );
                else
                    collection.Insert( i, item );
                changed = true;
            }

            while( collection.Count > source.Count )
            {
                collection.RemoveAt( collection.Count - 1 );
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Moves the item to newIndex.
        /// </summary>
        public static void Move<T>( this ObservableCollection<T> collection, T item, int newIndex )
        {
            collection.Move( collection.IndexOf( item ), newIndex );
        }
    }
}
