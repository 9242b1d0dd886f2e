using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A line (or, for InsertInto, a frame) showing where dropped data goes, with small caps at its ends.
    /// </summary>
    public class InsertionAdorner : Adorner, IDragDropAdorner
    {
        private readonly Orientation _Orientation;
        private readonly AdornerLayer _AdornerLayer;
        private Point _Position;

        public InsertionAdorner( UIElement adornedElement, Orientation orientation )
            : base( adornedElement )
        {
            _Orientation = orientation;
            IsHitTestVisible = false;
            LineCapPosition = InsertionAdornerLineCapPosition.Both;
            _AdornerLayer = AdornerLayer.GetAdornerLayer( adornedElement );
            if( _AdornerLayer != null )
                _AdornerLayer.Add( this );
        }

        public InsertionAdornerMode Mode { get; set; }

        public InsertionAdornerLineCapPosition LineCapPosition { get; set; }

        public void SetPosition( Point position )
        {
            _Position = position;
            InvalidateVisual();
        }

        public void Detach()
        {
            if( _AdornerLayer != null )
                _AdornerLayer.Remove( this );
        }

        protected override void OnRender( DrawingContext drawingContext )
        {
            var pen = new Pen( SystemColors.HighlightBrush, 2 );
            var size = AdornedElement.RenderSize;
            var length = _Orientation == Orientation.Vertical
                             ? ( double.IsNaN( Width ) ? size.Width : Width )
                             : ( double.IsNaN( Height ) ? size.Height : Height );

            if( Mode == InsertionAdornerMode.InsertInto )
            {
                var height = double.IsNaN( Height ) ? 0 : Height;
                drawingContext.DrawRectangle( null, pen, new Rect( _Position, new Size( length, height ) ) );
                return;
            }

            var vertical = _Orientation == Orientation.Vertical;
            var end = vertical ? new Point( _Position.X + length, _Position.Y ) : new Point( _Position.X, _Position.Y + length );
            drawingContext.DrawLine( pen, _Position, end );

            var cap = vertical ? new Vector( 0, 4 ) : new Vector( 4, 0 );
            if( LineCapPosition != InsertionAdornerLineCapPosition.End )
                drawingContext.DrawLine( pen, _Position - cap, _Position + cap );
            if( LineCapPosition != InsertionAdornerLineCapPosition.Start )
                drawingContext.DrawLine( pen, end - cap, end + cap );
        }
    }
}
