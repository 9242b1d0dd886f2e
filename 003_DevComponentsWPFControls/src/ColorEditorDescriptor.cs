using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines the editor of a property with options specific for a color editor.
    /// </summary>
    public class ColorEditorDescriptor : EditorDescriptor
    {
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
            return property.TryFindResource(PropertyGridEditor.DefaultColorEditorStyleKey) as Style;
        }

        /// <summary>
        /// Gets or sets the type of color editor to use in property grid.
        /// </summary>
        public EditorType Type { get; set; }

        /// <summary>
        /// Identifies the type of Color Editor.
        /// </summary>
        public enum EditorType
        {
            /// <summary>
            /// Indicates that editor displays as three-state checkbox to the left of the property text
            /// to which it is applied.
            /// </summary>
            ThreeState,

            /// <summary>
            /// Indicates that editor displays as a button with drop-down arrow that shows color picker in
            /// the drop-down area.
            /// </summary>
            DropDown,

            /// <summary>
            /// Indicates that editor will display in a row right of when edit text box and with color picker on the
            /// left.
            /// </summary>
            InRow,

            /// <summary>
            /// Indicates that editor will display in a category editor right bellow the category
            /// and will support on/off as well as regular selection.
            /// </summary>
            InCategory
        }
    }
}
