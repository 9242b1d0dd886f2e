using System;
using System.Collections.Generic;
using System.Reflection;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// An event handler that does not keep its target alive.
    /// </summary>
    public class WeakEventHandler<T> where T : EventArgs
    {
        private readonly WeakReference _Target;
        private readonly MethodInfo _Method;

        public WeakEventHandler( EventHandler<T> handler )
        {
            _Target = handler.Target != null ? new WeakReference( handler.Target ) : null;
            _Method = handler.Method;
        }

        /// <summary>
        /// Calls the handler; false when its target has been collected.
        /// </summary>
        public bool Invoke( object sender, T e )
        {
            object target = null;
            if( _Target != null && ( target = _Target.Target ) == null )
                return false;
            _Method.Invoke( target, new[] { sender, e } );
            return true;
        }
    }

    /// <summary>
    /// An event whose handlers are held weakly.
    /// </summary>
    public class WeakEvent<T> where T : EventArgs
    {
        private readonly List<WeakEventHandler<T>> _Handlers = new List<WeakEventHandler<T>>();

        public void AddHandler( WeakEventHandler<T> handler )
        {
            _Handlers.Add( handler );
        }

        public void Raise( object sender, T e )
        {
            foreach( var handler in _Handlers.ToArray() )
                if( !handler.Invoke( sender, e ) )
                    _Handlers.Remove( handler );
        }
    }
}
