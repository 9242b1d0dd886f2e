using System;
using System.Collections.Generic;

namespace DevComponents.WPF.Controls
{
    public delegate void ColumnRenderDataInvalidatedEventHandler( object sender, ColumnRenderDataInvalidatedEventArgs e );

    /// <summary>
    /// Tells the panels that one column (Column), several (Columns) or all (both null) must be drawn again, and why.
    /// </summary>
    public class ColumnRenderDataInvalidatedEventArgs : EventArgs
    {
        public ColumnRenderDataInvalidatedEventArgs( ColumnDefinition column, ColumnRenderDataInvalidatedReason reason, object originalEventArgs )
        {
            Column = column;
            Reason = reason;
            OriginalEventArgs = originalEventArgs;
        }

        public ColumnRenderDataInvalidatedEventArgs( IList<ColumnDefinition> columns, ColumnRenderDataInvalidatedReason reason )
        {
            Columns = columns;
            Reason = reason;
        }

        public ColumnDefinition Column { get; private set; }

        public IList<ColumnDefinition> Columns { get; private set; }

        public ColumnRenderDataInvalidatedReason Reason { get; private set; }

        public object OriginalEventArgs { get; private set; }
    }
}
