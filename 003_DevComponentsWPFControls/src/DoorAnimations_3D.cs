/*
 * Builds WPF storyboards that swing a view hosted in 3D like a door on one of its edges during a
 * view transition. Each Get...Storyboard override hands off to a private builder. The builder
 * reads the view's Viewport2DVisual3D and obtains named transforms through GetTransform. It then
 * sets the hinge axis and center from Side and returns a storyboard whose animations find those
 * transforms by the same names. Leaving storyboards swing the view from 0 out to an angle, and
 * entering storyboards swing it from that angle back to 0. The fading subclass adds a sideways
 * slide and a camera move along Z.
 */
namespace DevComponents.WPF.Controls
{
  using System.Windows;
  using System.Windows.Media.Animation;
  using System.Windows.Media.Media3D;

  /// <summary>
  /// Swings the view around an edge chosen by Side; Side, OneWay, Duration and GetTransform come
  /// from the base provider. Without OneWay, leaving and entering use the same hinge edge and the
  /// same signed angle, so the two directions mirror each other.
  /// </summary>
  public class SwingingDoor3DAnimator : TransitionAnimation3DProvider
  {

    /// <summary>
    /// Name under which GetTransform supplies the rotation and which Storyboard.SetTargetName later
    /// addresses; both uses must stay equal or the storyboard cannot resolve its target.
    /// </summary>
    private const string _RotateTransform3DName = "RotateTransform3D";

    /// <summary>
    /// Peak swing in degrees, since AxisAngleRotation3D.Angle is measured in degrees; default 120.
    /// The builders choose its sign from Side and OneWay.
    /// </summary>
    public static readonly DependencyProperty RotationAngleProperty =
        DependencyProperty.Register("RotationAngle", typeof(double), typeof(SwingingDoor3DAnimator), new PropertyMetadata(120d));

    public double RotationAngle
    {
      get { return (double)this.GetValue(RotationAngleProperty); }
      set { this.SetValue(RotationAngleProperty, value); }
    }

    /// <summary>
    /// flags is not consulted; the result depends only on the viewport and the animator's
    /// properties.
    /// </summary>
    protected override Storyboard GetEnteringViewStoryboard(Rectangle2D3D viewport, TransitionAnimationProvider.TransitionAnimationFlags flags = TransitionAnimationProvider.TransitionAnimationFlags.None)
    {
      return this.CreateEnteringViewStoryboard(viewport);
    }

    protected override Storyboard GetLeavingViewStoryboard(Rectangle2D3D viewport, TransitionAnimationProvider.TransitionAnimationFlags flags = TransitionAnimationProvider.TransitionAnimationFlags.None)
    {
      return this.CreateLeavingViewStoryboard(viewport);
    }

