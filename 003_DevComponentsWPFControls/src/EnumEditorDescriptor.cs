using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines the editor of a property with options specific for a simple editor.
    /// </summary>
    public class EnumEditorDescriptor : EditorDescriptor
    {
        /// <summary>
        /// Lazily created and shared by every instance; it reads per-property settings from the
        /// converter parameter.
        /// </summary>
        private static EnumEditorToStringValueConverter _DefaultValueConverter;

        private IList _DisplayNames;

        /// <summary>
        /// Initializes a new instance of EnumValueEditDescriptor class.
        /// </summary>
        public EnumEditorDescriptor()
            : this(false, EditorType.DropDown, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of EnumValueEditDescriptor class.
        /// </summary>
        public EnumEditorDescriptor(params string[] displayNames)
            : this(false, EditorType.DropDown, displayNames)
        {
        }

        /// <summary>
        /// Initializes a new instance of EnumValueEditDescriptor class.
        /// </summary>
        public EnumEditorDescriptor(bool enableInCellEditing, EditorType type, params string[] displayNames)
            : base(enableInCellEditing)
        {
            Type = type;
            // DisplayNames map by position to the enum's declared value order, not by numeric
            // value.
            _DisplayNames = displayNames;
            SeparatorToken = ", ";

            if (_DefaultValueConverter == null)
            {
                _DefaultValueConverter = new EnumEditorToStringValueConverter();
            }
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
            if (property == null)
            {
                return null;
            }
            return property.TryFindResource(PropertyGridEditor.DefaultEnumEditorStyleKey) as Style;
        }

        /// <summary>
        /// Prepares the editor instance for usage based on current values.
        /// </summary>
        protected internal override void PrepareEditor(PropertyGridEditor editor)
        {
            // Any auto-complete mode forces in-cell editing on, even if it was disabled.
            if (AutoComplete != AutoCompleteMode.None)
            {
                EnableInCellEditing = true;
                if (AutoCompleteList == null)
                {
                    AutoCompleteList = GetAutoCompleteList(editor);
                }
            }

            var enumType = GetEnumType(editor.Property);
            // Flags enums allow several values, so the drop-down stays open between clicks.
            bool hasFlagsAttribute = enumType != null && enumType.GetCustomAttributes(typeof(FlagsAttribute), true).Any();
            editor.DropDownClosesOnClick = !hasFlagsAttribute;

            base.PrepareEditor(editor);
        }
        
        /// <summary>
        /// Gets or sets the type of editor to use to display Enum values.
        /// </summary>
        public EditorType Type { get; set; }

        /// <summary>
        /// Gets or sets the collection of custom display names.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public IList DisplayNames
        {
            get
            {
                // Created on first read so callers can add names without checking for null.
                if (_DisplayNames == null)
                {
                    _DisplayNames = new List<string>();
                }
                return _DisplayNames;
            }
            set { _DisplayNames = value; }
        }

        /// <summary>
        /// Gets or sets the separator token to use when displaying the multiple selected values.
        /// </summary>
        public string SeparatorToken { get; set; }

        /// <summary>
        /// Gets or sets the value (or value's string representation) of enums defined in ignore list.
        /// </summary>
        public object IgnoredValues { get; set; }

        /// <summary>
        /// Gets or sets whether the enum values should be sorted using name string comparison.
        /// </summary>
        public bool Sort { get; set; }

        private class EnumEditorToStringValueConverter : PropertyToStringValueConverter
        {
            /// <summary>
            /// Converts a value.
            /// </summary>
            /// <returns>
            /// A converted value. If the method returns null, the valid null value is used.
            /// </returns>
            /// <param name="value">The value produced by the binding source.</param><param name="targetType">The type of the binding target property.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
            public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value != null && !(value is string))
                {
                    // The parameter must be a PropertyGridProperty whose descriptor is an
                    // EnumEditorDescriptor; otherwise the casts throw.
                    var propertyItem = (PropertyGridProperty) parameter;
                    var enumType = GetEnumType(propertyItem);
                    if (enumType != null)
                    {
                        // Values go through int, so enums with values outside the int range throw
                        // here.
                        var name = GetEnumName(enumType, (int) System.Convert.ChangeType(value, typeof(int)),
                                               ((EnumEditorDescriptor) propertyItem.EditorDescriptor).DisplayNames,
                                               enumType.GetEnumValues());
                        // An empty custom name falls back to the base conversion.
                        if (!string.IsNullOrEmpty(name))
                        {
                            return name;
                        }
                    }
                }

                return base.Convert(value, targetType, parameter, culture);
            }

            /// <summary>
            /// Converts a value.
            /// </summary>
            /// <returns>
            /// A converted value. If the method returns null, the valid null value is used.
            /// </returns>
            /// <param name="value">The value that is produced by the binding target.</param><param name="targetType">The type to convert to.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
            public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var stringValue = value as string;
                if (!string.IsNullOrWhiteSpace(stringValue))
                {
                    var propertyItem = (PropertyGridProperty) parameter;
                    var descriptor = (EnumEditorDescriptor) propertyItem.EditorDescriptor;
                    var enumType = GetEnumType(propertyItem);
                    if (enumType == null)
                    {
                        // Without an enum property type, the binding target type is tried instead.
                        enumType = targetType;
                    }
                    if (enumType != null && enumType.IsEnum)
                    {
                        var enumValues = Enum.GetValues(enumType);
                        // Matching compares display text exactly and case-sensitively; the first
                        // match wins when names repeat.
                        foreach (object enumValue in enumValues)
                        {
                            if (GetEnumName(enumType, System.Convert.ToInt32(enumValue, CultureInfo.InvariantCulture), descriptor.DisplayNames, enumValues) == stringValue)
                            {
                                return Enum.ToObject(enumType, enumValue);
                            }
                        }
                    }
                }

                return base.ConvertBack(value, targetType, parameter, culture);
            }
        }

        /// <summary>
        /// Defines the type of editor to use to edit enum values of a property.
        /// </summary>
        public enum EditorType
        {
            /// <summary>
            /// Indicates that combo box will be used to display the enum values.
            /// </summary>
            DropDown,

            /// <summary>
            /// Indicates that all values will be displayed inline.
            /// </summary>
            InLine
        }

        /// <summary>
        /// Retrieves a collection of values to use for auto-complete operation.
        /// </summary>
        /// <returns>
        /// The collection may consist of <see cref="ListItem"/> instances or simple primitive objects
        /// that will be converted to strings using ToString method.
        /// </returns>
        private IList GetAutoCompleteList(PropertyGridEditor editor)
        {
            Type enumType = GetEnumType(editor.Property);
            if (enumType == null)
            {
                // Without an enum type, the custom names themselves are the suggestions.
                return DisplayNames;
            }

            var enumValues = enumType.GetEnumValues();
            var names = new List<string>(enumValues.Length);
            foreach (object enumValue in enumValues)
            {
                names.Add(GetEnumName(enumType, System.Convert.ToInt32(enumValue, CultureInfo.InvariantCulture), DisplayNames, enumValues));
            }

            return names;
        }

        /// <summary>
        /// Retrieves the type of property to work with.
        /// </summary>
        internal static Type GetEnumType(PropertyGridProperty property)
        {
            // Returns the enum type, or the enum under a Nullable; any other or missing type gives
            // null.
            var propertyType = property != null ? property.PropertyType : null;
            if (propertyType != null && !propertyType.IsEnum)
            {
                if (propertyType.IsNullable())
                {
                    propertyType = Nullable.GetUnderlyingType(propertyType);
                    if (!propertyType.IsEnum)
                    {
                        propertyType = null;
                    }
                }
                else
                {
                    propertyType = null;
                }
            }
            return propertyType;
        }

        internal static string GetEnumName(Type enumType, int value, IList displayNames, Array enumValues)
        {
            var enumValue = Enum.ToObject(enumType, value);
            if (displayNames != null && displayNames.Count > 0)
            {
                // Position in the declared values picks the name, so enumValues must be in the
                // same order DisplayNames was written for.
                var index = Array.IndexOf(enumValues, enumValue);
                if (index >= 0 && index < displayNames.Count)
                {
                    return (string) displayNames[index];
                }
            }

            string name = enumType.GetEnumName(enumValue);
            if (!string.IsNullOrEmpty(name))
            {
                // A non-blank DescriptionAttribute replaces the member name; blank descriptions
                // are ignored.
                var descriptionAttribute =
                    (DescriptionAttribute) enumType.GetField(name).GetCustomAttributes(typeof(DescriptionAttribute), false).
                                                    FirstOrDefault();
                if (descriptionAttribute != null && !string.IsNullOrWhiteSpace(descriptionAttribute.Description))
                {
                    name = descriptionAttribute.Description;
                }
            }
            else
            {
                // Values with no declared member, such as combined flags, use Enum.ToString.
                name = enumValue.ToString();
            }
            return name;
        }
    }
}
