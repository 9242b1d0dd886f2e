using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Mouse drag and drop inside the application, from elements with a DragHandler to elements with a DropHandler.
    /// </summary>
    public static class DragDrop
    {
        public static readonly DependencyProperty DragHandlerProperty = DependencyProperty.RegisterAttached(
            "DragHandler", typeof( DragHandler ), typeof( DragDrop ), new PropertyMetadata( null, HandleDragHandlerChanged ) );

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof( DropHandler ), typeof( DragDrop ), new PropertyMetadata( null ) );

        /// <summary>
        /// Marks an element that captures the mouse on press without it stopping a drag from starting.
        /// </summary>
        public static readonly DependencyProperty CapturesMouseOkProperty = DependencyProperty.RegisterAttached(
            "CapturesMouseOk", typeof( bool ), typeof( DragDrop ), new PropertyMetadata( false ) );

        private static Point _DragStart;
        private static DragHandler _PendingDrag;
        private static DragHandler _ActiveDrag;
        private static DropHandler _ActiveDrop;

        public static DragHandler GetDragHandler( DependencyObject obj ) { return (DragHandler)obj.GetValue( DragHandlerProperty ); }
        public static void SetDragHandler( DependencyObject obj, DragHandler value ) { obj.SetValue( DragHandlerProperty, value ); }
        public static DropHandler GetDropHandler( DependencyObject obj ) { return (DropHandler)obj.GetValue( DropHandlerProperty ); }
        public static void SetDropHandler( DependencyObject obj, DropHandler value ) { obj.SetValue( DropHandlerProperty, value ); }
        public static bool GetCapturesMouseOk( DependencyObject obj ) { return (bool)obj.GetValue( CapturesMouseOkProperty ); }
        public static void SetCapturesMouseOk( DependencyObject obj, bool value ) { obj.SetValue( CapturesMouseOkProperty, value ); }

        private static void HandleDragHandlerChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            var element = d as UIElement;
            if( element == null )
                return;

            element.PreviewMouseLeftButtonDown -= HandlePreviewMouseLeftButtonDown;
            element.PreviewMouseMove -= HandlePreviewMouseMove;
            element.PreviewMouseLeftButtonUp -= HandlePreviewMouseLeftButtonUp;
            if( e.NewValue == null )
                return;
            element.PreviewMouseLeftButtonDown += HandlePreviewMouseLeftButtonDown;
            element.PreviewMouseMove += HandlePreviewMouseMove;
            element.PreviewMouseLeftButtonUp += HandlePreviewMouseLeftButtonUp;
        }

        private static void HandlePreviewMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            var source = (UIElement)sender;
            _PendingDrag = GetDragHandler( source );
            _PendingDrag.DragSource = source;
            _PendingDrag.OriginalDragSource = e.OriginalSource as DependencyObject;
            _DragStart = e.GetPosition( source );
        }

        private static void HandlePreviewMouseMove( object sender, MouseEventArgs e )
        {
            var source = (UIElement)sender;
            if( _ActiveDrag != null )
            {
                Over( e );
                return;
            }

            if( _PendingDrag == null || e.LeftButton != MouseButtonState.Pressed )
            {
                _PendingDrag = null;
                return;
            }

            var delta = e.GetPosition( source ) - _DragStart;
            if( Math.Abs( delta.X ) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs( delta.Y ) < SystemParameters.MinimumVerticalDragDistance )
                return;

            var captured = Mouse.Captured as DependencyObject;
            if( captured != null && captured != source && !GetCapturesMouseOk( captured ) )
                return;

            if( _PendingDrag.Data == null )
            {
                _PendingDrag = null;
                return;
            }

            _ActiveDrag = _PendingDrag;
            _PendingDrag = null;
            source.CaptureMouse();
            Over( e );
        }

        private static void HandlePreviewMouseLeftButtonUp( object sender, MouseButtonEventArgs e )
        {
            _PendingDrag = null;
            if( _ActiveDrag == null )
                return;

            var drag = _ActiveDrag;
            var drop = _ActiveDrop;
            _ActiveDrag = null;
            _ActiveDrop = null;
            drag.DragSource.ReleaseMouseCapture();

            if( drop != null )
            {
                if( drop.Drop( e.GetPosition( drop.DropTarget ) ) && drop.DropTarget != drag.DragSource )
                    drag.RemoveDataFromSource();
                drop.Complete();
            }
            drag.Complete();
            e.Handled = true;
        }

        private static void Over( MouseEventArgs e )
        {
            DropHandler drop = null;
            var root = Window.GetWindow( _ActiveDrag.DragSource ) ?? _ActiveDrag.DragSource.GetVisualRoot() as UIElement;
            var hit = root != null ? root.InputHitTest( e.GetPosition( root ) ) as DependencyObject : null;
            for( var d = hit; d != null && drop == null; d = VisualTreeHelper.GetParent( d ) ?? LogicalTreeHelper.GetParent( d ) )
            {
                var candidate = GetDropHandler( d );
                if( candidate != null && d is FrameworkElement )
                {
                    candidate.DropTarget = (FrameworkElement)d;
                    drop = candidate;
                }
            }

            if( drop != _ActiveDrop && _ActiveDrop != null )
                _ActiveDrop.Complete();
            _ActiveDrop = drop;
            if( drop == null )
                return;

            drop.ActiveDragHandler = _ActiveDrag;
            var position = e.GetPosition( drop.DropTarget );
            if( _ActiveDrag.IsDisabled( drop, position ) )
                drop.RemoveAdorner();
            else
                drop.Over( position );
        }
    }
}
