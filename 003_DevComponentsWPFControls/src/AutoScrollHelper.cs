using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Keeps a ScrollViewer scrolling while the mouse stays near one of its edges during a drag.
    /// </summary>
    public class AutoScrollHelper
    {
        private readonly ScrollViewer _ScrollViewer;
        private readonly Orientation _Orientation;
        private readonly DispatcherTimer _Timer;
        private int _Direction;

        public AutoScrollHelper( ScrollViewer scrollViewer, Orientation orientation )
        {
            _ScrollViewer = scrollViewer;
            _Orientation = orientation;
            _Timer = new DispatcherTimer( TimeSpan.FromMilliseconds( 100 ), DispatcherPriority.Input, ( s, e ) => ScrollStep(), scrollViewer.Dispatcher );
            _Timer.Stop();
        }

        public bool IsScrolling
        {
            get { return _Timer.IsEnabled; }
        }

        /// <summary>
        /// Starts or stops scrolling for a mouse position in an edge zone at least 20 pixels deep; true while scrolling.
        /// </summary>
        public bool DoScroll( Point position, double referenceSize )
        {
            var zone = Math.Max( 20, referenceSize );
            var vertical = _Orientation == Orientation.Vertical;
            var offset = vertical ? position.Y : position.X;
            var length = vertical ? _ScrollViewer.ViewportHeight : _ScrollViewer.ViewportWidth;
            if( double.IsNaN( length ) || length <= 0 )
                length = vertical ? _ScrollViewer.ActualHeight : _ScrollViewer.ActualWidth;

            _Direction = offset < zone ? -1 : offset > length - zone ? 1 : 0;
            if( _Direction == 0 )
                Stop();
            else if( !_Timer.IsEnabled )
            {
                ScrollStep();
                _Timer.Start();
            }

            return IsScrolling;
        }

        public void Stop()
        {
            _Timer.Stop();
        }

        private void ScrollStep()
        {
            if( _Orientation == Orientation.Vertical )
            {
                if( _Direction < 0 ) _ScrollViewer.LineUp(); else _ScrollViewer.LineDown();
            }
            else
            {
                if( _Direction < 0 ) _ScrollViewer.LineLeft(); else _ScrollViewer.LineRight();
            }
        }
    }
}