    private Storyboard CreateLeavingViewStoryboard(Rectangle2D3D viewport)
    {
      Viewport2DVisual3D boundingBox = viewport.Viewport2D;
      RotateTransform3D transform = this.GetTransform<RotateTransform3D>(viewport, boundingBox, _RotateTransform3DName);
      // An existing AxisAngleRotation3D is reused; a new one is created only when Rotation holds
      // none or another Rotation3D type.
      AxisAngleRotation3D rotation = transform.Rotation as AxisAngleRotation3D;
      if (rotation == null)
      {
        transform.Rotation = rotation = new AxisAngleRotation3D();
      }

      // Left and Right hinge on a vertical edge, so the view turns about the Y axis; Top and
      // Bottom turn about the X axis.
      rotation.Axis = (this.Side == System.Windows.Controls.Dock.Left || (this.Side == System.Windows.Controls.Dock.Right)) ? new Vector3D(0, 1, 0) : new Vector3D(1, 0, 0);

      // Bounds.X and Bounds.Y are the minimum corner of the mesh bounds, so negating them gives
      // the opposite edge for a mesh centered on the origin. Example: for bounds starting at X =
      // -1, Left without OneWay puts CenterX at -1, the left edge, and Left with OneWay puts it at
      // 1, the right edge. Only the center coordinate on the hinge's own axis is written; the
      // other keeps its existing value.
      if (this.Side == System.Windows.Controls.Dock.Left)
      {
        transform.CenterX = (this.OneWay) ? -boundingBox.Geometry.Bounds.X : boundingBox.Geometry.Bounds.X;
      }
      else if (this.Side == System.Windows.Controls.Dock.Top)
      {
        transform.CenterY = (this.OneWay) ? boundingBox.Geometry.Bounds.Y : -boundingBox.Geometry.Bounds.Y;
      }
      else if (this.Side == System.Windows.Controls.Dock.Right)
      {
        transform.CenterX = (this.OneWay) ? boundingBox.Geometry.Bounds.X : -boundingBox.Geometry.Bounds.X;
      }
      else if (this.Side == System.Windows.Controls.Dock.Bottom)
      {
        transform.CenterY = (this.OneWay) ? -boundingBox.Geometry.Bounds.Y : boundingBox.Geometry.Bounds.Y;
      }

      // To is left unset here because it depends on OneWay below.
      DoubleAnimation animation = new DoubleAnimation { From = 0, Duration = this.Duration };
      if (this.OneWay)
      {
        // Example with RotationAngle 120: Left with OneWay ends at -120 and Right with OneWay ends
        // at 120; without OneWay the signs flip, so Left ends at 120.
        animation.To = (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Top) ? -this.RotationAngle : this.RotationAngle;
      }
      else
      {
        animation.To = (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Top) ? this.RotationAngle : -this.RotationAngle;
      }
      Storyboard.SetTargetName(animation, _RotateTransform3DName);
      // The path walks RotateTransform3D.Rotation and then AxisAngleRotation3D.Angle, so it
      // resolves only while Rotation holds an AxisAngleRotation3D, which the steps above ensure.
      Storyboard.SetTargetProperty(animation, new PropertyPath("(0).(1)", RotateTransform3D.RotationProperty, AxisAngleRotation3D.AngleProperty));
      // The storyboard keeps the default FillBehavior, so the swung-away angle holds after it
      // finishes.
      return new Storyboard
      {
        Children = { animation }
      };
    }

    /// <summary>
    /// Entering never reads OneWay: the hinge is always the Side edge, matching the leaving hinge
    /// without OneWay.
    /// </summary>
    private Storyboard CreateEnteringViewStoryboard(Rectangle2D3D viewport)
    {
      Viewport2DVisual3D boundingBox = viewport.Viewport2D;
      RotateTransform3D transform = this.GetTransform<RotateTransform3D>(viewport, boundingBox, _RotateTransform3DName);
      AxisAngleRotation3D rotation = transform.Rotation as AxisAngleRotation3D;
      if (rotation == null)
      {
        transform.Rotation = rotation = new AxisAngleRotation3D();
      }

      rotation.Axis = (this.Side == System.Windows.Controls.Dock.Left || (this.Side == System.Windows.Controls.Dock.Right)) ? new Vector3D(0, 1, 0) : new Vector3D(1, 0, 0);

      if (this.Side == System.Windows.Controls.Dock.Left)
      {
        transform.CenterX = boundingBox.Geometry.Bounds.X;
      }
      else if (this.Side == System.Windows.Controls.Dock.Top)
      {
        transform.CenterY = -boundingBox.Geometry.Bounds.Y;
      }
      else if (this.Side == System.Windows.Controls.Dock.Right)
      {
        transform.CenterX = -boundingBox.Geometry.Bounds.X;
      }
      else if (this.Side == System.Windows.Controls.Dock.Bottom)
      {
        transform.CenterY = boundingBox.Geometry.Bounds.Y;
      }

      // Starts where a leaving swing without OneWay ends, e.g. 120 for Left or Top and -120 for
      // Right or Bottom, and settles flat at 0.
      DoubleAnimation animation = new DoubleAnimation { To = 0, From = (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Top) ? this.RotationAngle : -this.RotationAngle, Duration = this.Duration };
      Storyboard.SetTargetName(animation, _RotateTransform3DName);
      Storyboard.SetTargetProperty(animation, new PropertyPath("(0).(1)", RotateTransform3D.RotationProperty, AxisAngleRotation3D.AngleProperty));
      return new Storyboard
      {
        Children = { animation }
      };
    }
  }

