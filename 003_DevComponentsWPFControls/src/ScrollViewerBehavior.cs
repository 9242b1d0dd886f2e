/*
 * Attached properties that extend a ScrollViewer: settable scroll offsets, auto-hiding scroll
 * bars, wheel-driven horizontal scrolling, and letting a wheel event keep bubbling when the viewer
 * cannot scroll further. Each property's change callback does the work, either scrolling at once
 * or attaching handlers to the viewer. Auto-hiding is run by a per-viewer FadeOutHelper kept in a
 * static weak list. Pointer movement, wheel input and resizing fade the bars in, a dispatcher
 * timer fades them out after FadeOutPeriod of quiet, and hovering a bar holds them fully visible.
 * FadeDuration only sets how long each fade animation takes, and it is read when a helper first
 * builds its storyboards.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
    {
    /// <summary>
    /// This class contains attached properties that enhance the ScrollViewer class.
    /// </summary>
    public static class ScrollViewerBehavior
        {
        /// <summary>
        /// Property definition for HorizontalOffset property.
        /// </summary>
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.RegisterAttached("HorizontalOffset", typeof(double), typeof(ScrollViewerBehavior),
            new UIPropertyMetadata(0.0, (s, e) => ((ScrollViewer)s).ScrollToHorizontalOffset((double)e.NewValue)));

        /// <summary>
        /// Gets horizontal scroll position.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <returns>Horizontal scroll position.</returns>
        public static double GetHorizontalOffset(ScrollViewer obj)
            {
            return (double)obj.GetValue(HorizontalOffsetProperty);
            }

        /// <summary>
        /// Sets horizontal scroll position.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <param name="value">Horizontal scroll position.</param>
        public static void SetHorizontalOffset(ScrollViewer obj, double value)
            {
            // A new value makes the change callback call ScrollToHorizontalOffset. Nothing writes
            // the property back when the user scrolls, so setting the same value again after a
            // manual scroll raises no change and does not scroll.
            obj.SetValue(HorizontalOffsetProperty, value);
            }

        /// <summary>
        /// Property definition for VerticaltOffset property.
        /// </summary>
        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.RegisterAttached("VerticalOffset", typeof(double), typeof(ScrollViewerBehavior),
            new UIPropertyMetadata(0.0, (s, e) => ((ScrollViewer)s).ScrollToVerticalOffset((double)e.NewValue)));

        /// <summary>
        /// Gets vertical scroll position.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <returns>vertical scroll position.</returns>
        public static double GetVerticalOffset(DependencyObject obj)
            {
            return (double)obj.GetValue(VerticalOffsetProperty);
            }

        /// <summary>
        /// Sets vertical scroll position.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <param name="value">Vertical scroll position.</param>
        public static void SetVerticalOffset(DependencyObject obj, double value)
            {
            // The change callback casts the target to ScrollViewer, so setting this on any other
            // DependencyObject throws InvalidCastException.
            obj.SetValue(VerticalOffsetProperty, value);
            }

        /// <summary>
        /// Property definition for FadeDuration property.
        /// </summary>
        public static readonly DependencyProperty FadeDurationProperty =
            DependencyProperty.RegisterAttached("FadeDuration", typeof(Duration), typeof(ScrollViewerBehavior),
            new PropertyMetadata(Duration.Automatic));

        /// <summary>
        /// Gets fade duration.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <returns>Fade duration.</returns>
        public static Duration GetFadeDuration(DependencyObject obj)
            {
            // Duration.Automatic, the default, becomes half a second when the fade storyboards are
            // built.
            return (Duration)obj.GetValue(FadeDurationProperty);
            }

        /// <summary>
        /// Sets fade duration.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <param name="value">Fade duration.</param>
        public static void SetFadeDuration(DependencyObject obj, Duration value)
            {
            // This is read only when a helper first creates each storyboard, and the storyboards
            // are cached, so a later change does not alter fades already built.
            obj.SetValue(FadeDurationProperty, value);
            }

        /// <summary>
        /// Property definition for FadeOutPeriod property.
        /// </summary>
        public static readonly DependencyProperty FadeOutPeriodProperty =
            DependencyProperty.RegisterAttached("FadeOutPeriod", typeof(Duration), typeof(ScrollViewerBehavior),
            new UIPropertyMetadata(Duration.Forever, (s, e) =>
                {
                var duration = (Duration)e.NewValue;

                // A helper is created only for a positive TimeSpan. For Forever, Automatic or
                // zero, an existing helper is only fetched, so such a value on a viewer that never
                // faded does nothing. For example, 2 seconds creates a helper and starts fading,
                // and a later zero tears it down.
                var helper = GetFadeOutHelper((ScrollViewer)s, duration.HasTimeSpan && duration.TimeSpan.TotalSeconds > 0);
                // Assigning Duration on the helper is what calls Setup or TearDown.
                if(helper != null)
                    helper.Duration = duration;
                }));
        /// <summary>
        /// Gets fade out period.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <returns>Fade out period.</returns>
        public static Duration GetFadeOutPeriod(ScrollViewer obj)
            {
            return (Duration)obj.GetValue(FadeOutPeriodProperty);
            }

        /// <summary>
        /// Sets fade out period.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <param name="value">Fade out period.</param>
        public static void SetFadeOutPeriod(ScrollViewer obj, Duration value)
            {
            obj.SetValue(FadeOutPeriodProperty, value);
            }

        /// <summary>
        /// Looks the viewer up in the shared weak list, creating the list on first use. When create
        /// is true and no helper is found, it adds a new one.
        /// </summary>
        private static FadeOutHelper GetFadeOutHelper(ScrollViewer scrollViewer, bool create)
            {
            if (_FadeOutHelpers == null)
                _FadeOutHelpers = new WeakElementHelperList<ScrollViewer>();

            var helper = (FadeOutHelper)_FadeOutHelpers.FindHelper(scrollViewer);
            if (helper == null && create)
                {
                helper = new FadeOutHelper(scrollViewer);
                _FadeOutHelpers.AddHelper(helper);
                }

            return helper;
            }

        /// <summary>
        /// The list holds helpers only weakly. A helper stays reachable through the handlers it
        /// subscribes on its viewer, so once TearDown removes them it may be collected, and a later
        /// positive period creates a fresh one.
        /// </summary>
        private static WeakElementHelperList<ScrollViewer> _FadeOutHelpers;

        /// <summary>
        /// Fades one viewer's scroll bars. The timer exists only between Setup and TearDown, and
        /// while it exists its enabled state tells whether the bars are shown and counting down to
        /// a fade-out.
        /// </summary>
        private class FadeOutHelper : IWeakElementHelper<ScrollViewer>
            {
            Storyboard _FadeOutStoryboard;
            Storyboard _FadeInStoryboard;

            readonly ScrollViewer _ScrollViewer;
            /// <summary>
            /// Captured once in Setup, so scroll bars from a later template change are not tracked.
            /// </summary>
            ScrollBar[] _ScrollBars;
            DispatcherTimer _Timer;
            Duration _Duration;

            public FadeOutHelper(ScrollViewer scrollViewer)
                {
                _ScrollViewer = scrollViewer;
                }

            public ScrollViewer Element
                {
                get { return _ScrollViewer; }
                }

            public Duration Duration
                {
                get
                    {
                    return _Duration;
                    }
                set
                    {
                    _Duration = value;
                    if (_Duration.HasTimeSpan)
                        {
                        // When already set up, Setup returns at once, so a new positive period
                        // reaches the timer only on the next fade-in, which copies Duration into
                        // Interval.
                        if (_Duration.TimeSpan.TotalSeconds > 0)
                            Setup();
                        else
                            TearDown();
                        }
                    else
                        TearDown();
                    }
                }

            void Setup()
                {
                // An existing timer means setup already ran, which keeps repeated calls from
                // subscribing the handlers twice.
                if (_Timer != null)
                    return;

                // Before loading, setup waits for Loaded; HandleScrollViewerLoaded unsubscribes
                // and calls Setup again.
                if (!_ScrollViewer.IsLoaded)
                    _ScrollViewer.Loaded += HandleScrollViewerLoaded;
                else
                    {
                    // The timer starts disabled, and its ticks are queued at ContextIdle, below
                    // input and render priority. The interval is the quiet period before fade-out.
                    _Timer = new DispatcherTimer(DispatcherPriority.ContextIdle, _ScrollViewer.Dispatcher)
                        {
                        Interval = Duration.TimeSpan,
                        };
                    _Timer.Tick += HandleTimerTick;

                    // Preview events reach the viewer before its children see the input, so
                    // movement or wheel input anywhere inside it fades the bars in.
                    _ScrollViewer.PreviewMouseMove += HandleScrollViewerMovement;
                    _ScrollViewer.PreviewMouseWheel += HandleScrollViewerMovement;
                    _ScrollViewer.SizeChanged += HandleScrollViewerSizeChanged;

                    // The bars are collected here and reused by every handler and storyboard.
                    _ScrollBars = _ScrollViewer.GetTemplatedVisuals<ScrollBar>().ToArray();

                    foreach (var scrollBar in _ScrollBars)
                        {
                        scrollBar.MouseEnter += HandleScrollBarMouseEntered;
                        scrollBar.MouseLeave += HandleScrollBarMouseLeave;
                        scrollBar.MouseMove += HandleScrollBarMouseMove;

                        // SetCurrentValue hides the bars without replacing a local value or
                        // binding, and they stay hidden until the first movement.
                        scrollBar.SetCurrentValue(UIElement.OpacityProperty, 0.0);
                        }
                    }
                }

            void TearDown()
                {
                // This is removed before the timer check so that a setup still waiting for Loaded
                // is cancelled even though no timer exists yet.
                _ScrollViewer.Loaded -= HandleScrollViewerLoaded;
                if (_Timer == null)
                    return;

                // Dropping the Tick handler and the reference marks the helper as torn down, so a
                // later Setup builds a new timer.
                _Timer.Tick -= HandleTimerTick;
                _Timer = null;

                // Stopping the controllable storyboards removes their animated opacity, so the
                // value written below shows.
                if (_FadeInStoryboard != null)
                    _FadeInStoryboard.Stop(_ScrollViewer);
                if (_FadeOutStoryboard != null)
                    _FadeOutStoryboard.Stop(_ScrollViewer);

                _ScrollViewer.PreviewMouseMove -= HandleScrollViewerMovement;
                _ScrollViewer.PreviewMouseWheel -= HandleScrollViewerMovement;
                _ScrollViewer.SizeChanged -= HandleScrollViewerSizeChanged;

                foreach (var scrollBar in _ScrollBars)
                    {
                    scrollBar.MouseEnter -= HandleScrollBarMouseEntered;
                    scrollBar.MouseLeave -= HandleScrollBarMouseLeave;
                    scrollBar.MouseMove -= HandleScrollBarMouseMove;

                    // The bars are left fully visible when fading is off.
                    scrollBar.Opacity = 1.0;
                    }
                }

            void HandleScrollViewerLoaded(object sender, RoutedEventArgs e)
                {
                _ScrollViewer.Loaded -= HandleScrollViewerLoaded;
                Setup();
                }

            /// <summary>
            /// A resize may change which bars are needed, so it fades them in like movement does.
            /// </summary>
            void HandleScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
                {
                DoFadeInAnimation();
                }

            void HandleScrollViewerMovement(object sender, MouseEventArgs e)
                {
                DoFadeInAnimation();
                }

            void HandleScrollBarMouseMove(object sender, MouseEventArgs e)
                {
                // The viewer's PreviewMouseMove runs first and re-enables the timer through
                // DoFadeInAnimation, so each move over a bar stops it again to keep the bars from
                // fading while the pointer is on them.
                _Timer.Stop();
                }

            void HandleScrollBarMouseEntered(object sender, MouseEventArgs e)
                {
                // This stops any running fade and pins every bar at full opacity while the pointer
                // is over one of them.
                _Timer.Stop();

                if (_FadeInStoryboard != null)
                    _FadeInStoryboard.Stop(_ScrollViewer);
                if (_FadeOutStoryboard != null)
                    _FadeOutStoryboard.Stop(_ScrollViewer);

                foreach (var scrollBar in _ScrollBars)
                    scrollBar.SetCurrentValue(UIElement.OpacityProperty, 1.0);
                }

            void HandleScrollBarMouseLeave(object sender, MouseEventArgs e)
                {
                // Leaving a bar restarts the countdown, so the bars fade out one period later
                // unless more movement restarts it.
                _Timer.Start();
                }

            void HandleTimerTick(object sender, EventArgs e)
                {
                DoFadeOutAnimation();
                }

            void DoFadeInAnimation()
                {
                // An enabled timer means the bars are already shown. Reassigning Interval restarts
                // its countdown, so with a 2 second period and movement every half second the bars
                // stay visible until 2 seconds after the last movement.
                if (_Timer.IsEnabled)
                    {
                    _Timer.Interval = Duration.TimeSpan;
                    return;
                    }

                if (_FadeInStoryboard == null)
                    _FadeInStoryboard = CreateStoryboard(1);

                // Beginning with isControllable true lets the Stop calls in TearDown and
                // HandleScrollBarMouseEntered halt this storyboard.
                _FadeInStoryboard.Begin(_ScrollViewer, true);
                // Enabling the timer starts the quiet period that ends in HandleTimerTick.
                _Timer.IsEnabled = true;
                }

            void DoFadeOutAnimation()
                {
                if (_FadeOutStoryboard == null)
                    _FadeOutStoryboard = CreateStoryboard(0);

                _FadeOutStoryboard.Begin(_ScrollViewer, true);
                // Disabling marks the bars as hidden, so the next movement takes the fade-in path
                // instead of only restarting the timer.
                _Timer.IsEnabled = false;
                }

            /// <summary>
            /// Builds one DoubleAnimation per captured bar. Each animation has only To set, so it
            /// starts from the bar's current opacity; 1 fades in and 0 fades out.
            /// </summary>
            Storyboard CreateStoryboard(double toOpacity)
                {
                var duration = ScrollViewerBehavior.GetFadeDuration(_ScrollViewer);
                // FadeDuration is read from the viewer only at this moment.
                if (duration == Duration.Automatic)
                    duration = new Duration(TimeSpan.FromSeconds(0.5));

                var storyboard = new Storyboard();
                foreach (var scrollBar in _ScrollBars)
                    {
                    var animation = new DoubleAnimation
                        {
                        To = toOpacity,
                        Duration = duration,
                        };

                    Storyboard.SetTarget(animation, scrollBar);
                    Storyboard.SetTargetProperty(animation, new PropertyPath(UIElement.OpacityProperty));

                    storyboard.Children.Add(animation);
                    }

                return storyboard;
                }
            }

        /// <summary>
        /// Property definition for HorizontalScrollWheel property.
        /// </summary>
        public static readonly DependencyProperty HorizontalScrollWheelProperty =
            DependencyProperty.RegisterAttached("HorizontalScrollWheel", typeof(bool), typeof(ScrollViewerBehavior),
            new FrameworkPropertyMetadata(false, (s, e) =>
                {
                // A handler is attached only when the new value is true.
                if ((bool)e.NewValue)
                    {
                    var sv = (ScrollViewer)s;
                    sv.PreviewMouseWheel += (s1, e1) =>
                        {
                        // Marking the preview event handled keeps the bubbling MouseWheel from
                        // reaching the viewer, so it does not also scroll vertically.
                        e1.Handled = true;
                        // The offset moves by the negated delta: a delta of 120 scrolls left by
                        // 120, and -120 scrolls right by 120.
                        sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e1.Delta);
                        };
                    }
                }));

        /// <summary>
        /// Gets a value indicating whether to use mouse wheel to scroll horizontally.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <returns>Value indicating whether to use mouse wheel to scroll horizontally.</returns>
        public static bool GetHorizontalScrollWheel(DependencyObject obj)
            {
            return (bool)obj.GetValue(HorizontalScrollWheelProperty);
            }

        /// <summary>
        /// Sets a value indicating whether to use mouse wheel to scroll horizontally.
        /// </summary>
        /// <param name="obj">ScrollViewer object.</param>
        /// <param name="value">Value indicating whether to use mouse wheel to scroll horizontally.</param>
        public static void SetHorizontalScrollWheel(DependencyObject obj, bool value)
            {
            obj.SetValue(HorizontalScrollWheelProperty, value);
            }

        /// <summary>
        /// Property definition for IsVerticalScrollChainingEnabled property.
        /// </summary>
        public static readonly DependencyProperty IsVerticalScrollChainingEnabledProperty =
            DependencyProperty.RegisterAttached("IsVerticalScrollChainingEnabled", typeof(bool), typeof(ScrollViewerBehavior),
            new PropertyMetadata(false, (s, e) =>
                {
                // Targets that are not a ScrollViewer are ignored.
                var scrollViewer = s as ScrollViewer;
                if (scrollViewer == null)
                    return;

                // handledEventsToo is needed because the viewer's own wheel handling marks the
                // event handled before instance handlers run. Removal builds a new delegate for
                // the same static method, which compares equal, so RemoveHandler finds it.
                if ((bool)e.NewValue)
                    scrollViewer.AddHandler(ScrollViewer.MouseWheelEvent, new MouseWheelEventHandler(ScrollViewer_MouseWheel), true /* handledEventsToo */ );
                else
                    scrollViewer.RemoveHandler(ScrollViewer.MouseWheelEvent, new MouseWheelEventHandler(ScrollViewer_MouseWheel));
                }));

        /// <summary>
        /// Gets a value indicating whether vertical scroll chaining is enabled.
        /// </summary>
        /// <param name="obj"> ScrollViewer instance. </param>
        /// <returns> Property value. </returns>
        public static bool GetIsVerticalScrollChainingEnabled(DependencyObject obj)
            {
            return (bool)obj.GetValue(IsVerticalScrollChainingEnabledProperty);
            }

        /// <summary>
        /// Sets a value indicating whether vertical scroll chaining is enabled.
        /// </summary>
        /// <param name="obj"> ScrollViewer instance.</param>
        /// <param name="value"> Property value. </param>
        public static void SetIsVerticalScrollChainingEnabled(DependencyObject obj, bool value)
            {
            obj.SetValue(IsVerticalScrollChainingEnabledProperty, value);
            }

        /// <summary>
        /// Runs after the viewer's own wheel handling. It clears Handled whenever this viewer
        /// cannot scroll in the wheel's direction, so the event keeps bubbling to ancestors such as
        /// an outer viewer.
        /// </summary>
        static void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
            {
            // An unhandled event is already bubbling on, so nothing needs to change.
            if (!e.Handled)
                return;

            var scrollViewer = (ScrollViewer)sender;

            // With no visible vertical bar there is nothing to scroll vertically.
            if (scrollViewer.ComputedVerticalScrollBarVisibility != Visibility.Visible)
                {
                e.Handled = false;
                return;
                }

            if (e.Delta < 0)
                {
                // A negative delta scrolls down. The bottom is reached when offset plus viewport
                // meets the extent; for example, with extent 1000, viewport 300 and offset 700,
                // 700 + 300 = 1000, so the event passes on.
                if (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight >= scrollViewer.ExtentHeight)
                    e.Handled = false;
                }
            else
                {
                // A positive or zero delta counts as scrolling up, and only an offset of exactly 0
                // counts as the top.
                if (scrollViewer.VerticalOffset == 0)
                    e.Handled = false;
                }
            }
        }
    }
