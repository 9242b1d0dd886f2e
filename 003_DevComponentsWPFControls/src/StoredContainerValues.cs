using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Utility class for uninitializing/restoring an item container and it's container.
    /// </summary>
    public class StoredContainerValues
    {
        /// <summary>
        /// Keyed by item through a weak key dictionary, so records do not by themselves keep items
        /// alive.
        /// </summary>
        readonly WeakKeyDictionary<object, Dictionary<DependencyProperty, Object>> _StoredValues = new WeakKeyDictionary<object, Dictionary<DependencyProperty, Object>>(true);

        public void StoreValues(object item, FrameworkElement itemContainer, params DependencyProperty[] properties)
        {
            Dictionary<DependencyProperty, Object> itemValues = _StoredValues.ContainsKey(item) ? _StoredValues[item] : null;

            //We need to store only values that will clear the container's data context as this is the purpose of removing the container with values. To remain faithful to what user requested we restore all data bindings for set properties.
            foreach (DependencyProperty property in properties)
            {
                ValueSource source = DependencyPropertyHelper.GetValueSource(itemContainer, property);
                // Only local or currently-set values are stored; values from styles, inheritance
                // or defaults are left to come back by themselves.
                if (source.BaseValueSource == BaseValueSource.Local || source.IsCurrent)
                {
                    // Bound values are not copied, so a restore cannot overwrite a binding with a
                    // stale value.
                    if (!source.IsExpression)
                    {
                        if (itemValues == null)
                        {
                            // The item's record is created lazily, only when at least one value is
                            // to be kept.
                            itemValues = _StoredValues.ContainsKey(item) ? _StoredValues[item] : (_StoredValues[item] = new Dictionary<DependencyProperty, Object>());
                        }
                        
                        itemValues[property] = itemContainer.GetValue(property);
                        continue;
                    }
                }

                //User directly clears a value or it now has a BindingExpression. We wont use a value for this property, otherwise wrong bindings
                if (itemValues != null && itemValues.ContainsKey(property))
                    itemValues.Remove(property);
            }

            //Means we did not detect any values...opps
            if (itemValues != null && itemValues.Count == 0)
                _StoredValues.Remove(item);
        }

        /// <summary>
        /// Stores the value unconditionally, overwriting any earlier value for the same property.
        /// </summary>
        public void StoreValue(object item, DependencyProperty property, object value)
        {
            Dictionary<DependencyProperty, Object> itemValues = _StoredValues.ContainsKey(item) ? _StoredValues[item] : (_StoredValues[item] = new Dictionary<DependencyProperty, Object>());
            itemValues[property] = value;
        }

        public void RestoreValues(object item, FrameworkElement container)
        {
            if (item == null || !_StoredValues.ContainsKey(item))
                return;

            var stored = _StoredValues[item];

            // SetCurrentValue keeps bindings and other value sources intact instead of replacing
            // them with local values.
            foreach (DependencyProperty property in stored.Keys.ToArray())
                container.SetCurrentValue(property, stored[property]);
        }

        public void RemoveRecord(object item)
        {
            _StoredValues.Remove(item);
        }

        public void RemoveStoredValue(object item, DependencyProperty property)
        {
            if (item == null || !_StoredValues.ContainsKey(item))
                return;

            var stored = _StoredValues[item];

            if (stored.ContainsKey(property))
                stored.Remove(property);
        }
    }
}
