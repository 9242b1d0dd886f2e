using System.Linq;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The container manager of a table: virtualizes rows when the table asks for it and scrolls by content.
    /// </summary>
    public class TabularControlItemContainerManager : ItemContainerManager
    {
        private readonly AdvTabularControl _Table;

        public TabularControlItemContainerManager( AdvTabularControl table )
            : base( table )
        {
            _Table = table;
        }

        public ScrollViewer ScrollViewer
        {
            get { return _Table.ScrollViewer; }
        }

        public override bool IsVirtualizing
        {
            get
            {
                return _Table.VirtualizingMode != TableVirtualizingMode.None && ScrollViewer != null && ScrollViewer.CanContentScroll;
            }
        }

        public double GetAvailableHeight()
        {
            int itemCount;
            return GetAvailableHeight( out itemCount );
        }

        /// <summary>
        /// The height left for scrolling rows: the panel's height less the pinned rows.
        /// </summary>
        public double GetAvailableHeight( out int itemCount )
        {
            itemCount = ItemCount;
            if( Panel == null )
                return 0;

            var pinned = RealizedContainers.OfType<AdvRowControl>().Where( r => r.Pin != Pinning.None ).Sum( r => r.StackingHeight );
            return Panel.AvailableHeight - pinned;
        }
    }
}
