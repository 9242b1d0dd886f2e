namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A control whose item containers an ItemContainerManager makes: a table, a tree node or a group item.
    /// </summary>
    public interface IItemContainerHost
    {
        ItemsCollection Items { get; }
    }
}
