using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Content that slides off any screen edge by a TranslateTransform on the template part
    /// "ContentBorder", and can be dragged back through the "DragThumb" part. Without a
    /// ContentBorder part the control never moves its content.
    /// </summary>
    [DesignTimeVisible(true)]
    public class SlidingContentControl : ContentControl
    {
        /// <summary>
        /// Resource key a theme can use to style the drag thumb.
        /// </summary>
        public static readonly ComponentResourceKey DragThumbStyleKey;
        private FrameworkElement _ContentBorder;

        /// <summary>
        /// Identifies the Duration dependency property.
        /// </summary>
        public static readonly DependencyProperty DurationProperty;
        /// <summary>
        /// Kept private so only this class can change IsDocked; outside code reads it through
        /// IsDockedProperty.
        /// </summary>
        private static readonly DependencyPropertyKey IsDockedPropertyKey;
        /// <summary>
        /// Identifies the IsDocked read-only dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDockedProperty;
        /// <summary>
        /// Identifies the ShowSlideThumbWhenDocked dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowSlideThumbWhenDockedProperty;
        /// <summary>
        /// Identifies the State dependency property.
        /// </summary>
        public static readonly DependencyProperty StateProperty;

        static SlidingContentControl()
        {
            DragThumbStyleKey = new ComponentResourceKey(typeof(SlidingContentControl), "DragThumbStyleKey");
            // Default slide time is 0.2 seconds.
            DurationProperty = DependencyProperty.Register("Duration", typeof(Duration), typeof(SlidingContentControl), new UIPropertyMetadata(new Duration(TimeSpan.FromSeconds(.2))));
            IsDockedPropertyKey = DependencyProperty.RegisterReadOnly("IsDocked", typeof(bool), typeof(SlidingContentControl), new FrameworkPropertyMetadata(false));
            IsDockedProperty = IsDockedPropertyKey.DependencyProperty;
            ShowSlideThumbWhenDockedProperty = DependencyProperty.Register("ShowSlideThumbWhenDocked", typeof(bool), typeof(SlidingContentControl), new UIPropertyMetadata(false));
            // Every State change goes through HandleStateChanged, including changes made by
            // binding or styling.
            StateProperty = DependencyProperty.Register("State", typeof(SlidingContentControlState), typeof(SlidingContentControl), new UIPropertyMetadata(SlidingContentControlState.Normal, (s, e) =>
            {
                ((SlidingContentControl)s).HandleStateChanged((SlidingContentControlState)e.OldValue, (SlidingContentControlState)e.NewValue);
            }));
            // Makes the control look up its default template by its own type.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SlidingContentControl), new FrameworkPropertyMetadata(typeof(SlidingContentControl)));
        }

        /// <summary>
        /// Indicates that the control is currently in-position and ready for user interaction. This property
        /// is false during animations and dragging operations.
        /// </summary>
        public bool IsInPosition { get { return !IsDragging && !IsAnimating; } }
        /// <summary>
        /// Indicates that the user is currently dragging the content visual.
        /// </summary>
        public bool IsDragging { get; private set; }
        /// <summary>
        /// Indicates that a control animation is currently in progress.
        /// </summary>
        public bool IsAnimating { get; private set; }

        /// <summary>
        /// Gets or sets the duration of the sliding animation.
        /// </summary>
        [Description("The duration of the sliding animation.")]
        [Category("Behavior")]
        [Browsable(true)]
        public Duration Duration
        {
            get { return (Duration)GetValue(DurationProperty); }
            set { SetCurrentValue(DurationProperty, value); }
        }

        /// <summary>
        /// Gets a value indicating whether the content is off-screen.
        /// </summary>
        public bool IsDocked
        {
            get { return (bool)GetValue(IsDockedProperty); }
            private set { SetValue(IsDockedPropertyKey, value); }
        }

        /// <summary>
        /// Gets or sets whether a Thumb is shown on the edge of the control which allows the user to drag the content
        /// back into view.
        /// </summary>
        [Description("Determines whether a Thumb is shown on the edge of the control which allows the user to drag the content back into view.")]
        [Category("Behavior")]
        [Browsable(true)]
        public bool ShowSlideThumbWhenDocked
        {
            get { return (bool)GetValue(ShowSlideThumbWhenDockedProperty); }
            set { SetCurrentValue(ShowSlideThumbWhenDockedProperty, value); }
        }

        /// <summary>
        /// Gets or sets the state of the element. From here you can determine whether the content is in view (State = Normal) or off view
        /// to the left, right, bottom or top.
        /// </summary>
        [Description("Determines whether the content is in view (State = Normal) or off view to the left, right, bottom or top.")]
        [Category("Behavior")]
        [Browsable(true)]
        public SlidingContentControlState State
        {
            get { return (SlidingContentControlState)GetValue(StateProperty); }
            set { SetCurrentValue(StateProperty, value); }
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Without a ContentBorder the thumb is never hooked up and UpdateTransform does
            // nothing, so the control behaves as a plain ContentControl.
            _ContentBorder = GetTemplateChild("ContentBorder") as FrameworkElement;
            if (_ContentBorder != null)
            {
                Thumb thumb = GetTemplateChild("DragThumb") as Thumb;
                if (thumb != null)
                {
                    // Each template application attaches these handlers again.
                    thumb.DragDelta += HandleThumbDragDelta;
                    thumb.DragCompleted += HandleThumbDragCompleted;
                }

                // The offset is applied on Loaded because ActualWidth and ActualHeight are still
                // zero before layout, which would leave docked content on screen. Each template
                // application adds another handler.
                Loaded += (a, b) =>
                {
                    UpdateTransform();
                };
            }
        }

        /// <summary>
        /// Called when the size of the control changes.
        /// </summary>
        /// <param name="sizeInfo">Provides information about the old and new sizes.</param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // The docked offset comes from the current size, so it must be recalculated on resize.
            // Otherwise content docked right would show once the control grows.
            UpdateTransform();
        }

        /// <summary>
        /// Handles the state changed event. Entering or leaving the normal state is animated; moving between docked
        /// states is applied immediately.
        /// </summary>
        /// <param name="oldState">Old state value.</param>
        /// <param name="newState">New state value.</param>
        private void HandleStateChanged(SlidingContentControlState oldState, SlidingContentControlState newState)
        {
            // Set before the animation starts so bindings on IsDocked change right away, not when
            // the slide ends.
            IsDocked = newState != SlidingContentControlState.Normal;
            // Only entering or leaving Normal slides. A move from one docked edge to another jumps
            // with zero duration, for example DockedLeft to DockedTop.
            if (newState != SlidingContentControlState.Normal && oldState == SlidingContentControlState.Normal ||
                (oldState != SlidingContentControlState.Normal && newState == SlidingContentControlState.Normal))
            {
                RunStoryboard(Duration);
            }
            else
            {
                RunStoryboard(new Duration(TimeSpan.FromSeconds(0)));
            }
        }
        /// <summary>
        /// Called when the user is dragging the content.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="e">Drag details.</param>
        private void HandleThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            // This cast assumes the RenderTransform is a TranslateTransform. UpdateTransform and
            // RunStoryboard keep it one while ContentBorder exists.
            TranslateTransform previous = (TranslateTransform)_ContentBorder.RenderTransform;
            // Only the axis of the docked edge follows the drag, and the other axis is reset to 0.
            // In Normal state the content does not move.
            switch (State)
            {
                case SlidingContentControlState.DockedLeft:
                case SlidingContentControlState.DockedRight:
                    _ContentBorder.RenderTransform = new TranslateTransform(previous.X + e.HorizontalChange, 0);
                    break;

                case SlidingContentControlState.DockedBottom:
                case SlidingContentControlState.DockedTop:
                    _ContentBorder.RenderTransform = new TranslateTransform(0, previous.Y + e.VerticalChange);
                    break;
            }

            // Set after the first move, so IsInPosition turns false only once dragging has really
            // started.
            IsDragging = true;
        }
        /// <summary>
        /// Called when the user is finished dragging the content. This should either cause to content to hid out of sight or
        /// cause the content to ease back into place.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="e">Drag details.</param>
        private void HandleThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            double dragAmount = 0;
            // The length of the whole drag is taken from the completed event and not from the
            // summed deltas. Direction is ignored.
            switch (State)
            {
                case SlidingContentControlState.DockedLeft:
                case SlidingContentControlState.DockedRight:
                    dragAmount = Math.Abs(e.HorizontalChange);
                    break;

                case SlidingContentControlState.DockedBottom:
                case SlidingContentControlState.DockedTop:
                    dragAmount = Math.Abs(e.VerticalChange);
                    break;
            }

            // Under 3 pixels counts as a click on the thumb and brings the content into view.
            if (dragAmount < 3)
            {
                State = SlidingContentControlState.Normal;
            }
            else if (dragAmount < 160)
            {
                RunStoryboard(Duration);
            }
            else
            {
                State = SlidingContentControlState.Normal;
            }
            IsDragging = false;
        }

        /// <summary>
        /// Runs a storyboard animation to sliding the content in or out of view.
        /// </summary>
        private void RunStoryboard(Duration duration)
        {
            // With no ContentBorder part there is nothing to animate.
            if (_ContentBorder == null)
                return;

            // The target is read from State at call time, so State must be set before this runs.
            Point translateTransformPoint = GetTranslateTransformPoint();

            // No From value is given, so each animation starts at the current offset. A
            // part-dragged panel therefore eases on from where the user let go.
            DoubleAnimation doubleAnimationX = new DoubleAnimation()
            {
                BeginTime = TimeSpan.FromSeconds(0),
                To = translateTransformPoint.X,
                Duration = duration,
            };

            DoubleAnimation doubleAnimationY = new DoubleAnimation()
            {
                BeginTime = TimeSpan.FromSeconds(0),
                To = translateTransformPoint.Y,
                Duration = duration,
            };

            Storyboard.SetTarget(doubleAnimationX, _ContentBorder);
            Storyboard.SetTarget(doubleAnimationY, _ContentBorder);
            Storyboard.SetTargetProperty(doubleAnimationX, new PropertyPath("(FrameworkElement.RenderTransform).(TranslateTransform.X)"));
            Storyboard.SetTargetProperty(doubleAnimationY, new PropertyPath("(FrameworkElement.RenderTransform).(TranslateTransform.Y)"));

            Storyboard storyboard = new Storyboard()
            {
                Children = 
                {
                    doubleAnimationX,
                    doubleAnimationY
                }
            };

            // IsInPosition stays false until Completed fires. A zero-duration run still reports
            // animating until then.
            IsAnimating = true;
            storyboard.Completed += (a, b) =>
            {
                // The visual state is set only after the slide ends, so templates can react once
                // the content has settled.
                VisualStateManager.GoToState(this, State.ToString(), true);
                IsAnimating = false;
            };
            storyboard.Begin();
        }
        /// <summary>
        /// Gets the translation point based on the current position of the content visual.
        /// </summary>
        /// <returns>A point that can be used with the TranslateTransform class.</returns>
        private Point GetTranslateTransformPoint()
        {
            // Normal leaves both offsets at 0, which is the in-view position.
            double translateX = 0;
            double translateY = 0;

            switch (State)
            {
                case SlidingContentControlState.DockedLeft:
                    // One extra pixel past the full size keeps an edge from showing. For example,
                    // width 200 gives X = -201.
                    translateX = -this.ActualWidth - 1;
                    break;

                case SlidingContentControlState.DockedRight:
                    translateX = this.ActualWidth + 1;
                    break;

                case SlidingContentControlState.DockedTop:
                    translateY = -this.ActualHeight - 1;
                    break;

                case SlidingContentControlState.DockedBottom:
                    translateY = this.ActualHeight + 1;
                    break;
            }

            return new Point(translateX, translateY);
        }
        /// <summary>
        /// Called when the the visual needs to be transformed to fit the content into a proper location when in a docked 
        /// state.
        /// </summary>
        private void UpdateTransform()
        {
            if (_ContentBorder == null)
                return;

            Point translateTransformPoint = GetTranslateTransformPoint();
            // Sets the final offset at once with no animation. It gives a new transform, which
            // replaces any in-progress drag offset.
            _ContentBorder.RenderTransform = new TranslateTransform(translateTransformPoint.X, translateTransformPoint.Y);
        }
    }
}
