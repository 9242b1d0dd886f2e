namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A helper attached to one element, kept by WeakElementHelperList.
    /// </summary>
    internal interface IWeakElementHelper<T>
    {
        T Element { get; }
    }
}
