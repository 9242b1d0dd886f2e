using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A data grid: one AdvGridRow per item, virtualized while scrolling.
    /// </summary>
    public class AdvGrid : AdvTabularControl
    {
        static AdvGrid()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( AdvGrid ), new FrameworkPropertyMetadata( typeof( AdvGrid ) ) );
        }

        protected override ItemContainerManager CreateItemContainerManager()
        {
            return new AdvGridItemContainerManager( this );
        }

        protected override bool IsItemItsOwnContainerOverride( object item )
        {
            return item is AdvGridRow;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AdvGridRow();
        }
    }
}
