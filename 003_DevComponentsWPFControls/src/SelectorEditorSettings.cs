/*
 * Configures a selector editor whose value is picked from PossibleValues and shown either as a
 * drop-down or inline. When SelectedValuePath is set, the bound property holds a key read from
 * each possible value by that path. The private converter maps between that key, the matching item
 * and its display text. Convert finds the item whose key equals the bound value and formats that
 * item. ConvertBack formats each item, and on a text match returns the item or its key.
 * AutoCompleteList falls back to display strings built from PossibleValues.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace DevComponents.WPF.Controls
{
    public class SelectorEditorSettings : EditorSettings
    {
        public SelectorEditorSettings()
        {
            ToStringValueConverter = new SelectorEditorToStringValueConverter();
        }

        /// <summary>
        /// Example: new SelectorEditorSettings("Low", "High") stores a two-element object array,
        /// and because arrays have a fixed size, a later Add through the IList throws
        /// NotSupportedException.
        /// </summary>
        public SelectorEditorSettings(params object[] possibleValues)
            : this()
        {
            PossibleValues = possibleValues;
        }

        public enum EditorType
        { DropDown, InLine }

        public EditorType Type { get; set; }

        public DataTemplate ItemTemplate { get; set; }
        public string SelectedValuePath { get; set; }
        /// <summary>
        /// Created lazily on the first read of PossibleValues; GenerateAutoCompleteList reads this
        /// field directly, so it sees null if nothing has been assigned or read yet.
        /// </summary>
        private IList _PossibleValues;
        public IList PossibleValues
        {
            get
            {
                if(_PossibleValues == null)
                    _PossibleValues = new List<object>();
                return _PossibleValues;
            }
            set
            {
                _PossibleValues = value;
            }
        }
        public Binding PossibleValuesBinding { get; set; }
        
        /// <summary>
        /// An explicitly assigned list wins; otherwise a new list is generated on every read and is
        /// not cached.
        /// </summary>
        public override IList AutoCompleteList
        {
            get
            {
                var auto_complete_list = base.AutoCompleteList;
                if(auto_complete_list == null)
                    auto_complete_list = GenerateAutoCompleteList();
                return auto_complete_list;
            }
            set { base.AutoCompleteList = value; }
        }
        protected override ComponentResourceKey DefaultEditorStyleResourceKey
        {
            get { return EditingContentControl.DefaultSelectorEditorStyleKey; }
        }

        private IList GenerateAutoCompleteList()
        {
            if (_PossibleValues == null)
                return null;

            // Without a DisplayMemberPath, the possible values themselves serve as the list.
            if (DisplayMemberPath == null)
                return _PossibleValues;

            var auto_complete_list = new List<string>();

            foreach (var possible_value in _PossibleValues)
            {
                // String items are used as they are; any other item adds its DisplayMemberPath
                // value only when that value is a string, so display values of other types are
                // skipped.
                var display_value = possible_value as string;
                if (display_value == null && DisplayMemberPath != null)
                    display_value = possible_value.GetPropertyValue(DisplayMemberPath) as string;
                if (display_value != null)
                    auto_complete_list.Add(display_value);
            }
            
            return auto_complete_list;
        }

        private class SelectorEditorToStringValueConverter: PropertyToStringValueConverter
        {
            public override object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            {
                var property_value = value;
                // Falls back to the base conversion when the control's settings are of another
                // type.
                var selectorEditorSettings = ((EditingContentControl) parameter).EditorSettings as SelectorEditorSettings;
                if (selectorEditorSettings == null)
                    return base.Convert(value, targetType, parameter, culture);

                var possibleValues = selectorEditorSettings.PossibleValues;
                if(possibleValues != null && !string.IsNullOrEmpty(selectorEditorSettings.SelectedValuePath))
                {
                    foreach (var possible_value in possibleValues)
                    {
                        // Keys are compared with Equals, so a boxed int key does not match a bound
                        // long of the same number.
                        var possible_value_pk = possible_value.GetPropertyValue(selectorEditorSettings.SelectedValuePath);
                        if (possible_value_pk != null && possible_value_pk.Equals(value))
                        {
                            property_value = possible_value;
                            break;
                        }
                    }
                }

                // When no key matches, the raw value is formatted unchanged.
                return base.Convert(property_value, targetType, parameter, culture);
            }

            public override object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            {
                var selectorEditorSettings = ((EditingContentControl)parameter).EditorSettings as SelectorEditorSettings;
                if (selectorEditorSettings == null)
                    return base.ConvertBack(value, targetType, parameter, culture);

                var typed_vaule = value as string;
                // Input that is not a string passes through unchanged.
                if (typed_vaule == null)
                    return value;

                var possible_values = selectorEditorSettings.PossibleValues;
                if (possible_values != null)
                {
                    foreach (var possible_value in possible_values)
                    {
                        // Each item goes through Convert, the same path used for display, so a
                        // match means the text is exactly what the editor shows; because Convert
                        // gets the item and not a key, the key lookup there usually finds nothing
                        // and the item itself is formatted.
                        var value_string_image = Convert(possible_value, typeof (string), parameter, culture) as string;
                        // ToString is used when the formatted result is not a string.
                        if (value_string_image == null)
                            value_string_image = possible_value.ToString();
                        // The comparison is ordinal and case-sensitive, and the first matching
                        // item wins.
                        if (value_string_image == typed_vaule)
                        {
                            if (!string.IsNullOrEmpty(selectorEditorSettings.SelectedValuePath))
                                return possible_value.GetPropertyValue(selectorEditorSettings.SelectedValuePath);
                            return possible_value;
                        }
                    }
                }
                
                // Text that matches no item goes to the base conversion.
                return base.ConvertBack(value, targetType, parameter, culture);
            }

        }

    }
}
