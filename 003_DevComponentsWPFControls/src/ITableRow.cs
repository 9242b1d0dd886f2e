namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A row stacked by the table panel.
    /// </summary>
    public interface ITableRow
    {
        /// <summary>
        /// The height the row takes in the stack, not counting nested rows.
        /// </summary>
        double StackingHeight { get; }
    }
}
