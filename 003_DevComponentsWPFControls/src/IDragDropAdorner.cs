using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The mark a DropHandler shows where the dragged data would land.
    /// </summary>
    public interface IDragDropAdorner
    {
        double Height { get; set; }

        void SetPosition( Point position );

        void Detach();
    }
}
