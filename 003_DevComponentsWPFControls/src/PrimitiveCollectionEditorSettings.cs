/*
 * Configures an editor that shows a list of primitive values as one comma-separated string and
 * parses edits back into that list. A private converter, shared by all instances through a static
 * field, reads its settings from the EditingContentControl passed as the binding parameter.
 * Convert shows the fixed Text when in-cell editing is off and Text was assigned; otherwise it
 * joins the items with ", ". ConvertBack splits the text on commas, converts each piece to the
 * element type and refills the existing list or a newly created one.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class PrimitiveCollectionEditorSettings : EditorSettings
    {
        private static readonly PrimitivesListValueConverter _DefaultValueConverter = new PrimitivesListValueConverter();
        /// <summary>
        /// Marks Text as never assigned; the Text getter reports it as null, but an explicitly
        /// assigned null still counts as set in Convert.
        /// </summary>
        private const String UNSET_TEXT = "Unset Text";
        private String _Text = UNSET_TEXT;

        private class PrimitivesListValueConverter: PropertyToStringValueConverter
        {
            public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The parameter must be an EditingContentControl whose EditorSettings is of this
                // type; otherwise the cast throws.
                var primitiveCollectionEditorSettings = (PrimitiveCollectionEditorSettings)((EditingContentControl)parameter).EditorSettings;

                if (!primitiveCollectionEditorSettings.IsInCellEditingEnabled)
                    if (primitiveCollectionEditorSettings._Text != UNSET_TEXT)
                        return primitiveCollectionEditorSettings.Text;

                var list = value as IList;
                if (list != null && list.Count > 0)
                {
                    var build_display_values = new StringBuilder();
                    foreach (var item in list)
                    {
                        build_display_values.Append(item);
                        build_display_values.Append(", ");
                    }

                    var display_values = build_display_values.ToString();
                    // Example: items 1, 2, 3 build "1, 2, 3, ", and removing the last two
                    // characters gives "1, 2, 3".
                    if (display_values.Length > 0)
                        return display_values.Remove(display_values.Length - 2);
                }
                // Null values, non-list values and empty lists all display as an empty string.
                return string.Empty;
            }

            public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var editingContentControl = (EditingContentControl)parameter;
                var primitiveCollectionEditorSettings = (PrimitiveCollectionEditorSettings)editingContentControl.EditorSettings;
                var list = editingContentControl.Content as IList;

                // With no current list, a new one is created from PropertyType, which then needs a
                // parameterless constructor.
                if(list == null && primitiveCollectionEditorSettings.PropertyType != null)
                    list = Activator.CreateInstance(primitiveCollectionEditorSettings.PropertyType) as IList;

                if (list == null)
                    return null;

                var strValue = (string) value;

                // Empty input, or input equal to the fixed Text, empties the list but returns null
                // rather than the list.
                if (string.IsNullOrEmpty(strValue) || strValue == primitiveCollectionEditorSettings.Text)
                {
                    list.Clear();
                    return null;
                }

                // The element type comes from PropertyType when it is known, and otherwise from
                // the list's runtime type.
                var primitiveType = primitiveCollectionEditorSettings.PropertyType != null
                            ? primitiveCollectionEditorSettings.PropertyType.GetCollectionMemberType()
                            : list.GetType().GetCollectionMemberType();

                // Values are collected here first, so a conversion that throws leaves the original
                // list untouched.
                var typedValues = new ArrayList();
                // Example: "1, 2,,3" splits into "1", " 2" and "3" once the empty piece is
                // dropped; for an int list they are trimmed and become 1, 2 and 3.
                var values = strValue.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length > 0)
                {
                    foreach (var valueString in values)
                    {
                        object typedValue = valueString.Trim();

                        if (primitiveType != typeof (string))
                            typedValue = System.Convert.ChangeType(typedValue, primitiveType);
                        typedValues.Add(typedValue);
                    }
                }
                // The list is cleared and refilled in place, so the caller gets back the same
                // instance it already held.
                list.Clear();
                foreach (var typedValue in typedValues)
                    list.Add(typedValue);
                return list;
            }
        }
        
        public PrimitiveCollectionEditorSettings()
        {
            InitialHeight = 90;
            InitialWidth = Double.NaN;
            // One stateless converter serves every instance, because each call reads its settings
            // from the parameter.
            ToStringValueConverter = _DefaultValueConverter;
            IsInCellEditingEnabled = false;
        }

       
        protected override ComponentResourceKey DefaultEditorStyleResourceKey
        {
            get { return EditingContentControl.DefaultPrimitiveTypeCollectionEditorStyleKey; }
        }
        

        public String Text
        {
            get
            {
                if (_Text != UNSET_TEXT)
                    return _Text;
                else
                    return null;
            }
            set { _Text = value; }
        }

        public bool TrimWhiteSpace { get; set; }

        public double InitialWidth { get; set; }

        public double InitialHeight { get; set; }
    }
}
