using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A row of an AdvGrid, with an optional details section below its cells.
    /// </summary>
    public class AdvGridRow : AdvRowControl
    {
        public static readonly RoutedEvent IsDetailsSectionOpenChangedEvent = EventManager.RegisterRoutedEvent(
            "IsDetailsSectionOpenChanged", RoutingStrategy.Bubble, typeof( RoutedEventHandler ), typeof( AdvGridRow ) );

        public new static readonly DependencyProperty AlternationIndexProperty = DependencyProperty.Register(
            "AlternationIndex", typeof( int ), typeof( AdvGridRow ), new PropertyMetadata( 0 ) );

        public static readonly DependencyProperty IsDetailsSectionOpenProperty = DependencyProperty.Register(
            "IsDetailsSectionOpen", typeof( bool ), typeof( AdvGridRow ),
            new PropertyMetadata( false, ( s, e ) => ( (AdvGridRow)s ).RaiseEvent( new RoutedEventArgs( IsDetailsSectionOpenChangedEvent, s ) ) ) );

        /// <summary>
        /// When true the user cannot resize the row.
        /// </summary>
        public static readonly DependencyProperty LockHeightProperty = DependencyProperty.Register(
            "LockHeight", typeof( bool ), typeof( AdvGridRow ), new PropertyMetadata( false ) );

        static AdvGridRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( AdvGridRow ), new FrameworkPropertyMetadata( typeof( AdvGridRow ) ) );
        }

        public int AlternationIndex
        {
            get { return (int)GetValue( AlternationIndexProperty ); }
            set { SetValue( AlternationIndexProperty, value ); }
        }

        public bool IsDetailsSectionOpen
        {
            get { return (bool)GetValue( IsDetailsSectionOpenProperty ); }
            set { SetValue( IsDetailsSectionOpenProperty, value ); }
        }
    }
}
