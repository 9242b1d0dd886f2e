namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Draws the lines joining a tree node to its child nodes.
    /// </summary>
    public interface IRootLineAdorner
    {
        void Detatch();

        void Refresh();
    }
}
