namespace DevComponents.WPF.Controls
{
    #region Using Directives

    using System.Windows;
    using System.Windows.Media;

    #endregion

    /// <summary>
    /// Provides circular clipping behavior out of the box on a FrameworkElement.  It creates geometry unions
    /// with inner and outer clipping potential.
    /// </summary>
    public static class CircularClipBehavior
    {
        #region fields

        /// <summary>
        /// OuterClipThickness DependencyProperty.
        /// </summary>
        public static readonly DependencyProperty OuterClipThicknessProperty =
            DependencyProperty.RegisterAttached(
            "OuterClipThickness",
            typeof(double),
            typeof(CircularClipBehavior),
            new PropertyMetadata(-1d, (s, e) =>
                                        {
                                            FrameworkElement fe = (FrameworkElement)s;
                                            double innerDiameter = GetInnerClipDiameter(s);

                                            // The handlers are attached only on the first change
                                            // away from the default of -1 while the other property
                                            // is also unset, so they are not attached twice.
                                            // Setting a value back to a negative number does not
                                            // remove them.
                                            if ((double)e.OldValue < 0 && innerDiameter < 0)
                                            {
                                                fe.Loaded += ClipElement_SizeChanged;
                                                fe.SizeChanged += ClipElement_SizeChanged;
                                            }

                                            // The inner diameter is read after this change, so the
                                            // value is current.
                                            SetInnerAndOuterClip(fe,
                                                                GetInnerClipDiameter(s),
                                                                (double)e.NewValue);
                                        }));

        /// <summary>
        /// InnerClipDiameter DependencyProperty.
        /// </summary>
        public static readonly DependencyProperty InnerClipDiameterProperty =
            DependencyProperty.RegisterAttached(
            "InnerClipDiameter",
            typeof(double),
            typeof(CircularClipBehavior),
            new PropertyMetadata(-1d, (s, e) =>
                                        {
                                            FrameworkElement fe = (FrameworkElement)s;
                                            double outerThickness = GetOuterClipThickness(s);

                                            if ((double)e.OldValue < 0 && outerThickness < 0)
                                            {
                                                fe.Loaded += ClipElement_SizeChanged;
                                                fe.SizeChanged += ClipElement_SizeChanged;
                                            }

                                            SetInnerAndOuterClip(fe,
                                                                (double)e.NewValue,
                                                                outerThickness);
                                        }));

        #endregion

        #region methods

        /// <summary>
        /// Gets the OuterClipThickness from the specified instance.
        /// </summary>
        /// <param name="obj">The <see cref="DependencyObject"/> to get the OuterClipThickness from.</param>
        /// <returns>The OuterClipThickness from the specified instance.</returns>
        public static double GetOuterClipThickness(DependencyObject obj)
        {
            return (double)obj.GetValue(OuterClipThicknessProperty);
        }

        /// <summary>
        /// Sets the OuterClipThickness to the specified instance.
        /// </summary>
        /// <param name="obj">The <see cref="DependencyObject"/> to set the OuterClipThickness on.</param>
        /// <param name="value">The OuterClipThickness value to set.</param>
        public static void SetOuterClipThickness(DependencyObject obj, double value)
        {
            obj.SetValue(OuterClipThicknessProperty, value);
        }

        /// <summary>
        /// Gets the InnerClipDiameter from the specified instance.
        /// </summary>
        /// <param name="obj">The <see cref="DependencyObject"/> to get the InnerClipDiameter from.</param>
        /// <returns>The InnerClipDiameter from the specified instance.</returns>
        public static double GetInnerClipDiameter(DependencyObject obj)
        {
            return (double)obj.GetValue(InnerClipDiameterProperty);
        }

        /// <summary>
        /// Sets the InnerClipDiameter to the specified instance.
        /// </summary>
        /// <param name="obj">The <see cref="DependencyObject"/> to set the InnerClipDiameter on.</param>
        /// <param name="value">The InnerClipDiameter value to set.</param>
        public static void SetInnerClipDiameter(DependencyObject obj, double value)
        {
            obj.SetValue(InnerClipDiameterProperty, value);
        }

