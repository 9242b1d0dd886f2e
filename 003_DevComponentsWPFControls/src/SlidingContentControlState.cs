namespace DevComponents.WPF.Controls
{
    public enum SlidingContentControlState
    {
        Normal,
        DockedLeft,
        DockedTop,
        DockedRight,
        DockedBottom
    }
}