  /// <summary>
  /// Adds a slide of the view and a camera move along Z to the swing, all in the same storyboard
  /// and over the same Duration.
  /// </summary>
  public class SwingingDoorFading3DAnimator : SwingingDoor3DAnimator
  {
    /// <summary>
    /// These are separate copies of the names, because the base class's constant is private and not
    /// visible here.
    /// </summary>
    private const string _RotateTransform3DName = "RotateTransform3D";
    private const string _TranslateTransformName = "TranslateTransform";

    /// <summary>
    /// Multiplier on the hinge edge coordinate: 1 keeps the hinge on the edge, 0 moves it to the
    /// origin, and 2 doubles its distance from the origin.
    /// </summary>
    public static readonly DependencyProperty RotationCenterProperty =
        DependencyProperty.Register("RotationCenter", typeof(double), typeof(SwingingDoorFading3DAnimator), new PropertyMetadata(1d));

    /// <summary>
    /// Multiplier on the bounds coordinate that gives the slide distance; with bounds starting at X
    /// = -1 and the default 3, the view slides 3 units.
    /// </summary>
    public static readonly DependencyProperty TranslationFactorProperty =
        DependencyProperty.Register("TranslationFactor", typeof(double), typeof(SwingingDoorFading3DAnimator), new PropertyMetadata(3d));

    /// <summary>
    /// Z position the camera moves toward while leaving and starts from while entering.
    /// </summary>
    public static readonly DependencyProperty CameraZProperty =
        DependencyProperty.Register("CameraZ", typeof(double), typeof(SwingingDoorFading3DAnimator), new PropertyMetadata(20d));

    /// <summary>
    /// These writes set local values equal to the metadata defaults; local values take precedence
    /// over style setters, so a style will not override these three properties.
    /// </summary>
    public SwingingDoorFading3DAnimator()
    {
      this.RotationAngle = 120d;
      this.TranslationFactor = 3d;

      this.CameraZ = 20d;
    }

    public double RotationCenter
    {
      get { return (double)this.GetValue(RotationCenterProperty); }
      set { this.SetValue(RotationCenterProperty, value); }
    }

    public double TranslationFactor
    {
      get { return (double)this.GetValue(TranslationFactorProperty); }
      set { this.SetValue(TranslationFactorProperty, value); }
    }

    public double CameraZ
    {
      get { return (double)this.GetValue(CameraZProperty); }
      set { this.SetValue(CameraZProperty, value); }
    }

    protected override Storyboard GetEnteringViewStoryboard(Rectangle2D3D viewport, TransitionAnimationProvider.TransitionAnimationFlags flags = TransitionAnimationProvider.TransitionAnimationFlags.None)
    {
      return this.CreateEnteringViewStoryboard(viewport);
    }

    protected override Storyboard GetLeavingViewStoryboard(Rectangle2D3D viewport, TransitionAnimationProvider.TransitionAnimationFlags flags = TransitionAnimationProvider.TransitionAnimationFlags.None)
    {
      return this.CreateLeavingViewStoryboard(viewport);
    }

