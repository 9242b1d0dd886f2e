using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class BooleanEditorDescriptor : EditorDescriptor
    {
        public override Style GetEditorStyle( PropertyGridItem property )
        {
            return property.TryFindResource( PropertyGridEditor.DefaultBooleanEditorStyleKey ) as Style;
        }
    }
}
