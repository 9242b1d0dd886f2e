using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Shows one group of an AdvGrid's rows (its DataContext is the CollectionViewGroup), expandable.
    /// </summary>
    public class AdvGroupItem : ItemsControl, IItemContainerHost
    {
        public static readonly RoutedEvent IsExpandedChangedEvent = EventManager.RegisterRoutedEvent(
            "IsExpandedChanged", RoutingStrategy.Bubble, typeof( RoutedEventHandler ), typeof( AdvGroupItem ) );

        public new static readonly DependencyProperty AlternationIndexProperty = DependencyProperty.Register(
            "AlternationIndex", typeof( int ), typeof( AdvGroupItem ), new PropertyMetadata( 0 ) );

        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
            "IsExpanded", typeof( bool ), typeof( AdvGroupItem ),
            new PropertyMetadata( true, ( s, e ) => ( (AdvGroupItem)s ).RaiseEvent( new RoutedEventArgs( IsExpandedChangedEvent, s ) ) ) );

        private ItemContainerManager _ItemContainerManager;

        static AdvGroupItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( AdvGroupItem ), new FrameworkPropertyMetadata( typeof( AdvGroupItem ) ) );
            ItemsPanelProperty.OverrideMetadata( typeof( AdvGroupItem ), new FrameworkPropertyMetadata( new ItemsPanelTemplate( new FrameworkElementFactory( typeof( AdvTabularControlPanel ) ) ) ) );
        }

        public int AlternationIndex
        {
            get { return (int)GetValue( AlternationIndexProperty ); }
            set { SetValue( AlternationIndexProperty, value ); }
        }

        public bool IsExpanded
        {
            get { return (bool)GetValue( IsExpandedProperty ); }
            set { SetValue( IsExpandedProperty, value ); }
        }

        /// <summary>
        /// True when the group is split into further groups rather than holding rows.
        /// </summary>
        public bool HasSubGroups
        {
            get
            {
                var group = DataContext as CollectionViewGroup;
                return group != null && !group.IsBottomLevel;
            }
        }

        public ItemContainerManager ItemContainerManager
        {
            get { return _ItemContainerManager ?? ( _ItemContainerManager = new ItemContainerManager( this ) ); }
        }

        ItemsCollection IItemContainerHost.Items
        {
            get { return ItemContainerManager.Items; }
        }

        public Panel ItemsHost
        {
            get { return ItemContainerManager.Panel; }
        }

        protected override bool IsItemItsOwnContainerOverride( object item )
        {
            return item is AdvGridRow;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AdvGridRow();
        }

        protected override void PrepareContainerForItemOverride( DependencyObject element, object item )
        {
            base.PrepareContainerForItemOverride( element, item );
            var row = element as AdvRowControl;
            var table = this.GetVisualParent<AdvTabularControl>();
            if( row != null && table != null )
                row.Connect( table, item );
        }

        protected override void ClearContainerForItemOverride( DependencyObject element, object item )
        {
            var row = element as AdvRowControl;
            if( row != null )
                row.Disconnect();
            base.ClearContainerForItemOverride( element, item );
        }
    }
}
