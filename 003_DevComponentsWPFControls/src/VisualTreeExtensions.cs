using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Collections;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Breadth-first visual tree searches and parent walks that can fall back to logical parents
    /// and popup placement targets.
    /// </summary>
    public static class VisualTreeExtensions
    {
        public static IEnumerable<T> HitTestForAll<T>(this UIElement element, Point position, Predicate<T> condition = null) where T : UIElement
        {
            return HitTestForAll<T>(element, position, new Thickness(0), condition);
        }

        public static IEnumerable<T> HitTestForAll<T>(this UIElement element, Point position, Thickness margin, Predicate<T> condition = null) where T : UIElement
        {
            // The position is in element's coordinates and is translated into each candidate's own
            // space before testing its bounds, so every matching descendant is tested, not only
            // the topmost.
            return element.GetVisuals(condition).Where((T hit) => hit.IsPointWithin(element.TranslatePoint(position, hit), margin));
        }
        
        public static T HitTestForOne<T>(this UIElement element, Point position, Predicate<T> condition = null) where T : UIElement
        {
            return element.HitTestForAll(position, condition).FirstOrDefault();
        }

        public static T HitTestForOne<T>(this UIElement element, Point position, Thickness margin, Predicate<T> condition = null) where T : UIElement
        {
            return element.HitTestForAll(position, margin, condition).FirstOrDefault();
        }
        
        /// <summary>
        /// Follows visual parents only; returns the object itself when it has no visual parent.
        /// </summary>
        public static DependencyObject GetVisualRoot(this DependencyObject descendent)
        {
            DependencyObject root = descendent;
            DependencyObject parent = descendent;

            while ((parent = VisualTreeHelper.GetParent(parent)) != null)
                root = parent;

            return root;
        }

        /// <summary>
        /// Compares by Equals along the parent chain; the element itself never counts as its own
        /// descendant.
        /// </summary>
        public static bool IsVisualDescendentOf(this DependencyObject element, UIElement visualParent, bool includeLogicals = false)
        {
            if (element == null)
                return false;

            DependencyObject parent = GetParent(element, includeLogicals);
            while (parent != null)
            {
                if (parent.Equals(visualParent))
                    return true;

                parent = GetParent(parent, includeLogicals);
            }

            return false;
        }

        public static bool IsVisualDescendentOf(this DependencyObject element, bool includeSelf, params Type[] targetTypes)
        {
            if (element == null)
                return false;

            DependencyObject parent = includeSelf ? element : GetParent(element, false);
            while (parent != null)
            {
                Type parentType = parent.GetType();
                foreach (Type type in targetTypes)
                {
                    // Only exact type matches count; derived types do not match.
                    if (parentType == type)
                        return true;
                }

                parent = GetParent(parent, false);
            }

            return false;
        }

        public static bool IsVisualDescendentOf(this DependencyObject element, bool includeSelf, string parentTypeFullName)
        {
            if (element == null)
                return false;

            DependencyObject parent = includeSelf ? element : GetParent(element, false);
            while (parent != null)
            {
                if (parent.GetType().FullName == parentTypeFullName)
                    return true;

                parent = GetParent(parent, false);
            }

            return false;
        }

        /// <summary>
        /// Gets the visual parent of a given descendent.
        /// Notice that the descendent's direct parent (be it visual or logical) may not be of the target parent type.
        /// In such cases you need to iterate up the visual tree until a target is found.
        /// </summary>
        /// <param name="includeDescendent">When set the value of descendent is the first targeted.</param>
        public static T GetVisualParent<T>(this DependencyObject descendent, bool includeDescendent) where T : class
        {
            return descendent.GetVisualParent<T>(null, true, includeDescendent);
        }

        /// <summary>
        /// Gets the visual parent of a given descendent.
        /// Notice that the descendent's direct parent (be it visual or logical) may not be of the target parent type.
        /// In such cases you need to iterate up the visual tree until a target is found.
        /// For this purpose you should use a Predicate and set includeDescendent = false.
        /// </summary>
        /// <param name="includeLogicals">When true includes logical parents</param>
        /// <param name="includeDescendent">When set the value of descendent is the first targeted.</param>
        public static T GetVisualParent<T>(this DependencyObject descendent, Func<T, bool> condition = null, bool includeLogicals = true, bool includeDescendent = false) where T : class
        {
            if (descendent == null)
                return null;

            // With includeDescendent the object itself is tested first, before any parents.
            DependencyObject parent = includeDescendent ? descendent : GetParent(descendent, includeLogicals);
            while (parent != null)
            {
                T target = parent as T;
                if (target != null && (condition == null || condition(target)))
                    return target;

                parent = GetParent(parent, includeLogicals);
            }

            return null;
        }

        static DependencyObject GetParent(DependencyObject element, bool includeLogical)
        {
            DependencyObject parent = null;

            // VisualTreeHelper.GetParent throws for objects that are neither Visual nor Visual3D,
            // so those are skipped unless the logical fallback applies.
            if ((element is Visual || element is Visual3D))
                parent = VisualTreeHelper.GetParent(element);

            if (parent == null && includeLogical)
            {
                //if VisualTreeHelper gets to an unsupported node
                //it reverts to LogicalTreeHelper
                parent = LogicalTreeHelper.GetParent(element);

                if (parent == null)
                {
                    //a popup can be considered the parent even if it's
                    //not part of the visual tree
                    Popup popup = element as Popup;
                    if (popup != null)
                        parent = popup.PlacementTarget;
                }
            }

            return parent;
        }

        public static T GetFirstDescendent<T>(this DependencyObject root, Predicate<T> condition = null) where T : class
        {
            return root.GetVisuals(condition).FirstOrDefault();
        }

        /// <summary>
        /// Yields descendants whose TemplatedParent is this object, level by level; a branch stops
        /// at the first element that belongs elsewhere.
        /// </summary>
        public static IEnumerable<T> GetTemplatedVisuals<T>(this DependencyObject templatedParent) where T : DependencyObject
        {
            var children = GetVisualChildren(templatedParent).OfType<FrameworkElement>().ToArray();
            while (children.Length > 0)
            {
                for (int x = 0; x < children.Length; x++)
                {
                    FrameworkElement element = children[x];
                    if (element.TemplatedParent == templatedParent)
                    {
                        T item = element as T;
                        if (item != null)
                            yield return item;
                    }
                    else
                        children[x] = null;
                }

                children = GetVisualChildren(children).OfType<FrameworkElement>().ToArray();
            }
        }

        /// <summary>
        /// Breadth-first and lazy; root itself is never yielded. Each pass materialises one whole
        /// level of the tree.
        /// </summary>
        public static IEnumerable<T> GetVisuals<T>(this DependencyObject root, Predicate<T> condition = null) where T : class
        {
            DependencyObject[] children = GetVisualChildren(root).ToArray();
            while (children.Length > 0)
            {
                foreach (DependencyObject element in children)
                {
                    T item = element as T;
                    if (item != null && (condition == null || condition(item)))
                        yield return item;
                }

                children = GetVisualChildren(children).ToArray();
            }
        }

        static IEnumerable<DependencyObject> GetVisualChildren(DependencyObject parent)
        {
            if (parent == null)
                yield break;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int x = 0; x < count; x++)
                yield return VisualTreeHelper.GetChild(parent, x);
        }

        static IEnumerable<DependencyObject> GetVisualChildren(IEnumerable<DependencyObject> parents)
        {
            IEnumerable<DependencyObject> empty = Enumerable.Empty<DependencyObject>();
            // Concatenates children of all parents in order, keeping breadth-first ordering across
            // one level.
            return parents.Aggregate(empty, (current, parent) => current.Concat(GetVisualChildren(parent)));
        }
    }
}