        /// <summary>
        /// Handles both load and size changed events. Re-evaluates the geometries on 
        /// the owning element.
        /// </summary>
        /// <param name="sender">The <see cref="FrameworkElement"/> that originated the event.</param>
        /// <param name="sizeChangedEventArgs">Data for <see cref="FrameworkElement.SizeChanged"/> events, which
        /// are raised when a FrameworkElement's <see cref="FrameworkElement.ActualWidth"/> or 
        /// <see cref="FrameworkElement.ActualHeight"/> cahnge values.</param>
        private static void ClipElement_SizeChanged(object sender, System.EventArgs sizeChangedEventArgs)
        {
            FrameworkElement clipElement = (FrameworkElement)sender;

            SetInnerAndOuterClip(clipElement,
                                 GetInnerClipDiameter(clipElement),
                                 GetOuterClipThickness(clipElement));
        }

        /// <summary>
        /// Setup the clipping gemoettry on a <see cref="FrameworkElement"/>.
        /// </summary>
        /// <param name="element">The <see cref="FrameworkElement"/> that originated the event.</param>
        /// <param name="innerClipDiameter">The desired inner cutout from the center of the element.</param>
        /// <param name="outerClipThickness">The desired clipping thickness from the outer edge of the element.</param>
        private static void SetInnerAndOuterClip(FrameworkElement element, double innerClipDiameter, double outerClipThickness)
        {
            // Before layout RenderSize is zero, so the explicit Width is used; if Width is also
            // NaN, nothing is done until Loaded or SizeChanged runs.
            double actualWidth = element.RenderSize.Width > 0 ? element.RenderSize.Width : element.Width;

            if (actualWidth <= 1 || double.IsNaN(actualWidth))
            {
                return;
            }

            double actualHeight = element.RenderSize.Height > 0 ? element.RenderSize.Height : element.Height;
            if (actualHeight <= 1 || double.IsNaN(actualHeight))
            {
                return;
            }

            // Check to make sure our unions are added to the control.
            GeometryGroup geometries = element.Clip as GeometryGroup;
            // A Clip that is not a GeometryGroup is replaced by one.
            if (geometries == null)
            {
                element.Clip = geometries = new GeometryGroup();
            }

            // The two ellipses are added only when the group does not hold exactly two. A group
            // with any other number of children grows instead of being reset.
            if (geometries.Children.Count != 2)
            {
                geometries.Children.Add(new EllipseGeometry());
                geometries.Children.Add(new EllipseGeometry());

            }

            // Child 0 is the outer ellipse and child 1 the inner one. With the default EvenOdd
            // fill, the inner ellipse cuts a hole in the outer.
            EllipseGeometry outerClipGeometry = (EllipseGeometry)geometries.Children[0];
            EllipseGeometry innerClipGeometry = (EllipseGeometry)geometries.Children[1];

            if (outerClipThickness < 0)
            {
                outerClipThickness = 0;
            }

            // For example, a 100 by 60 element with thickness 5 gives radii of 45 and 25, centered
            // at (50, 30).
            outerClipGeometry.RadiusX = actualWidth / 2 - outerClipThickness;
            outerClipGeometry.RadiusY = actualHeight / 2 - outerClipThickness;
            outerClipGeometry.Center = new Point(actualWidth / 2, actualHeight / 2);

            // A negative diameter means no hole and becomes a zero-size ellipse, which cuts
            // nothing.
            if (innerClipDiameter < 0)
            {
                innerClipDiameter = 0;
            }

            innerClipGeometry.RadiusX = innerClipDiameter / 2;
            innerClipGeometry.RadiusY = innerClipDiameter / 2;
            innerClipGeometry.Center = outerClipGeometry.Center;
        }

        #endregion
    }
}
