using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// StackPanel that shares spare space among children with no explicit size along the stack
    /// axis. When the children already fill the space, or none can grow, it falls back to normal
    /// stacking.
    /// </summary>
    public class StretchingStackPanel : StackPanel
    {
        #region OVERRIDES
        /// <summary>
        /// When overridden in a derived class, measures the size in layout required for child elements and determines a size for the <see cref="T:System.Windows.FrameworkElement"/>-derived class.
        /// </summary>
        /// <param name="availableSize">The available size that parent elements can give to child elements.</param>
        /// <returns>
        /// The size that this element determines it needs during layout, based on its calculations of child element sizes.
        /// </returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // Any orientation other than Vertical is handled as horizontal.
            if (Orientation != System.Windows.Controls.Orientation.Vertical)
                return MeasureHorizontal(availableSize);

            return MeasureVertical(availableSize);
        }
        /// <summary>
        /// When overridden in a derived class, positions child elements and determines a size for a <see cref="T:System.Windows.FrameworkElement"/> derived class.
        /// </summary>
        /// <param name="finalSize">The final area within the parent that this object should use to arrange itself and its children.</param>
        /// <returns>
        /// The actual size that is used after the element is arranged in layout.
        /// </returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Orientation != System.Windows.Controls.Orientation.Vertical)
                return ArrangeHorizontal(finalSize);

            return ArrangeVertical(finalSize);
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Measures the size the horizontally oriented panel requires.
        /// </summary>
        private Size MeasureHorizontal(Size availableSize)
        {
            double resultHeight = 0;
            double resultWidth = 0;
            // A NaN or infinite height is passed to children as unbounded.
            double maxHeight = double.IsNaN(availableSize.Height) || double.IsInfinity(availableSize.Height) ? double.PositiveInfinity : availableSize.Height;
            Size childAvailable = new Size(double.PositiveInfinity, maxHeight);
            // Every child must be a FrameworkElement, or the cast throws.
            FrameworkElement[] elements = (from c in Children.Cast<FrameworkElement>() select c).ToArray();
            foreach (FrameworkElement item in elements)
            {
                // The first pass measures at natural width to learn how much space the children
                // need.
                item.Measure(childAvailable);
                resultWidth += item.DesiredSize.Width;
                resultHeight = Math.Max(resultHeight, item.DesiredSize.Height);
            }

            // With unbounded width, or when the content already fills it, nothing is stretched.
            if (double.IsNaN(availableSize.Width) ||
                double.IsInfinity(availableSize.Width) ||
                resultWidth >= availableSize.Width)
                return new Size(resultWidth, resultHeight);

            int resetCount = (from c in elements where CanResetWidth(c) select c).Count();
            if (resetCount == 0)
                return new Size(resultWidth, resultHeight);

            // Each resizable child may grow up to an equal share of the full width. For example,
            // width 300 with 3 resizable children gives a 100 slice each.
            double sliceWidth = availableSize.Width / resetCount;
            double remainingWidth = availableSize.Width;
            resultWidth = 0;
            resultHeight = 0f;
            foreach (FrameworkElement item in elements)
            {
                // Only children narrower than a slice are measured again. Wider ones keep their
                // natural size, but still use up the remaining width.
                if (item.DesiredSize.Width < sliceWidth && CanResetWidth(item))
                {
                    // The limit to the remaining width keeps later children from pushing the total
                    // past the available width.
                    double availWidth = Math.Min(sliceWidth, remainingWidth);
                    childAvailable.Width = availWidth;
                    item.Measure(childAvailable);
                }
                remainingWidth -= item.DesiredSize.Width;
                resultWidth += item.DesiredSize.Width;
                resultHeight = Math.Max(item.DesiredSize.Height, resultHeight);
            }
            return new Size(resultWidth, resultHeight);
        }
        /// <summary>
        /// Measures the size the vertically oriented panel requires.
        /// </summary>
        private Size MeasureVertical(Size availableSize)
        {
            double resultHeight = 0;
            double resultWidth = 0;
            // A NaN or infinite width is passed to children as unbounded.
            double maxWidth = double.IsNaN(availableSize.Width) || double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width;
            Size childAvailable = new Size(maxWidth, double.PositiveInfinity);
            FrameworkElement[] elements = (from c in Children.Cast<FrameworkElement>() select c).ToArray();
            foreach (FrameworkElement item in elements)
            {
                // The first pass measures at natural height.
                item.Measure(childAvailable);
                resultHeight += item.DesiredSize.Height;
                resultWidth = Math.Max(resultWidth, item.DesiredSize.Width);
            }

            // With unbounded height, or when the content already fills it, nothing is stretched.
            if (double.IsNaN(availableSize.Height) ||
                double.IsInfinity(availableSize.Height) ||
                resultHeight >= availableSize.Height)
                return new Size(resultWidth, resultHeight);

            int resetCount = (from c in elements where CanResetHeight(c) select c).Count();
            if (resetCount == 0)
                return new Size(resultWidth, resultHeight);

            // For example, height 300 with 2 resizable children gives a 150 slice each.
            double sliceHeight = availableSize.Height / resetCount;
            double remainingHeight = availableSize.Height;
            resultWidth = 0;
            resultHeight = 0f;
            foreach (FrameworkElement item in elements)
            {
                // The rule matches the horizontal pass: only resizable children shorter than a
                // slice get more room.
                if (item.DesiredSize.Height < sliceHeight && CanResetHeight(item))
                {
                    double availHeight = Math.Min(sliceHeight, remainingHeight);
                    childAvailable.Height = availHeight;
                    item.Measure(childAvailable);
                }
                resultHeight += item.DesiredSize.Height;
                resultWidth = Math.Max(item.DesiredSize.Width, resultWidth);
                remainingHeight -= item.DesiredSize.Height;
            }
            return new Size(resultWidth, resultHeight);
        }

        /// <summary>
        /// Arranges the horizontally oriented items in the panel. Any elements that do not define width and can be expanded will be given
        /// extra space.
        /// </summary>
        /// <param name="finalSize">Final available size.</param>
        private Size ArrangeHorizontal(Size finalSize)
        {
            FrameworkElement[] elements = (from c in Children.Cast<FrameworkElement>() select c).ToArray();

            // This uses the DesiredSize from the last measure, so arrange makes the same stretch
            // decision that measure made.
            double desiredWidth = (from c in elements
                                   select c.DesiredSize.Width).Sum();
            if (desiredWidth >= finalSize.Width)
                return base.ArrangeOverride(finalSize);

            // Get all the items that can be automatically sized.
            int resetCount = (from c in elements where CanResetWidth(c) select c).Count();
            if (resetCount == 0)
                return base.ArrangeOverride(finalSize);

            double sliceWidth = finalSize.Width / resetCount;
            double remainingWidth = finalSize.Width;
            // Width kept back for the children that are not stretched.
            double fixedWidth = (from c in elements
                                 where !(c.DesiredSize.Width < sliceWidth && CanResetWidth(c))
                                 select c.DesiredSize.Width).Sum();
            // Every child gets the full height, and children are laid out left to right.
            Rect slot = new Rect(0, 0, 0, finalSize.Height);

            foreach (FrameworkElement item in elements)
            {
                double arrangeWidth = item.DesiredSize.Width;
                // This must match the measure test. Otherwise a child is arranged in a slot of a
                // different size than it was measured for.
                if (arrangeWidth < sliceWidth && CanResetWidth(item))
                {
                    // A resizable child gets no more than what is left after the width kept for
                    // the other children, so the row never runs past finalSize.Width.
                    arrangeWidth = Math.Min(sliceWidth, remainingWidth - fixedWidth);
                }
                else
                {
                    fixedWidth -= arrangeWidth;
                }
                slot.Width = arrangeWidth;
                item.Arrange(slot);
                slot.X += arrangeWidth;
                remainingWidth -= arrangeWidth;
            }
            // The panel claims the full final size, because the children fill it.
            return finalSize;
        }
        /// <summary>
        /// Arranges the vertically oriented items in the panel. Any elements that do not define height and can be expanded will be given
        /// extra space.
        /// </summary>
        /// <param name="finalSize">Final available size.</param>
        private Size ArrangeVertical(Size finalSize)
        {
            FrameworkElement[] elements = (from c in Children.Cast<FrameworkElement>() select c).ToArray();

            double desiredHeight = (from c in elements
                                    select c.DesiredSize.Height).Sum();
            if (desiredHeight >= finalSize.Height)
                return base.ArrangeOverride(finalSize);

            // Get all the items that can be automatically sized.
            int resetCount = (from c in elements where CanResetHeight(c) select c).Count();
            if (resetCount == 0)
                return base.ArrangeOverride(finalSize);

            double sliceHeight = finalSize.Height / resetCount;
            double remainingHeight = finalSize.Height;
            // Height kept back for the children that are not stretched.
            double fixedHeight = (from c in elements
                                  where !(c.DesiredSize.Height < sliceHeight && CanResetHeight(c))
                                  select c.DesiredSize.Height).Sum();
            // Every child gets the full width, and children are laid out top to bottom.
            Rect slot = new Rect(0, 0, finalSize.Width, 0);

            foreach (FrameworkElement item in elements)
            {
                double arrangeHeight = item.DesiredSize.Height;
                if (arrangeHeight < sliceHeight && CanResetHeight(item))
                {
                    // A resizable child gets no more than what is left after the height kept for
                    // the other children, so the column never runs past finalSize.Height.
                    arrangeHeight = Math.Min(sliceHeight, remainingHeight - fixedHeight);
                }
                else
                {
                    fixedHeight -= arrangeHeight;
                }
                slot.Height = arrangeHeight;
                item.Arrange(slot);
                slot.Y += arrangeHeight;
                remainingHeight -= arrangeHeight;
            }
            return finalSize;
        }

        /// <summary>
        /// Returns true if element has no explicit height and could benefit from being given more space.
        /// </summary>
        private static bool CanResetHeight(FrameworkElement element)
        {
            // A child with an explicit Height is never stretched. Otherwise it can grow only while
            // MaxHeight is above its desired height, so the default infinite MaxHeight allows it.
            if (double.IsNaN(element.Height))
            {
                return element.MaxHeight > element.DesiredSize.Height;
            }
            return false;
        }
        /// <summary>
        /// Returns true if element has no explicit width and could benefit from being given more space.
        /// </summary>
        private static bool CanResetWidth(FrameworkElement element)
        {
            // A child with an explicit Width is never stretched. Otherwise it can grow only while
            // MaxWidth is above its desired width.
            if (double.IsNaN(element.Width))
            {
                return element.MaxWidth > element.DesiredSize.Width;
            }
            return false;
        }
        #endregion
    }
}
