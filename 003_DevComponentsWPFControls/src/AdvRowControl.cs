using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Base of the rows of a table: shows the cells of the row's item in an AdvCellPanel, one per column.
    /// </summary>
    public abstract class AdvRowControl : ItemsControl, ITableRow
    {
        private AdvCellPanel _CellPanel;

        public AdvTabularControl ParentTable { get; private set; }

        /// <summary>
        /// The data item the row shows.
        /// </summary>
        public object Item { get; private set; }

        public ColumnDefinitionCollection CellDefinitions
        {
            get { return ParentTable != null ? ParentTable.Columns : null; }
        }

        /// <summary>
        /// The table's header row, which the cells line up with.
        /// </summary>
        public ColumnsPresenter CellsColumnsPresenter
        {
            get { return ParentTable != null ? ParentTable.ColumnsPresenter : null; }
        }

        public ItemContainerManager.Pinning Pin { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// True while the row is being tied to its item.
        /// </summary>
        public bool IsConnecting { get; private set; }

        public virtual double StackingHeight
        {
            get
            {
                if( !IsMeasureValid )
                    Measure( new Size( double.PositiveInfinity, double.PositiveInfinity ) );
                return DesiredSize.Height;
            }
        }

        /// <summary>
        /// Sets the height the user dragged the row to.
        /// </summary>
        public void UserSetHeight( double height )
        {
            Height = height;
        }

        protected internal virtual AdvCellControl CreateCell( ColumnDefinition column )
        {
            return new AdvCellControl();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _CellPanel = GetTemplateChild( "PART_CellPanel" ) as AdvCellPanel ?? this.GetFirstDescendent<AdvCellPanel>();
            if( IsConnected )
                ConnectCells();
        }

        internal void Connect( AdvTabularControl table, object item )
        {
            ParentTable = table;
            Item = item;
            ConnectCells();
            IsConnected = true;
        }

        internal void Disconnect()
        {
            if( _CellPanel != null )
                _CellPanel.Disconnect( CellDefinitions );
            IsConnected = false;
        }

        private void ConnectCells()
        {
            if( _CellPanel == null || CellDefinitions == null )
                return;
            IsConnecting = true;
            try
            {
                _CellPanel.ParentRow = this;
                _CellPanel.Connect( CellDefinitions );
            }
            finally
            {
                IsConnecting = false;
            }
        }
    }
}
