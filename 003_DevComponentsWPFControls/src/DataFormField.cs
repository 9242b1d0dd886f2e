/*
 * Displays one labeled value of a data object inside a DataForm and switches an embedded editor
 * between display and editing. Value binds to a property path on the form's Data or, for nested
 * fields, on the parent field's Value; nested items become child DataFormField containers linked
 * through ParentForm and ParentField. The value binding and the editor's Content binding both
 * update explicitly, so an edit reaches Value, and then the source, only through commits. Loaded
 * runs EnsureDataDependencies and OnApplyTemplate finds the Editor; editing needs both. Input
 * handlers begin edits according to the BeginEditTrigger flags, and Up, Down and Tab move between
 * fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a single field, which is comprised of a header and value display area 
    /// that only provides editing capability while the user is actually entering data.
    /// </summary>
    [DesignTimeVisible(true)]
    public class DataFormField : HeaderedItemsControl
    {
        #region Constructor

        /// <summary>
        /// Points the default style key at DataFormField so that a theme style keyed by this type
        /// is applied rather than the HeaderedItemsControl one.
        /// </summary>
        static DataFormField()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataFormField),
                new FrameworkPropertyMetadata(typeof(DataFormField)));
        }
        public DataFormField()
        {
            // handledEventsToo lets HandleKeyDown run even after a child editor has marked the key
            // handled. The arrow, Tab and Enter-while-editing branches still check e.Handled
            // themselves, but Escape while editing is processed regardless.
            AddHandler(KeyDownEvent, new KeyEventHandler(HandleKeyDown), handledEventsToo: true);
            // EnsureDataDependencies returns at once while IsLoaded is false, so it is run here,
            // once the field is loaded.
            Loaded += delegate { EnsureDataDependencies(); };
        }

        #endregion

        #region Events

        /// <summary>
        /// Bubbles to ancestors, including enclosing fields. It is raised by OnValueChanged, which
        /// HandleValueChanged calls only when the old and new values differ by Equals.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<object>), typeof(DataFormField));

        /// <summary>
        /// Raised by OnIsExpandedChanged on every change of IsExpanded, expanding or collapsing,
        /// after HandleIsExpandedChanged has done its own work.
        /// </summary>
        public event RoutedEventHandler IsExpandedChanged
        {
            add { AddHandler(IsExpandedChangedEvent, value); }
            remove { RemoveHandler(IsExpandedChangedEvent, value); }
        }
        public static readonly RoutedEvent IsExpandedChangedEvent =
            EventManager.RegisterRoutedEvent("IsExpandedChanged", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(DataFormField));

        #endregion

        /// <summary>
        /// The template's editing control, found in OnApplyTemplate. It stays null until a template
        /// is applied, or when the template holds none, so the editing, commit and validation paths
        /// check it before use.
        /// </summary>
        protected EditingContentControl Editor { get; set; }

        #region Dependency Properties

        #region BeginEditTrigger dependency property

        /// <summary>
        /// Flag value shared with DataForm through AddOwner. Callers test single flags with a
        /// bitwise AND, except PreviewFocus, which is compared for equality. If it is still unset
        /// when the template is applied, it is bound to the parent form's value;
        /// PrepareFieldFromDescriptor binds it one way to the descriptor.
        /// </summary>
        public DataFormFieldBeginEditTrigger BeginEditTrigger
        {
            get { return (DataFormFieldBeginEditTrigger)GetValue(BeginEditTriggerProperty); }
            set { SetCurrentValue(BeginEditTriggerProperty, value); }
        }
        public static readonly DependencyProperty BeginEditTriggerProperty =
            DataForm.BeginEditTriggerProperty.AddOwner(typeof(DataFormField));

        #endregion
        #region EditorBackground dependency property

        public object EditorBackground { get { return GetValue(EditorBackgroundProperty); } set { SetCurrentValue(EditorBackgroundProperty, value); } }
        public static readonly DependencyProperty EditorBackgroundProperty =
            DependencyProperty.Register("EditorBackground", typeof(Brush), typeof(DataFormField), new PropertyMetadata());

        #endregion
        #region EditorBorderBrush dependency property

        public Brush EditorBorderBrush
        {
            get { return (Brush)GetValue(EditorBorderBrushProperty); }
            set { SetCurrentValue(EditorBorderBrushProperty, value); }
        }
        public static readonly DependencyProperty EditorBorderBrushProperty =
            DependencyProperty.Register("EditorBorderBrush", typeof(Brush), typeof(DataFormField), new PropertyMetadata());

        #endregion
        #region EditorBorderThickness dependency property

        public Thickness EditorBorderThickness
        {
            get { return (Thickness)GetValue(EditorBorderThicknessProperty); }
            set { SetCurrentValue(EditorBorderThicknessProperty, value); }
        }
        public static readonly DependencyProperty EditorBorderThicknessProperty =
            DependencyProperty.Register("EditorBorderThickness", typeof(Thickness), typeof(DataFormField), new PropertyMetadata(default(Thickness)));

        #endregion
        #region EditorSettings dependency property

        /// <summary>
        /// The change callback recomputes HasEditor, but only once the field is loaded;
        /// EnsureDataDependencies covers the earlier case. EnsureEditorSettings fills this in when
        /// nothing else does, and PrepareFieldFromDescriptor may bind it two-way to the descriptor.
        /// </summary>
        public EditorSettings EditorSettings { get { return (EditorSettings)GetValue(EditorSettingsProperty); } set { SetCurrentValue(EditorSettingsProperty, value); } }
        public static readonly DependencyProperty EditorSettingsProperty =
            DependencyProperty.Register("EditorSettings", typeof(EditorSettings), typeof(DataFormField), new UIPropertyMetadata(null, (s, e) => ((DataFormField)s).HandleEditorSettingsChanged((EditorSettings)e.NewValue)));

        #endregion
        #region EditingEnterKeyAction dependency property

        /// <summary>
        /// Chooses what Enter does while editing, in HandleKeyDownEditing. It is shared with
        /// DataForm and, when unset, bound to the form's value in OnApplyTemplate.
        /// </summary>
        public DataFormFieldEnterKeyAction EditingEnterKeyAction
        {
            get { return (DataFormFieldEnterKeyAction)GetValue(EditingEnterKeyActionProperty); }
            set { SetCurrentValue(EditingEnterKeyActionProperty, value); }
        }
        public static readonly DependencyProperty EditingEnterKeyActionProperty =
            DataForm.EditingEnterKeyActionProperty.AddOwner(typeof(DataFormField));

        #endregion
        #region HasEditor dependency property

        /// <summary>
        /// Read-only flag written only by this class. It is true for a field without sub-items, or
        /// for one with sub-items whose settings allow in-cell editing or always show a text box.
        /// Example: a field with sub-fields and null settings gets false, so OnGotKeyboardFocus
        /// moves focus to the expand button instead of editing.
        /// </summary>
        private static readonly DependencyPropertyKey _HasEditorPropertyKey =
            DependencyProperty.RegisterReadOnly("HasEditor", typeof(bool), typeof(DataFormField), new PropertyMetadata(false));
        public static readonly DependencyProperty HasEditorProperty = _HasEditorPropertyKey.DependencyProperty;
        public bool HasEditor { get { return (bool)GetValue(HasEditorProperty); } private set { SetValue(_HasEditorPropertyKey, value); } }

        #endregion
        #region HeaderColumnWidth dependency property

        /// <summary>
        /// NaN by default, meaning no width has been assigned. EnsureHeaderColumnWidths writes the
        /// widest header among siblings here. For a field with sub-items, a change schedules the
        /// same alignment one level down, so widths cascade through nested levels.
        /// </summary>
        [Category("Behavior")]
        [Browsable(true)]
        [Description("The width of the left column.")]
        public double HeaderColumnWidth
        {
            get { return (double)GetValue(HeaderColumnWidthProperty); }
            set { SetCurrentValue(HeaderColumnWidthProperty, value); }
        }
        public static readonly DependencyProperty HeaderColumnWidthProperty =
            DependencyProperty.Register(nameof(HeaderColumnWidth), typeof(double), typeof(DataFormField), new UIPropertyMetadata(double.NaN, (s, e) => ((DataFormField)s).HandleHeaderColumnWidthChanged((double)e.NewValue)));

        #endregion
        #region HorizontalHeaderAlignment dependency property

        public HorizontalAlignment HorizontalHeaderAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalHeaderAlignmentProperty); }
            set { SetCurrentValue(HorizontalHeaderAlignmentProperty, value); }
        }
        public static readonly DependencyProperty HorizontalHeaderAlignmentProperty =
            DependencyProperty.Register("HorizontalHeaderAlignment", typeof(HorizontalAlignment), typeof(DataFormField), new PropertyMetadata(HorizontalAlignment.Right));

        #endregion
        #region IsDirty dependency property

        /// <summary>
        /// Set when a value changes during editing but is not committed, because of a validation
        /// error or because ParentForm.CommitChanges is false. EnsureSubFieldParentValue also sets
        /// it when it creates a value without committing it.
        /// </summary>
        private static readonly DependencyPropertyKey _IsDirtyPropertyKey =
            DependencyProperty.RegisterReadOnly("IsDirty", typeof(bool), typeof(DataFormField), new UIPropertyMetadata(false));
        public static readonly DependencyProperty IsDirtyProperty = _IsDirtyPropertyKey.DependencyProperty;
        public bool IsDirty { get { return (bool)GetValue(IsDirtyProperty); } private set { SetValue(_IsDirtyPropertyKey, value); } }

        #endregion
        #region IsEditing dependency property

        /// <summary>
        /// Kept in step with Editor.IsEditing in both directions. The editor's IsEditingChanged
        /// writes here, and HandleIsEditingChanged starts or cancels the editor when this is set
        /// from outside. That handler checks the editor's current state before acting, so a change
        /// that came from the editor is not sent back to it.
        /// </summary>
        public bool IsEditing { get { return (bool)GetValue(IsEditingProperty); } set { SetCurrentValue(IsEditingProperty, value); } }
        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register("IsEditing", typeof(bool), typeof(DataFormField), new PropertyMetadata(false, (s, e) => ((DataFormField)s).HandleIsEditingChanged((bool)e.NewValue)));

        #endregion
        #region IsExpanded dependency property

        /// <summary>
        /// Expanding creates a value for sub-fields to bind to when Value is null, and closes any
        /// open edit with a commit. Changes in both directions raise IsExpandedChanged.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(DataFormField), new UIPropertyMetadata(false, (s, e) => ((DataFormField)s).HandleIsExpandedChanged((bool)e.NewValue)));
        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetCurrentValue(IsExpandedProperty, value); }
        }
        /// <summary>
        /// Order matters: the header and the editor settings are derived before the binding is
        /// created, and HasEditor comes last, from the final settings. A value binding that is
        /// already present, from markup or from an earlier call, is left in place.
        /// </summary>
        internal void EnsureDataDependencies()
        {
            if (!IsLoaded) return;

            EnsureHeader();
            EnsureEditorSettings();

            if (GetBindingExpression(ValueProperty) == null)
                SetupValueBinding();

            var editorSettings = EditorSettings;
            // && binds tighter than ||, so this reads: no sub-items, or settings present that
            // either enable in-cell editing or always show the text box.
            HasEditor = !HasItems || editorSettings != null && (editorSettings.IsInCellEditingEnabled || editorSettings.AlwaysShowTextBox);
        }

        #endregion
        #region IsHighlighted dependency property

        /// <summary>
        /// Visual highlight state. It is set by mouse moves, by focus without an edit, and at the
        /// end of an edit while the field is focused. It is cleared when editing begins, when the
        /// mouse leaves an unfocused field, and when focus leaves the field.
        /// </summary>
        public static readonly DependencyProperty IsHighlightedProperty = DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(DataFormField), new PropertyMetadata(false));

        public bool IsHighlighted
        {
            get { return (bool)GetValue(IsHighlightedProperty); }
            set { SetCurrentValue(IsHighlightedProperty, value); }
        }

        #endregion
        #region IsReadOnly dependency property

        /// <summary>
        /// Blocks BeginEdit and text-input editing; read-only fields are skipped by arrow-key
        /// navigation. SetupValueBinding sets it when the property descriptor is read-only and no
        /// value was given, and PrepareFieldFromDescriptor binds it one way to the descriptor.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool),
                typeof(DataFormField), new PropertyMetadata(false));
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetCurrentValue(IsReadOnlyProperty, value); }
        }

        #endregion
        #region PropertyName dependency property

        /// <summary>
        /// A name relative to the parent: it resolves against the parent field's Value when nested,
        /// otherwise against the form's Data. Each change rebuilds the value binding and re-derives
        /// the editor settings.
        /// </summary>
        public string PropertyName { get { return (string)GetValue(PropertyNameProperty); } set { SetCurrentValue(PropertyNameProperty, value); } }
        public static readonly DependencyProperty PropertyNameProperty =
            DependencyProperty.Register(nameof(PropertyName), typeof(string), typeof(DataFormField),
                new PropertyMetadata(null, (s, e) => ((DataFormField)s).HandlePropertyNameChanged()));

        #endregion
        #region Value dependency property

        /// <summary>
        /// Sits between the editor and the data: the editor's Content is bound two-way to it, and
        /// it is bound to the source, both with explicit updates, so a value stays here until a
        /// commit moves it on.
        /// </summary>
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(object),
                typeof(DataFormField), new PropertyMetadata(null, (s, e) => ((DataFormField)s).HandleValueChanged(e.OldValue, e.NewValue)));

        #endregion
        #region ValueStringFormat dependency property

        /// <summary>
        /// Passed to the editor's ContentStringFormat by EnsureEditorProperties when that property
        /// is unset on the editor. It is seeded from, or bound one way to, the descriptor's
        /// StringFormat.
        /// </summary>
        public string ValueStringFormat
        {
            get { return (string)GetValue(ValueStringFormatProperty); }
            set { SetCurrentValue(ValueStringFormatProperty, value); }
        }
        public static readonly DependencyProperty ValueStringFormatProperty =
            DependencyProperty.Register("ValueStringFormat", typeof(string), typeof(DataFormField), new PropertyMetadata());

        #endregion
        #region ValueTemplate dependency property

        /// <summary>
        /// Becomes the editor's ContentTemplate through a one-way binding in
        /// EnsureEditorProperties. PrepareFieldFromDescriptor copies the descriptor's template here
        /// without binding it.
        /// </summary>
        public DataTemplate ValueTemplate
        {
            get { return (DataTemplate)GetValue(ValueTemplateProperty); }
            set { SetCurrentValue(ValueTemplateProperty, value); }
        }
        public static readonly DependencyProperty ValueTemplateProperty =
            DependencyProperty.Register("ValueTemplate", typeof(DataTemplate), typeof(DataFormField), new PropertyMetadata());

        #endregion
        #region VerticalHeaderAlignment dependency property

        public VerticalAlignment VerticalHeaderAlignment
        {
            get { return (VerticalAlignment)GetValue(VerticalHeaderAlignmentProperty); }
            set { SetCurrentValue(VerticalHeaderAlignmentProperty, value); }
        }
        public static readonly DependencyProperty VerticalHeaderAlignmentProperty =
            DependencyProperty.Register("VerticalHeaderAlignment", typeof(VerticalAlignment), typeof(DataFormField), new PropertyMetadata(VerticalAlignment.Top));

        #endregion

        #endregion
        #region Styling properties

        /// <summary>
        /// The border thickness of the data editor.
        /// </summary>
        public static readonly ComponentResourceKey EditorBorderThicknessKey = new ComponentResourceKey(typeof(DataFormField), "EditorBorderThicknessKey");

        /// <summary>
        /// The background color of a data editor when not in an editing state.
        /// </summary>
        public static readonly ComponentResourceKey EditorBackgroundKey = new ComponentResourceKey(typeof(DataFormField), "EditorBackgroundKey");

        /// <summary>
        /// The border brush color of a data editor when not in an editing state.
        /// </summary>
        public static readonly ComponentResourceKey EditorBorderBrushKey = new ComponentResourceKey(typeof(DataFormField), "EditorBorderBrushKey");

        /// <summary>
        /// The background color of a data editor when in an editing state.
        /// </summary>
        public static readonly ComponentResourceKey EditorEditingBackgroundKey = new ComponentResourceKey(typeof(DataFormField), "EditorEditingBackgroundKey");

        /// <summary>
        /// The border color of a data editor when in an editing state.
        /// </summary>
        public static readonly ComponentResourceKey EditorEditingBorderBrushKey = new ComponentResourceKey(typeof(DataFormField), "EditorEditingBorderBrushKey");

        /// <summary>
        /// The foreground color of a data editor when it's read-only.
        /// </summary>
        public static readonly ComponentResourceKey EditorReadOnlyForegroundKey = new ComponentResourceKey(typeof(DataFormField), "EditorReadOnlyForegroundKey");

        /// <summary>
        /// The border color of a data editor when the data form field is highlighted.
        /// </summary>
        public static readonly ComponentResourceKey EditorHighlightBorderBrushKey = new ComponentResourceKey(typeof(DataFormField), "EditorHighlightBorderBrushKey");

        /// <summary>
        /// The background color of a data editor when the data form field is highlighted.
        /// </summary>
        public static readonly ComponentResourceKey EditorHighlightBackgroundKey = new ComponentResourceKey(typeof(DataFormField), "EditorHighlightBackgroundKey");

        /// <summary>
        /// The style that defines the appearance of the expand/collapse button.
        /// </summary>
        public static readonly ComponentResourceKey ToggleButtonStyleKey = new ComponentResourceKey(typeof(DataFormField), "ToggleButtonStyleKey");

        /// <summary>
        /// The background color of the expand/collapse button.
        /// </summary>
        public static readonly ComponentResourceKey ExpandButtonBackgroundKey = new ComponentResourceKey(typeof(DataFormField), "ExpandButtonBackgroundKey");

        /// <summary>
        /// The foreground color of the expand/collapse button when the mouse is over the button.
        /// </summary>
        public static readonly ComponentResourceKey ExpandButtonMouseOverForegroundKey = new ComponentResourceKey(typeof(DataFormField), "ExpandButtonMouseOverForegroundKey");

        /// <summary>
        /// The background color of the expand/collapse button when the mouse is over the button.
        /// </summary>
        public static readonly ComponentResourceKey ExpandButtonMouseOverBackgroundKey = new ComponentResourceKey(typeof(DataFormField), "ExpandButtonMouseOverBackgroundKey");

        /// <summary>
        /// The border color of the expand/collapse button when the mouse is over the button.
        /// </summary>
        public static readonly ComponentResourceKey ExpandButtonMouseOverBorderBrushKey = new ComponentResourceKey(typeof(DataFormField), "ExpandButtonMouseOverBorderBrushKey");

        /// <summary>
        /// The foreground color of the expand/collapse button when the node is expanded.
        /// </summary>
        public static readonly ComponentResourceKey ExpandButtonCheckedForegroundKey = new ComponentResourceKey(typeof(DataFormField), "ExpandButtonCheckedForegroundKey");

        /// <summary>
        /// The background color of the expand/collapse button when the node is expanded.
        /// </summary>
        public static readonly ComponentResourceKey ExpandButtonCheckedBackgroundKey = new ComponentResourceKey(typeof(DataFormField), "ExpandButtonCheckedBackgroundKey");

        /// <summary>
        /// The border color of the expand/collapse button when the node is expanded.
        /// </summary>
        public static readonly ComponentResourceKey ExpandButtonCheckedBorderBrushKey = new ComponentResourceKey(typeof(DataFormField), "ExpandButtonCheckedBorderBrushKey");

        #endregion

        /// <summary>
        /// A descriptor that is bound to this instance when the ItemsSource of the parent DataForm
        /// has been configured with data form field descriptors.
        /// </summary>
        public DataFormFieldDescriptor Descriptor { get; private set; }

        /// <summary>
        /// Cache used by the PropertyDescriptor getter only when no Descriptor is attached.
        /// </summary>
        private PropertyDescriptor _PropertyDescriptor;
        /// <summary>
        /// Reads the WPF validation state of the editor, which the content binding feeds through
        /// NotifyOnValidationError. It is false whenever there is no editor. HandleValueChanged
        /// refuses to commit while it is true.
        /// </summary>
        public virtual bool HasError { get { return Editor != null && Validation.GetHasError(Editor); } }

        /// <summary>
        /// The distance from the form itself.  Used to calcualte the proper indentation.
        /// </summary>
        public int HierarchyLevel
        {
            // Counts enclosing fields recursively. Example: a City field inside an Address field
            // on the form returns 1, and Address itself returns 0.
            get
            {
                if (ParentField != null) return ParentField.HierarchyLevel + 1;
                return 0;
            }
        }

        #region ParentField property

        /// <summary>
        /// Assigned by the enclosing field when it prepares this one as its item container; null
        /// for fields that sit directly in the form.
        /// </summary>
        public DataFormField ParentField { get; private set; }

        #endregion
        #region ParentForm property

        /// <summary>
        /// Copied from the parent field for nested fields. The focus, mouse, commit and navigation
        /// handlers read it directly, so it must be set before the field receives input or changes
        /// value while editing.
        /// </summary>
        public DataForm ParentForm { get; internal set; }

        #endregion

        /// <summary>
        /// The name of the property including all relative parent names joined by a period.
        /// This is used when generating the source path for the binding.  For data forms using
        /// an indexer, we need the path to resolve via INotifyPropertyChanged.
        /// </summary>
        internal string FullPropertyPath
        {
            // Builds the path from the root down. Example: City under Address gives
            // "Address.City", while a top-level field returns its PropertyName unchanged.
            get
            {
                var result = PropertyName;
                if (ParentField != null)
                    result = String.Format("{0}.{1}", ParentField.FullPropertyPath, result);
                return result;
            }
        }

        /// <summary>
        /// Null when no property descriptor can be resolved, for instance while PropertyName or the
        /// form's DataType is unset.
        /// </summary>
        public Type PropertyType
        {
            get
            {
                var propertyDescriptor = PropertyDescriptor;
                return propertyDescriptor == null ? null : propertyDescriptor.PropertyType;
            }
        }

        internal PropertyDescriptor PropertyDescriptor
        {
            // Resolved lazily. With a Descriptor, the result is cached on that descriptor;
            // otherwise it is cached in _PropertyDescriptor. The ?? operator caches only non-null
            // results, so a failed lookup is retried on every read.
            get
            {
                return Descriptor != null
                    ? Descriptor.PropertyDescriptor ?? (Descriptor.PropertyDescriptor = GetPropertyDescriptor())
                    : _PropertyDescriptor ?? (_PropertyDescriptor = GetPropertyDescriptor());
            }
            // Writes only the private cache, so an assigned value is read back only while
            // Descriptor is null.
            set { _PropertyDescriptor = value; }
        }

        /// <summary>
        /// Finds the editor and wires it to the field. Editor stays null until this runs, so
        /// editing cannot start before the template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Fields without their own trigger or Enter action are bound to the parent form's
            // property of the same name.
            if (BeginEditTriggerProperty.IsUnsetValue(this))
                this.Bind(BeginEditTriggerProperty, ParentForm, "BeginEditTrigger");
            if (EditingEnterKeyActionProperty.IsUnsetValue(this))
                this.Bind(EditingEnterKeyActionProperty, this.ParentForm, "EditingEnterKeyAction");

            // Falls back to the first EditingContentControl descendant when no template part named
            // Editor exists.
            Editor = GetTemplateChild("Editor") as EditingContentControl ?? this.GetFirstDescendent<EditingContentControl>();
            if (Editor != null)
            {
                // Mirrors the editor's state into IsEditing. HandleIsEditingChanged then finds the
                // editor already matching and does not call it again.
                Editor.IsEditingChanged += (a, b) => IsEditing = Editor.IsEditing;
                EnsureEditorProperties();
            }
        }

        /// <summary>
        /// Leaf fields measure normally. For a field with sub-items, the header widths of its
        /// direct sub-fields are aligned after the base measure so their header columns line up.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            if (!HasItems) return base.MeasureOverride(constraint);

            var result = base.MeasureOverride(constraint);
            EnsureHeaderColumnWidths(GetSubFields(false).ToList(), this);
            return result;
        }

        /// <summary>
        /// Gets whether the item is (or is eligible to be) its own container.
        /// </summary>
        /// <param name="item">The item to check.</param>
        /// <returns>true if the item is (or is eligible to be) its own container; otherwise, false.</returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that are already DataFormField instances serve as their own containers.
            // Anything else, such as a DataFormFieldDescriptor, gets a new DataFormField from
            // GetContainerForItemOverride.
            return item is DataFormField;
        }

        /// <summary>
        /// When implemented in a derived class, returns class-specific container object.
        /// </summary>
        /// <returns>
        /// A DependencyObject.
        /// </returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataFormField();
        }

        /// <summary>
        /// Called when the container is prepared for the given item.
        /// </summary>
        /// <param name="element">The container element used to display the specified item.</param>
        /// <param name="item">The item to display.</param>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            var field = element as DataFormField;
            if (field == null) return;

            // Children inherit the form and record this field as their parent. HierarchyLevel,
            // FullPropertyPath, navigation and the value binding all walk this link.
            field.ParentForm = ParentForm;
            field.ParentField = this;

            // The child's DataContext follows this field's Value, so markup bindings inside a
            // sub-field resolve against the parent object.
            field.Bind(DataContextProperty, this, "Value");

            // If the container is a descriptor, prepare the field object with all of the necessary
            // information and bindings.
            var fieldDescriptor = item as DataFormFieldDescriptor;
            if (fieldDescriptor != null)
                PrepareFieldFromDescriptor(field, fieldDescriptor);
        }
        /// <summary>
        /// Records the active item on the form, then decides what focus means. ActiveField is
        /// looked up through the generator of the parent field, or of the form at the top level, so
        /// it holds the data item (for example a descriptor) rather than the container. Example:
        /// with trigger PreviewFocus, tabbing into a writable field starts editing; with other
        /// triggers the field is only highlighted.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);

            ParentForm.ActiveField = (ParentField ?? (ItemsControl)ParentForm).ItemContainerGenerator.ItemFromContainer(this);

            // Focus moving within an open editor needs no further handling.
            if (IsEditing) return;

            // If this node's layout container is expanded and contains items and the source is anything
            // other than this node and doesn't have a parent that's this node, don't enter edit mode.
            if (HasItems && IsExpanded && e.OriginalSource != this
                && ((UIElement)e.OriginalSource).GetVisualParent<DataFormField>() != this)
                return;

            // Ensure the toggle button gets focus rather than the editor.
            if (!HasEditor)
            {
                // Fields that cannot edit hand focus to their expand button so that the keyboard
                // can still toggle them. If the template has no such part, processing continues.
                var toggleButton = GetTemplateChild("ExpandButton") as UIElement;
                if (toggleButton != null)
                {
                    toggleButton.Focus();
                    return;
                }
            }

            // Read-only fields take focus but are neither highlighted nor edited, and the event is
            // left unhandled.
            if (IsReadOnly)
                return;

            if (BeginEditTrigger == DataFormFieldBeginEditTrigger.PreviewFocus)
                BeginEdit();
            else
                IsHighlighted = true;

            // Marking the event handled tells handlers later on the bubble route, including those
            // of enclosing fields, that it has been dealt with.
            e.Handled = true;
        }
        /// <summary>
        /// Ends an open edit with a commit when focus moves outside the field.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);

            // If there's no new focus and there is a main app instance, do nothing.
            if (e.NewFocus == null && Application.Current != null)
                return;

            // When an editor exists, only focus inside the editor counts. Focus moving to another
            // part of this field, such as the expand button, still ends the edit.
            if (Editor != null ? Editor.IsKeyboardFocusWithin : IsKeyboardFocusWithin)
                return;

            // This private overload also pushes the value to the source when the form's
            // CommitChanges is true.
            if (IsEditing) EndEdit(commit: true);

            IsHighlighted = false;
        }
        /// <summary>
        /// Highlights the field while the form's headers are active or the pointer is over the
        /// editor, and marks the event handled with the same result. On a locked form or a
        /// read-only field this path leaves the highlight unchanged.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            if (ParentForm.IsLocked || IsReadOnly)
                return;

            IsHighlighted = e.Handled = ParentForm.AreFieldHeadersActive
                || Editor != null && Editor.IsMouseOver;
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            // A focused field keeps its highlight when the pointer leaves.
            if (!IsFocused && !IsKeyboardFocusWithin)
                IsHighlighted = false;
        }
        /// <summary>
        /// A click on an unfocused field moves focus to it, which runs OnGotKeyboardFocus and may
        /// start editing.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (IsFocused || IsKeyboardFocusWithin) return;
            Focus();
        }
        /// <summary>
        /// Runs on the tunneling pass, before child elements see the click. Example with trigger
        /// MouseDownFocused: the first click on an unfocused field only focuses and highlights it,
        /// and a second click, now on a focused field, begins editing. With PreviewFocus, the first
        /// click focuses the field and OnGotKeyboardFocus starts the edit.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            // An open edit keeps its own mouse handling, and a locked form ignores clicks for
            // editing.
            if (IsEditing || ParentForm.IsLocked) return;

            // If this node's layout container is expanded and contains items and the source is anything
            // other than this node and doesn't have a parent that's this node, don't enter edit mode.
            if (HasItems && IsExpanded && e.OriginalSource != this
                && ((UIElement)e.OriginalSource).GetVisualParent<DataFormField>() != this)
                return;

            if (IsFocused || IsKeyboardFocusWithin)
            {
                if ((BeginEditTrigger & DataFormFieldBeginEditTrigger.MouseDownFocused) == DataFormFieldBeginEditTrigger.MouseDownFocused
                    || BeginEditTrigger == DataFormFieldBeginEditTrigger.PreviewFocus)
                    BeginEdit();
            }
            else Focus();
        }
        /// <summary>
        /// Starts editing from a keystroke and hands the typed text to the editor as its first
        /// input.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);

            if (IsEditing || IsReadOnly) return;

            // Only the TextInput flag of BeginEditTrigger enables this path.
            if ((BeginEditTrigger & DataFormFieldBeginEditTrigger.TextInput) != DataFormFieldBeginEditTrigger.TextInput)
                return;

            // Every character must be a letter, digit or punctuation mark. Example: typing "a" or
            // "7" begins editing with that text, while a space or "+" (a math symbol, not
            // punctuation) does not. All returns true for empty text, so an empty composition
            // begins editing with an empty string.
            if (e.Text.All(c => Char.IsLetterOrDigit(c) || Char.IsPunctuation(c)))
                BeginEdit(e.Text);
        }

        /// <summary>
        /// Discards an uncommitted Value by re-reading it from the source. This works because the
        /// value binding updates only explicitly.
        /// </summary>
        public void ClearPendingChanges()
        {
            var bindingExpression = GetBindingExpression(ValueProperty);
            if (bindingExpression != null) bindingExpression.UpdateTarget();
        }
        /// <summary>
        /// Explicitly triggers a binding expression update for the value binding.
        /// </summary>
        public void CommitPendingChanges()
        {
            // Pushes Value to the source; given the explicit update trigger, this is the only way
            // it gets there.
            var bindingExpression = GetBindingExpression(ValueProperty);
            if (bindingExpression != null) bindingExpression.UpdateSource();

            // Value types need special handling because the update may not
            // cause the necessary PropertyChanged event to be raised for the
            // relative Value dependency property.
            Dispatcher.BeginInvoke(() =>
            {
                // Runs later through the dispatcher. When the containing type is a value type, the
                // parent's own binding is pushed as well: the parent field's Value, or the form's
                // Data at the top level.
                var dataType = ParentField != null ? ParentField.PropertyType : ParentForm.DataType;
                if (dataType != null && dataType.IsValueType)
                {
                    var expression = ParentField != null
                        ? ParentField.GetBindingExpression(ValueProperty)
                        : ParentForm.GetBindingExpression(DataForm.DataProperty);
                    if (expression != null) expression.UpdateSource();
                }
            });
        }

        /// <summary>
        /// Gets the collection of data fields which are nested beneath this data field.
        /// </summary>
        /// <param name="deep">If true, recursively gets nested fields.</param>
        public IEnumerable<DataFormField> GetSubFields(bool deep)
        {
            // Walks the items depth first, each field before its descendants. Example: A holding B
            // (with child C) and D yields B, C, D when deep, and B, D otherwise. Items whose
            // container has not been generated are skipped.
            foreach (var item in Items)
            {
                var field = ItemContainerGenerator.ContainerFromItem(item) as DataFormField;
                if (field == null) continue;

                yield return field;

                if (!deep || !field.HasItems)
                    continue;

                foreach (var subNode in field.GetSubFields(true))
                    yield return subNode;
            }
        }

        /// <summary>
        /// Public entry that ends editing on the editor with the given action, or clears IsEditing
        /// when there is no editor. Unlike the private EndEdit(bool), it does not push the value to
        /// the source.
        /// </summary>
        public void EndEdit(EditEndingAction action)
        {
            if (Editor != null)
                Editor.EndEdit(action);
            else
                IsEditing = false;
        }

        /// <summary>
        /// A callback method that is invoked when the value of the <see cref="Value"/> dependency property changes.
        /// </summary>
        /// <param name="oldValue">The value that <see cref="Value"/> contained before the property was changed.</param>
        /// <param name="newValue">The value that <see cref="Value"/> contains after the property was changed.</param>
        protected virtual void OnValueChanged(object oldValue, object newValue)
        {
            // Virtual hook; an override that skips the base call suppresses the ValueChanged
            // event.
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldValue, newValue, ValueChangedEvent));
        }
        /// <summary>
        /// Invoked when the value of the <see cref="IsExpanded" /> dependency property changes.
        /// </summary>
        protected virtual void OnIsExpandedChanged()
        {
            RaiseEvent(new RoutedEventArgs(IsExpandedChangedEvent, this));
        }

        /// <summary>
        /// Removes both links of the chain, editor Content to Value and Value to source; it expects
        /// the template's editor to be present.
        /// </summary>
        internal void ClearValueBinding()
        {
            BindingOperations.ClearBinding(Editor, ContentControl.ContentProperty);
            BindingOperations.ClearBinding(this, ValueProperty);
        }

        /// <summary>
        /// Sets up the value binding.
        /// </summary>
        internal static void PrepareFieldFromDescriptor(DataFormField field, DataFormFieldDescriptor descriptor)
        {
            // Descriptor is set first so that the PropertyDescriptor getter and
            // EnsureEditorSettings, which run when the PropertyName binding below changes the
            // name, consult it.
            field.Descriptor = descriptor;
            field.Bind(PropertyNameProperty, descriptor, "PropertyName");

            // Each property below follows one pattern. First, clear any local value left from an
            // earlier preparation. Next, copy the field's remaining value into the descriptor when
            // the descriptor has none. Last, bind the field to the descriptor. EditorSettings is
            // bound only when the descriptor supplies settings or the field has none of its own.
            field.ClearValue(EditorSettingsProperty);
            if (descriptor.EditorSettings != null || EditorSettingsProperty.IsUnsetValue(field))
                field.Bind(EditorSettingsProperty, descriptor, "EditorSettings", mode: BindingMode.TwoWay);

            field.ClearValue(HeaderedItemsControl.HeaderProperty);
            // DisplayName takes the field's Header when the descriptor has no name. It also does
            // so when IsUnsetValue, given the default and style sources, reports that Header still
            // has some other value after clearing. The two-way binding below then keeps the two in
            // step.
            if (descriptor.DisplayName == null || !HeaderedItemsControl.HeaderProperty.IsUnsetValue(field,
                BaseValueSource.Default, BaseValueSource.DefaultStyle, BaseValueSource.DefaultStyleTrigger, BaseValueSource.ImplicitStyleReference))
                descriptor.DisplayName = field.Header;
            field.Bind(HeaderedItemsControl.HeaderProperty, descriptor, "DisplayName", mode: BindingMode.TwoWay);

            // IsExpanded, header, visibility and editor settings are bound two-way so that changes
            // made on the field reach the descriptor. String format, trigger and read-only state
            // flow only from the descriptor.
            field.ClearValue(IsExpandedProperty);
            if (descriptor.IsExpanded == null)
                descriptor.IsExpanded = field.IsExpanded;
            field.Bind(IsExpandedProperty, descriptor, "IsExpanded", mode: BindingMode.TwoWay);

            field.ClearValue(ValueStringFormatProperty);
            if (descriptor.StringFormat == null)
                descriptor.StringFormat = field.ValueStringFormat;
            field.Bind(ValueStringFormatProperty, descriptor, "StringFormat", mode: BindingMode.OneWay);

            field.ClearValue(BeginEditTriggerProperty);
            if (descriptor.BeginEditTrigger == null)
                descriptor.BeginEditTrigger = field.BeginEditTrigger;
            field.Bind(BeginEditTriggerProperty, descriptor, "BeginEditTrigger", mode: BindingMode.OneWay);

            field.ClearValue(IsReadOnlyProperty);
            if (descriptor.IsReadOnly == null)
                descriptor.IsReadOnly = field.IsReadOnly;
            field.Bind(IsReadOnlyProperty, descriptor, "IsReadOnly", mode: BindingMode.OneWay);

            // Visibility is stored on the descriptor as a bool. Hidden and Collapsed both seed
            // false, and the converter maps the bool back when binding.
            field.ClearValue(VisibilityProperty);
            if (descriptor.IsVisible == null)
                descriptor.IsVisible = field.Visibility == Visibility.Visible;
            field.Bind(VisibilityProperty, descriptor, "IsVisible", mode: BindingMode.TwoWay,
                converter: ValueConverterBase<BooleanToVisibilityConverter>.Default);

            // The template is copied, not bound, so later changes to the descriptor's
            // ValueTemplate do not reach the field.
            field.ClearValue(ValueTemplateProperty);
            if (descriptor.ValueTemplate != null)
                field.ValueTemplate = descriptor.ValueTemplate;

            // Sub-field descriptors become this field's items. Their containers are then prepared
            // through PrepareContainerForItemOverride, which applies this method again to
            // descriptor items.
            field.ClearValue(ItemsSourceProperty);
            if (descriptor.HasSubFields)
                field.ItemsSource = descriptor.SubFields;

            // A descriptor style is bound only when present; otherwise the field keeps whatever
            // Style it already had.
            if (descriptor.FieldStyle != null)
                field.Bind(StyleProperty, descriptor, "FieldStyle", mode: BindingMode.OneWay);
        }

        /// <summary>
        /// Repeats the HasEditor formula from EnsureDataDependencies; before load, it leaves the
        /// work to that method.
        /// </summary>
        private void HandleEditorSettingsChanged(EditorSettings settings)
        {
            if (!IsLoaded) return;

            this.HasEditor = !HasItems || settings != null && (settings.IsInCellEditingEnabled || settings.AlwaysShowTextBox);
        }

        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            // Navigation keys are checked before the editing branch, so Up, Down and Tab move
            // between fields even while editing, unless the editor already handled them. Shift-Tab
            // moves backward only when Shift is the sole modifier. Enter starts editing only when
            // no edit is open and the EnterKeyDown flag is set.
            if (e.Key == Key.Down && !e.Handled) e.Handled = FocusNext(false);
            else if (e.Key == Key.Up && !e.Handled) e.Handled = FocusPrevious(false);
            else if (e.Key == Key.Tab && !e.Handled)
                e.Handled = Keyboard.Modifiers == ModifierKeys.Shift ? FocusPrevious(true) : FocusNext(true);
            else if (IsEditing) HandleKeyDownEditing(e);
            else if (e.Key == Key.Return && (BeginEditTrigger & DataFormFieldBeginEditTrigger.EnterKeyDown) == DataFormFieldBeginEditTrigger.EnterKeyDown)
                BeginEdit();
        }

        /// <summary>
        /// Returns whether focus moved, which becomes e.Handled. Tab uses WPF's standard Next
        /// traversal from the focused element. Down walks fields in tree order, and on reaching a
        /// read-only field it continues from that field, so a run of read-only fields is skipped.
        /// </summary>
        private bool FocusNext(bool isTab)
        {
            if (isTab)
            {
                var elementWithFocus = Keyboard.FocusedElement as UIElement;
                return elementWithFocus != null && elementWithFocus.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else
            {
                var fieldToFocus = GetAdjacentField(1);
                if (fieldToFocus == null) return false;

                if (fieldToFocus.IsReadOnly)
                    return fieldToFocus.FocusNext(isTab: false);

                fieldToFocus.Focus();
                return true;
            }
        }

        /// <summary>
        /// Mirror of FocusNext for Shift-Tab and Up, using Previous traversal and
        /// GetAdjacentField(-1).
        /// </summary>
        private bool FocusPrevious(bool isTab)
        {
            if (isTab)
            {
                var elementWithFocus = Keyboard.FocusedElement as UIElement;
                return elementWithFocus != null && elementWithFocus.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            }
            else
            {
                var fieldToFocus = GetAdjacentField(-1);
                if (fieldToFocus == null) return false;

                if (fieldToFocus.IsReadOnly)
                    return fieldToFocus.FocusPrevious(isTab: false);

                fieldToFocus.Focus();
                return true;
            }
        }

        /// <summary>
        /// Finds the field visited by Up (-1) or Down (+1). Down from an expanded field with items
        /// enters its first child; otherwise the sibling at the neighbouring index is used.
        /// Example: with Address expanded over Street and City, Down from City goes to the field
        /// after Address, and Up from Street goes to Address. Up onto an expanded sibling lands on
        /// the sibling itself, not on its last child.
        /// </summary>
        private DataFormField GetAdjacentField(int direction)
        {
            // Traverse layout container items
            if (direction > 0 && HasItems && IsExpanded)
                return ItemContainerGenerator.ContainerFromIndex(0) as DataFormField;

            // Traverse layout container items (forward)
            var parent = ParentField ?? (ItemsControl)ParentForm;
            var index = parent.ItemContainerGenerator.IndexFromContainer(this) + direction;
            if (index >= 0 && index < parent.Items.Count)
                return parent.ItemContainerGenerator.ContainerFromIndex(index) as DataFormField;

            // Traverse layout container items (backward)
            if (index == -1 && ParentField != null)
                return ParentField;

            // Traverse to the next layout container.
            if (ParentField != null)
                return ParentField.GetNextSiblingField();

            // A top-level field at either end of the form has no neighbour in that direction, so
            // the key stays unhandled.
            return null;
        }

        /// <summary>
        /// Climbs until some level has an item after this one; at the end of the form it returns
        /// null.
        /// </summary>
        private DataFormField GetNextSiblingField()
        {
            var parent = ParentField ?? (ItemsControl)ParentForm;
            var index = parent.ItemContainerGenerator.IndexFromContainer(this) + 1;
            if (index >= 0 && index < parent.Items.Count)
                return parent.ItemContainerGenerator.ContainerFromIndex(index) as DataFormField;
            return ParentField != null ? ParentField.GetNextSiblingField() : null;
        }

        /// <summary>
        /// Enter is marked handled for every action, including None, so while editing it does not
        /// reach later handlers. CommitAndMoveNext commits the editor and then uses directional
        /// Down traversal rather than GetAdjacentField.
        /// </summary>
        private void HandleKeyDownEditing(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (e.Handled) return;

                switch (EditingEnterKeyAction)
                {
                    case DataFormFieldEnterKeyAction.CommitAndMoveNext:
                        if (Editor != null)
                            Editor.CommitPendingChanges();
                        this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                        break;
                    case DataFormFieldEnterKeyAction.CommitAndEndEdit:
                        this.EndEdit(commit: true);
                        break;
                    case DataFormFieldEnterKeyAction.CommitEdit:
                        if (Editor != null)
                            Editor.CommitPendingChanges();
                        break;
                    case DataFormFieldEnterKeyAction.None:
                        break;
                }

                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Without an editor, Escape is left unhandled.
                if (Editor == null) return;

                // If the cancel was triggered from the popup, refocus the textbox.
                if (((DependencyObject)e.OriginalSource).GetVisualParent<Popup>() == null)
                {
                    // In PreviewFocus mode, focus alone keeps the field editing, so Escape only
                    // reverts the pending changes; the other modes cancel the edit and leave edit
                    // mode.
                    if (BeginEditTrigger == DataFormFieldBeginEditTrigger.PreviewFocus)
                        Editor.ClearPendingChanges();
                    else Editor.EndEdit(EditEndingAction.Cancel);
                }
                else
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Deferred so the popup finishes its own key handling first; the editor
                        // then gets focus back if it is still editing.
                        if (BeginEditTrigger == DataFormFieldBeginEditTrigger.PreviewFocus)
                        {
                            Editor.ClearPendingChanges();
                            if (Editor.IsEditing) Editor.EnsureFocusInternal();
                        }
                        else Editor.EndEdit(EditEndingAction.Cancel);
                    });

                e.Handled = true;
            }
        }

        /// <summary>
        /// Guards every path that starts editing: read-only fields, fields without an editor role,
        /// and fields whose template has no editor are ignored.
        /// </summary>
        private void BeginEdit(string initialText = null)
        {
            if (IsReadOnly || !HasEditor || Editor == null)
                return;

            Editor.BeginEdit(initialText);
        }

        /// <summary>
        /// Ends the editor's edit with Commit or Cancel only if one is open. The source push
        /// happens whenever commit is true and the form's CommitChanges is set, even if nothing was
        /// being edited.
        /// </summary>
        private void EndEdit(bool commit)
        {
            if (Editor != null && Editor.IsEditing)
                Editor.EndEdit(commit ? EditEndingAction.Commit : EditEndingAction.Cancel);
            if (commit && ParentForm.CommitChanges)
                CommitPendingChanges();
        }

        private void HandleIsEditingChanged(bool isEditing)
        {
            if (Editor == null)
                return;

            // Editing replaces the highlight. When editing stops, a field that still holds focus
            // is highlighted again.
            if (isEditing)
            {
                if (!Editor.IsEditing)
                    Editor.BeginEdit(null);

                this.IsHighlighted = false;

            }
            else
            {
                if (Editor.IsEditing)
                    Editor.EndEdit(EditEndingAction.Cancel);
                if (IsFocused || IsKeyboardFocusWithin)
                    IsHighlighted = true;
            }
        }

        private void HandleIsExpandedChanged(bool isExpanded)
        {
            if (isExpanded)
            {
                EnsureSubFieldParentValue();

                // An open edit is committed and closed when the field expands.
                if (IsEditing) EndEdit(commit: true);
            }

            OnIsExpandedChanged();
        }
        /// <summary>
        /// The property path changed, so the binding and the settings derived from the property are
        /// rebuilt.
        /// </summary>
        private void HandlePropertyNameChanged()
        {
            SetupValueBinding();
            EnsureEditorSettings();
        }
        private void HandleValueChanged(object oldValue, object newValue)
        {
            // Values that compare equal through Equals produce no commit and no event; for
            // example, two boxed ints holding 5 count as equal.
            if (Equals(oldValue, newValue))
                return;

            // Update the value bindings of this node scope if it's editing and valid.
            var shouldCommit = false;
            if (IsEditing)
            {
                // A commit needs a valid editor and a form set to commit changes. Otherwise the
                // pending value stays on the field and IsDirty records it.
                shouldCommit = !HasError && ParentForm.CommitChanges;
                if (shouldCommit)
                    CommitPendingChanges();
                else
                    IsDirty = true;
            }

            // If this isn't a top level node and the parent is rendering it's own content,
            // update the parent field's content.
            if (HierarchyLevel > 0 && ParentField.Editor != null)
                Dispatcher.BeginInvoke(ParentField.Editor.InvalidateContentString);

            OnValueChanged(oldValue, newValue);

            // The sibling refresh below happens only after a commit.
            if (!shouldCommit) return;

            // Only trigger a re-evaluation of the bindings if this is not a dependency object.
            // Dependency objects will raise a notification as needed.
            var dataType = ParentField != null ? ParentField.PropertyType : ParentForm.DataType;
            // GetInterface matches the interface by name. When the containing type does not
            // implement INotifyPropertyChanged, the sibling fields' bindings are re-read from the
            // source after the commit, so a sibling whose source value the commit changed shows
            // the new value.
            if (dataType != null && dataType.GetInterface("INotifyPropertyChanged") == null)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The siblings are the parent field's direct sub-fields, this one included, or
                    // the form's fields from GetFields(false).
                    foreach (var field in ParentField != null ? ParentField.GetSubFields(false) : ParentForm.GetFields(false))
                    {
                        var valueBindingExpression = field.GetBindingExpression(DataFormField.ValueProperty);
                        if (valueBindingExpression != null)
                            valueBindingExpression.UpdateTarget();
                    }
                }));
        }
        private void HandleHeaderColumnWidthChanged(double newWidth)
        {
            // A width of zero or NaN means there is nothing to align, and leaf fields have no
            // sub-fields to align.
            if (!HasItems || newWidth == 0 || Double.IsNaN(newWidth)) return;

            // Delay this work until the tree has been updated.
            Dispatcher.BeginInvoke(new Action(() => EnsureHeaderColumnWidths(GetSubFields(false).ToList(), this)));
        }

        /// <summary>
        /// Ensures the system header is set and prevents accidental removal in XAML.
        /// </summary>
        private void EnsureHeader()
        {
            // Leaves a header that is already set alone; otherwise it falls back to the
            // descriptor's DisplayName and then to its PropertyName.
            if (!HeaderProperty.IsUnsetValue(this, localValid: true))
                return;

            if (Descriptor != null)
                Header = Descriptor.DisplayName ?? Descriptor.PropertyName;
        }
        /// <summary>
        /// Resolves the settings in this order: the field's own, the descriptor's, an
        /// EditorSettings attribute on the property, a factory result for the property, and, for
        /// leaf fields, the factory's settings for object. A field with sub-items that matches none
        /// of these keeps null settings and so gets no editor.
        /// </summary>
        private void EnsureEditorSettings()
        {
            var editorSettings = EditorSettings;
            if (editorSettings == null && Descriptor != null)
                editorSettings = Descriptor.EditorSettings;
            if (editorSettings == null && PropertyDescriptor != null)
                editorSettings = PropertyDescriptor.GetAttribute<EditorSettings>()
                    ?? EditorSettingsFactory.GetSettings(PropertyDescriptor);
            if (editorSettings == null && !HasItems)
                editorSettings = EditorSettingsFactory.GetSettings(typeof(object));

            // The resolved settings object is given the property's type when it lacks one. This
            // changes the object itself, including one that came from the descriptor.
            if (editorSettings != null && editorSettings.PropertyType == null && PropertyDescriptor != null)
                editorSettings.PropertyType = PropertyDescriptor.PropertyType;

            // The assignment fires HandleEditorSettingsChanged, which updates HasEditor once the
            // field is loaded.
            this.EditorSettings = editorSettings;
        }
        /// <summary>
        /// Chooses the binding mode. A missing property descriptor counts as writable.
        /// </summary>
        private void SetupValueBinding()
        {
            var isWritable = !IsReadOnly;
            if (isWritable)
            {
                var propertyDescriptor = PropertyDescriptor;
                isWritable = propertyDescriptor == null || !propertyDescriptor.IsReadOnly;
                // When the property is read-only and IsReadOnly was never set, leaf fields that
                // are not list-typed become read-only. List properties and fields with sub-items
                // stay available for focus and expansion even though their binding is one way.
                // PropertyType is non-null here because a property descriptor was found.
                if (!isWritable && IsReadOnlyProperty.IsUnsetValue(this))
                    IsReadOnly = !HasItems && !PropertyType.IsList();
            }
            SetupValueBinding(PropertyName, isWritable);
        }
        /// <summary>
        /// Binds Value to the named property. Example: PropertyName City under an Address field
        /// binds to that field with path Value.City, while a top-level Name field binds to the form
        /// with path Data.Name.
        /// </summary>
        private void SetupValueBinding(string propertyName, bool isWritable)
        {
            string sourcePath;
            object source;
            if (ParentField != null)
            {
                source = ParentField;
                sourcePath = "Value." + propertyName;
            }
            else
            {
                source = ParentForm;
                sourcePath = "Data." + propertyName;
            }

            // Explicit updates keep edits on Value until CommitPendingChanges. The validation
            // flags surface setter exceptions and data-error results on this binding, and
            // read-only properties get a one-way binding so nothing is written back.
            var valueBinding = new Binding(sourcePath)
            {
                Source = source,
                Mode = isWritable ? BindingMode.TwoWay : BindingMode.OneWay,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                NotifyOnValidationError = true,
                ValidatesOnExceptions = true,
                ValidatesOnDataErrors = true,
                NotifyOnSourceUpdated = true
            };

            // Drops the previous binding or local value first, so a rebuilt path replaces the old
            // one.
            ClearValue(ValueProperty);

            try { SetBinding(ValueProperty, valueBinding); }

            // Avoid setting the binding in the designer.
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Gives every listed field one header width: the largest desired header width among them,
        /// never below the parent's own HeaderColumnWidth (NaN, or no parent, counts as 0).
        /// Example: headers measuring 60, 85 and 40 under a parent at NaN all get 85; under a
        /// parent at 100 they all get 100.
        /// </summary>
        internal static void EnsureHeaderColumnWidths(IList<DataFormField> fields, DataFormField parentField)
        {
            var headersWidth = parentField != null ? parentField.HeaderColumnWidth : 0;
            if (Double.IsNaN(headersWidth))
                headersWidth = 0;

            foreach (var field in fields)
            {
                var actualWidth = field.GetHeaderDesiredWidth();
                if (!Double.IsNaN(actualWidth))
                    headersWidth = Math.Max(actualWidth, headersWidth);
            }

            // Assigning the width to a field with sub-items fires its change callback, which
            // aligns the next level with this width as its minimum.
            foreach (var field in fields)
                field.HeaderColumnWidth = headersWidth;
        }

        /// <summary>
        /// Returns the natural width of the template's Header part, measured with unlimited space.
        /// It is NaN when either the Header value or the part is missing, and
        /// EnsureHeaderColumnWidths ignores NaN.
        /// </summary>
        private double GetHeaderDesiredWidth()
        {
            var header = GetTemplateChild("Header") as UIElement;
            if (Header == null || header == null)
                return Double.NaN;

            header.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

            return header.DesiredSize.Width;
        }

        private void EnsureEditorProperties()
        {
            if (Editor == null) return;

            Editor.ValidateOnContentChange = true;

            var editorSettings = EditorSettings;
            if (editorSettings != null)
            {
                // Settings can replace the editor style and can turn in-cell editing off; they
                // never turn it back on.
                if (editorSettings.EditorStyle != null)
                    Editor.Style = editorSettings.EditorStyle;
                if (!editorSettings.IsInCellEditingEnabled)
                    Editor.IsInCellEditingEnabled = false;
            }

            // Each field property is forwarded only when IsUnsetValue, given the default and
            // default-style sources, reports the editor's property as unset.
            if (Control.VerticalContentAlignmentProperty.IsUnsetValue(Editor, BaseValueSource.Default, BaseValueSource.DefaultStyle))
                Editor.Bind(Control.VerticalContentAlignmentProperty, this, "VerticalContentAlignment", mode: BindingMode.OneWay);
            if (Control.HorizontalContentAlignmentProperty.IsUnsetValue(Editor, BaseValueSource.Default, BaseValueSource.DefaultStyle))
                Editor.Bind(Control.HorizontalContentAlignmentProperty, this, "HorizontalContentAlignment", mode: BindingMode.OneWay);

            if (ContentControl.ContentTemplateProperty.IsUnsetValue(Editor, BaseValueSource.Default, BaseValueSource.DefaultStyle))
                Editor.Bind(ContentControl.ContentTemplateProperty, this, "ValueTemplate", BindingMode.OneWay);

            if (ContentControl.ContentStringFormatProperty.IsUnsetValue(Editor, BaseValueSource.Default, BaseValueSource.DefaultStyle))
                Editor.Bind(ContentControl.ContentStringFormatProperty, this, "ValueStringFormat", BindingMode.OneWay);

            // These are resource references rather than fixed values, so the brushes follow
            // resource changes for these keys.
            if (EditingContentControl.EditingBackgroundProperty.IsUnsetValue(Editor, BaseValueSource.Default, BaseValueSource.DefaultStyle))
                Editor.SetResourceReference(EditingContentControl.EditingBackgroundProperty, EditorEditingBackgroundKey);
            if (EditingContentControl.EditingBorderBrushProperty.IsUnsetValue(Editor, BaseValueSource.Default, BaseValueSource.DefaultStyle))
                Editor.SetResourceReference(EditingContentControl.EditingBorderBrushProperty, EditorEditingBorderBrushKey);

            // Editor Content is bound two-way to Value with explicit updates. An edit reaches
            // Value only when this binding's source is updated, and it reaches the data source
            // only when CommitPendingChanges follows.
            var contentBinding = new Binding(DataFormField.ValueProperty.Name)
            {
                Mode = BindingMode.TwoWay,
                Source = this,
                ValidatesOnExceptions = true,
                NotifyOnValidationError = true,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit
            };
            Editor.SetBinding(ContentControl.ContentProperty, contentBinding);
        }
        /// <summary>
        /// Looks up the property named by PropertyName on the parent's type, passing the parent
        /// instance as well: the parent field's PropertyType and Value when nested, otherwise the
        /// form's DataType and Data.
        /// </summary>
        private PropertyDescriptor GetPropertyDescriptor()
        {
            var propertyName = PropertyName;
            // Without a name, a form or a form data type there is nothing to look up; nested
            // fields also need the parent's type resolved first.
            if (propertyName == null || this.ParentForm == null || this.ParentForm.DataType == null) return null;

            Type componentType;
            object component;
            if (this.ParentField != null)
            {
                componentType = this.ParentField.PropertyType;
                component = ParentField.Value;
            }
            else
            {
                componentType = this.ParentForm.DataType;
                component = ParentForm.Data;
            }
            if (componentType == null) return null;

            var properties = DataForm.GetPropertyDescriptors(componentType, component);

            return properties[propertyName];
        }

        /// <summary>
        /// Ensures there's a value for this field for sub-field binding.
        /// </summary>
        private void EnsureSubFieldParentValue()
        {
            // An existing value is kept, so sub-fields keep binding to the current object.
            if (Value != null) return;

            var valueType = PropertyType;
            if (valueType == null) return;

            // Creates an instance of the property type, which needs a public parameterless
            // constructor. Setting Value runs HandleValueChanged.
            Value = Activator.CreateInstance(valueType);

            // During an edit, HandleValueChanged has already committed or marked the field dirty,
            // so only the non-editing case is handled below.
            if (IsEditing) return;

            if (ParentForm.CommitChanges)
                CommitPendingChanges();
            else
                IsDirty = true;
        }
    }
}
