/*
 * Offers attached properties that control templates can read or set on any element.
 * TemplatedParent, CornerRadius and ImageSource only store a value and have no change callback.
 * SetFocusOnLoad is the only property with behaviour: turning it on subscribes a shared Loaded
 * handler, and both that handler and the already-loaded path queue the same focus call on the
 * dispatcher at ContextIdle priority, so focus is applied only after higher-priority work such as
 * layout has run.
 */
namespace DevComponents.WPF.Controls
{
    #region Using Directives

    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Threading;

    #endregion

    /// <summary>
    ///     Provides attached properties for controls that are exposed to templates.
    /// </summary>
    public static class ControlBehavior
    {
        #region templated parent

        /// <summary>
        ///     Identifies the TemplatedParent attached proeprty.
        /// </summary>
        public static readonly DependencyProperty TemplatedParentProperty =
            DependencyProperty.RegisterAttached("TemplatedParent", typeof (FrameworkElement), typeof (ControlBehavior),
                                                new PropertyMetadata(null));

        /// <summary>
        ///     Gets the current template parent.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static FrameworkElement GetTemplatedParent(DependencyObject obj)
        {
            // Returns null unless a value was set or inherited through a style or binding; the
            // cast fails if a non-FrameworkElement value was stored through SetValue directly.
            return (FrameworkElement) obj.GetValue(TemplatedParentProperty);
        }

        /// <summary>
        ///     Sets the current template parent.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetTemplatedParent(DependencyObject obj, FrameworkElement value)
        {
            // Only stores the reference; nothing here reacts to the change.
            obj.SetValue(TemplatedParentProperty, value);
        }

        #endregion

        #region CornerRadius

        /// <summary>
        ///     Identifies the CornerRadius dependency property
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof (CornerRadius), typeof (ControlBehavior),
                                                new PropertyMetadata(new CornerRadius()));

        /// <summary>
        ///     Gets the CornerRadius property.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static CornerRadius GetCornerRadius(DependencyObject obj)
        {
            // The registered default is a CornerRadius with all four radii zero, meaning square
            // corners.
            return (CornerRadius) obj.GetValue(CornerRadiusProperty);
        }

        /// <summary>
        ///     Sets the CornerRadius property.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
        {
            // No callback is registered, so the value only has an effect where a template binds to
            // it.
            obj.SetValue(CornerRadiusProperty, value);
        }

        #endregion

        #region SetFocusOnLoad

        /// <summary>
        ///     Attached property that sets focus when the FrameworkElement is loaded.
        /// </summary>
        public static readonly DependencyProperty SetFocusOnLoadProperty =
            DependencyProperty.RegisterAttached("SetFocusOnLoad", typeof (bool), typeof (ControlBehavior),
                                                new UIPropertyMetadata(false, (s, e) =>
                                                                                  {
                                                                                      // In a designer the property is ignored entirely, so
                                                                                      // neither subscription nor focusing happens at
                                                                                      // design time.
                                                                                      if (DesignerProperties.
                                                                                              GetIsInDesignMode(s))
                                                                                          return;

                                                                                      // Non-FrameworkElement targets are silently ignored,
                                                                                      // because Loaded and IsLoaded exist only on
                                                                                      // FrameworkElement.
                                                                                      FrameworkElement o =
                                                                                          s as FrameworkElement;
                                                                                      if (o == null)
                                                                                          return;
                                                                                      if ((bool) e.NewValue)
                                                                                      {
                                                                                          // Loaded can fire again each time the element is
                                                                                          // reattached to a loaded tree, and each time focus
                                                                                          // is requested again.
                                                                                          o.Loaded +=
                                                                                              HandleLoadedToSetFocus;
                                                                                          // An element that is already loaded will not raise
                                                                                          // Loaded for its current load, so the focus request
                                                                                          // is queued directly instead.
                                                                                          if (o.IsLoaded)
                                                                                          {
                                                                                              // ContextIdle lets pending layout and render work
                                                                                              // finish first, so focus lands on an element that
                                                                                              // has been laid out.
                                                                                              Dispatcher.
                                                                                                  CurrentDispatcher.
                                                                                                  BeginInvoke(
                                                                                                  new System.Action
                                                                                                      <FrameworkElement
                                                                                                      >(
                                                                                                      SetFocusOnLoadedElement),
                                                                                                  DispatcherPriority.
                                                                                                      ContextIdle, o);
                                                                                          }
                                                                                      }
                                                                                      else
                                                                                      {
                                                                                          // Unsubscribing stops future Loaded-driven focusing,
                                                                                          // but a focus call already queued on the dispatcher
                                                                                          // still runs.
                                                                                          o.Loaded -=
                                                                                              HandleLoadedToSetFocus;
                                                                                      }
                                                                                  }));

        /// <summary>
        ///     Gets whether focus is set when the element is loaded.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool GetSetFocusOnLoad(DependencyObject obj)
        {
            // The default is false, meaning no focusing is requested.
            return (bool) obj.GetValue(SetFocusOnLoadProperty);
        }

        /// <summary>
        ///     Sets whether focus is set when the element is loaded.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetSetFocusOnLoad(DependencyObject obj, bool value)
        {
            // Setting true on a loaded element focuses it soon after; setting false only stops
            // later Loaded events from doing so.
            obj.SetValue(SetFocusOnLoadProperty, value);
        }

        /// <summary>
        /// Shared by every element with the property on, so one static handler can be added and
        /// later removed with the same delegate.
        /// </summary>
        private static void HandleLoadedToSetFocus(object sender, System.EventArgs e)
        {
            // Loaded is raised on the element's UI thread, so CurrentDispatcher here is that
            // thread's dispatcher; the sender is the element being focused.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                new System.Action<FrameworkElement>(SetFocusOnLoadedElement),
                DispatcherPriority.ContextIdle, (FrameworkElement) sender);
        }

        /// <summary>
        /// Both queued paths end here, with the element passed as the single dispatcher argument.
        /// </summary>
        private static void SetFocusOnLoadedElement(FrameworkElement element)
        {
            // The null-conditional guard skips focusing when no element was passed.
            element?.FocusOn();
        }

        #endregion

        #region image source

        /// <summary>
        ///     Identifies the ImageSource attached property
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.RegisterAttached("ImageSource", typeof (ImageSource), typeof (ControlBehavior),
                                                new PropertyMetadata(null));

        /// <summary>
        ///     Gets the image source assigned to the target object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static ImageSource GetImageSource(DependencyObject obj)
        {
            // Returns null unless an image has been set; nothing in this class reads the value
            // itself.
            return (ImageSource) obj.GetValue(ImageSourceProperty);
        }

        /// <summary>
        ///     Sets the image source assigned to the target object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetImageSource(DependencyObject obj, ImageSource value)
        {
            // Stores the image for templates to bind to; no change callback is registered, so
            // setting it triggers no behaviour here.
            obj.SetValue(ImageSourceProperty, value);
        }

        #endregion
    }
}
