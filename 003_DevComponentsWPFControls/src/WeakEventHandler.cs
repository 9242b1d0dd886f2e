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
    }
}
