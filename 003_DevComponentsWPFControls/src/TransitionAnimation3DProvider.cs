using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A transition that moves the view in 3D, on the Viewport2DVisual3D of a Rectangle2D3D.
    /// </summary>
    public abstract class TransitionAnimation3DProvider : TransitionAnimationProvider
    {
        public static readonly DependencyProperty SideProperty =
            DependencyProperty.Register( "Side", typeof( Dock ), typeof( TransitionAnimation3DProvider ), new PropertyMetadata( Dock.Left ) );

        public static readonly DependencyProperty OneWayProperty =
            DependencyProperty.Register( "OneWay", typeof( bool ), typeof( TransitionAnimation3DProvider ), new PropertyMetadata( false ) );

        /// <summary>
        /// The edge the view turns or moves about.
        /// </summary>
        public Dock Side
        {
            get { return (Dock)GetValue( SideProperty ); }
            set { SetValue( SideProperty, value ); }
        }

        /// <summary>
        /// When true the leaving view keeps going in the entering direction instead of reversing.
        /// </summary>
        public bool OneWay
        {
            get { return (bool)GetValue( OneWayProperty ); }
            set { SetValue( OneWayProperty, value ); }
        }

        protected abstract Storyboard GetEnteringViewStoryboard( Rectangle2D3D viewport, TransitionAnimationFlags flags = TransitionAnimationFlags.None );

        protected abstract Storyboard GetLeavingViewStoryboard( Rectangle2D3D viewport, TransitionAnimationFlags flags = TransitionAnimationFlags.None );

        /// <summary>
        /// Returns the visual's transform of type T, adding one when missing, registered under name in the viewport's name scope.
        /// </summary>
        protected T GetTransform<T>( Rectangle2D3D viewport, Viewport2DVisual3D visual, string name ) where T : Transform3D, new()
        {
            var group = visual.Transform as Transform3DGroup;
            if( group == null )
            {
                group = new Transform3DGroup();
                if( visual.Transform != null && visual.Transform != Transform3D.Identity )
                    group.Children.Add( visual.Transform );
                visual.Transform = group;
            }

            var transform = group.Children.OfType<T>().FirstOrDefault();
            if( transform == null )
                group.Children.Add( transform = new T() );

            var scope = NameScope.GetNameScope( viewport );
            if( scope == null )
                NameScope.SetNameScope( viewport, scope = new NameScope() );
            if( scope.FindName( name ) != transform )
            {
                if( scope.FindName( name ) != null )
                    scope.UnregisterName( name );
                scope.RegisterName( name, transform );
            }

            return transform;
        }
    }
}
