/*
 * Extends ContentPresenter with a Padding that insets the content during measure, arrange and
 * clipping, and with a ContentOrientation that rotates the first visual child by -90 degrees when
 * vertical. The rotation is reapplied whenever the orientation changes or the visual children
 * change, so a newly generated child also gets it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    public class ContentPresenterExt : ContentPresenter
    {
        public static readonly DependencyProperty ContentOrientationProperty =
            DependencyProperty.Register("ContentOrientation", typeof(Orientation), typeof(ContentPresenterExt),
                new PropertyMetadata(Orientation.Horizontal, OnContentOrientationChanged));
        public Orientation ContentOrientation
        {
            get { return (Orientation) GetValue(ContentOrientationProperty); }
            set { SetValue(ContentOrientationProperty, value); }
        }

        /// <summary>
        /// AffectsMeasure makes a padding change trigger a new measure pass.
        /// </summary>
        public static readonly DependencyProperty PaddingProperty =
            Control.PaddingProperty.AddOwner(typeof(ContentPresenterExt), new FrameworkPropertyMetadata(default(Thickness), FrameworkPropertyMetadataOptions.AffectsMeasure));
        public Thickness Padding
        {
            get { return (Thickness) GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            // A newly created child has no rotation set yet, so the current orientation is applied
            // again.
            EnsureContentOrientation(ContentOrientation);
        }

        private static void OnContentOrientationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var cp = (ContentPresenterExt) sender;
            cp.EnsureContentOrientation((Orientation) e.NewValue);
        }

        /// <summary>
        /// Only the first visual child is rotated, through a RotateTransform obtained with
        /// GetTransform. If no transform is returned, nothing changes; Horizontal sets the angle
        /// back to 0.
        /// </summary>
        private void EnsureContentOrientation(Orientation orientation)
        {
            if (VisualChildrenCount == 0)
                return;
            var fe = GetVisualChild(0) as FrameworkElement;
            if (fe == null)
                return;
            if (orientation == Orientation.Horizontal)
            {
                var rt = fe.GetTransform<RotateTransform>(false, true);
                if (rt != null)
                {
                    rt.Angle = 0;
                }
            }
            else
            {
                var rt = fe.GetTransform<RotateTransform>(true, true);
                if (rt != null)
                {
                    rt.Angle = -90;
                }
            }
        }

        /// <summary>
        /// With ClipToBounds on, the clip rectangle is shrunk by the padding, clamped at zero size,
        /// and offset by the left and top padding, so content cannot draw into the padding.
        /// </summary>
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            var result = base.GetLayoutClip(layoutSlotSize);
            if (result == null || !ClipToBounds)
                return result;
            var padding = Padding;
            var rect = result.Bounds;
            rect.Width = Math.Max(0, rect.Width - padding.Left - padding.Right);
            rect.Height = Math.Max(0, rect.Height - padding.Top - padding.Bottom);
            rect.X += padding.Left;
            rect.Y += padding.Top;
            return new RectangleGeometry(rect);
        }

        /// <summary>
        /// The child is measured in the space left after padding, clamped at zero, and the padding
        /// is added back. With a width of 100, padding of 10 on each side and a child wanting 50,
        /// the child gets 80 and the result is 70.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            var padding = Padding;
            var inner = new Size(Math.Max(0, constraint.Width - padding.Left - padding.Right),
                                 Math.Max(0, constraint.Height - padding.Top - padding.Bottom));
            var result = base.MeasureOverride(inner);
            result.Width += padding.Left + padding.Right;
            result.Height += padding.Top + padding.Bottom;
            return result;
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            if (VisualChildrenCount == 0)
                return base.MeasureOverride(arrangeSize);
            // The child is placed at the left and top padding at its desired size, not stretched
            // to the arrange size, while the full arrange size is reported back.
            var child = (UIElement)GetVisualChild(0);
            if (child == null)
                return base.ArrangeOverride(arrangeSize);

            var padding = Padding;
            var rect = new Rect
                           {
                               X = padding.Left,
                               Y = padding.Top,
                               Width = child.DesiredSize.Width,
                               Height = child.DesiredSize.Height
                           };
            child.Arrange(rect);
            return arrangeSize;
        }
    }
}
