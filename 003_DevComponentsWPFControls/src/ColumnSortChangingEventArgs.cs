using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    public delegate void ColumnSortChangingEventHandler( object sender, ColumnSortChangingEventArgs e );

    /// <summary>
    /// Raised before a column's sort changes; setting Cancel keeps the old sort.
    /// </summary>
    public class ColumnSortChangingEventArgs : CancelEventArgs
    {
        public ColumnSortChangingEventArgs( ColumnDefinition column, ColumnSort newSort, int newSortPriorityLevel )
        {
            Column = column;
            NewSort = newSort;
            NewSortPriorityLevel = newSortPriorityLevel;
        }

        public ColumnDefinition Column { get; private set; }

        public ColumnSort NewSort { get; private set; }

        public int NewSortPriorityLevel { get; private set; }
    }
}
