using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A tree of AdvTreeNodes lined up with columns; nodes are counted in display order, expanded children included.
    /// </summary>
    public class AdvTree : AdvTabularControl
    {
        public static readonly DependencyProperty SelectionBoxTypeProperty = DependencyProperty.Register(
            "SelectionBoxType", typeof( AdvTreeSelectionBoxType ), typeof( AdvTree ), new PropertyMetadata( AdvTreeSelectionBoxType.Full ) );

        static AdvTree()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( AdvTree ), new FrameworkPropertyMetadata( typeof( AdvTree ) ) );
        }

        public AdvTreeSelectionBoxType SelectionBoxType
        {
            get { return (AdvTreeSelectionBoxType)GetValue( SelectionBoxTypeProperty ); }
            set { SetValue( SelectionBoxTypeProperty, value ); }
        }

        public new ItemsCollection Items
        {
            get { return ItemContainerManager.Items; }
        }

        public AdvTabularControlPanel TreePanel
        {
            get { return ItemsHost as AdvTabularControlPanel; }
        }

        public AdvTreeNode GetNodeAt( int index, bool create )
        {
            return index < 0 ? null : GetNodes( create ).ElementAtOrDefault( index );
        }

        public int IndexOf( AdvTreeNode node )
        {
            return GetNodes( false ).ToList().IndexOf( node );
        }

        /// <summary>
        /// The shown node whose row covers the position (in tree coordinates), or null.
        /// </summary>
        public AdvTreeNode GetNodeAtVerticalPosition( double y )
        {
            return GetNodes( false ).FirstOrDefault( n =>
            {
                var top = n.TranslatePoint( new Point(), this ).Y;
                return n.IsVisible && y >= top && y < top + n.StackingHeight;
            } );
        }

        /// <summary>
        /// Removes an item, or the item of a node, from the collection holding it.
        /// </summary>
        public void Remove( object item )
        {
            var node = item as AdvTreeNode ?? ItemContainerManager.ContainerFromItem( item, false ) as AdvTreeNode;
            if( node != null )
                ( node.ParentNode != null ? node.ParentNode.Items : Items ).Remove( node.Item );
            else if( Items.Contains( item ) )
                Items.Remove( item );
        }

        private IEnumerable<AdvTreeNode> GetNodes( bool create )
        {
            for( int i = 0; i < base.Items.Count; i++ )
            {
                var node = ItemContainerManager.ContainerFromIndex( i, create ) as AdvTreeNode;
                if( node == null )
                    continue;
                yield return node;
                if( node.IsExpanded )
                    foreach( var child in node.GetChildNodes( true, create ) )
                        yield return child;
            }
        }

        protected override bool IsItemItsOwnContainerOverride( object item )
        {
            return item is AdvTreeNode;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AdvTreeNode();
        }
    }
}
