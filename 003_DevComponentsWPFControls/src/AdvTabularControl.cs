using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Base of AdvGrid and AdvTree: rows of items laid out by Columns, whose sort, grouping and filter apply to the items.
    /// </summary>
    public abstract class AdvTabularControl : MultiSelector, IItemContainerHost
    {
        public static readonly RoutedUICommand SortColumnAscendingCommand = new RoutedUICommand( "Sort Ascending", "SortColumnAscending", typeof( AdvTabularControl ) );
        public static readonly RoutedUICommand SortColumnDescendingCommand = new RoutedUICommand( "Sort Descending", "SortColumnDescending", typeof( AdvTabularControl ) );
        public static readonly RoutedUICommand ClearColumnSortCommand = new RoutedUICommand( "Clear Sort", "ClearColumnSort", typeof( AdvTabularControl ) );
        public static readonly RoutedUICommand ClearAllSortCommand = new RoutedUICommand( "Clear All Sorting", "ClearAllSort", typeof( AdvTabularControl ) );
        public static readonly RoutedUICommand GroupByColumnCommand = new RoutedUICommand( "Group By This Column", "GroupByColumn", typeof( AdvTabularControl ) );
        public static readonly RoutedUICommand ClearGroupByColumnCommand = new RoutedUICommand( "Ungroup This Column", "ClearGroupByColumn", typeof( AdvTabularControl ) );
        public static readonly RoutedUICommand HideColumnCommand = new RoutedUICommand( "Hide Column", "HideColumn", typeof( AdvTabularControl ) );

        public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register( "Columns", typeof( ColumnDefinitionCollection ), typeof( AdvTabularControl ),
            new PropertyMetadata( null, ( s, e ) => ( (AdvTabularControl)s ).HandleColumnsChanged( (ColumnDefinitionCollection)e.OldValue, (ColumnDefinitionCollection)e.NewValue ) ) );

        public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register( "SelectionMode", typeof( SelectionMode ), typeof( AdvTabularControl ),
            new PropertyMetadata( SelectionMode.Single, ( s, e ) => ( (AdvTabularControl)s ).HandleSelectionModeChanged() ) );

        public static readonly DependencyProperty VirtualizingModeProperty = DependencyProperty.Register( "VirtualizingMode", typeof( TableVirtualizingMode ), typeof( AdvTabularControl ),
            new PropertyMetadata( TableVirtualizingMode.Standard ) );

        private ItemContainerManager _ItemContainerManager;
        private ScrollViewer _ScrollViewer;
        private Panel _ItemsHost;

        static AdvTabularControl()
        {
            ItemsPanelProperty.OverrideMetadata( typeof( AdvTabularControl ), new FrameworkPropertyMetadata( new ItemsPanelTemplate( new FrameworkElementFactory( typeof( AdvTabularControlPanel ) ) ) ) );

            Bind( SortColumnAscendingCommand, ( t, c ) => c.ParentCollection.UpdateColumnSort( c, ListSortDirection.Ascending, false ) );
            Bind( SortColumnDescendingCommand, ( t, c ) => c.ParentCollection.UpdateColumnSort( c, ListSortDirection.Descending, false ) );
            Bind( ClearColumnSortCommand, ( t, c ) => c.ParentCollection.UpdateColumnSort( c, ColumnSort.None ) );
            Bind( GroupByColumnCommand, ( t, c ) => c.GroupByLevel = c.ParentCollection.GroupedColumns.Count + 1 );
            Bind( ClearGroupByColumnCommand, ( t, c ) => c.GroupByLevel = 0 );
            Bind( HideColumnCommand, ( t, c ) => c.Visibility = Visibility.Collapsed );
            CommandManager.RegisterClassCommandBinding( typeof( AdvTabularControl ), new CommandBinding( ClearAllSortCommand, ( s, e ) =>
            {
                var columns = ( (AdvTabularControl)s ).Columns;
                if( columns != null )
                    foreach( var column in columns.Where( c => c.ColumnSort == ColumnSort.Ascending || c.ColumnSort == ColumnSort.Descending ).ToArray() )
                        columns.UpdateColumnSort( column, ColumnSort.None );
            } ) );
        }

        private static void Bind( RoutedUICommand command, System.Action<AdvTabularControl, ColumnDefinition> execute )
        {
            CommandManager.RegisterClassCommandBinding( typeof( AdvTabularControl ), new CommandBinding( command,
                ( s, e ) => execute( (AdvTabularControl)s, (ColumnDefinition)e.Parameter ),
                ( s, e ) => e.CanExecute = e.Parameter is ColumnDefinition && ( (ColumnDefinition)e.Parameter ).ParentCollection != null ) );
        }

        public ColumnDefinitionCollection Columns
        {
            get { return (ColumnDefinitionCollection)GetValue( ColumnsProperty ); }
            set { SetValue( ColumnsProperty, value ); }
        }

        public SelectionMode SelectionMode
        {
            get { return (SelectionMode)GetValue( SelectionModeProperty ); }
            set { SetValue( SelectionModeProperty, value ); }
        }

        public TableVirtualizingMode VirtualizingMode
        {
            get { return (TableVirtualizingMode)GetValue( VirtualizingModeProperty ); }
            set { SetValue( VirtualizingModeProperty, value ); }
        }

        /// <summary>
        /// Keeps every cell of a realized row, even when rows are virtualized.
        /// </summary>
        public bool SuppressCellVirtualization { get; set; }

        /// <summary>
        /// Whether the user may group the rows by a column.
        /// </summary>
        public bool CanGroup { get; set; } = true;

        public bool IsTemplateApplied { get; private set; }

        public ItemContainerManager ItemContainerManager
        {
            get { return _ItemContainerManager ?? ( _ItemContainerManager = CreateItemContainerManager() ); }
        }

        ItemsCollection IItemContainerHost.Items
        {
            get { return ItemContainerManager.Items; }
        }

        public ScrollViewer ScrollViewer
        {
            get { return _ScrollViewer ?? ( _ScrollViewer = GetTemplateChild( "PART_ScrollViewer" ) as ScrollViewer ?? this.GetFirstDescendent<ScrollViewer>() ); }
        }

        /// <summary>
        /// The header row showing the columns.
        /// </summary>
        public ColumnsPresenter ColumnsPresenter
        {
            get { return GetTemplateChild( "PART_ColumnsPresenter" ) as ColumnsPresenter ?? this.GetFirstDescendent<ColumnsPresenter>(); }
        }

        public Panel ItemsHost
        {
            get { return _ItemsHost ?? this.GetFirstDescendent<Panel>( p => p.IsItemsHost ); }
            internal set { _ItemsHost = value; }
        }

        public double ViewportWidthPixels
        {
            get { return ScrollViewer != null ? ScrollViewer.ViewportWidth : ActualWidth; }
        }

        /// <summary>
        /// The viewport width left for the columns that scroll, that is without the pinned columns.
        /// </summary>
        public double AdjustedViewportWidthPixels
        {
            get
            {
                var pinned = Columns == null ? 0 : Columns.PinOrderedColumns.Where( c => c.Pin != ColumnPin.None && c.Visibility == Visibility.Visible ).Sum( c => double.IsNaN( c.PixelWidth ) ? 0 : c.PixelWidth );
                return System.Math.Max( 0, ViewportWidthPixels - pinned );
            }
        }

        protected virtual ItemContainerManager CreateItemContainerManager()
        {
            return new TabularControlItemContainerManager( this );
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _ScrollViewer = null;
            IsTemplateApplied = true;
        }

        protected override void PrepareContainerForItemOverride( DependencyObject element, object item )
        {
            base.PrepareContainerForItemOverride( element, item );
            var row = element as AdvRowControl;
            if( row != null )
                row.Connect( this, item );
        }

        protected override void ClearContainerForItemOverride( DependencyObject element, object item )
        {
            var row = element as AdvRowControl;
            if( row != null )
                row.Disconnect();
            base.ClearContainerForItemOverride( element, item );
        }

        private void HandleSelectionModeChanged()
        {
            CanSelectMultipleItems = SelectionMode != SelectionMode.Single;
            if( Columns != null )
                Columns.SelectionMode = SelectionMode;
        }

        private void HandleColumnsChanged( ColumnDefinitionCollection oldColumns, ColumnDefinitionCollection newColumns )
        {
            if( oldColumns != null )
            {
                RemoveLogicalChild( oldColumns );
                oldColumns.ColumnSortChanged -= HandleColumnSortChanged;
                oldColumns.ColumnGroupingChanged -= HandleColumnGroupingChanged;
                oldColumns.ColumnFilterChanged -= HandleColumnFilterChanged;
            }

            if( newColumns == null )
                return;

            AddLogicalChild( newColumns );
            newColumns.SelectionMode = SelectionMode;
            newColumns.ColumnSortChanged += HandleColumnSortChanged;
            newColumns.ColumnGroupingChanged += HandleColumnGroupingChanged;
            newColumns.ColumnFilterChanged += HandleColumnFilterChanged;
            HandleColumnSortChanged( null, null );
            HandleColumnGroupingChanged( null, null );
            if( newColumns.ColumnFilterInternal != null && Items.CanFilter )
                Items.Filter = newColumns.ColumnFilterInternal;
        }

        private void HandleColumnSortChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            using( Items.DeferRefresh() )
            {
                Items.SortDescriptions.Clear();
                foreach( var sort in Columns.SortDescriptions )
                    Items.SortDescriptions.Add( sort );
            }
        }

        private void HandleColumnGroupingChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            using( Items.DeferRefresh() )
            {
                Items.GroupDescriptions.Clear();
                foreach( var group in Columns.GroupDescriptions )
                    Items.GroupDescriptions.Add( group );
            }
        }

        private void HandleColumnFilterChanged( object sender, PropertyValueChangedEventArgs<System.Predicate<object>> e )
        {
            if( Items.CanFilter )
                Items.Filter = e.NewValue;
        }
    }
}
