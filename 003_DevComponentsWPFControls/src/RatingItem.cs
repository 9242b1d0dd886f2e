using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// One item of a RatingControl; its State is shown through the visual state of the same name.
    /// </summary>
    public class RatingItem : ContentControl
    {
        public enum RatingItemState
        {
            Unrated,
            Rated,
            AverageRated,
            PreviewRated,
            PreviewUnrated
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register( "Data", typeof( RatingItemData ), typeof( RatingItem ) );

        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register( "State", typeof( RatingItemState ), typeof( RatingItem ),
                new UIPropertyMetadata( RatingItemState.Unrated, ( s, e ) => VisualStateManager.GoToState( (RatingItem)s, e.NewValue.ToString(), true ) ) );

        public static readonly DependencyProperty AverageRatingFractionProperty =
            DependencyProperty.Register( "AverageRatingFraction", typeof( double ), typeof( RatingItem ), new UIPropertyMetadata( 1d ) );

        static RatingItem()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata( typeof( RatingItem ), new FrameworkPropertyMetadata( typeof( RatingItem ) ) );
        }

        public int Value { get; set; }

        public RatingItemData Data
        {
            get { return (RatingItemData)GetValue( DataProperty ); }
            set { SetValue( DataProperty, value ); }
        }

        public RatingItemState State
        {
            get { return (RatingItemState)GetValue( StateProperty ); }
            set { SetValue( StateProperty, value ); }
        }

        public double AverageRatingFraction
        {
            get { return (double)GetValue( AverageRatingFractionProperty ); }
            set { SetValue( AverageRatingFractionProperty, value ); }
        }
    }
}
