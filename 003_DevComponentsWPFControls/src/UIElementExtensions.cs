/*
 * Provides UIElement helpers for finding open context menus on an element or its visual
 * descendants, reading or inserting a transform of a given type, testing whether a point falls
 * inside the rendered bounds, moving keyboard focus, and capturing the element as an Image or
 * VisualBrush. The methods are independent and share no state. Descendant searches use GetVisuals
 * and GetFirstDescendent, which walk the visual tree level by level and never yield the starting
 * element itself.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DevComponents.WPF.Controls
{
    public static class UIElementExtensions
    {
        public static bool IsContextMenuOpenWithin(this UIElement element)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            ContextMenu menu = element.GetValue(FrameworkElement.ContextMenuProperty) as ContextMenu;
            if (menu != null && menu.IsOpen) 
                return true;

            // The element's own menu is checked first because GetVisuals only examines
            // descendants.
            return element.GetVisuals<FrameworkElement>((FrameworkElement f) => { ContextMenu m = f.ContextMenu; return m != null && m.IsOpen; }).HasItems();
        }

        /// <summary>
        /// Returns the element's own open context menu first, otherwise the first open ContextMenu
        /// assigned to one of its visual descendants, or null.
        /// </summary>
        public static ContextMenu GetOpenContextMenuWithin(this UIElement element)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            ContextMenu menu = element.GetValue(FrameworkElement.ContextMenuProperty) as ContextMenu;
            if (menu != null && menu.IsOpen)
                return menu;

            // GetVisuals yields level by level, so the open menu on the shallowest descendant
            // wins.
            FrameworkElement owner = element.GetVisuals<FrameworkElement>((FrameworkElement f) => { ContextMenu m = f.ContextMenu; return m != null && m.IsOpen; }).FirstOrDefault();
            return owner == null ? null : owner.ContextMenu;
        }


        /// <summary>
        /// Gets a specified transform for an element, with the option to add it if it is not already present.
        /// </summary>
        /// <param name="element">Element from where to retrieve transformation from.</param>
        /// <param name="createIfNotPresent">if set to <c>true</c> creates the transformation if it does not exist.</param>
        /// <param name="getLayoutTransform">When false returns <see cref="UIElement.RenderTransformProperty"/>, otherwise <see cref="FrameworkElement.LayoutTransformProperty"/>.</param>
        public static T GetTransform<T>(this UIElement element, bool createIfNotPresent, bool getLayoutTransform = false) where T : Transform
        {
            if (element == null)
                throw new ArgumentNullException("element");

            DependencyProperty tp = getLayoutTransform ? FrameworkElement.LayoutTransformProperty : UIElement.RenderTransformProperty;

            Transform transform = element.GetValue(tp) as Transform;
            T ret = transform as T;
            // A transform of type T that is already set is returned directly, and nothing on the
            // element changes.
            if (ret == null)
            {
                // The shared Identity transform is treated as no transform, so it gets replaced
                // instead of being wrapped in a group.
                if (transform != null && ReferenceEquals(transform, System.Windows.Media.Transform.Identity) == false)
                {
                    TransformGroup group = transform as TransformGroup;
                    // For an existing group, only its direct children are searched for a T; nested
                    // groups are not. For example, if RenderTransform is a RotateTransform and T
                    // is ScaleTransform, the rotate is wrapped in a new group, and with
                    // createIfNotPresent a ScaleTransform is appended after it.
                    if (group == null)
                    {
                        group = new TransformGroup();
                        Transform current = transform;

                        //clear existing
                        element.SetValue(tp, group);

                        // The old transform stays as the group's first child, so its effect is
                        // kept. Without createIfNotPresent the element still ends up with this
                        // wrapping group and the method returns null.
                        group.Children.Add(current);
                    }
                    else
                        ret = group.Children.OfType<T>().FirstOrDefault();

                    if (ret == null && createIfNotPresent)
                    {
                        ret = Activator.CreateInstance<T>();
                        group.Children.Add(ret);
                    }
                }
                else if (createIfNotPresent)
                {
                    // With no transform set, a new T becomes the property value. CreateInstance
                    // needs a public parameterless constructor and throws otherwise.
                    ret = Activator.CreateInstance<T>();
                    element.SetValue(tp, ret);
                }
            }

            return ret;
        }

        /// <summary>
        /// The position is in the element's coordinates and the edges count as inside. The margin
        /// grows the box outward. For example, with a RenderSize of 100x50 and a margin of 5, X
        /// from -5 to 105 passes.
        /// </summary>
        public static bool IsPointWithin(this UIElement element, Point pos, Thickness? margin = null)
        {
            if (margin == null)
            {
                if (pos.X < 0 || pos.Y < 0 || pos.X > element.RenderSize.Width || pos.Y > element.RenderSize.Height)
                    return false;
            }
            else
            {
                Thickness margins = margin.Value;
                if (pos.X < -margins.Left || pos.Y < -margins.Top || pos.X > element.RenderSize.Width + margins.Right || pos.Y > element.RenderSize.Height + margins.Bottom)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first focusable element within the target element if this element is enabled, otherwise returns null is element is not enabled or there is no focusable element.
        /// </summary>
        public static UIElement FocusOn(this UIElement element)
        {
            if (element.IsEnabled == false)
                return null;

            // Focus that is already inside the element is left where it is.
            if (element.IsKeyboardFocusWithin)
                return element;

            // The element itself is used if it is focusable. Otherwise the nearest descendant that
            // is focusable, enabled and visible is used, and null is returned if Focus fails.
            UIElement toFocus = element.Focusable ? element : element.GetFirstDescendent<UIElement>((e) => e.Focusable && e.IsEnabled && e.IsVisible);
            return toFocus == null || toFocus.Focus() == false ? null : toFocus;
        }

        /// <summary>
        /// Creates an image of this element.
        /// </summary>
        public static Image ToImage(this UIElement element)
        {
            double width = element.RenderSize.Width;
            double height = element.RenderSize.Height;

            // A zero-sized element yields null instead of a bitmap.
            if (width == 0 || height == 0)
                return null;

            // At 96 DPI one pixel equals one device-independent unit, so a width of 100.4 becomes
            // 100 pixels.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                (int)Math.Round(width),
                (int)Math.Round(height),
                96,
                96,
                PixelFormats.Default);

            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext drawingContext = dv.RenderOpen())
            {
                // The element is painted through a brush anchored top-left at the origin, without
                // stretching, so the snapshot matches its render size.
                VisualBrush brush = new VisualBrush(element) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
                drawingContext.DrawRectangle(brush, null, new Rect(0, 0, width, height));
            }

            bitmap.Render(dv);

            Image image = new Image() { Source = bitmap, Width = width, Height = height };
            // Nearest-neighbor scaling keeps the captured pixels sharp when the image is resized.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);

            return image;
        }

        /// <summary>
        /// Creates a brush that paints this element.
        /// </summary>
        public static VisualBrush ToVisualBrush(this UIElement element)
        {
            // An absolute Viewbox and Viewport both equal to RenderSize map the element 1:1 with
            // no scaling.
            return new VisualBrush(element)
            {
                Stretch = Stretch.None,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(element.RenderSize),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(element.RenderSize)
            };
        }
    }
}
