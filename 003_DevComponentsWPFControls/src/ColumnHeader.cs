/*
 * Makes a column header behave like a button for its ColumnPresenter. Mouse presses and releases
 * become a Click event and an optional Command, timed by ClickMode, and the header moves between
 * the Normal, Disabled, Pressed and Highlighted visual states. The foreground is picked from
 * resource keys that depend on that state, on the parent columns' HeaderClickBehavior and on the
 * presenter's selection state. In extended selection mode, dragging across headers extends the
 * column selection and auto-scrolls near the table edges. When no ContextMenu is assigned, a
 * default menu of sort, group, pin, hide and show-hidden items is built on each opening, and
 * OpeningBuiltInContextMenu is raised first so handlers can change the menu or stop it from being
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Header for one ColumnPresenter. Members that read ColumnPresenter check it for null first,
    /// so a header without one is not clickable and keeps its style foreground.
    /// </summary>
    [DesignTimeVisible(false)]
    public class ColumnHeader : ContentControl
    {
        /// <summary>
        /// The default style key makes the theme style keyed on ColumnHeader apply. IsTabStop is
        /// false so Tab skips headers, even though a mouse press calls Focus().
        /// </summary>
        static ColumnHeader()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColumnHeader), new FrameworkPropertyMetadata(typeof(ColumnHeader)));
            IsTabStopProperty.OverrideMetadata(typeof(ColumnHeader), new FrameworkPropertyMetadata(false));
        }

        /// <summary>
        /// Can be set by the owner; if it is still null when the template is applied,
        /// OnApplyTemplate fills it from the nearest ColumnPresenter visual ancestor.
        /// </summary>
        public ColumnPresenter ColumnPresenter { get; set; }

        /// <summary>
        /// Press point in header coordinates; OnMouseMove measures drag distance from it to decide
        /// when extended selection starts.
        /// </summary>
        private Point _MouseDownPosition;

        public ColumnHeader()
        {
            DragDrop.SetCapturesMouseOk(this, true);
        }

        /// <summary>
        /// Carries the freshly built default menu. If a handler sets Handled, the menu is not
        /// attached and any moved column headers are restored at once.
        /// </summary>
        public class OpeningBuiltInContextMenuEventArgs : RoutedEventArgs
        {
            public OpeningBuiltInContextMenuEventArgs(ContextMenu contextMenu, object sender)
                : base(ColumnHeader.OpeningBuiltInContextMenuEvent, sender)
            {
                ContextMenu = contextMenu;
            }

            public ContextMenu ContextMenu { get; private set; }
        }
        public delegate void OpeningBuiltInContextMenuEventHandler(object sender, OpeningBuiltInContextMenuEventArgs e);
        /// <summary>
        /// Bubbles up from the header, so one handler on an ancestor can adjust the menus of all
        /// headers.
        /// </summary>
        public static readonly RoutedEvent OpeningBuiltInContextMenuEvent =
            EventManager.RegisterRoutedEvent("OpeningBuiltInContextMenu", RoutingStrategy.Bubble, typeof(OpeningBuiltInContextMenuEventHandler), typeof(ColumnHeader));
        public event OpeningBuiltInContextMenuEventHandler OpeningBuiltInContextMenu
        {
            add { this.AddHandler(OpeningBuiltInContextMenuEvent, value); }
            remove { this.RemoveHandler(OpeningBuiltInContextMenuEvent, value); }
        }

        public static readonly RoutedEvent ClickEvent =
            EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColumnHeader));
        public event RoutedEventHandler Click
        {
            add { this.AddHandler(ClickEvent, value); }
            remove { this.RemoveHandler(ClickEvent, value); }
        }

        /// <summary>
        /// Shares ButtonBase's property and its metadata, so the default mode is Release, as on a
        /// button.
        /// </summary>
        public static readonly DependencyProperty ClickModeProperty = ButtonBase.ClickModeProperty.AddOwner(typeof(ColumnHeader));
        public ClickMode ClickMode
        {
            get { return (ClickMode)GetValue(ClickModeProperty); }
            // SetCurrentValue changes the value without removing a binding or style setter that
            // supplies it.
            set { SetCurrentValue(ClickModeProperty, value); }
        }

        public static readonly DependencyProperty CommandProperty = ButtonBase.CommandProperty.AddOwner(typeof(ColumnHeader));
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetCurrentValue(CommandProperty, value); }
        }

        public static readonly DependencyProperty CommandParameterProperty = ButtonBase.CommandParameterProperty.AddOwner(typeof(ColumnHeader));
        public ICommand CommandParameter
        {
            get { return (ICommand)GetValue(CommandParameterProperty); }
            set { SetCurrentValue(CommandParameterProperty, value); }
        }
        
        /// <summary>
        /// Once the template exists, the presenter is resolved and the foreground is set for the
        /// current common and selection state, so the first render already uses the right colors.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (ColumnPresenter == null)
            {
                ColumnPresenter = this.GetVisualParent<ColumnPresenter>();
            }
            if (ColumnPresenter != null)
            {
                UpdateForeground(GetCommonState(), ColumnPresenter.GetSelectionState());
            }
        }

        /// <summary>
        /// Raises Click first, then runs Command. The parameter is read from the property on each
        /// call, so CanExecute and Execute see the same value.
        /// </summary>
        protected virtual void OnClick()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(ColumnHeader.ClickEvent, this);
            RaiseEvent(newEventArgs);

            //  push command if set.
            if (this.Command != null && this.Command.CanExecute(GetValue(CommandParameterProperty)))
            {
                this.Command.Execute(GetValue(CommandParameterProperty));
            }
        }

        /// <summary>
        /// Builds the default menu only when no ContextMenu is assigned. The built menu is cleared
        /// again when it closes, so each opening rebuilds it from the current sort, group and
        /// visibility state.
        /// </summary>
        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            if (ContextMenu != null || ColumnPresenter == null || ColumnPresenter.ColumnDefinition == null)
                return;
            var columnDef = ColumnPresenter.ColumnDefinition;
            if (!columnDef.ParentCollection.IsContextMenuEnabled)
                return;

            OpenDefaultContextMenu(columnDef);
        }

        /// <summary>
        /// The position is stored and the visual state refreshed before the clickability check, so
        /// non-clickable headers still record the press.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            _MouseDownPosition = e.GetPosition(this);
            GoToCommonState();
            Focus();
            if (!IsClickable())
            {
                return;
            }
            switch (ClickMode)
            {
                // In Release mode the click is decided on button up. Capture makes that button up
                // reach this header even if the pointer has left it.
                case ClickMode.Release:
                    CaptureMouse();
                    e.Handled = true;
                    return;

                // In Press mode the click fires at once. Capture is taken only for extended
                // selection, so OnMouseMove keeps receiving moves while the drag crosses other
                // headers.
                case ClickMode.Press:
                    e.Handled = true;
                    OnClick();
                    if (ShouldDoExtendedSelection)
                    {
                        CaptureMouse();
                    }
                    return;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Capture is released before anything else, so no path leaves the mouse captured.
            ReleaseMouseCapture();
            if (ClickMode == ClickMode.Release && IsClickable())
            {
                // The click is raised only when IsPointWithin accepts the release position in
                // header coordinates. Releasing elsewhere raises no Click.
                if (this.IsPointWithin(e.GetPosition(this)))
                {
                    e.Handled = true;
                    OnClick();
                }
            }
            GoToCommonState();

            if (!e.Handled)
            {
                base.OnMouseLeftButtonUp(e);
            }
        }

        /// <summary>
        /// Extended drag selection starts only after the pointer moves more than 4 pixels on either
        /// axis. For example, a press at (10,10) and a move to (13,15) gives max(3,5) = 5, so the
        /// selection is extended.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // special case for dragging over a header to do multiple selections
            if (IsMouseCaptured && ShouldDoExtendedSelection && e.LeftButton == MouseButtonState.Pressed &&
                ColumnPresenter != null)
            {
                var point = e.GetPosition(this);
                var delta = Math.Max(Math.Abs(point.X - _MouseDownPosition.X), Math.Abs(point.Y - _MouseDownPosition.Y));
                if (delta > 4)
                {
                    // Hit-tests the whole column row for the presenter under the pointer, so
                    // dragging over any header can extend the selection to that column.
                    var columnPresenter = ColumnPresenter.ParentColumns.HitTestForOne<ColumnPresenter>(e.GetPosition(ColumnPresenter.ParentColumns));
                    if (columnPresenter != null)
                    {
                        //  Try to auto-scroll if the mouse is getting near the edge of the tabular control
                        AutoScrollForExtendedSelection(e);
                        // ExtendSelection's result decides Handled. An unhandled move falls
                        // through to the hover-state refresh below.
                        e.Handled = ColumnPresenter.ExtendSelection(columnPresenter);
                    }
                }
            }

            if (!e.Handled)
                GoToCommonState();
        }

        /// <summary>
        /// Refreshing on leave turns Highlighted or Pressed back to Normal, because IsMouseOver is
        /// now false.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            GoToCommonState();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Used by the presenter side. The state name is the enum member's name, so the template
        /// needs visual states named after each member.
        /// </summary>
        internal void GoToSelectionState(ColumnPresenter.SelectionState selectionState)
        {
            VisualStateManager.GoToState(this, selectionState.ToString(), true);
            UpdateForeground(GetCommonState(), selectionState);
        }

        /// <summary>
        /// The edge margin is max(20, 15% of the header width), and the left edge is moved right by
        /// ViewportWidthPixels minus AdjustedViewportWidthPixels. With a header width of 100, a
        /// viewport of 500 and an adjusted width of 400, left is 120, so a pointer at 100 scrolls
        /// by -20, and a pointer at 490 passes the right threshold of 480 and scrolls by +10.
        /// </summary>
        private void AutoScrollForExtendedSelection(MouseEventArgs e)
        {
            var table = ColumnPresenter.GetParentTable();
            if (table == null)
                return;
            var scrollViewer = table.ScrollViewer;
            if (scrollViewer == null)
                return;

            var offset = e.GetPosition(scrollViewer).X;
            double scrollOffset = 0;
            var marginWidth = Math.Max(20, RenderSize.Width * 0.15);
            var left = marginWidth + (table.ViewportWidthPixels - table.AdjustedViewportWidthPixels);
            if (offset < left)
                scrollOffset = -left + offset;
            else if (table.ViewportWidthPixels - marginWidth < offset)
                scrollOffset = offset - (table.ViewportWidthPixels - marginWidth);
            if (scrollOffset != 0)
            {
                // The target offset is computed from the current offset now, and the scroll is
                // queued through Dispatcher.ScheduleInvoke with a 20 ms delay.
                Dispatcher.ScheduleInvoke(TimeSpan.FromMilliseconds(20), new Action<double>(scrollViewer.ScrollToHorizontalOffset),
                                          scrollViewer.HorizontalOffset + scrollOffset);
            }
        }

        /// <summary>
        /// Clearing the value first lets states without a matching key, such as Disabled or an
        /// unlisted selection state, fall back to the style's foreground. Pressed and Highlighted
        /// share one key under SelectColumn; Normal picks its key from the selection state.
        /// </summary>
        private void UpdateForeground(string commonState, ColumnPresenter.SelectionState selectionState)
        {
            if (ColumnPresenter == null)
                return;
            var hcb = ColumnPresenter.ParentColumns.HeaderClickBehavior;
            if (hcb == ColumnHeaderClickBehavior.None)
                return;

            //  clear the storyboard value
            ClearValue(ForegroundProperty);
            ComponentResourceKey key = null;
            switch (commonState)
            {
                case "Pressed":
                    key = hcb == ColumnHeaderClickBehavior.SelectColumn ? ColumnPresenter.HeaderSelectHighlightForegroundKey : ColumnPresenter.HeaderPressedForegroundKey;
                    break;
                case "Highlighted":
                    key = hcb == ColumnHeaderClickBehavior.SelectColumn ? ColumnPresenter.HeaderSelectHighlightForegroundKey : ColumnPresenter.HeaderHighlightForegroundKey;
                    break;
                case "Normal":
                    switch (selectionState)
                    {
                            case ColumnPresenter.SelectionState.ColumnSelected:
                                key = ColumnPresenter.ColumnSelectedHeaderForegroundKey;
                            break;
                            case ColumnPresenter.SelectionState.SelectedInactive:
                            key = ColumnPresenter.SelectedInactiveHeaderForegroundKey;
                            break;
                            case ColumnPresenter.SelectionState.CellSelectedWithin:
                            key = ColumnPresenter.CellSelectedHeaderForegroundKey;
                            break;
                    }
                    break;
            }
            if (key != null)
            {
                // A resource reference, not a fixed brush, so the color follows later resource or
                // theme changes.
                SetResourceReference(ForegroundProperty, key);                
            }
        }


        

        /// <summary>
        /// Disabled wins over everything. Pressed and Highlighted appear only while the pointer is
        /// over a clickable header, and the button state is read from the global Mouse, not from an
        /// event.
        /// </summary>
        private string GetCommonState()
        {
            string commonState = "Normal";
            if (!IsEnabled)
            {
                commonState = "Disabled";
            }
            else if (IsMouseOver && IsClickable())
            {
                commonState = (Mouse.LeftButton == MouseButtonState.Pressed) ? "Pressed" : "Highlighted";
            }

            return commonState;
        }

        /// <summary>
        /// SortByColumn needs a sortable column, and SelectColumn needs a selectable presenter. Any
        /// other behavior is clickable unless it is None.
        /// </summary>
        private bool IsClickable()
        {
            ColumnHeaderClickBehavior clickBehavior;
            if (ColumnPresenter == null)
                return false;
            clickBehavior = ColumnPresenter.ParentColumns.HeaderClickBehavior;
            if (clickBehavior == ColumnHeaderClickBehavior.SortByColumn)
            {
                return ColumnPresenter.ColumnDefinition.ColumnSort != ColumnSort.Unsortable;
            }
            if (clickBehavior == ColumnHeaderClickBehavior.SelectColumn)
            {
                return ColumnPresenter.IsSelectable;
            }
            return ColumnPresenter.ParentColumns.HeaderClickBehavior != ColumnHeaderClickBehavior.None;
        }

        /// <summary>
        /// Sets the visual state, then reapplies the foreground for that state so the resource
        /// brush stays in step with the template's storyboards.
        /// </summary>
        private void GoToCommonState()
        {
            string commonState = GetCommonState();
            VisualStateManager.GoToState(this, commonState, true);
            
            // Update Foreground from storyboard
            if (ColumnPresenter != null)
                UpdateForeground(commonState, ColumnPresenter.GetSelectionState());
        }

        /// <summary>
        /// All four conditions must hold: an Extended selection mode, a selectable column, the
        /// SelectColumn behavior on the column definition, and Press click mode.
        /// </summary>
        private bool ShouldDoExtendedSelection {
            get {
                if (ColumnPresenter == null)
                    return false;
                var columnDef = ColumnPresenter.ColumnDefinition;
                return columnDef.ParentCollection.SelectionMode == SelectionMode.Extended && columnDef.IsSelectable &&
                       columnDef.HeaderClickBehavior == ColumnHeaderClickBehavior.SelectColumn && ClickMode == ClickMode.Press;
            }
        }

        /// <summary>
        /// Items are added in groups: sort, clear all, group, pin, hide, then show hidden. A
        /// Separator is inserted only when earlier items exist, so the menu never starts with one.
        /// The column's options gate sort, group, pin and hide; the collection's options gate clear
        /// all and the whole hide section.
        /// </summary>
        private void OpenDefaultContextMenu(ColumnDefinition columnDef)
        {
            var options = columnDef.ContextMenuOptions;
            if (options == ColumnHeaderContextMenuOptions.None)
                return;
            var contentMenu = new ContextMenu();

            if ((options & ColumnHeaderContextMenuOptions.Sort) == ColumnHeaderContextMenuOptions.Sort)
            {
                if (columnDef.ColumnSort != ColumnSort.Unsortable)
                {
                    contentMenu.Items.Add(new MenuItem { CommandTarget = this, Command = AdvTabularControl.SortColumnAscendingCommand, CommandParameter = columnDef});
                    contentMenu.Items.Add(new MenuItem { CommandTarget = this, Command = AdvTabularControl.SortColumnDescendingCommand, CommandParameter = columnDef });
                    if (columnDef.ColumnSort == ColumnSort.Ascending || columnDef.ColumnSort == ColumnSort.Descending)
                    {
                        contentMenu.Items.Add(new MenuItem { CommandTarget = this, Command = AdvTabularControl.ClearColumnSortCommand, CommandParameter = columnDef });
                    }
                }
            }
            if ((columnDef.ParentCollection.ContextMenuOptions & ColumnHeaderContextMenuOptions.Sort) == ColumnHeaderContextMenuOptions.Sort)
            {
                // Clear All Sort is offered only when some other column is sorted ascending or
                // descending.
                if (columnDef.ParentCollection.Where(c => c != columnDef && (c.ColumnSort == ColumnSort.Ascending || c.ColumnSort == ColumnSort.Descending)).HasItems())
                {
                    if (contentMenu.Items.Count > 0)
                    {
                        contentMenu.Items.Add(new Separator());
                    }
                    contentMenu.Items.Add(new MenuItem { CommandTarget = this, Command = AdvTabularControl.ClearAllSortCommand });
                }
            }

            if ((options & ColumnHeaderContextMenuOptions.Group) == ColumnHeaderContextMenuOptions.Group)
            {
                // Grouping needs both the column's CanGroupBy and the owner's CanGroup; without a
                // presenter the group items are skipped.
                if (columnDef.CanGroupBy && ColumnPresenter != null && ColumnPresenter.ParentColumns.ColumnsOwner.CanGroup)
                {
                    if (contentMenu.Items.Count > 0)
                    {
                        contentMenu.Items.Add(new Separator());
                    }
                    contentMenu.Items.Add(new MenuItem { CommandTarget = this, Command = AdvTabularControl.GroupByColumnCommand, CommandParameter = columnDef });
                    contentMenu.Items.Add(new MenuItem { CommandTarget = this, Command = AdvTabularControl.ClearGroupByColumnCommand, CommandParameter = columnDef });
                }
            }

            if ((options & ColumnHeaderContextMenuOptions.Pin) == ColumnHeaderContextMenuOptions.Pin)
            {
                if (contentMenu.Items.Count > 0)
                {
                    contentMenu.Items.Add(new Separator());
                }
                // The pin items use plain text headers and the column's own PinCommand, with the
                // target ColumnPin as the parameter.
                contentMenu.Items.Add(new MenuItem { Header = "Pin Left", CommandParameter = ColumnPin.Left, Command = columnDef.PinCommand });
                contentMenu.Items.Add(new MenuItem { Header = "Pin Right", CommandParameter = ColumnPin.Right, Command = columnDef.PinCommand });
                contentMenu.Items.Add(new MenuItem { Header = "Unpin", CommandParameter = ColumnPin.NotPinned, Command = columnDef.PinCommand });
            }

            // A UIElement can sit in only one place in the element tree. UIElement headers of
            // hidden columns are moved into the menu items, with the column header set to null,
            // and recorded here so they can be put back.
            Dictionary<ColumnDefinition, object> headersToPutBack = null;
            if ((columnDef.ParentCollection.ContextMenuOptions & ColumnHeaderContextMenuOptions.Hide) == ColumnHeaderContextMenuOptions.Hide)
            {
                var hiddenItems = columnDef.ParentCollection.Where(c => c.Visibility != Visibility.Visible).ToArray();
                var hasCommands = contentMenu.Items.Count > 0;
                if ((options & ColumnHeaderContextMenuOptions.Hide) == ColumnHeaderContextMenuOptions.Hide)
                {
                    //  can only hide if there are multiple columns
                    if (columnDef.ParentCollection.Count - hiddenItems.Length > 1)
                    {
                        if (hasCommands)
                        {
                            contentMenu.Items.Add(new Separator());
                            // Resetting the flag keeps a second separator from being added between
                            // the Hide item and the show-hidden submenu.
                            hasCommands = false;
                        }
                        contentMenu.Items.Add(new MenuItem { CommandTarget = this, Command = AdvTabularControl.HideColumnCommand, CommandParameter = columnDef });
                    }
                }

                if (hiddenItems.HasItems())
                {
                    if (hasCommands)
                    {
                        contentMenu.Items.Add(new Separator());
                    }
                    var hiddenColumnsItem = new MenuItem { Header = "Show Hidden Columns" };
                    // One command is shared by all submenu items, and each item passes its own
                    // column as the parameter to make visible.
                    var showColumnCommand = new RelayCommand(p => { ((ColumnDefinition)p).Visibility = Visibility.Visible; });
                    foreach (var c in hiddenItems)
                    {
                        var header = c.Header;
                        if (header is UIElement)
                        {
                            if (headersToPutBack == null)
                                headersToPutBack = new Dictionary<ColumnDefinition, object>();
                            headersToPutBack[c] = header;
                            c.Header = null;
                        }
                        hiddenColumnsItem.Items.Add(new MenuItem
                                                        {
                                                            Header = header,
                                                            HeaderTemplate = c.HeaderTemplate,
                                                            HeaderTemplateSelector = c.HeaderTemplateSelector,
                                                            Command = showColumnCommand,
                                                            CommandParameter = c
                                                        });
                    }
                    contentMenu.Items.Add(hiddenColumnsItem);
                }
            }

            //  need to set DataContext to make commands render with correct binding.
            contentMenu.DataContext = DataContext;

            var e = new OpeningBuiltInContextMenuEventArgs(contentMenu, this);
            RaiseEvent(e);
            // When handled, the menu is not attached; any UIElement headers moved above are put
            // back right away.
            if (e.Handled)
            {
                if (headersToPutBack != null)
                {
                    foreach (var c in headersToPutBack.Keys)
                    {
                        c.Header = headersToPutBack[c];
                    }
                }
                return;
            }
            // The handler is declared before it is assigned so the lambda can unsubscribe itself.
            // Setting ContextMenu to null makes the next OnContextMenuOpening build a new menu
            // instead of returning early.
            RoutedEventHandler handler = null;
            handler = (o, args) =>
            {
                contentMenu.Closed -= handler;
                ContextMenu = null;
                if (headersToPutBack == null)
                    return;
                foreach (var c in headersToPutBack.Keys)
                {
                    c.Header = headersToPutBack[c];
                }
            };
            contentMenu.Closed += handler;
            ContextMenu = contentMenu;
        }
    }
}
