using System;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Base of the objects that describe how a view enters and leaves during a transition.
    /// </summary>
    public abstract class TransitionAnimationProvider : DependencyObject
    {
        [Flags]
        public enum TransitionAnimationFlags
        {
            None = 0
        }

        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.Register( "Duration", typeof( Duration ), typeof( TransitionAnimationProvider ), new PropertyMetadata( new Duration( TimeSpan.FromSeconds( 0.5 ) ) ) );

        public Duration Duration
        {
            get { return (Duration)GetValue( DurationProperty ); }
            set { SetValue( DurationProperty, value ); }
        }
    }
}
