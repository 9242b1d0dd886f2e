using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Star-style rating built from RatingItem containers. Each item's Value is its position
    /// starting at 1, and an item is shown rated when its Value is at most the current rating.
    /// </summary>
    public class RatingControl : ItemsControl
    {
        static RatingControl()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(RatingControl), new FrameworkPropertyMetadata(typeof(RatingControl)));
        }

        #region fields
        /// <summary>
        /// Bubbles, so a parent can handle rating changes for several controls.
        /// </summary>
        public static readonly RoutedEvent RatingChangedEvent =
            EventManager.RegisterRoutedEvent("RatingChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RatingControl));

        /// <summary>
        /// Every change redraws the averaged display through HandleAverageRatingChanged.
        /// </summary>
        public static readonly DependencyProperty AverageRatingProperty =
            DependencyProperty.Register("AverageRating",
                typeof(double),
                typeof(RatingControl),
                new UIPropertyMetadata(0.0, (s, e) =>
                                            {
                                                 ((RatingControl)s).HandleAverageRatingChanged((double)e.OldValue, (double)e.NewValue);
                                            }));
        /// <summary>
        /// MaxRating is read only when the default items are created and when Rating is coerced.
        /// Changing it later does not add items or coerce Rating again.
        /// </summary>
        public static readonly DependencyProperty MaxRatingProperty =
            DependencyProperty.Register("MaxRating",
                typeof(int),
                typeof(RatingControl),
                new UIPropertyMetadata(5));

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", 
                typeof(Orientation), 
                typeof(RatingControl), 
                new UIPropertyMetadata(Orientation.Horizontal));

        /// <summary>
        /// The coerce callback clamps Rating to the range 0 to MaxRating. For example, 7 with
        /// MaxRating 5 is stored as 5, and -2 is stored as 0.
        /// </summary>
        public static readonly DependencyProperty RatingProperty =
            DependencyProperty.Register("Rating", 
                typeof(int), 
                typeof(RatingControl), 
                new UIPropertyMetadata(0, 
                    (s, e) => { ((RatingControl)s).HandleRatingChanged((int)e.OldValue, (int)e.NewValue); },
                    (s, v) => 
                    {
                        int i = (int)v;
                        if (i < 0)
                            return 0;
                        int max = ((RatingControl)s).MaxRating;
                        if (i > max)
                            return max;
                        return i;
                    }));

        /// <summary>
        /// A new RatingItemData is flagged and may supply the item container style through
        /// HandleRatingItemDataChanged.
        /// </summary>
        public static readonly DependencyProperty RatingItemDataProperty =
            DependencyProperty.Register("RatingItemData",
                typeof(RatingItemData),
                typeof(RatingControl),
                new UIPropertyMetadata(null,
                            (s,e)=>{ ((RatingControl)s).HandleRatingItemDataChanged((RatingItemData)e.OldValue, (RatingItemData)e.NewValue); }));

        public static readonly DependencyProperty StretchProperty =
            DependencyProperty.Register("Stretch",
                typeof(System.Windows.Media.Stretch),
                typeof(RatingControl),
                new UIPropertyMetadata(System.Windows.Media.Stretch.Uniform));
        #endregion

        #region EVENTS
        /// <summary>
        /// Occurs when the value of the property changes.
        /// </summary>
        public event RoutedEventHandler RatingChanged
        {
            add { AddHandler(RatingChangedEvent, value); }
            remove { RemoveHandler(RatingChangedEvent, value); }
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// Gets or sets the average rating measured as double. This is used by the control to represent the average rating for the given rating
        /// item if user has not yet provided a rating for an item.
        /// </summary>
        public double AverageRating
        {
            get { return (double)GetValue(AverageRatingProperty); }
            set { SetCurrentValue(AverageRatingProperty, value); }
        }
        /// <summary>
        /// Gets or sets the max rating that can be entered.
        /// </summary>
        public int MaxRating
        {
            get { return (int)GetValue(MaxRatingProperty); }
            set { SetCurrentValue(MaxRatingProperty, value); }
        }
        /// <summary>
        /// Gets or sets the value indicating the orientation of the rating items.
        /// </summary>
        public System.Windows.Controls.Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetCurrentValue(OrientationProperty, value); }
        }
        /// <summary>
        /// Gets or sets the value set by the user using the visual rating item desired. This value ranges from 0 to the maximum rating.
        /// </summary>
        public int Rating
        {
            get { return (int)GetValue(RatingProperty); }
            set { SetCurrentValue(RatingProperty, value); }
        }
        /// <summary>
        /// Gets or sets the structure that is bound to the items in control. This property is used to customize what each rating item looks
        /// like.
        /// </summary>
        public RatingItemData RatingItemData
        {
            get { return (RatingItemData)GetValue(RatingItemDataProperty); }
            set { SetCurrentValue(RatingItemDataProperty, value); }
        }
        /// <summary>
        /// Gets or sets  a value that describes how an object stretches to fill the space that it's given when the rating items
        /// reside inside stack panel.
        /// </summary>
        public System.Windows.Media.Stretch Stretch
        {
            get { return (System.Windows.Media.Stretch)GetValue(StretchProperty); }
            set { SetCurrentValue(StretchProperty, value); }
        }
        #endregion

        #region OVERRIDES
        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // With no items given, MaxRating items valued 1 to MaxRating are created, so MaxRating
            // must be set before the template is applied.
            if (!HasItems)
            {
                LoadDefaultRatingItems();
            }

            // Go to the correct rating state.
            if (Rating > 0)
                GoToRatedStates();
            else if (AverageRating > 0)
                GoToAveragedRatedStates();
        }
        /// <summary>
        /// Returns true when an object can be its own container in ItemsControl.
        /// </summary>
        /// <param name="item">Item to check if it is its own container.</param>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that are already RatingItem, such as the default ones, are used as containers
            // directly.
            return (item is RatingItem);
        }

        /// <summary>
        /// Returns object representing the container for items in ItemsControl.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RatingItem();
        }

        /// <summary>
        /// Prepares the container for Item display.
        /// </summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            RatingItem rating = (RatingItem)element;
            // A Value of 0 means unset, so the item is numbered by its position. The third item
            // becomes 3.
            if (rating.Value == 0)
                rating.Value = Items.IndexOf(item) + 1;

            // Bind the RatingItemData to item if users have not already binded it.
            if (DependencyExtensions.IsUnsetValue(RatingItem.DataProperty, rating, true))
                rating.Bind(RatingItem.DataProperty, this, RatingItemDataProperty);
        }
        /// <summary>Called when the <see cref="E:System.Windows.UIElement.MouseMove"/> event occurs.</summary>
        /// <param name="e">The event data.</param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            RatingItem item = GetItemUnderMouse();
            // Hover shows a preview up to the hovered item. Moving over a gap between items goes
            // back to the normal display.
            if (item != null)
                GoToPreviewState(item.Value);
            else
                GoToNormalState();
        }
        /// <summary>Called before the <see cref="E:System.Windows.UIElement.MouseLeave"/> event occurs.</summary>
        /// <param name="e">The event data.</param>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            GoToNormalState();
        }
        /// <summary>Called before the <see cref="E:System.Windows.UIElement.MouseLeftButtonDown"/> event occurs.</summary>
        /// <param name="e">The event data.</param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            RatingItem item;
            // A click sets Rating, and the coerce callback and HandleRatingChanged run from there.
            // Setting the same value again raises no RatingChanged.
            if ((item = GetItemUnderMouse()) != null)
            {
                Rating = item.Value;
            }
        }
        /// <summary>
        /// Raises the <see cref="E:RatingChanged"/> event.
        /// </summary>
        protected virtual void OnRatingChanged()
        {
            RoutedEventArgs evt = new RoutedEventArgs(RatingControl.RatingChangedEvent, this);
            base.RaiseEvent(evt);
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Performs processing when RatingItemData property has changed.
        /// </summary>
        /// <param name="oldData">Old value.</param>
        /// <param name="newData">New value.</param>
        private void HandleRatingItemDataChanged(RatingItemData oldData, RatingItemData newData)
        {
            if (newData == null)
                return;

            // Marks the data as attached to a rating control.
            newData.IsSetOnRatingControl = true;
            // The style from StyleKey is used only when ItemContainerStyle has not been set, so an
            // explicit style always wins.
            if (newData.StyleKey != null && DependencyExtensions.IsUnsetValue(ItemsControl.ItemContainerStyleProperty, this, true))
            {
                ItemContainerStyle = TryFindResource(newData.StyleKey) as Style;
            }
        }

        /// <summary>
        /// Called when control needs to put default items in items-control when no Items are present.
        /// </summary>
        private void LoadDefaultRatingItems()
        {
            for (int i = 1; i <= MaxRating; i++)
            {
                Items.Add(new RatingItem() { Value = i });
            }
        }

        /// <summary>
        /// Processing for changes in current rating.
        /// </summary>
        /// <param name="oldRating">Old rating value.</param>
        /// <param name="newRating">New rating value.</param>
        private void HandleRatingChanged(int oldRating, int newRating)
        {
            // While the mouse is over the control the preview stays; the rated display is shown on
            // mouse leave.
            if (!IsMouseOver)
                GoToNormalState();

            OnRatingChanged();
        }
        /// <summary>
        /// Called during processing of changes in AverageRating property.
        /// </summary>
        private void HandleAverageRatingChanged(double oldAverage, double newAverage)
        {
            // The average is shown only when the user has not rated and is not hovering.
            if (Rating <= 0 && !IsMouseOver)
                GoToAveragedRatedStates();
        }

        /// <summary>
        /// Helper function to get item under the mouse.
        /// </summary>
        private static RatingItem GetItemUnderMouse()
        {
            // The cast throws if the element under the mouse is not a UIElement.
            DependencyObject dependencyObject = (UIElement)Mouse.DirectlyOver;

            return dependencyObject.GetVisualParent<RatingItem>();
        }

        /// <summary>
        /// Called when RatingItem has been clicked and selected.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="e">Event data.</param>
        private void HandleRatingItemSelected(object sender, EventArgs e)
        {
            RatingItem item = (RatingItem)sender;
            Rating = item.Value;
        }
        /// <summary>
        /// Called when RatingItem has been previewed by mouse over event.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="e">Event data.</param>
        private void HandleRatingItemPreviewed(object sender, EventArgs e)
        {
            RatingItem item = (RatingItem)sender;
            GoToPreviewState(item.Value);
        }

        /// <summary>
        /// Returns the RatingItem containers for the current items.
        /// </summary>
        private System.Collections.Generic.IEnumerable<RatingItem> GetRatingItems()
        {
            return Items.Cast<object>()
                .Select(o => o as RatingItem ?? ItemContainerGenerator.ContainerFromItem(o) as RatingItem)
                .Where(r => r != null);
        }

        #region STATE METHODS
        /// <summary>
        /// Goes to 'normal' state which depends on whether Rating, or AverageRating have been set.
        /// </summary>
        private void GoToNormalState()
        {
            // With no user rating and no average, the rated path marks every item Unrated.
            if (Rating > 0 || AverageRating == 0.0)
                GoToRatedStates();
            else
                GoToAveragedRatedStates();
        }
        /// <summary>
        /// Goes to average rated state which is used to indicate the average rating data-bound to control but is not yet rated by user.
        /// </summary>
        private void GoToAveragedRatedStates()
        {
            double average = AverageRating;
            // Items up to the ceiling of the average are marked AverageRated. For example, 3.4
            // gives a ceiling of 4, so items 1 to 4 are marked.
            int ceil = (int)Math.Ceiling(average);
            // Each item's RatingItem container is updated.
            foreach (RatingItem item in GetRatingItems())
            {
                if (item.Value <= ceil)
                    item.State = RatingItem.RatingItemState.AverageRated;
                else
                    item.State = RatingItem.RatingItemState.Unrated;

                // Only the item holding the fractional part gets a partial fill. For 3.4, item 4
                // gets 1 - (4 - 3.4) = 0.4, and items 1 to 3 get 1. Items above the ceiling get 0
                // and are marked Unrated.
                if (item.Value > average)
                    item.AverageRatingFraction = Math.Max(0, 1 - (ceil - average));
                else
                    item.AverageRatingFraction = 1d;
            }
        }
        /// <summary>
        /// Goes to the rated state which indicate the rating set by user.
        /// </summary>
        private void GoToRatedStates()
        {
            int localRating = Rating;
            foreach (RatingItem item in GetRatingItems())
            {
                if (item.Value <= localRating)
                    item.State = RatingItem.RatingItemState.Rated;
                else
                    item.State = RatingItem.RatingItemState.Unrated;
            }
        }

        /// <summary>
        /// Goes to preview rating state which indicates the rating selection as the mouse is moved over the items.
        /// </summary>
        /// <param name="rating">Current rating being previewed.</param>
        private void GoToPreviewState(int rating)
        {
            foreach (RatingItem item in GetRatingItems())
            {
                // Items up to the hovered Value show as preview-rated, and the rest as
                // preview-unrated.
                if (item.Value <= rating)
                    item.State = RatingItem.RatingItemState.PreviewRated;
                else
                    item.State = RatingItem.RatingItemState.PreviewUnrated;
            }
        }
        #endregion
        #endregion
    }
}
