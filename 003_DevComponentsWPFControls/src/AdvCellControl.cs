using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// One cell of a row: shows the value at its column's binding path of the row's item.
    /// </summary>
    public class AdvCellControl : ContentControl
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected", typeof( bool ), typeof( AdvCellControl ), new PropertyMetadata( false ) );

        static AdvCellControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( AdvCellControl ), new FrameworkPropertyMetadata( typeof( AdvCellControl ) ) );
        }

        public ColumnDefinition CellDefinition { get; private set; }

        public bool IsConnected { get; private set; }

        public bool IsSelected
        {
            get { return (bool)GetValue( IsSelectedProperty ); }
            set { SetValue( IsSelectedProperty, value ); }
        }

        /// <summary>
        /// True while the cell holds a change not yet written to the item.
        /// </summary>
        public bool IsDirty { get; internal set; }

        internal void Connect( AdvRowControl row, ColumnDefinition column )
        {
            CellDefinition = column;
            var path = column.GetEffectiveBindingPath();
            if( string.IsNullOrEmpty( path ) )
                Content = row.Item;
            else
                SetBinding( ContentProperty, new Binding( path ) { Source = row.Item, Mode = BindingMode.OneWay } );

            if( column.GetValue( ColumnDefinition.CellStyleProperty ) != null )
                this.Bind( StyleProperty, column, ColumnDefinition.CellStyleProperty, BindingMode.OneWay );
            this.Bind( PaddingProperty, column, ColumnDefinition.CellPaddingProperty, BindingMode.OneWay );
            this.Bind( HorizontalContentAlignmentProperty, column, ColumnDefinition.CellHorizontalContentAlignmentProperty, BindingMode.OneWay );
            this.Bind( VerticalContentAlignmentProperty, column, ColumnDefinition.CellVerticalContentAlignmentProperty, BindingMode.OneWay );
            IsConnected = true;
        }

        internal void Disconnect()
        {
            BindingOperations.ClearBinding( this, ContentProperty );
            ClearValue( ContentProperty );
            IsConnected = false;
        }
    }
}
