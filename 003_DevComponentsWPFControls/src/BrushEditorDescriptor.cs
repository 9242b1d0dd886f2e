using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class BrushEditorDescriptor : EditorDescriptor
    {
        public override Style GetEditorStyle( PropertyGridItem property )
        {
            return property.TryFindResource( PropertyGridEditor.DefaultBrushEditorStyleKey ) as Style;
        }
    }
}
