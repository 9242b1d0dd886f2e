using System.Collections;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Drags the item under the mouse out of an ItemsControl.
    /// </summary>
    public class ItemsControlDragHandler : DragHandler
    {
        public override object Data
        {
            get
            {
                var itemsControl = DragSource as ItemsControl;
                var container = itemsControl != null && OriginalDragSource != null ? itemsControl.ContainerFromElement( OriginalDragSource ) : null;
                return container != null ? itemsControl.ItemContainerGenerator.ItemFromContainer( container ) : null;
            }
        }

        protected internal override void RemoveDataFromSource()
        {
            var itemsControl = (ItemsControl)DragSource;
            var data = Data;
            var list = itemsControl.ItemsSource as IList;
            if( list != null )
                list.Remove( data );
            else if( itemsControl.ItemsSource == null )
                itemsControl.Items.Remove( data );
        }
    }
}
