/*
 * Contract for any object exposing a settable ItemsSource collection.
 */
using System.Collections;

namespace VelneMex.Comun
{
    interface IItemsSource
    {
        IEnumerable ItemsSource { get; set; }
    }
}
