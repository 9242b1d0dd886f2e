using System;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Notifies that an item container is under transition.
    /// </summary>
    public class ItemContainerEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// IsItemInvalid is left false with this constructor.
        /// </summary>
        public ItemContainerEventArgs(RoutedEvent routedEvent, FrameworkElement container, Object item, Object source) : base(routedEvent, source)
        {
            this.Item = item;
            this.Container = container;
        }

        /// <summary>
        /// Use this constructor when the container will not be used for the item.
        /// </summary>
        public ItemContainerEventArgs(RoutedEvent routedEvent, FrameworkElement container, Object item, bool isItemInvalid, Object source) : base(routedEvent, source)
        {
            this.Item = item;
            this.Container = container;
            this.IsItemInvalid = isItemInvalid;
        }

        /// <summary>
        /// Gets an uninitialized object that becomes the data context of the container.
        /// </summary>
        public Object Item { get; private set; }

        /// <summary>
        /// Gets an initialized container where it's possible to hook to events.
        /// </summary>
        public FrameworkElement Container { get; private set; }

        /// <summary>
        /// When true the item is invalid and container wont be used for that item.
        /// Defaults to false.
        /// </summary>
        public bool IsItemInvalid { get; private set; }
    }
}
