using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A Viewport3D showing a 2D visual on a square from -1 to 1, which the camera fills exactly.
    /// </summary>
    public class Rectangle2D3D : Viewport3D
    {
        public Rectangle2D3D()
        {
            Camera = new PerspectiveCamera( new Point3D( 0, 0, 1 ), new Vector3D( 0, 0, -1 ), new Vector3D( 0, 1, 0 ), 90 );

            var material = new DiffuseMaterial( Brushes.White );
            Viewport2DVisual3D.SetIsVisualHostMaterial( material, true );

            Viewport2D = new Viewport2DVisual3D
            {
                Material = material,
                Geometry = new MeshGeometry3D
                {
                    Positions = new Point3DCollection { new Point3D( -1, 1, 0 ), new Point3D( -1, -1, 0 ), new Point3D( 1, -1, 0 ), new Point3D( 1, 1, 0 ) },
                    TextureCoordinates = new PointCollection { new Point( 0, 0 ), new Point( 0, 1 ), new Point( 1, 1 ), new Point( 1, 0 ) },
                    TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
                }
            };

            Children.Add( Viewport2D );
            Children.Add( new ModelVisual3D { Content = new AmbientLight( Colors.White ) } );
        }

        public Viewport2DVisual3D Viewport2D { get; private set; }
    }
}
