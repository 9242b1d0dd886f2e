using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The header row of a table, one ColumnPresenter per column; rows line their cells up with it.
    /// </summary>
    public class ColumnsPresenter : AdvTabularControl
    {
        public static readonly DependencyProperty ColumnDefinitionsProperty = DependencyProperty.Register(
            "ColumnDefinitions", typeof( ColumnDefinitionCollection ), typeof( ColumnsPresenter ),
            new PropertyMetadata( null, ( s, e ) => ( (ColumnsPresenter)s ).HandleColumnDefinitionsChanged( (ColumnDefinitionCollection)e.NewValue ) ) );

        static ColumnsPresenter()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( ColumnsPresenter ), new FrameworkPropertyMetadata( typeof( ColumnsPresenter ) ) );
            var panel = new FrameworkElementFactory( typeof( StackPanel ) );
            panel.SetValue( StackPanel.OrientationProperty, Orientation.Horizontal );
            ItemsPanelProperty.OverrideMetadata( typeof( ColumnsPresenter ), new FrameworkPropertyMetadata( new ItemsPanelTemplate( panel ) ) );
        }

        public ColumnDefinitionCollection ColumnDefinitions
        {
            get { return (ColumnDefinitionCollection)GetValue( ColumnDefinitionsProperty ); }
            set { SetValue( ColumnDefinitionsProperty, value ); }
        }

        /// <summary>
        /// The table the columns belong to.
        /// </summary>
        public AdvTabularControl ColumnsOwner
        {
            get { return this.GetVisualParent<AdvTabularControl>(); }
        }

        public double HeaderHeight
        {
            get { return ActualHeight; }
        }

        public ColumnHeaderClickBehavior HeaderClickBehavior
        {
            get { return ColumnDefinitions != null ? ColumnDefinitions.HeaderClickBehavior : ColumnHeaderClickBehavior.None; }
        }

        public double LeftPinSeparatorWidth
        {
            get { return GetSeparatorWidth( "PART_LeftPinSeparator" ); }
        }

        public double RightPinSeparatorWidth
        {
            get { return GetSeparatorWidth( "PART_RightPinSeparator" ); }
        }

        protected override Size MeasureOverride( Size constraint )
        {
            if( ColumnDefinitions != null )
                ColumnDefinitions.UpdateStarredColumnWidths( ColumnsOwner != null ? ColumnsOwner.ViewportWidthPixels : constraint.Width, false );
            return base.MeasureOverride( constraint );
        }

        protected override bool IsItemItsOwnContainerOverride( object item )
        {
            return item is ColumnPresenter;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ColumnPresenter();
        }

        protected override void PrepareContainerForItemOverride( DependencyObject element, object item )
        {
            base.PrepareContainerForItemOverride( element, item );
            var presenter = (ColumnPresenter)element;
            var column = (ColumnDefinition)item;
            presenter.ParentColumns = this;
            presenter.ColumnDefinition = column;
            presenter.Bind( VisibilityProperty, column, ColumnDefinition.VisibilityProperty, BindingMode.OneWay );
        }

        private double GetSeparatorWidth( string partName )
        {
            var separator = GetTemplateChild( partName ) as FrameworkElement;
            return separator != null && separator.IsVisible ? separator.ActualWidth : 0;
        }

        private void HandleColumnDefinitionsChanged( ColumnDefinitionCollection columns )
        {
            ItemsSource = columns != null ? columns.InternalColumns : null;
            var reorder = columns != null && columns.AllowColumnReorder;
            DragDrop.SetDragHandler( this, reorder ? new ColumnsPresenterDragHandler() : null );
            DragDrop.SetDropHandler( this, reorder ? new ColumnsPresenterDropHandler { Orientation = Orientation.Horizontal } : null );
        }
    }
}
