using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The header of one column, as wide as the column; a click on its ColumnHeader sorts or selects the column.
    /// </summary>
    public class ColumnPresenter : ContentControl
    {
        public enum SelectionState
        {
            Unselected,
            ColumnSelected,
            SelectedInactive,
            CellSelectedWithin
        }

        public static readonly ComponentResourceKey HeaderHighlightForegroundKey = new ComponentResourceKey( typeof( ColumnPresenter ), "HeaderHighlightForegroundKey" );
        public static readonly ComponentResourceKey HeaderPressedForegroundKey = new ComponentResourceKey( typeof( ColumnPresenter ), "HeaderPressedForegroundKey" );
        public static readonly ComponentResourceKey HeaderSelectHighlightForegroundKey = new ComponentResourceKey( typeof( ColumnPresenter ), "HeaderSelectHighlightForegroundKey" );
        public static readonly ComponentResourceKey ColumnSelectedHeaderForegroundKey = new ComponentResourceKey( typeof( ColumnPresenter ), "ColumnSelectedHeaderForegroundKey" );
        public static readonly ComponentResourceKey SelectedInactiveHeaderForegroundKey = new ComponentResourceKey( typeof( ColumnPresenter ), "SelectedInactiveHeaderForegroundKey" );
        public static readonly ComponentResourceKey CellSelectedHeaderForegroundKey = new ComponentResourceKey( typeof( ColumnPresenter ), "CellSelectedHeaderForegroundKey" );

        private ColumnDefinition _ColumnDefinition;

        static ColumnPresenter()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( ColumnPresenter ), new FrameworkPropertyMetadata( typeof( ColumnPresenter ) ) );
        }

        public ColumnPresenter()
        {
            AddHandler( ColumnHeader.ClickEvent, new RoutedEventHandler( HandleHeaderClick ) );
        }

        public ColumnsPresenter ParentColumns { get; internal set; }

        public ColumnDefinition ColumnDefinition
        {
            get { return _ColumnDefinition; }
            internal set
            {
                if( _ColumnDefinition != null )
                    _ColumnDefinition.PropertyChanged -= HandleColumnPropertyChanged;
                _ColumnDefinition = value;
                if( value == null )
                    return;
                value.PropertyChanged += HandleColumnPropertyChanged;
                this.Bind( ContentProperty, value, ColumnDefinition.HeaderProperty, BindingMode.OneWay );
                this.Bind( ContentTemplateProperty, value, ColumnDefinition.HeaderTemplateProperty, BindingMode.OneWay );
                this.Bind( ContentTemplateSelectorProperty, value, ColumnDefinition.HeaderTemplateSelectorProperty, BindingMode.OneWay );
                this.Bind( WidthProperty, value, ColumnDefinition.PixelWidthProperty, BindingMode.OneWay );
            }
        }

        public bool IsSelectable
        {
            get { return ColumnDefinition != null && ColumnDefinition.IsSelectable; }
        }

        public AdvTabularControl GetParentTable()
        {
            return ParentColumns != null ? ParentColumns.ColumnsOwner : null;
        }

        public SelectionState GetSelectionState()
        {
            if( ColumnDefinition == null )
                return SelectionState.Unselected;
            if( ColumnDefinition.IsSelected )
            {
                var table = GetParentTable();
                return table == null || table.IsKeyboardFocusWithin ? SelectionState.ColumnSelected : SelectionState.SelectedInactive;
            }
            var columns = ColumnDefinition.ParentCollection;
            return columns != null && columns.FocusedColumn == ColumnDefinition ? SelectionState.CellSelectedWithin : SelectionState.Unselected;
        }

        /// <summary>
        /// Selects the selectable columns from this one to the given one; true when done.
        /// </summary>
        public bool ExtendSelection( ColumnPresenter to )
        {
            var columns = ColumnDefinition != null ? ColumnDefinition.ParentCollection : null;
            if( columns == null || to == null || to.ColumnDefinition == null )
                return false;

            var ordered = columns.PinOrderedColumns;
            int from = ordered.IndexOf( ColumnDefinition ), last = ordered.IndexOf( to.ColumnDefinition );
            if( from < 0 || last < 0 )
                return false;

            for( int i = 0; i < ordered.Count; i++ )
                ordered[ i ].IsSelected = ordered[ i ].IsSelectable && i >= System.Math.Min( from, last ) && i <= System.Math.Max( from, last );
            return true;
        }

        private void HandleHeaderClick( object sender, RoutedEventArgs e )
        {
            var column = ColumnDefinition;
            var columns = column != null ? column.ParentCollection : null;
            if( columns == null )
                return;

            switch( columns.HeaderClickBehavior )
            {
                case ColumnHeaderClickBehavior.SortByColumn:
                case ColumnHeaderClickBehavior.SortByColumnWithClear:
                    if( column.ColumnSort == ColumnSort.Unsortable )
                        return;
                    if( columns.HeaderClickBehavior == ColumnHeaderClickBehavior.SortByColumnWithClear )
                        foreach( var other in columns.Where( c => c != column && ( c.ColumnSort == ColumnSort.Ascending || c.ColumnSort == ColumnSort.Descending ) ).ToArray() )
                            columns.UpdateColumnSort( other, ColumnSort.None );
                    columns.UpdateColumnSort( column, column.ColumnSort == ColumnSort.Ascending ? ColumnSort.Descending : ColumnSort.Ascending );
                    break;

                case ColumnHeaderClickBehavior.SelectColumn:
                    if( !IsSelectable )
                        return;
                    var select = !column.IsSelected;
                    if( columns.SelectionMode == SelectionMode.Single )
                        foreach( var other in columns.Where( c => c != column ) )
                            other.IsSelected = false;
                    column.IsSelected = select;
                    break;
            }
        }

        private void HandleColumnPropertyChanged( object sender, DependencyPropertyChangedEventArgs e )
        {
            if( e.Property != ColumnDefinition.IsSelectedProperty )
                return;
            var header = this.GetFirstDescendent<ColumnHeader>();
            if( header != null )
                header.GoToSelectionState( GetSelectionState() );
        }
    }
}