    private Storyboard CreateLeavingViewStoryboard(Rectangle2D3D viewport3D)
    {
      Viewport2DVisual3D boundingBox = viewport3D.Viewport2D;
      RotateTransform3D rotateTransform = this.GetTransform<RotateTransform3D>(viewport3D, boundingBox, _RotateTransform3DName);
      // Unlike the base class, this replaces whatever rotation the transform held each time the
      // storyboard is built.
      rotateTransform.Rotation = new AxisAngleRotation3D
      {
        Axis = (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Right) ? new Vector3D(0, 1, 0) : new Vector3D(1, 0, 0),
      };

      if (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Right)
      {
        // Uses the same edge choice as the base class, scaled by RotationCenter. Example: with
        // bounds starting at X = -1 and RotationCenter 1, Left without OneWay and Right with
        // OneWay give CenterX -1, and the other two cases give 1.
        rotateTransform.CenterX = this.RotationCenter * (((this.Side == System.Windows.Controls.Dock.Left && !this.OneWay) || (this.Side == System.Windows.Controls.Dock.Right && this.OneWay)) ? boundingBox.Geometry.Bounds.X : -boundingBox.Geometry.Bounds.X);
      }
      else
      {
        rotateTransform.CenterY = this.RotationCenter * ((this.Side == System.Windows.Controls.Dock.Top && !this.OneWay) || (this.Side == System.Windows.Controls.Dock.Bottom && this.OneWay) ? -boundingBox.Geometry.Bounds.Y : boundingBox.Geometry.Bounds.Y);
      }

      // The sign rule matches the base class: positive for Left or Top without OneWay and for
      // Right or Bottom with OneWay, negative otherwise.
      DoubleAnimation rotationAnimation = new DoubleAnimation
      {
        To = (((this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Top) && !this.OneWay) || ((this.Side == System.Windows.Controls.Dock.Right || this.Side == System.Windows.Controls.Dock.Bottom) && this.OneWay)) ? this.RotationAngle : -this.RotationAngle,
        From = 0,
        Duration = this.Duration
      };
      Storyboard.SetTargetName(rotationAnimation, _RotateTransform3DName);
      Storyboard.SetTargetProperty(rotationAnimation, new PropertyPath("(0).(1)", RotateTransform3D.RotationProperty, AxisAngleRotation3D.AngleProperty));

      // The slide animation finds this transform by the name given here, as the rotation animation
      // does.
      TranslateTransform3D translateTransform = this.GetTransform<TranslateTransform3D>(viewport3D, boundingBox, _TranslateTransformName);
      DoubleAnimation translateAnimation = new DoubleAnimation { Duration = this.Duration, From = 0 };
      Storyboard.SetTargetName(translateAnimation, _TranslateTransformName);
      if (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Right)
      {
        // The slide heads toward the hinge side. Example: with bounds starting at X = -1 and
        // factor 3, Left without OneWay runs OffsetX from 0 to -3, and Right without OneWay runs
        // it to 3.
        translateAnimation.To = ((this.Side == System.Windows.Controls.Dock.Left && !this.OneWay) || (this.Side == System.Windows.Controls.Dock.Right && this.OneWay)) ? boundingBox.Geometry.Bounds.X * this.TranslationFactor : -boundingBox.Geometry.Bounds.X * this.TranslationFactor;
        Storyboard.SetTargetProperty(translateAnimation, new PropertyPath("OffsetX"));
      }
      else
      {
        translateAnimation.To = (this.Side == System.Windows.Controls.Dock.Top && !this.OneWay) || (this.Side == System.Windows.Controls.Dock.Bottom && this.OneWay) ? -boundingBox.Geometry.Bounds.Y * this.TranslationFactor : boundingBox.Geometry.Bounds.Y * this.TranslationFactor;
        Storyboard.SetTargetProperty(translateAnimation, new PropertyPath("OffsetY"));
      }

      // With no From, the camera starts at its current position. The path requires the viewport's
      // Camera to be a ProjectionCamera.
      Point3DAnimation position = new Point3DAnimation { Duration = this.Duration, To = new Point3D(0, 0, this.CameraZ) };
      Storyboard.SetTarget(position, viewport3D);
      Storyboard.SetTargetProperty(position, new PropertyPath("(0).(1)", System.Windows.Controls.Viewport3D.CameraProperty, ProjectionCamera.PositionProperty));
      // FillBehavior.Stop drops all three animated values when the storyboard ends, so the
      // rotation, offset and camera position return to their base values instead of holding the
      // swung-away state.
      return new Storyboard
      {
        Children = { rotationAnimation, translateAnimation, position },
        FillBehavior = FillBehavior.Stop,
      };
    }

