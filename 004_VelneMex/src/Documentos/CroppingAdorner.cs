using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace VelneMexClasses
{
    /// <summary>
    /// Marco de recorte sobre un elemento: oscurece lo que queda fuera, se mueve arrastrando por dentro
    /// y se redimensiona con las cuatro esquinas. ClippingRectangle está en coordenadas del elemento.
    /// </summary>
    public class CroppingAdorner : Adorner
    {
        private const double Minimo = 10;
        private readonly Thumb[] esquinas = new Thumb[4];
        private readonly VisualCollection hijos;
        private Point? arrastre;

        public Rect ClippingRectangle { get; private set; }

        public CroppingAdorner(UIElement Elemento, Rect Inicial) : base(Elemento)
        {
            ClippingRectangle = Inicial;
            hijos = new VisualCollection(this);
            for (int n = 0; n < 4; n++)
            {
                int esquina = n;
                esquinas[n] = new Thumb { Width = 10, Height = 10, Cursor = n % 3 == 0 ? Cursors.SizeNWSE : Cursors.SizeNESW };
                esquinas[n].DragDelta += (s, e) => Redimensiona(esquina, e.HorizontalChange, e.VerticalChange);
                hijos.Add(esquinas[n]);
            }
            MouseLeftButtonDown += (s, e) => { if (ClippingRectangle.Contains(e.GetPosition(this))) { arrastre = e.GetPosition(this); CaptureMouse(); } };
            MouseMove += (s, e) =>
            {
                if (arrastre == null) return;
                Point p = e.GetPosition(this);
                Rect r = ClippingRectangle;
                r.X = Math.Max(0, Math.Min(r.X + p.X - arrastre.Value.X, AdornedElement.RenderSize.Width - r.Width));
                r.Y = Math.Max(0, Math.Min(r.Y + p.Y - arrastre.Value.Y, AdornedElement.RenderSize.Height - r.Height));
                arrastre = p;
                Cambia(r);
            };
            MouseLeftButtonUp += (s, e) => { arrastre = null; ReleaseMouseCapture(); };
        }

        /// <summary>Esquinas 0 arriba-izquierda, 1 arriba-derecha, 2 abajo-izquierda, 3 abajo-derecha.</summary>
        private void Redimensiona(int Esquina, double dx, double dy)
        {
            Size tam = AdornedElement.RenderSize;
            double izq = ClippingRectangle.Left, arr = ClippingRectangle.Top, der = ClippingRectangle.Right, aba = ClippingRectangle.Bottom;
            if (Esquina % 2 == 0) izq = Math.Max(0, Math.Min(izq + dx, der - Minimo)); else der = Math.Min(tam.Width, Math.Max(der + dx, izq + Minimo));
            if (Esquina < 2) arr = Math.Max(0, Math.Min(arr + dy, aba - Minimo)); else aba = Math.Min(tam.Height, Math.Max(aba + dy, arr + Minimo));
            Cambia(new Rect(new Point(izq, arr), new Point(der, aba)));
        }

        private void Cambia(Rect Nuevo)
        {
            ClippingRectangle = Nuevo;
            InvalidateArrange();
            InvalidateVisual();
        }

        protected override int VisualChildrenCount => hijos.Count;

        protected override Visual GetVisualChild(int index) => hijos[index];

        protected override Size ArrangeOverride(Size finalSize)
        {
            Rect r = ClippingRectangle;
            Point[] puntos = { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight };
            for (int n = 0; n < 4; n++)
                esquinas[n].Arrange(new Rect(puntos[n].X - 5, puntos[n].Y - 5, 10, 10));
            return finalSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            Geometry fuera = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(AdornedElement.RenderSize)), new RectangleGeometry(ClippingRectangle));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)), null, fuera);
            dc.DrawRectangle(Brushes.Transparent, new Pen(Brushes.White, 1), ClippingRectangle);
        }
    }
}
