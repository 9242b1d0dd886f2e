using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    public static class DispatcherExtensions
    {
        private static readonly Dictionary<Tuple<Dispatcher, Delegate>, DispatcherOperation> _Scheduled = new Dictionary<Tuple<Dispatcher, Delegate>, DispatcherOperation>();
        private static readonly Dictionary<Tuple<Dispatcher, Delegate>, DispatcherTimer> _Timers = new Dictionary<Tuple<Dispatcher, Delegate>, DispatcherTimer>();

        /// <summary>
        /// Queues the call unless the same call is already waiting on this dispatcher.
        /// </summary>
        public static DispatcherOperation ScheduleInvoke( this Dispatcher dispatcher, DispatcherPriority priority, Delegate method, params object[] args )
        {
            var key = Tuple.Create( dispatcher, method );
            DispatcherOperation pending;
            if( _Scheduled.TryGetValue( key, out pending ) && pending.Status == DispatcherOperationStatus.Pending )
                return pending;

            pending = dispatcher.BeginInvoke( priority, (Action)( () =>
            {
                _Scheduled.Remove( key );
                method.DynamicInvoke( args );
            } ) );
            _Scheduled[ key ] = pending;
            return pending;
        }

        /// <summary>
        /// Runs the call after the delay; scheduling the same call again restarts the wait with the new arguments.
        /// </summary>
        public static void ScheduleInvoke( this Dispatcher dispatcher, TimeSpan delay, Delegate method, params object[] args )
        {
            var key = Tuple.Create( dispatcher, method );
            DispatcherTimer timer;
            if( _Timers.TryGetValue( key, out timer ) )
                timer.Stop();

            timer = new DispatcherTimer( DispatcherPriority.Normal, dispatcher ) { Interval = delay };
            timer.Tick += ( s, e ) =>
            {
                ( (DispatcherTimer)s ).Stop();
                _Timers.Remove( key );
                method.DynamicInvoke( args );
            };
            _Timers[ key ] = timer;
            timer.Start();
        }
    }
}
