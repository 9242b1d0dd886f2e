/*
 * Supplies an internal attached property that ties a ComboBox template element to its drop-down
 * ToggleButton and drives that button's "MouseOver" and "Normal" visual states and its IsChecked
 * value from events on the element. All wiring happens once, in the property-changed callback: it
 * looks up the owning ComboBox, subscribes focus and mouse handlers on the element and on the
 * toggle, and adds hover and click handling only for a non-editable ComboBox. The getter and
 * setter are the only way in, and the setter uses SetCurrentValue so template bindings survive.
 */
namespace DevComponents.WPF.Controls
{
    #region Using Directives

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    #endregion

    /// <summary>
    /// An attached property that provides the toggle button template part of the
    /// <see cref="RichTextBoxDropDownButton" /> with the appropriate visual state transitions.
    /// </summary>
    /// <exclude/>
    public static class ComboBoxBehavior
    {
        #region fields

        internal static readonly DependencyProperty ToggleIsCheckedOnClickButtonProperty =
            DependencyProperty.RegisterAttached(
            "ToggleIsCheckedOnClickButton",
            typeof(ToggleButton),
            typeof(ComboBoxBehavior),
            new PropertyMetadata(null, (s, e) =>
                                         {
                                             // The direct cast means the property may only be
                                             // attached to a FrameworkElement; any other
                                             // DependencyObject throws InvalidCastException here.
                                             FrameworkElement fe = (FrameworkElement)s;

                                             // The ComboBox is looked up at the moment the value
                                             // changes, so the element must already be under a
                                             // ComboBox in the visual tree then; its IsEditable
                                             // value is also read only once, at this point.
                                             ComboBox parent = fe.GetVisualParent<ComboBox>();
                                             if (parent == null)
                                             {
                                                 // Without a ComboBox ancestor nothing is subscribed,
                                                 // and a later change of the visual tree does not
                                                 // retry the wiring.
                                                 return;
                                             }

                                             // The new value is the ToggleButton whose states and
                                             // IsChecked are driven; clearing it to null skips all
                                             // wiring below.
                                             ToggleButton toggle = (ToggleButton)e.NewValue;

                                             if (toggle != null)
                                             {
                                                 // Keeps the toggle looking hovered for as long as
                                                 // keyboard focus is anywhere inside the element, and
                                                 // returns it to "Normal" once focus leaves.
                                                 fe.IsKeyboardFocusWithinChanged += (a, b) =>
                                                                                        {
                                                                                            if (fe.IsKeyboardFocusWithin)
                                                                                            {
                                                                                                VisualStateManager
                                                                                                    .GoToState(
                                                                                                    toggle,
                                                                                                    "MouseOver",
                                                                                                    true);
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                VisualStateManager.
                                                                                                    GoToState(toggle,
                                                                                                              "Normal",
                                                                                                              true);
                                                                                            }
                                                                                        };

                                                     // When the pointer leaves the toggle itself while
                                                     // focus is still inside the element, "MouseOver" is
                                                     // set again so the focused ComboBox keeps its hover
                                                     // look.
                                                     toggle.MouseLeave += (a, b) =>
                                                     {
                                                         if (fe.IsKeyboardFocusWithin)
                                                         {
                                                            VisualStateManager
                                                                 .GoToState(
                                                                     toggle,
                                                                     "MouseOver",
                                                                     true);
                                                         }
                                                     };
                                           
                                                 // Hovering should not have any effect on the toggle button state like
                                                 // the standard Blend ComboBox template does. Only the read-only combobox
                                                 // control template needs to have this behavior.
                                                 if (!parent.IsEditable)
                                                 {
                                                     // In the read-only ComboBox, entering any part of
                                                     // the element, not just the toggle, shows the toggle
                                                     // as hovered.
                                                     fe.MouseEnter += (a, b) =>
                                                                          {
                                                                              VisualStateManager.
                                                                                  GoToState(toggle, "MouseOver", true);
                                                                          };

                                                     // Re-applying the state on every move restores
                                                     // "MouseOver" if something else changed the toggle's
                                                     // state while the pointer is still over the element.
                                                     fe.MouseMove += (a, b) =>
                                                                         {
                                                                             VisualStateManager.
                                                                                 GoToState(toggle, "MouseOver", true);
                                                                         };

                                                     // Leaving the element drops the hover look only when
                                                     // it has no keyboard focus; otherwise the focus
                                                     // handler above keeps it at "MouseOver".
                                                     fe.MouseLeave += (a, b) =>
                                                                          {
                                                                              if (!fe.IsKeyboardFocusWithin)
                                                                              {
                                                                                  VisualStateManager.
                                                                                      GoToState(toggle, "Normal", true);
                                                                              }
                                                                          };


                                                     // The element reproduces the toggle's own ClickMode,
                                                     // flipping IsChecked on button down for Press and on
                                                     // button up for Release; with ClickMode.Hover no
                                                     // click handler is added.
                                                     if (toggle.ClickMode == ClickMode.Press)
                                                     {
                                                         // When we mouse up within the toggle button, MouseLeftButtonUp
                                                         // within the combobox then handles the event and nulls out it's
                                                         // own capture. This causes a pop behavior where the button would
                                                         // flicker unchecked > checked > back to pre-click state.
                                                         fe.MouseLeftButtonDown += (a, b) =>
                                                                                       {
                                                                                           // IsChecked is a bool?, so the negation maps true to
                                                                                           // false and false to true, while null stays null.
                                                                                           toggle.IsChecked =
                                                                                               !toggle.IsChecked;

                                                                                           // After the flip the toggle is forced back to
                                                                                           // "MouseOver", since the pointer is still over the
                                                                                           // element.
                                                                                           VisualStateManager.
                                                                                               GoToState(toggle,
                                                                                                         "MouseOver",
                                                                                                         true);
                                                                                       };
                                                     }
                                                     else if (toggle.ClickMode == ClickMode.Release)
                                                     {
                                                         fe.MouseLeftButtonUp += (a, b) =>
                                                                                     {
                                                                                         // Same nullable flip as the Press case, done on
                                                                                         // button up; the state is then set to "MouseOver"
                                                                                         // because the pointer is still on the element.
                                                                                         toggle.IsChecked =
                                                                                             !toggle.IsChecked;
                                                                                         VisualStateManager.
                                                                                             GoToState(
                                                                                             toggle, "MouseOver", true);
                                                                                     };
                                                     }
                                                 }
                                             }
                                         }));

