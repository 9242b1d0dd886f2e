using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Dictionary whose keys are held through weak references; entries of collected keys are dropped.
    /// </summary>
    public class WeakKeyDictionary<TKey, TValue> where TKey : class
    {
        readonly Dictionary<WeakKey, TValue> _Items;
        readonly bool _UseReferenceEquality;

        public WeakKeyDictionary( bool useReferenceEquality )
        {
            _UseReferenceEquality = useReferenceEquality;
            _Items = new Dictionary<WeakKey, TValue>( new WeakKeyComparer( useReferenceEquality ) );
        }

        public bool ContainsKey( TKey key )
        {
            return _Items.ContainsKey( new WeakKey( key, _UseReferenceEquality ) );
        }

        public TValue this[ TKey key ]
        {
            get { return _Items[ new WeakKey( key, _UseReferenceEquality ) ]; }
            set
            {
                RemoveCollected();
                _Items[ new WeakKey( key, _UseReferenceEquality ) ] = value;
            }
        }

        public bool Remove( TKey key )
        {
            return _Items.Remove( new WeakKey( key, _UseReferenceEquality ) );
        }

        void RemoveCollected()
        {
            foreach( var dead in _Items.Keys.Where( k => !k.IsAlive ).ToArray() )
                _Items.Remove( dead );
        }

        class WeakKey : WeakReference
        {
            public readonly int HashCode;

            public WeakKey( TKey key, bool useReferenceEquality ) : base( key )
            {
                HashCode = useReferenceEquality ? RuntimeHelpers.GetHashCode( key ) : key.GetHashCode();
            }
        }

        class WeakKeyComparer : IEqualityComparer<WeakKey>
        {
            readonly bool _UseReferenceEquality;

            public WeakKeyComparer( bool useReferenceEquality )
            {
                _UseReferenceEquality = useReferenceEquality;
            }

            public bool Equals( WeakKey x, WeakKey y )
            {
                if( ReferenceEquals( x, y ) )
                    return true;
                object a = x.Target, b = y.Target;
                if( a == null || b == null )
                    return false;
                return _UseReferenceEquality ? ReferenceEquals( a, b ) : a.Equals( b );
            }

            public int GetHashCode( WeakKey key )
            {
                return key.HashCode;
            }
        }
    }
}
