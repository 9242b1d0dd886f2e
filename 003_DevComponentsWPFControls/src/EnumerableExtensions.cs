using System.Collections;
using System.Linq;

namespace DevComponents.WPF.Controls
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// True when the sequence yields at least one item.
        /// </summary>
        public static bool HasItems( this IEnumerable source )
        {
            return source != null && source.Cast<object>().Any();
        }
    }
}
