using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A node of an AdvTree: a row with cells, an expander and its child nodes below.
    /// </summary>
    public class AdvTreeNode : AdvRowControl, IItemContainerHost
    {
        public static readonly ComponentResourceKey HorizontalRootLinePenKey = new ComponentResourceKey( typeof( AdvTreeNode ), "HorizontalRootLinePenKey" );
        public static readonly ComponentResourceKey VerticalRootLinePenKey = new ComponentResourceKey( typeof( AdvTreeNode ), "VerticalRootLinePenKey" );

        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
            "IsExpanded", typeof( bool ), typeof( AdvTreeNode ), new FrameworkPropertyMetadata( false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsParentMeasure ) );

        /// <summary>
        /// How far each level is indented; set it on the tree to apply to every node.
        /// </summary>
        public static readonly DependencyProperty IndentProperty = DependencyProperty.RegisterAttached(
            "Indent", typeof( double ), typeof( AdvTreeNode ), new FrameworkPropertyMetadata( 16d, FrameworkPropertyMetadataOptions.Inherits ) );

        public static readonly DependencyProperty ShowHorizontalGridLineProperty = DependencyProperty.Register(
            "ShowHorizontalGridLine", typeof( bool ), typeof( AdvTreeNode ), new PropertyMetadata( false ) );

        private ItemContainerManager _ItemContainerManager;
        private IRootLineAdorner _RootLineAdorner;

        static AdvTreeNode()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( AdvTreeNode ), new FrameworkPropertyMetadata( typeof( AdvTreeNode ) ) );
            ItemsPanelProperty.OverrideMetadata( typeof( AdvTreeNode ), new FrameworkPropertyMetadata( new ItemsPanelTemplate( new FrameworkElementFactory( typeof( AdvTabularControlPanel ) ) ) ) );
        }

        public AdvTreeNode()
        {
            CanHaveItems = true;
            CanUserCollapse = true;
            Loaded += ( s, e ) =>
            {
                if( _RootLineAdorner == null && ParentTable != null && ParentTable.ScrollViewer != null )
                    _RootLineAdorner = new RootLineAdorner( this );
            };
            Unloaded += ( s, e ) =>
            {
                if( _RootLineAdorner != null )
                    _RootLineAdorner.Detatch();
                _RootLineAdorner = null;
            };
        }

        public bool IsExpanded
        {
            get { return (bool)GetValue( IsExpandedProperty ); }
            set { SetValue( IsExpandedProperty, value ); }
        }

        public double Indent
        {
            get { return (double)GetValue( IndentProperty ); }
            set { SetValue( IndentProperty, value ); }
        }

        public bool ShowHorizontalGridLine
        {
            get { return (bool)GetValue( ShowHorizontalGridLineProperty ); }
            set { SetValue( ShowHorizontalGridLineProperty, value ); }
        }

        /// <summary>
        /// Whether dropped items may become children of this node.
        /// </summary>
        public bool CanHaveItems { get; set; }

        public bool CanUserCollapse { get; set; }

        public new ItemsCollection Items
        {
            get { return ItemContainerManager.Items; }
        }

        public ItemContainerManager ItemContainerManager
        {
            get { return _ItemContainerManager ?? ( _ItemContainerManager = new ItemContainerManager( this ) ); }
        }

        public AdvTreeNode ParentNode
        {
            get { return ItemsControlFromItemContainer( this ) as AdvTreeNode; }
        }

        public AdvTree ParentTree
        {
            get { return ParentTable as AdvTree; }
        }

        /// <summary>
        /// The distance of the node's content from the tree's left edge.
        /// </summary>
        public double TreeIndent
        {
            get { return ParentNode != null ? ParentNode.TreeIndent + Indent : 0; }
        }

        public bool HasCells
        {
            get { return CellDefinitions != null && CellDefinitions.Count > 0; }
        }

        public Control Expander
        {
            get { return GetTemplateChild( "PART_Expander" ) as Control; }
        }

        /// <summary>
        /// The part that shows the node as selected.
        /// </summary>
        public FrameworkElement SelectionBoxContainer
        {
            get { return GetTemplateChild( "PART_SelectionBox" ) as FrameworkElement; }
        }

        /// <summary>
        /// The height of the node's own row, without its child nodes.
        /// </summary>
        public override double StackingHeight
        {
            get
            {
                var header = GetTemplateChild( "PART_Header" ) as FrameworkElement;
                return header != null ? header.ActualHeight : base.StackingHeight;
            }
        }

        /// <summary>
        /// The child nodes in order; deep includes the nodes below expanded children.
        /// </summary>
        public IEnumerable<AdvTreeNode> GetChildNodes( bool deep, bool create )
        {
            for( int i = 0; i < base.Items.Count; i++ )
            {
                var node = ItemContainerManager.ContainerFromIndex( i, create ) as AdvTreeNode;
                if( node == null )
                    continue;
                yield return node;
                if( deep && node.IsExpanded )
                    foreach( var child in node.GetChildNodes( true, create ) )
                        yield return child;
            }
        }

        internal void NotifyCellPanelOffsetAdjustmentChanged( double offsetAdjustment )
        {
            if( _RootLineAdorner != null )
                _RootLineAdorner.Refresh();
        }

        protected override bool IsItemItsOwnContainerOverride( object item )
        {
            return item is AdvTreeNode;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AdvTreeNode();
        }

        protected override void PrepareContainerForItemOverride( DependencyObject element, object item )
        {
            base.PrepareContainerForItemOverride( element, item );
            var node = element as AdvTreeNode;
            if( node != null && ParentTable != null )
                node.Connect( ParentTable, item );
        }

        protected override void ClearContainerForItemOverride( DependencyObject element, object item )
        {
            var node = element as AdvTreeNode;
            if( node != null )
                node.Disconnect();
            base.ClearContainerForItemOverride( element, item );
        }
    }
}
