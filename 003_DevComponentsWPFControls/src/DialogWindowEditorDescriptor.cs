using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines the editor of a property with options specific for a modal dialog editor.
    /// </summary>
    public class DialogWindowEditorDescriptor : EditorDescriptor
    {
        /// <summary>
        /// Sentinel marking Text as never assigned, so null or an empty string can still be set
        /// explicitly and shown as the display text.
        /// </summary>
        private const string TEXT_UNSET_VALUE = "TEXT_UNSET_VALUE";

        /// <summary>
        /// One shared converter serves every descriptor; it reads the descriptor from the converter
        /// parameter, so it must hold no per-descriptor state.
        /// </summary>
        private static readonly DialogWindowEditorStringValueConverter _DefaultValueConverter =
            new DialogWindowEditorStringValueConverter();

        /// <summary>
        /// Initializes a new instance of DialogWindowEditorDescriptor.
        /// </summary>
        public DialogWindowEditorDescriptor()
        {
            // Dialog-edited values are opened in a window rather than typed into the cell.
            EnableInCellEditing = false;
            // Until Text is assigned, the converter falls back to the base string conversion of
            // the value.
            Text = TEXT_UNSET_VALUE;
            // NaN leaves the dialog size unset rather than forcing zero.
            WindowWidth = double.NaN;
            WindowHeight = double.NaN;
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
            // Without the default dialog editor style in the resource scope there is no editor,
            // and DialogWindowStyle is left untouched.
            Style editorStyle = property.TryFindResource(PropertyGridEditor.DefaultDialogWindowEditorStyleKey) as Style;
            if (editorStyle == null)
            {
                return null;
            }

            // An explicitly set DialogWindowStyle wins; otherwise it is taken from the editor
            // style's resources, then from its BasedOn style's resources. Once found, the lookup
            // is not repeated.
            if (DialogWindowStyle == null)
            {
                if (editorStyle.Resources.Contains("DialogWindowStyle"))
                {
                    DialogWindowStyle = editorStyle.Resources["DialogWindowStyle"] as Style;
                }
                else if (editorStyle.BasedOn != null &&
                    editorStyle.BasedOn.Resources.Contains("DialogWindowStyle"))
                {
                    DialogWindowStyle = editorStyle.BasedOn.Resources["DialogWindowStyle"] as Style;
                }
            }
            return editorStyle;
        }

        /// <summary>
        /// Retrieves an instance of a <see cref="IValueConverter"/> to be used to convert between the property value
        /// and its string representation.
        /// </summary>
        public override IValueConverter ToStringValueConverter
        {
            get { return _DefaultValueConverter; }
        }

        /// <summary>
        /// Gets or sets the type of the dialog window to create on editor activation.
        /// </summary>
        public Type DialogWindowType { get; set; }

        /// <summary>
        /// Gets or sets a <see cref="string"/> value to display in the editor.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the title of the target dialog Window object.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the Icon of the target dialog Window object.
        /// </summary>
        public ImageSource WindowIcon { get; set; }

        /// <summary>
        /// Gets or sets the initial height of the dialog Window object.
        /// </summary>
        public double WindowHeight { get; set; }

        /// <summary>
        /// Gets or sets the initial width of the dialog Window object.
        /// </summary>
        public double WindowWidth { get; set; }

        /// <summary>
        /// Gets or sets the Style to apply to the dialog window.
        /// </summary>
        public Style DialogWindowStyle { get; set; }

        /// <summary>
        /// Gets or sets the property definitions to use with property grid that is shown within dialog.
        /// </summary>
        public PropertyDefinitionCollection PropertyGridPropertyDefinitions { get; set; }

        private class DialogWindowEditorStringValueConverter : PropertyToStringValueConverter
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
                var property = parameter as PropertyGridProperty;
                if (property != null)
                {
                    var descriptor = property.EditorDescriptor as DialogWindowEditorDescriptor;
                    if (descriptor != null)
                    {
                        // Only an explicitly assigned Text overrides the value's own string; even
                        // null or empty replaces it.
                        if (descriptor.Text != TEXT_UNSET_VALUE)
                        {
                            return descriptor.Text;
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
                return base.ConvertBack(value, targetType, parameter, culture);
            }
        }
    }
}
