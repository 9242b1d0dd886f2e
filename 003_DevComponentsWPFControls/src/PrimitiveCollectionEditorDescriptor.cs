using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines the editor of a property with options specific for a primitive collection editor.
    /// </summary>
    public class PrimitiveCollectionEditorDescriptor : EditorDescriptor
    {
        /// <summary>
        /// Sentinel that lets Text tell never-assigned apart from an explicit null.
        /// </summary>
        private const string UNSET_TEXT = "Unset Text";

        private static readonly PrimitivesListValueConverter _DefaultValueConverter =
            new PrimitivesListValueConverter();

        /// <summary>
        /// Initializes a new instance of PrimitiveCollectionEditorDescriptor.
        /// </summary>
        public PrimitiveCollectionEditorDescriptor()
            : base(false)
        {
            // Height of 90 starts the list editor at a fixed size; a NaN width lets it stretch.
            InitialHeight = 90;
            InitialWidth = double.NaN;
            _ToStringValueConverter = _DefaultValueConverter;
        }

        /// <summary>
        /// Retrieves the editor style to use as editor for an item. A property descriptor may override this method
        /// to use a different style.
        /// </summary>
        /// <param name="property">
        /// Defined the property for which the editor is retrieved.
        /// </param>
        /// <returns></returns>
        public override Style GetEditorStyle(PropertyGridItem property)
        {
            return property.TryFindResource(PropertyGridEditor.DefaultPrimitiveTypeCollectionEditorStyleKey) as
                   Style;
        }

        private string _Text = UNSET_TEXT;

        /// <summary>
        /// Gets or sets a string to display in the editor or null to display collection items.
        /// </summary>
        public string Text
        {
            get { return _Text == UNSET_TEXT ? null : _Text; }
            set { _Text = value; }
        }

        /// <summary>
        /// Gets or sets whether the the values of array are trimmed to remove any leading and
        /// trailing whitespace.
        /// </summary>
        public bool TrimWhiteSpace
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the initial Width of the editor control.
        /// </summary>
        public double InitialWidth { get; set; }

        /// <summary>
        /// Gets or sets the initial Height of the editor control.
        /// </summary>
        public double InitialHeight { get; set; }

        private class PrimitivesListValueConverter : PropertyToStringValueConverter
        {
            /// <summary>
            /// Converts a value.
            /// </summary>
            /// <returns>
            /// A converted value. If the method returns null, the valid null value is used.
            /// </returns>
            /// <param name="value">The value produced by the binding source.</param>
            /// <param name="targetType">The type of the binding target property.</param>
            /// <param name="parameter">The converter parameter to use.</param>
            /// <param name="culture">The culture to use in the converter.</param>
            public override object Convert(object value, Type targetType, object parameter,
                                           System.Globalization.CultureInfo culture)
            {
                var propertyItem = (PropertyGridProperty) parameter;
                if (propertyItem != null && propertyItem.HasCustomTypeConverter)
                {
                    var converter = propertyItem.TypeConverter;
                    if (converter != null)
                    {
                        if (converter.CanConvertTo(targetType))
                        {
                            try
                            {
                                // A failing custom converter falls through to the default
                                // comma-joined text.
                                return converter.ConvertTo(value, targetType);
                            }
                            catch
                            {
                                // continue
                            }
                        }
                    }
                }

                var items = value as System.Collections.IList;
                if (items != null && items.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var item in items)
                    {
                        // Items are joined with ", ", and the trailing separator is removed; for
                        // [1, 2, 3] this gives "1, 2, 3".
                        sb.Append(item);
                        sb.Append(", ");
                    }
                    string result = sb.ToString();
                    if (result.Length > 0)
                    {
                        return result.Remove(result.Length - 2);
                    }
                }
                else
                {
                    // Text shows only for null or empty collections, even when it was set to null.
                    var descriptor = propertyItem != null ? propertyItem.EditorDescriptor as PrimitiveCollectionEditorDescriptor : null;
                    if (descriptor != null && descriptor._Text != UNSET_TEXT)
                    {
                        return descriptor.Text;
                    }
                }

                return base.Convert(value, targetType, parameter, culture) as string;
            }

            /// <summary>
            /// Converts a value.
            /// </summary>
            /// <returns>
            /// A converted value. If the method returns null, the valid null value is used.
            /// </returns>
            /// <param name="value">The value that is produced by the binding target.</param>
            /// <param name="targetType">The type to convert to.</param>
            /// <param name="parameter">The converter parameter to use.</param>
            /// <param name="culture">The culture to use in the converter.</param>
            public override object ConvertBack(object value, Type targetType, object parameter,
                                               System.Globalization.CultureInfo culture)
            {
                var propertyItem = parameter as PropertyGridProperty;
                if (propertyItem == null)
                {
                    return null;
                }

                var text = value as string;
                if (string.IsNullOrEmpty(text))
                {
                    return base.ConvertBack(value, targetType, parameter, culture);
                }

                if (propertyItem.HasCustomTypeConverter)
                {
                    var converter = propertyItem.TypeConverter;
                    if (converter != null)
                    {
                        if (converter.CanConvertFrom(typeof(string)))
                        {
                            try
                            {
                                return converter.ConvertFrom(text);
                            }
                            catch
                            {
                                // Continue with default behavior.
                            }
                        }
                    }
                }

                // The existing collection is reused and cleared in place, so the bound instance is
                // mutated even when null is returned after.
                var result = (propertyItem.Value as System.Collections.IList) ??
                             Activator.CreateInstance(propertyItem.PropertyType) as System.Collections.IList;
                if (result == null)
                {
                    return null;
                }

                result.Clear();

                var descriptor = propertyItem.EditorDescriptor as PrimitiveCollectionEditorDescriptor;
                // Text equal to the placeholder means no change, returning null after the list was
                // already cleared.
                if (string.IsNullOrEmpty(text) || (descriptor != null && text == descriptor.Text))
                {
                    return null;
                }

                var elementType = propertyItem.PropertyType.GetCollectionMemberType();
                // Commas cannot appear inside an item; empty tokens are dropped and the rest are
                // trimmed whatever TrimWhiteSpace says. ChangeType throws on tokens the element
                // type cannot parse.
                var tokens = text.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 0)
                {
                    foreach (var token in tokens.Select(token => token.Trim()))
                    {
                        result.Add(elementType == typeof (string) ? token : System.Convert.ChangeType(token, elementType));
                    }
                }

                return result;
            }
        }
    }
}