    /// <summary>
    /// Mirrors the leaving path without OneWay: the hinge, angle and slide start where that path
    /// ends and all run back to 0; OneWay is not read.
    /// </summary>
    private Storyboard CreateEnteringViewStoryboard(Rectangle2D3D viewport3D)
    {
      Viewport2DVisual3D boundingBox = viewport3D.Viewport2D;
      RotateTransform3D rotateTransform = this.GetTransform<RotateTransform3D>(viewport3D, boundingBox, _RotateTransform3DName);
      rotateTransform.Rotation = new AxisAngleRotation3D
      {
        Axis = (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Right) ? new Vector3D(0, 1, 0) : new Vector3D(1, 0, 0)
      };

      if (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Right)
      {
        rotateTransform.CenterX = (this.RotationCenter * (this.Side == System.Windows.Controls.Dock.Left ? boundingBox.Geometry.Bounds.X : -boundingBox.Geometry.Bounds.X));
      }
      else
      {
        rotateTransform.CenterY = this.RotationCenter * (this.Side == System.Windows.Controls.Dock.Top ? -boundingBox.Geometry.Bounds.Y : boundingBox.Geometry.Bounds.Y);
      }

      DoubleAnimation rotationAnimation = new DoubleAnimation { To = 0, From = (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Top) ? this.RotationAngle : -this.RotationAngle, Duration = this.Duration };
      Storyboard.SetTargetName(rotationAnimation, _RotateTransform3DName);
      Storyboard.SetTargetProperty(rotationAnimation, new PropertyPath("(0).(1)", RotateTransform3D.RotationProperty, AxisAngleRotation3D.AngleProperty));

      TranslateTransform3D translateTransform = this.GetTransform<TranslateTransform3D>(viewport3D, boundingBox, _TranslateTransformName);
      DoubleAnimation translateAnimation = new DoubleAnimation { Duration = this.Duration, To = 0 };
      Storyboard.SetTargetName(translateAnimation, _TranslateTransformName);
      if (this.Side == System.Windows.Controls.Dock.Left || this.Side == System.Windows.Controls.Dock.Right)
      {
        translateAnimation.From = (this.Side == System.Windows.Controls.Dock.Left ? boundingBox.Geometry.Bounds.X * this.TranslationFactor : -boundingBox.Geometry.Bounds.X * this.TranslationFactor);
        Storyboard.SetTargetProperty(translateAnimation, new PropertyPath("OffsetX"));
      }
      else
      {
        translateAnimation.From = (this.Side == System.Windows.Controls.Dock.Top ? -boundingBox.Geometry.Bounds.Y * this.TranslationFactor : boundingBox.Geometry.Bounds.Y * this.TranslationFactor);
        Storyboard.SetTargetProperty(translateAnimation, new PropertyPath("OffsetY"));
      }

      // With only From set, the camera runs from CameraZ back to its base position, undoing the
      // leaving move.
      Point3DAnimation position = new Point3DAnimation { Duration = this.Duration, From = new Point3D(0, 0, this.CameraZ) };
      Storyboard.SetTarget(position, viewport3D);
      Storyboard.SetTargetProperty(position, new PropertyPath("(0).(1)", System.Windows.Controls.Viewport3D.CameraProperty, ProjectionCamera.PositionProperty));
      // The default FillBehavior holds the final values: angle 0, offset 0 and the camera at its
      // base position.
      return new Storyboard
      {
        Children = { rotationAnimation, translateAnimation, position }
      };
    }
  }
}
