using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Inserts dropped data into an ItemsControl, before or after the item under the mouse.
    /// </summary>
    public class ItemsControlDropHandler : DropHandler
    {
        public ItemsControlDropHandler()
        {
            Orientation = Orientation.Vertical;
        }

        /// <summary>
        /// The direction the items are laid out in.
        /// </summary>
        public Orientation Orientation { get; set; }

        protected ItemsControl ItemsControl
        {
            get { return (ItemsControl)DropTarget; }
        }

        protected internal override bool CanDrop( Point mousePosition )
        {
            var list = ItemsControl.ItemsSource as IList;
            return Data != null && ( list != null ? !list.IsReadOnly && !list.IsFixedSize : ItemsControl.ItemsSource == null );
        }

        protected override void DoDrop( Point mousePosition )
        {
            var index = GetInsertionIndex( mousePosition );
            var data = Data;
            var list = ItemsControl.ItemsSource as IList ?? ItemsControl.Items;
            var oldIndex = list.IndexOf( data );
            if( oldIndex >= 0 )
            {
                list.RemoveAt( oldIndex );
                if( oldIndex < index )
                    index--;
            }
            list.Insert( index, data );
        }

        protected override IDragDropAdorner CreateAdorner()
        {
            return new InsertionAdorner( DropTarget, Orientation );
        }

        protected override void UpdateAdorner( Point mousePosition )
        {
            Point position;
            UIElement container;
            Dock dock;
            GetInsertionIndex( mousePosition, out position, out container, out dock );
            DropAdorner.SetPosition( position );
        }

        protected int GetInsertionIndex( Point mousePosition )
        {
            Point position;
            UIElement container;
            Dock dock;
            return GetInsertionIndex( mousePosition, out position, out container, out dock );
        }

        /// <summary>
        /// The insertion index, with the neighbouring container, its side and where the insertion mark goes.
        /// </summary>
        protected int GetInsertionIndex( Point mousePosition, out Point position, out UIElement container, out Dock dock )
        {
            var horizontal = Orientation == Orientation.Horizontal;
            var count = ItemsControl.Items.Count;
            position = default( Point );
            container = null;
            dock = horizontal ? Dock.Left : Dock.Top;

            for( int i = 0; i < count; i++ )
            {
                var element = ItemsControl.ItemContainerGenerator.ContainerFromIndex( i ) as UIElement;
                if( element == null || element.Visibility != Visibility.Visible )
                    continue;

                var topLeft = element.TranslatePoint( new Point(), DropTarget );
                var size = element.RenderSize;
                var start = horizontal ? topLeft.X : topLeft.Y;
                var length = horizontal ? size.Width : size.Height;
                var mouse = horizontal ? mousePosition.X : mousePosition.Y;
                container = element;

                if( mouse < start + length / 2 )
                {
                    dock = horizontal ? Dock.Left : Dock.Top;
                    position = topLeft;
                    return i;
                }

                if( mouse < start + length )
                {
                    dock = horizontal ? Dock.Right : Dock.Bottom;
                    position = horizontal ? new Point( topLeft.X + length, topLeft.Y ) : new Point( topLeft.X, topLeft.Y + length );
                    return i + 1;
                }

                dock = horizontal ? Dock.Right : Dock.Bottom;
                position = horizontal ? new Point( topLeft.X + length, topLeft.Y ) : new Point( topLeft.X, topLeft.Y + length );
            }

            return count;
        }
    }
}
