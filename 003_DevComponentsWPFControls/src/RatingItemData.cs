namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Look of the items of a RatingControl: the key of the item container style to use.
    /// </summary>
    public class RatingItemData
    {
        public object StyleKey { get; set; }

        public bool IsSetOnRatingControl { get; set; }
    }
}
