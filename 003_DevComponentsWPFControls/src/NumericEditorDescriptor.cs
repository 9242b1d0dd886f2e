using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines the descriptor for numeric editor.
    /// </summary>
    public class NumericEditorDescriptor : EditorDescriptor
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public NumericEditorDescriptor()
        {
            // NaN leaves the increment to the editor's own default.
            Increment = double.NaN;
            // Negative precision marks it as not set.
            Precision = -1;
            MinValue = double.MinValue;
            MaxValue = double.MaxValue;
            // KeyboardDelay runs 0 to 3, each step 250 ms, so a setting of 1 gives 1 * 250 + 250 =
            // 500 ms.
            RepeatDelay = (int)(SystemParameters.KeyboardDelay * 250) + 250;
            // KeyboardSpeed runs 0 to 31; a setting of 31 gives floor(1000 / 33.5) = 29 ms, and 0
            // gives 400 ms.
            RepeatInterval = (int)Math.Floor(1000d / (SystemParameters.KeyboardSpeed + 2.5));
            EnableInCellEditing = true;
            EnforceMinMax = true;
            RejectNonNumericInput = true;
        }

        /// <summary>
        /// Gets or sets an instance of a <see cref="IValueConverter"/> to be used when displaying the property value
        /// as string. By default ValueToString method is used.
        /// </summary>
        public override IValueConverter ToStringValueConverter
        {
            // Always null, so the editor formats values itself; a value set here is stored by the
            // base but never returned.
            get { return null; }
            set { base.ToStringValueConverter = value; }
        }

        /// <summary>
        /// Retrieves the editor style to use as editor for an item. A property descriptor may override this method
        /// to use a different style.
        /// </summary>
        public override Style GetEditorStyle(PropertyGridItem property)
        {
            return property.TryFindResource(PropertyGridEditor.DefaultNumericEditorStyleKey) as Style;
        }
        
        /// <summary>
        /// Prepares the editor instance for usage based on current values.
        /// </summary>
        protected internal override void PrepareEditor(PropertyGridEditor editor)
        {
            if (EnableInCellEditing && EnforceMinMax)
            {
                // A new rule is added on every call, so repeated preparation of the same
                // descriptor stacks duplicates.
                ValidationRules.Add(new NumericRangeValidationRule {Maximum = MaxValue, Minimum = MinValue});
            }
            base.PrepareEditor(editor);
        }

        /// <summary>
        /// Gets or sets the type of value that is being edited when editor rejects non-numeric input.
        /// By default double type is assumed.
        /// </summary>
        [Obsolete("Use RejectNonNumericInput instead.")]
        public Type RejectNonNumericValuesForType { get; set; }

        /// <summary>
        /// Gets or sets whether non-numeric input is rejected. Rejection means that validation rule is
        /// performed.
        /// </summary>
        public bool RejectNonNumericInput { get; set; }

        /// <summary>
        /// Gets or sets whether automatically created editor should enforce min/max values
        /// when set. Min/Max values for editors are determined by MinValue and MaxValue properties.
        /// </summary>
        public bool EnforceMinMax { get; set; }

        /// <summary>
        /// Gets or sets the auto-repeat delay (in milliseconds) used with up-down updown mechanism. This propertyrepresent the same property as defined on IntegerUpDown and DoubleUpDown.
        /// </summary>
        public int RepeatDelay { get; set; }

        /// <summary>
        /// Gets or sets the auto-repeat interval (in milliseconds) used with up-down updown mechanism. This propertyrepresent the same property as defined on IntegerUpDown and DoubleUpDown.
        /// </summary>
        public int RepeatInterval { get; set; }

        /// <summary>
        /// Gets or sets minimum allowed value. This property has influence only when editor instance
        /// is automatically created. You are free to configure editor on your own.
        /// </summary>
        public double MinValue { get; set; }

        /// <summary>
        /// Gets or sets maximum allowed value. This property has influence only when editor instance
        /// is automatically created. You are free to configure editor on your own.
        /// </summary>
        public double MaxValue { get; set; }

        /// <summary>
        /// Gets or sets the precision of the edited value. This property has influence only when editor instance
        /// is automatically created. You are free to configure editor on your own.
        /// </summary>
        /// <remarks>
        /// This property value should match the value on the underlying primitive value editors used by this editor.
        /// </remarks>
        public double Precision { get; set; }

        /// <summary>
        /// Gets or sets the increment value. This property has influence only when editor instance
        /// is automatically created. You are free to configure editor on your own.
        /// </summary>
        public double Increment { get; set; }
    }
}
