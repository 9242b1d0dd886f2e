using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The row of a PropertyGrid; its content is the PropertyGridProperty, edited by a PropertyGridEditor in the template.
    /// </summary>
    public class PropertyGridItem : ContentControl
    {
        static PropertyGridItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( PropertyGridItem ), new FrameworkPropertyMetadata( typeof( PropertyGridItem ) ) );
        }
    }
}
