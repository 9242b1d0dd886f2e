using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class SelectorEditorDescriptor : EditorDescriptor
    {
        /// <summary>
        /// Where the choices come from: a collection, or a type whose static members are the choices.
        /// </summary>
        public object PossibleValuesSource { get; set; }

        public override Style GetEditorStyle( PropertyGridItem property )
        {
            return property.TryFindResource( PropertyGridEditor.DefaultSelectorEditorStyleKey ) as Style;
        }
    }
}
