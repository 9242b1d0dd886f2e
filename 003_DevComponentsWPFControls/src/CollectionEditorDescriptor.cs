using System.Windows;

namespace DevComponents.WPF.Controls
{
    public class CollectionEditorDescriptor : EditorDescriptor
    {
        public CollectionEditorDescriptor()
            : base( false )
        {
        }

        public override Style GetEditorStyle( PropertyGridItem property )
        {
            return property.TryFindResource( PropertyGridEditor.DefaultCollectionEditorStyleKey ) as Style;
        }
    }
}
