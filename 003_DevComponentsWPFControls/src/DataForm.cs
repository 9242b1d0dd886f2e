using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents an object to be edited.
    /// </summary>
    [DesignTimeVisible(true)]
    public class DataForm : ItemsControl
    {
        #region Resource Keys

        /// <summary>
        /// Returns the key used to retrieve the Background value
        /// for the element.
        /// </summary>
        public static readonly ComponentResourceKey BackgroundKey = new ComponentResourceKey(typeof(DataForm), "BackgroundKey");

        /// <summary>
        /// Returns the key used to retrieve the BorderBrush value
        /// for the element.
        /// </summary>
        public static readonly ComponentResourceKey BorderBrushKey = new ComponentResourceKey(typeof(DataForm), "BorderBrushKey");

        #endregion Resource Keys

        #region Events

        /// <summary>
        /// Identifies the AutoGeneratingField routed event.
        /// </summary>
        public static readonly RoutedEvent AutoGeneratingFieldEvent = EventManager.RegisterRoutedEvent("AutoGeneratingField", RoutingStrategy.Bubble, typeof(AutoGeneratingFieldEventHandler), typeof(DataForm));

        /// <summary>
        /// Identifies the DataChanged routed event.
        /// </summary>
        public static readonly RoutedEvent DataChangedEvent = EventManager.RegisterRoutedEvent("DataChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(DataForm));

        /// <summary>
        /// Identifies the ActiveFieldChanged routed event.
        /// </summary>
        public static readonly RoutedEvent ActiveFieldChangedEvent = EventManager.RegisterRoutedEvent("ActiveFieldChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(DataForm));

        #endregion Events

        #region Dependency Properties

        private static readonly DependencyPropertyKey _ActiveFieldPropertyKey = DependencyProperty.RegisterReadOnly("ActiveField", typeof(object), typeof(DataForm),
            new PropertyMetadata((s, e) => ((DataForm)s).OnActiveFieldChanged(e.OldValue, e.NewValue)));
        /// <summary>
        /// Identifies the ActiveField dependency property.
        /// </summary>
        public static readonly DependencyProperty ActiveFieldProperty = _ActiveFieldPropertyKey.DependencyProperty;

        /// <summary>
        /// Identifies the AreFieldHeadersActive dependency property.
        /// </summary>
        public static readonly DependencyProperty AreFieldHeadersActiveProperty = DependencyProperty.Register("AreFieldHeadersActive", typeof(bool), typeof(DataForm), new PropertyMetadata(true));

        /// <summary>
        /// Identifies the BeginEditTrigger dependency property.
        /// </summary>
        public static readonly DependencyProperty BeginEditTriggerProperty = DependencyProperty.Register("BeginEditTrigger", typeof(DataFormFieldBeginEditTrigger), typeof(DataForm),
            new FrameworkPropertyMetadata(DataFormFieldBeginEditTrigger.GotFocus, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Identifies the CommitChanges dependency property.
        /// </summary>
        public static readonly DependencyProperty CommitChangesProperty = DependencyProperty.Register("CommitChanges", typeof(bool), typeof(DataForm),
            new PropertyMetadata(false, (s, e) => ((DataForm)s).HandleCommitChangesChanged((bool)e.NewValue)));

        /// <summary>
        /// Identifies the Data dependency property.
        /// </summary>
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(object), typeof(DataForm),
            (PropertyMetadata)new UIPropertyMetadata(null, (s, e) => ((DataForm)s).HandleDataChanged(e.OldValue, e.NewValue)));

        /// <summary>
        /// Identifies the DataType dependency property.
        /// </summary>
        public static readonly DependencyProperty DataTypeProperty = DependencyProperty.Register("DataType", typeof(Type), typeof(DataForm), (PropertyMetadata)new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the EditingEnterKeyAction dependency property.
        /// </summary>
        public static readonly DependencyProperty EditingEnterKeyActionProperty = DependencyProperty.Register("EditingEnterKeyAction", typeof(DataFormFieldEnterKeyAction), typeof(DataForm),
            new FrameworkPropertyMetadata(DataFormFieldEnterKeyAction.CommitAndMoveNext, FrameworkPropertyMetadataOptions.Inherits));

        private static readonly DependencyPropertyKey _HasErrorPropertyKey = DependencyProperty.RegisterReadOnly("HasError", typeof(bool), typeof(DataForm), new UIPropertyMetadata(false));
        /// <summary>
        /// Identifies the HasError dependency property.
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty = _HasErrorPropertyKey.DependencyProperty;

        /// <summary>
        /// Identifies the IsLocked dependency property.
        /// </summary>
        public static readonly DependencyProperty IsLockedProperty = DependencyProperty.Register("IsLocked", typeof(bool), typeof(DataForm), new PropertyMetadata(false));

        /// <summary>
        /// Identifies the ShowReadOnlyFields dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowReadOnlyFieldsProperty = DependencyProperty.Register("ShowReadOnlyFields", typeof(bool), typeof(DataForm),
            new PropertyMetadata(false, (s, e) => ((DataForm)s).HandleShowReadOnlyFieldsChanged((bool)e.NewValue)));

        /// <summary>
        /// Identifies the ShowSubFields dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowSubFieldsProperty = DependencyProperty.Register("ShowSubFields", typeof(bool), typeof(DataForm),
            new PropertyMetadata(false, (s, e) => ((DataForm)s).HandleShowSubFieldsChanged((bool)e.NewValue)));

        /// <summary>
        /// Identifies the Sorting dependency property.
        /// </summary>
        public static readonly DependencyProperty SortingProperty = DependencyProperty.Register("Sorting", typeof(PropertySorting), typeof(DataForm),
            new PropertyMetadata(PropertySorting.Unsorted, (s, e) => ((DataForm)s).HandleSortingChanged((PropertySorting)e.NewValue)));


        /// <summary>
        /// Identifies the ValidationRules dependency property.
        /// </summary>
        public static readonly DependencyProperty ValidationRulesProperty = DependencyProperty.Register("ValidationRules", typeof(IEnumerable<ValidationRule>), typeof(DataForm),
            new FrameworkPropertyMetadata(null));

        #endregion Dependency Properties

        static DataForm()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataForm), new FrameworkPropertyMetadata(typeof(DataForm)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataForm"/> class.
        /// </summary>
        public DataForm()
        {
            // The default of 1 allows one level of sub-fields when ShowSubFields is on.
            MaxSubFieldDepth = 1;

            // handle validation issues with child fields, or self (errors on the data dependency property)
            AddHandler(DataFormField.ValueChangedEvent, new RoutedPropertyChangedEventHandler<object>(HandleDataFieldValueChanged));
            AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(HandleValidationErrorEvent));

            // if loading, delay things until we're loaded
            RoutedEventHandler loadedHandler = null;
            // The handler removes itself so this setup runs only on the first Loaded. Later Loaded
            // events, such as after re-parenting, do not regenerate fields or create another
            // instance.
            loadedHandler = (a, b) =>
                {
                    Loaded -= loadedHandler;
                    if (Data != null)
                    {
                        if (HasItems)
                        {
                            DataFormField.EnsureHeaderColumnWidths(GetFields(false).ToList(), null);
                        }
                        else
                        {
                            AutoGenerateFields(true);
                        }
                        // Validation is queued at ContextIdle so that it runs after field
                        // containers have been generated and bound; GetFields only sees realized
                        // containers.
                        Dispatcher.BeginInvoke(new Action<bool>(Validate), DispatcherPriority.ContextIdle, false);
                    }
                    else if (DataType != null)
                    {
                        // A default instance is created only when Data is null and DataType has a
                        // public parameterless constructor. Otherwise the form stays empty.
                        var ctor = DataType.GetConstructor(Type.EmptyTypes);
                        if (ctor != null)
                        {
                            Data = ctor.Invoke(null);
                            if (!HasItems)
                                AutoGenerateFields(true);
                        }
                    }
                    // Sorting set before load is applied once the fields have been generated.
                    Dispatcher.BeginInvoke((Action)(() => HandleSortingChanged(Sorting)), DispatcherPriority.ContextIdle);
                };
            Loaded += loadedHandler;
        }

        #region Events

        /// <summary>
        /// Occurs when a field's PropertyDescriptor is created.
        /// </summary>
        /// <remarks>
        /// Use this event to cancel the generation of a specific field, or modify
        /// display name, editor type, read-only state, whether or not it has sub-fields, etc.
        /// </remarks>
        public event AutoGeneratingFieldEventHandler AutoGeneratingField
        {
            add
            {
                AddHandler(AutoGeneratingFieldEvent, value);
            }
            remove
            {
                RemoveHandler(AutoGeneratingFieldEvent, value);
            }
        }

        /// <summary>
        /// Occurs when the object changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> DataChanged
        {
            add
            {
                AddHandler(DataChangedEvent, value);
            }
            remove
            {
                RemoveHandler(DataChangedEvent, value);
            }
        }

        /// <summary>
        /// Occurs when a field becomes active.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> ActiveFieldChanged
        {
            add
            {
                AddHandler(ActiveFieldChangedEvent, value);
            }
            remove
            {
                RemoveHandler(ActiveFieldChangedEvent, value);
            }
        }

        #endregion Events

        #region Properties

        /// <summary>
        /// Gets or sets the maximum number of levels sub-properties are auto-generated.
        /// </summary>
        /// <remarks>
        /// When recursively generating sub-fields, no properties are added deeper than <see cref="MaxSubFieldDepth"/>.
        /// A depth of zero indicates no sub-properties are generated.
        /// </remarks>
        public int MaxSubFieldDepth { get; set; }

        /// <summary>
        /// Gets or sets whether this instance's fields were generated automatically.
        /// </summary>
        protected bool AreFieldsAutoGenerated { get; private set; }

        /// <summary>
        /// Gets or sets the currently active (being edited) field.
        /// </summary>
        /// <see cref="ActiveFieldChangedEvent"/>
        public object ActiveField
        {
            get { return GetValue(ActiveFieldProperty); }
            internal set { SetValue(_ActiveFieldPropertyKey, value); }
        }

        /// <summary>
        /// Gets or sets whether field headers are active (respond to mouse events and set focus trigger).
        /// </summary>
        public bool AreFieldHeadersActive
        {
            get { return (bool)GetValue(AreFieldHeadersActiveProperty); }
            set { SetCurrentValue(AreFieldHeadersActiveProperty, value); }
        }

        /// <summary>
        /// Gets or sets what should begin editing fields on user interaction.
        /// </summary>
        public DataFormFieldBeginEditTrigger BeginEditTrigger
        {
            get { return (DataFormFieldBeginEditTrigger)GetValue(BeginEditTriggerProperty); }
            set { SetCurrentValue(BeginEditTriggerProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether modified values are committed.
        /// </summary>
        /// <remarks>
        /// When this value changes to true, pending changes of all fields are committed.
        /// </remarks>
        public bool CommitChanges
        {
            get { return (bool)GetValue(CommitChangesProperty); }
            set { SetValue(CommitChangesProperty, value); }
        }

        /// <summary>
        /// Gets or sets the object who's properties are to be edited.
        /// </summary>
        /// <seealso cref="DataFormField.FullPropertyPath"/>
        [Category("Common")]
        [Browsable(true)]
        [Description("The object who's properties are to be edited.")]
        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetCurrentValue(DataProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Type of the data to edit.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If no Data object is provided, and this type has a parameterless constructor, it is
        /// used to create an instance automatically when loaded.
        /// </para>
        /// <para>
        /// If not yet set, this value is set automatically when <see cref="Data"/> is changed to a concrete instance.
        /// If this property is set and the new Data is not assignable to this type, this value is overridden.
        /// </para>
        /// </remarks>
        [Category("Common")]
        [Browsable(true)]
        [Description("The Type of the data to edit.")]
        public Type DataType
        {
            get { return (Type)GetValue(DataTypeProperty); }
            set { SetCurrentValue(DataTypeProperty, value); }
        }

        /// <summary>
        /// Gets or sets what action to perform when the enter key is pressed while editing.
        /// </summary>
        public DataFormFieldEnterKeyAction EditingEnterKeyAction
        {
            get { return (DataFormFieldEnterKeyAction)GetValue(EditingEnterKeyActionProperty); }
            set { SetCurrentValue(EditingEnterKeyActionProperty, value); }
        }

        /// <summary>
        /// Gets whether the <see cref="DataForm"/> or any of its fields are in an error state.
        /// </summary>
        [Browsable(false)]
        public bool HasError
        {
            get { return (bool)GetValue(HasErrorProperty); }
            private set { SetValue(_HasErrorPropertyKey, value); }
        }

        /// <summary>
        /// Gets or sets whether fields are read-only.
        /// </summary>
        public bool IsLocked
        {
            get { return (bool)GetValue(IsLockedProperty); }
            set { SetValue(IsLockedProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether read-only fields are shown or hidden by default.
        /// </summary>
        /// <remarks>
        /// In effect only if auto-generating fields.
        /// </remarks>
        public bool ShowReadOnlyFields
        {
            get { return (bool)GetValue(ShowReadOnlyFieldsProperty); }
            set { SetValue(ShowReadOnlyFieldsProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether sub-fields are shown or hidden by default.
        /// </summary>
        /// <remarks>
        /// In effect only if auto-generating fields.
        /// </remarks>
        public bool ShowSubFields
        {
            get { return (bool)GetValue(ShowSubFieldsProperty); }
            set { SetValue(ShowSubFieldsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the sorting of the fields.
        /// </summary>
        public PropertySorting Sorting
        {
            get { return (PropertySorting)GetValue(SortingProperty); }
            set { SetValue(SortingProperty, value); }
        }

        /// <summary>
        /// Gets or sets a collection of <see cref="System.Windows.Controls.ValidationRule"/> objects to check when Data changes.
        /// </summary>
        /// <remarks>
        /// The value validated will be a <see cref="DevComponents.WPF.Controls.ProposedValueCollection">ProposedValueCollection</see>
        /// created for the target, holding the proposed values of the modified fields.
        /// Validation also occurs as fields are changed.
        /// </remarks>
        public IEnumerable<ValidationRule> ValidationRules
        {
            get { return (IEnumerable<ValidationRule>)GetValue(ValidationRulesProperty); }
            set { SetValue(ValidationRulesProperty, value); }
        }

        #endregion Properties

        /// <summary>
        /// When overridden in a derived class, measures the size in layout required for child elements and determines a size for the <see cref="T:System.Windows.FrameworkElement"/>-derived class.
        /// </summary>
        /// <param name="constraint">An upper limit <see cref="T:System.Windows.Size"/> that should not be exceeded.</param>
        /// <returns>
        /// The <see cref="T:System.Windows.Size"/> that represents the desired size of the element.
        /// </returns>
        protected override Size MeasureOverride(Size constraint)
        {
            // Header widths are aligned on every measure pass, so fields added later still line
            // up.
            var result = base.MeasureOverride(constraint);
            DataFormField.EnsureHeaderColumnWidths(GetFields(false).ToList(), null);
            return result;
        }

        /// <summary>
        /// Determines whether the specified item is (or is eligible to be) its own container.
        /// </summary>
        /// <param name="item">The item to check.</param>
        /// <returns>
        /// true if the item is (or is eligible to be) its own container; otherwise, false.
        /// </returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is UIElement;
        }

        /// <summary>
        /// Creates or identifies an element that is used to display the given item
        /// </summary>
        /// <returns>The element that is used to display the given item.</returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataFormField();
        }

        /// <summary>
        /// Prepares the specified element to display the specified item.
        /// </summary>
        /// <param name="element">Element used to display the specified item.</param>
        /// <param name="item">Specified item.</param>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            DataFormField field = element as DataFormField;
            if (field == null)
                return;

            field.ParentForm = this;
            // Each field's DataContext follows Data through a binding, so replacing Data updates
            // the fields without re-preparing them.
            BindingExtension.Bind(field, DataContextProperty, this, "Data");

            DataFormFieldDescriptor descriptor = item as DataFormFieldDescriptor;
            if (descriptor != null)
                DataFormField.PrepareFieldFromDescriptor(field, descriptor);
        }

        /// <summary>
        /// Raises the GotFocus event.
        /// </summary>
        /// <param name="e">Event data for the event.</param>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            // Focus given to the form itself is passed on to the first field. Focus arriving from
            // a child is left where it is.
            if (e.OriginalSource == this && HasItems)
            {
                // The container may not be generated yet, in which case the focus is not moved.
                DataFormField field = ItemContainerGenerator.ContainerFromIndex(0) as DataFormField;
                if (field != null)
                    field.Focus();
            }
        }

        /// <summary>
        /// Resets to its initial state and any pending changes are discarded.
        /// </summary>
        public void Reset()
        {
            foreach (var field in GetFields(true))
                field.ClearPendingChanges();
        }

        /// <summary>
        /// Gets the fields of this instance, optionally deep traversing any sub-fields.
        /// </summary>
        public IEnumerable<DataFormField> GetFields(bool deep)
        {
            // Only items whose containers are already generated are returned. Before generation,
            // or for virtualized items, this yields fewer fields than Items.
            foreach (DataFormField field in Items.OfType<object>().Select(o => ItemContainerGenerator.ContainerFromItem(o) as DataFormField).Where(f => f != null))
            {
                yield return field;

                if (deep && field.HasItems)
                {
                    foreach (DataFormField subField in field.GetSubFields(true))
                        yield return subField;
                }
            }
        }

        /// <summary>
        /// Called when this instance is auto-generating fields.
        /// </summary>
        /// <param name="args">Event data.</param>
        /// <see cref="AutoGeneratingFieldEventArgs"/>
        protected virtual void OnAutoGeneratingField(AutoGeneratingFieldEventArgs args)
        {
            RaiseEvent(args);
        }

        /// <summary>
        /// Called when the object being edited changes (when Data is set).
        /// </summary>
        /// <param name="oldData">Previous value.</param>
        /// <param name="newData">New value.</param>
        /// <see cref="DataForm.DataChanged"/>
        protected virtual void OnDataChanged(object oldData, object newData)
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldData, newData, DataChangedEvent));
        }

        /// <summary>
        /// Called when ActiveField is changed (when editing begins, or ends).
        /// </summary>
        /// <param name="oldField">Prevoius field.</param>
        /// <param name="newField">New field.</param>
        /// <see cref="DataForm.ActiveFieldChanged"/>
        protected virtual void OnActiveFieldChanged(object oldField, object newField)
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldField, newField, ActiveFieldChangedEvent));
        }

        #region Private

        internal static PropertyDescriptorCollection GetPropertyDescriptors(Type targetType, object target)
        {
            TypeConverter converter;

            // An instance-specific converter, when present, supplies the properties, so converters
            // can add or hide properties per instance. With a null target, or a converter that
            // does not support properties, the type's descriptors are used.
            if (target == null || !(converter = TypeDescriptor.GetConverter(target)).GetPropertiesSupported())
                return TypeDescriptor.GetProperties(targetType);

            return converter.GetProperties(target);
        }

        private static void EnsureSort(PropertySorting sorting, ItemCollection items)
        {
            items.SortDescriptions.Clear();

            // descriptors are sorted by their sort string, other items by their header
            string sortPath;
            // The sort path is chosen from the first item only, which assumes the items are
            // uniformly either descriptors or field elements. An empty collection falls back to
            // "Header".
            if (items.Count > 0 && items[0] is DataFormFieldDescriptor)
                sortPath = "SortString";
            else
                sortPath = "Header";

            // Unsorted leaves the sort descriptions cleared, which restores the source order.
            SortDescription? desc = null;
            switch (sorting)
            {
                case PropertySorting.Ascending:
                    desc = new SortDescription(sortPath, ListSortDirection.Ascending);
                    break;

                case PropertySorting.Descending:
                    desc = new SortDescription(sortPath, ListSortDirection.Descending);
                    break;
            }

            if (desc != null)
                items.SortDescriptions.Add(desc.Value);
        }

        private void HandleDataChanged(object oldData, object newData)
        {
            Type oldType = DataType;
            Type newType = newData != null ? newData.GetType() : null;
            // A rebind is needed only when the new object is not an instance of the current
            // DataType. For example, with DataType set to a base type and Data set to a derived
            // instance, DataType stays unchanged and the existing fields are kept. Setting Data to
            // null never triggers a rebind.
            bool needsRebind = newType != null && (oldType == null || !oldType.IsAssignableFrom(newType));
            if (needsRebind)
            {
                DataType = newType;
            }

            if (IsLoaded)
            {
                // end editing of the active field
                if (ActiveField != null)
                {
                    var container = ItemContainerGenerator.ContainerFromItem(ActiveField) as DataFormField;
                    if (container != null)
                    {
                        if (container.IsEditing || container.IsDirty)
                            container.EndEdit(EditEndingAction.Commit);
                    }
                }

                // re-assign to existing fields
                if (needsRebind)
                {
                    if (HasItems == false)
                    {
                        // This is deferred to the dispatcher so that items the template or markup
                        // may still add get their chance first. The second HasItems check inside
                        // the callback keeps us from auto-generating over fields that arrived in
                        // the meantime.
                        Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (!HasItems)
                                    AutoGenerateFields(true);
                            }));
                    }
                    else if (AreFieldsAutoGenerated)
                    {
                        foreach (var field in GetFields(true))
                            field.ClearValueBinding();
                        AutoGenerateFields(true);
                    }
                    else if (oldType == null) // preset DataType property
                    {
                        foreach (var field in GetFields(false))
                            field.EnsureDataDependencies();
                    }
                }

                // This runs at ContextIdle so that the bindings to the new Data settle before the
                // proposed values are read.
                Dispatcher.BeginInvoke(new Action<bool>(Validate), DispatcherPriority.ContextIdle, false);
            }
            OnDataChanged(oldData, newData);
        }

        private void HandleSortingChanged(PropertySorting newSorting)
        {
            if (IsLoaded == false)
                return;

            EnsureSort(newSorting, Items);
            // Each nested field has its own Items, so every level of sub-fields is sorted
            // separately.
            foreach (var f in GetFields(true))
            {
                if (f.HasItems)
                    EnsureSort(newSorting, f.Items);
            }
        }

        private void HandleShowSubFieldsChanged(bool showSubFields)
        {
            if (!IsLoaded)
                return;

            // Generation is needed only when turning the option on, to add fields that were
            // previously skipped. Turning it off only collapses the existing fields.
            if (AreFieldsAutoGenerated && showSubFields)
                AutoGenerateFields(false); // add fields

            foreach (var field in GetFields(true))
            {
                // Only fields that have sub-fields are affected. When hiding sub-fields, such a
                // field stays visible only if it can still be edited as text.
                if (field.HasItems)
                    field.Visibility = ShouldShowFieldWithSubFields(field, showSubFields) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void HandleShowReadOnlyFieldsChanged(bool showReadOnlyFields)
        {
            if (!IsLoaded)
                return;

            // Turning the option off never removes generated read-only fields; it only collapses
            // them.
            if (AreFieldsAutoGenerated && showReadOnlyFields)
                AutoGenerateFields(false); // add fields

            foreach (var field in GetFields(true).Where(f => f.IsReadOnly))
                field.Visibility = showReadOnlyFields ? Visibility.Visible : Visibility.Collapsed;
        }

        private void HandleCommitChangesChanged(bool commitChanges)
        {
            // promote pending values of all fields
            if (IsLoaded && commitChanges)
            {
                foreach (var field in GetFields(true))
                    field.CommitPendingChanges();
            }
        }

        private void HandleDataFieldValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Validate(false);
        }

        private void HandleValidationErrorEvent(object sender, ValidationErrorEventArgs e)
        {
            // Errors that ValidateDataForm marks on this form's own Data binding are ignored here.
            // Without this check, marking them would re-enter Validate.
            if (e.OriginalSource == this)
                return;

            Validate(e.Action == ValidationErrorEventAction.Added);
        }

        private void Validate(bool fieldErrorAdded = false)
        {
            // A newly added field error sets HasError immediately, without running the form rules.
            if (fieldErrorAdded)
            {
                HasError = true;
                return;
            }

            if (!ValidateDataForm())
            {
                HasError = true; // something changed that has an error
                return;
            }

            // since a field or data had an error, we need to see if all the children are valid now
            if (HasError)
                HasError = GetFields(true).Any(f => f.HasError);
        }

        private bool ValidateDataForm()
        {
            IEnumerable<ValidationRule> validationRules = ValidationRules;
            // With no rules the form always counts as valid, and any form-level error already
            // shown is left untouched.
            if (validationRules == null || !validationRules.Any())
                return true;

            // validate the entire data object
            var proposedValues = new ProposedValueCollection(Data);
            // Only dirty fields contribute proposed values, so the rules see the pending edits
            // layered over the current Data.
            foreach (var field in GetFields(true))
            {
                if (field.IsDirty)
                    proposedValues.Add(new ProposedPropertyValue(field.Value, field.FullPropertyPath));
            }

            bool hadError = false;
            var expression = GetBindingExpression(DataProperty);
            // Form-level errors are shown on the Data binding. When Data is not bound, the rules
            // still run only if there is a binding, so an unbound form never reports a form-level
            // failure.
            if (expression != null)
            {
                foreach (var rule in ValidationRules)
                {
                    ValidationResult result = rule.Validate(proposedValues, CultureInfo.CurrentUICulture);
                    if (!result.IsValid)
                    {
                        Validation.MarkInvalid(expression, new ValidationError(rule, expression) { ErrorContent = result.ErrorContent });
                        hadError = true;
                    }
                }

                // The earlier form error is cleared only when every rule passes.
                if (!hadError && expression.HasError)
                    Validation.ClearInvalid(expression);
            }

            return !hadError;
        }

        private void AutoGenerateFields(bool reset)
        {
            // Auto-generation is refused when the existing fields were defined by hand, so those
            // fields are never mixed with or replaced by generated ones.
            if (HasItems && AreFieldsAutoGenerated == false)
                throw new InvalidOperationException("Cannot auto generate fields when existing fields are not auto generated.");

            // The generated descriptors live in an ObservableCollection used as ItemsSource. Any
            // other ItemsSource is replaced. With reset false the existing descriptors are kept,
            // and only missing ones are inserted.
            ObservableCollection<DataFormFieldDescriptor> collection = ItemsSource as ObservableCollection<DataFormFieldDescriptor>;
            if (collection == null)
            {
                collection = new ObservableCollection<DataFormFieldDescriptor>();
                SetCurrentValue(ItemsSourceProperty, collection);
            }
            else if (reset && collection.Count > 0)
                collection.Clear();

            GetDefaultFieldDescriptors(collection, Data, DataType, 0, null);
            AreFieldsAutoGenerated = true;
        }

        private void GetDefaultFieldDescriptors(IList collection, object propertyValue, Type propertyType, int subFieldDepth, string dataPath = null)
        {
            // Depth counts from 0 at the top level. With MaxSubFieldDepth 1, top-level properties
            // may expand and their children (depth 1) may not. With 0, no property expands.
            bool showSubFields = ShowSubFields && MaxSubFieldDepth > subFieldDepth;
            int index = 0;
            foreach (PropertyDescriptor property in GetPropertyDescriptors(propertyType, propertyValue))
            {
                // ignore non-browsable and attached properties
                if (!property.IsBrowsable)
                    continue;
                DependencyPropertyDescriptor wpfProperty = DependencyPropertyDescriptor.FromProperty(property);
                if (wpfProperty != null && wpfProperty.IsAttached)
                    continue;

                DataFormFieldDescriptor descriptor = GetDefaultFieldDescriptor(property, showSubFields, ShowReadOnlyFields);
                if (descriptor == null)
                    continue;

                // dataPath already ends with '.', so the nested path for property City under
                // Address becomes "Address.City".
                string fullDataPath = dataPath + property.Name;

                // recursively add sub-fields
                if (descriptor.HasSubFields && showSubFields)
                    GetDefaultFieldDescriptors(descriptor.SubFields, propertyValue != null ? property.GetValue(propertyValue) : null, property.PropertyType, subFieldDepth + 1, fullDataPath + '.');

                // raise event allowing consumer modifications
                AutoGeneratingFieldEventArgs eventArgs = new AutoGeneratingFieldEventArgs(descriptor, fullDataPath);
                OnAutoGeneratingField(eventArgs);

                // A handler that marks the event Handled drops this field. Its index is not
                // advanced, so later fields close the gap.
                if (eventArgs.Handled)
                    continue;

                // add to the list after the user has a chance to alter the definition
                if (index >= collection.Count)
                    collection.Add(descriptor);
                else if (!DevComponents.WPF.Controls.EnumerableExtensions.HasItems(collection.Cast<DataFormFieldDescriptor>().Where(f => f.PropertyName == descriptor.PropertyName)))
                    collection.Insert(index, descriptor); // defaults to not containing the item

                index++;
            }
        }

        private static DataFormFieldDescriptor GetDefaultFieldDescriptor(PropertyDescriptor property, bool showSubFields, bool showReadOnlyFields)
        {
            EditorSettings settings = EditorSettingsFactory.GetSettings(property);

            bool visible = false;
            // List-typed properties count as editable even without a setter, because their
            // contents can still be changed.
            bool readOnly = property.IsReadOnly && !property.PropertyType.IsList();

            // sub-fields
            bool hasSubFields = false;
            bool shouldHaveSubFields = DataForm.ShouldHaveSubFieldsByDefault(property.PropertyType);
            // A property shown with sub-fields is always visible and never read-only, since its
            // children carry the editing. The default editor's in-cell editing is turned off so
            // that the field is not edited both as text and through its children.
            if (shouldHaveSubFields && showSubFields)
            {
                visible = true;
                hasSubFields = true;
                readOnly = false;

                if (settings.IsDefaultForType)
                    settings.IsInCellEditingEnabled = false;
            }

            // for convertible property types
            if (!visible && property.Converter != null)
            {
                visible = !readOnly || showReadOnlyFields;
                // A composite type that is not expanded is shown only if its converter can render
                // it. Read-only properties need conversion to string; writable ones need parsing
                // from string.
                if (visible && shouldHaveSubFields)
                    visible = property.IsReadOnly ? property.Converter.CanConvertTo(typeof(string)) : property.Converter.CanConvertFrom(typeof(string));
            }

            if (visible)
            {
                return new DataFormFieldDescriptor()
                {
                    HasSubFields = hasSubFields,

                    IsReadOnly = readOnly,
                    EditorSettings = settings,
                    DisplayName = property.DisplayName,
                    PropertyName = property.Name,
                    PropertyDescriptor = property
                };
            }

            return null;
        }

        private static bool CanHaveSubFields(Type type)
        {
            bool hasSubFields = !type.IsPrimitive && type != typeof(string) && !type.IsList();
            if (hasSubFields)
                hasSubFields = type.GetProperties().Length > 0;
            return hasSubFields;
        }

        private static bool ShouldHaveSubFieldsByDefault(Type type)
        {
            if (!CanHaveSubFields(type))
                return false;

            // Any writable public property makes a type expandable. Otherwise the type expands
            // only when it cannot round-trip through a string converter.
            if (type.GetProperties().Any(p => p.CanWrite))
                return true;

            TypeConverter converter = TypeDescriptor.GetConverter(type);
            // If the converter converts both ways, the value is edited as text instead.
            return !converter.CanConvertTo(typeof(string)) || !converter.CanConvertFrom(typeof(string));
        }

        private static bool ShouldShowFieldWithSubFields(DataFormField field, bool showSubFields)
        {
            if (!showSubFields)
            {
                EditorSettings settings = field.EditorSettings;
                if (settings != null)
                {
                    if (!settings.AlwaysShowTextBox && !settings.IsInCellEditingEnabled)
                        return false;
                }
            }
            return true;
        }

        #endregion Private

        // event arguments

        /// <summary>
        /// Provides data for the <see cref="DataForm.AutoGeneratingFieldEvent"/>.
        /// </summary>
        /// <see cref="DataForm.AutoGeneratingField"/>
        public class AutoGeneratingFieldEventArgs : RoutedEventArgs
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="AutoGeneratingFieldEventArgs"/> class.
            /// </summary>
            /// <param name="fieldDescriptor"><see cref="DataFormFieldDescriptor"/> to source new field values from.</param>
            /// <param name="fullDataPath">Full path to bind the field value to.</param>
            public AutoGeneratingFieldEventArgs(DataFormFieldDescriptor fieldDescriptor, string fullDataPath)
                : base(DataForm.AutoGeneratingFieldEvent)
            {
                FieldDescriptor = fieldDescriptor;
                FullDataPath = fullDataPath;
            }

            /// <summary>
            /// Gets the <see cref="DataFormFieldDescriptor"/> to source new field values from.
            /// </summary>
            /// <remarks>
            /// If Handled is true, this is not used to create the field to be used.
            /// </remarks>
            public DataFormFieldDescriptor FieldDescriptor { get; private set; }

            /// <summary>
            /// Full path to bind the field value to.
            /// </summary>
            public string FullDataPath { get; private set; }
        }

        /// <summary>
        /// Represents the method that will handle the <see cref="DataForm.AutoGeneratingFieldEvent"/> routed event.
        /// </summary>
        /// <see cref="DataForm.AutoGeneratingField"/>
        public delegate void AutoGeneratingFieldEventHandler(object sender, AutoGeneratingFieldEventArgs e);
    }
}