        #endregion

        #region methods

        /// <summary>
        /// Gets the toggle button <see cref="DependencyProperty" /> used by the number list attached
        /// property events.
        /// </summary>
        /// <param name="obj"><see cref="FrameworkElement" /> the attached property is applied to.</param>
        /// <returns>A toggle button that is the parent control for the current <see cref="ComboBox" />
        /// visual.</returns>
        internal static ToggleButton GetToggleIsCheckedOnClickButton(FrameworkElement obj)
        {
            // Returns null when nothing was attached, which is the registered default.
            return (ToggleButton)obj.GetValue(ToggleIsCheckedOnClickButtonProperty);
        }

        /// <summary>
        /// Sets the toggle button <see cref="DependencyProperty" /> used by the number list attached
        /// property events.
        /// </summary>
        /// <param name="obj"><see cref="FrameworkElement" /> the attached property is applied to.</param>
        /// <param name="value">A toggle button that is the parent control for the current
        /// <see cref="ComboBox" /> visual.</param>
        internal static void SetToggleIsCheckedOnClickButton(FrameworkElement obj, ToggleButton value)
        {
            // SetCurrentValue changes the effective value without replacing a binding or template
            // setter, and the changed callback above still runs on each change.
            obj.SetCurrentValue(ToggleIsCheckedOnClickButtonProperty, value);
        }

        #endregion
    }
}
