/*
 * Shows the members of an enum type as selectable items, presented as a combo box or list box, and
 * keeps a two-way Value in step with the selected items. Setting EnumType, or a Value whose type
 * derives from Enum, builds one EnumPickerValue per member after removing IgnoredValues and
 * applying DisplayNames, Description attributes and sorting, but only once the template has been
 * applied. IsSelected changes on items flow through HandleEnumItemValuePropertyChanged into Value,
 * and Value changes flow back through SelectItemsFromValue; the shared _Updating flag keeps each
 * direction from re-triggering the other. In Flags mode several items can be selected and Value
 * holds the bitwise OR of their integers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Input;

using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Items are expected to be EnumPickerValue instances, because UpdateDisplayValue,
    /// SelectItemsFromValue and FocusSelected cast items to that type.
    /// </summary>
    [DesignTimeVisible( true )]
    public class EnumPicker : ItemsControl
    {
        #region [ Public Events ]
        /// <summary>
        /// Bubbling routed event raised by OnValueChanged, and only once the control is loaded.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler( ValueChangedEvent, value ); }
            remove { RemoveHandler( ValueChangedEvent, value ); }
        }
        #endregion

        #region [ Public Dependency Properties ]

        /// <summary>
        /// UpdateDisplayValue writes this only when it had no value at the first OnApplyTemplate,
        /// so an explicitly set value is kept.
        /// </summary>
        [Browsable( true )]
        [Category( "EnumPicker" )]
        [Description( "Value that is displayed when emulation mode is combo box." )]
        public object DisplayValue
        {
            get { return (object)GetValue( DisplayValueProperty ); }
            // The wrappers here write through SetCurrentValue, which changes the effective value
            // without replacing a binding set on the property.
            set { this.SetCurrentValue( DisplayValueProperty, value ); }
        }

        /// <summary>
        /// Takes a list or a comma/semicolon separated string; entries are matched to enum members
        /// by position, not by name.
        /// </summary>
        [Browsable( true )]
        [Category( "EnumPicker" )]
        [Description( "Numerically ordered list of display names for the enum values." )]
        public object DisplayNames
        {
            get { return (object)GetValue( DisplayNamesProperty ); }
            set { this.SetCurrentValue( DisplayNamesProperty, value ); }
        }

        [Browsable( true )]
        [Category( "EnumPicker" )]
        [Description( "Determines whether the control is presented as a combo box or a list box." )]
        public EnumPickerEmulationMode EmulationMode
        {
            get { return (EnumPickerEmulationMode)GetValue( EmulationModeProperty ); }
            set { this.SetCurrentValue( EmulationModeProperty, value ); }
        }

        [Browsable( true )]
        [Category( "EnumPicker" )]
        [Description( "Specifies the enumeration Type." )]
        public Type EnumType
        {
            get { return (Type)GetValue( EnumTypeProperty ); }
            set { this.SetCurrentValue( EnumTypeProperty, value ); }
        }

        /// <summary>
        /// When not set explicitly, HandleEnumTypeChanged derives it from FlagsAttribute on the
        /// enum type.
        /// </summary>
        [Browsable( true )]
        [Category( "EnumPicker" )]
        [Description( "Specified whether the enumeration should be treated as a set of flags, which enables multiple select." )]
        public bool Flags
        {
            get { return (bool)GetValue( FlagsProperty ); }
            set { this.SetCurrentValue( FlagsProperty, value ); }
        }

        [Browsable( true )]
        [Category( "EnumPicker" )]
        [Description( "Gets or sets a list of values which are removed from the selection list. Can be a comma separated string, an enum value or a list of enum values." )]
        public object IgnoredValues
        {
            get { return (object)GetValue( IgnoredValuesProperty ); }
            set { this.SetCurrentValue( IgnoredValuesProperty, value ); }
        }

        /// <summary>
        /// Adds a leading null item outside Flags mode and lets Value stay null instead of being
        /// reset to the type's default.
        /// </summary>
        public bool IsNullable
        {
            get { return (bool)GetValue( IsNullableProperty ); }
            set { this.SetCurrentValue( IsNullableProperty, value ); }
        }

        /// <summary>
        /// KeyDown opens it in combo box mode, selecting an item closes it unless Flags is set, and
        /// closing pulls keyboard focus back onto the control.
        /// </summary>
        [Browsable( false )]
        public bool IsOpen
        {
            get { return (bool)GetValue( IsOpenProperty ); }
            set { this.SetCurrentValue( IsOpenProperty, value ); }
        }

        /// <summary>
        /// Text for the null item and for DisplayValue when nothing is selected; changing it
        /// rebuilds the items.
        /// </summary>
        public string NullValueDisplayString
        {
            get { return (string)GetValue( NullValueDisplayStringProperty ); }
            set { this.SetCurrentValue( NullValueDisplayStringProperty, value ); }
        }

        [Browsable( true )]
        [Category( "EnumPicker" )]
        [Description( "The currently selected value." )]
        public object Value
        {
            get { return (object)GetValue( ValueProperty ); }
            set { this.SetCurrentValue( ValueProperty, value ); }
        }

        [Browsable( true )]
        [Category( "EnumPicker" )]
        [Description( "A string token which is used as separator between values when formatting the display value and Flags is true." )]
        public string Separator
        {
            get { return (string)GetValue( SeparatorProperty ); }
            set { this.SetCurrentValue( SeparatorProperty, value ); }
        }

        /// <summary>
        /// Orders items by DisplayName ascending through a SortDescription on the Items view.
        /// </summary>
        public bool Sort
        {
            get { return (bool)GetValue( SortProperty ); }
            set { this.SetCurrentValue( SortProperty, value ); }
        }

        #endregion

        #region [ Private/Internal Fields ]

        /// <summary>
        /// Set on the first OnApplyTemplate only: true when DisplayValue had no value then, which
        /// allows UpdateDisplayValue to overwrite it.
        /// </summary>
        private bool _ShouldUpdateDisplayValue;
        /// <summary>
        /// False until the first OnApplyTemplate; SetupItemsFromEnumType does nothing before then.
        /// </summary>
        private bool _IsTemplateApplied;
        /// <summary>
        /// Guards SetupItemsFromEnumType against re-entry, such as the DisplayNames change callback
        /// fired by its own write to DisplayNames.
        /// </summary>
        private bool _SettingUpItems;

        #endregion

        #region [ Routed Events ]

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged",
            RoutingStrategy.Bubble,
            typeof( RoutedPropertyChangedEventHandler<object> ),
            typeof( EnumPicker ) );

        #endregion

        #region [ Dependency Properties ]

        public static readonly DependencyProperty DisplayValueProperty =
            DependencyProperty.Register("DisplayValue", typeof(object), typeof(EnumPicker));

        public static readonly DependencyProperty DisplayNamesProperty = DependencyProperty.Register(
            "DisplayNames",
            typeof( object ),
            typeof( EnumPicker ),
            new PropertyMetadata(
                null,
                ( s, e ) =>
                {
                    ( (EnumPicker)s ).HandleDisplayNamesChanged();
                },
                ( s, v ) =>
                {
                    // An empty list is coerced to null so names come from the enum again; a string
                    // is split on commas and semicolons with surrounding spaces kept, e.g.
                    // "Low;Mid;High" gives three names.
                    if( ( v is IList ) && ( (IList)v ).Count == 0 )
                        v = null;
                    else
                    {
                        var str = v as string;
                        if( str != null )
                            v = str.Split( new[] { ',', ';' } );
                    }
                    return v;
                } ) );

        public static readonly DependencyProperty EmulationModeProperty =
            DependencyProperty.Register(
                "EmulationMode",
                typeof( EnumPickerEmulationMode ),
                typeof( EnumPicker ),
                new PropertyMetadata( EnumPickerEmulationMode.ComboBox ) );

        public static readonly DependencyProperty EnumTypeProperty = DependencyProperty.Register(
            "EnumType",
            typeof( Type ),
            typeof( EnumPicker ),
            new UIPropertyMetadata(
                null,
                ( s, e ) =>
                {
                    ( (EnumPicker)s ).HandleEnumTypeChanged( (Type)e.OldValue, (Type)e.NewValue );
                } ) );

        public static readonly DependencyProperty FlagsProperty =
            DependencyProperty.Register("Flags", typeof(bool), typeof(EnumPicker));

        public static readonly DependencyProperty IgnoredValuesProperty = DependencyProperty.Register(
            "IgnoredValues",
            typeof( object ),
            typeof( EnumPicker ),
            new PropertyMetadata(
                null,
                ( s, e ) =>
                {
                    ( (EnumPicker)s ).HandleIgnoredValuesChanged();
                },
                ( s, v ) =>
                {
                    // A string is split on commas with empty entries dropped; any non-enumerable
                    // value, including one enum value or null, is wrapped in a one-element list so
                    // GetEnumValues can always iterate it.
                    var str = v as string;
                    if( str != null )
                        v = str.Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
                    else if( !( v is IEnumerable ) )
                        v = new List<object>() { v };
                    return v;
                } ) );

        public static readonly DependencyProperty IsNullableProperty =
            DependencyProperty.Register(
                "IsNullable",
                typeof( bool ),
                typeof( EnumPicker ),
                new UIPropertyMetadata( false ) );

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            "IsOpen",
            typeof( bool ),
            typeof( EnumPicker ),
            new FrameworkPropertyMetadata(
                false,
                ( s, e ) =>
                {
                    ( (EnumPicker)s ).HandleIsOpenChanged( (bool)e.NewValue );
                } ) );

        public static readonly DependencyProperty NullValueDisplayStringProperty =
            DependencyProperty.Register(
                "NullValueDisplayString",
                typeof( string ),
                typeof( EnumPicker ),
                new UIPropertyMetadata(
                    string.Empty,
                    ( s, e ) =>
                    {
                        ( (EnumPicker)s ).HandleNullValueDisplayStringChanged();
                    } ) );

        /// <summary>
        /// Binds two-way by default so selections made in the control reach the bound source.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value",
            typeof( object ),
            typeof( EnumPicker ),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                ( s, e ) =>
                {
                    ( (EnumPicker)s ).HandleValueChanged( e.OldValue, e.NewValue );
                } ) );

        public static readonly DependencyProperty SeparatorProperty =
            DependencyProperty.Register(
                "Separator",
                typeof( string ),
                typeof( EnumPicker ),
                new UIPropertyMetadata( ", " ) );

        public static readonly DependencyProperty SortProperty = DependencyProperty.Register(
            "Sort",
            typeof( bool ),
            typeof( EnumPicker ),
            new UIPropertyMetadata(
                false,
                ( s, e ) =>
                {
                    ( (EnumPicker)s ).HandleSortChanged();
                } ) );

        #endregion

        #region [ Static Constructor ]

        /// <summary>
        /// Points DefaultStyleKey at this type so the theme style keyed by EnumPicker supplies the
        /// template.
        /// </summary>
        static EnumPicker()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof( EnumPicker ),
                new FrameworkPropertyMetadata( typeof( EnumPicker ) ) );
        }

        #endregion

        #region [ Public Methods ]
        #region /-- OnApplyTemplate --/
        public override void OnApplyTemplate()
        {
            // OnApplyTemplate can be called multiple times, e.g when the template of the control is changed.
            // In this case we don't want to read the local value of the dependency properties, because it was changed from the Template
            if( !_IsTemplateApplied )
            {
                // if DisplayValue was not explicitly set we set it according to the values in the Items (usually the EnumValues)
                _ShouldUpdateDisplayValue = DisplayValueProperty.IsUnsetValue( this, true );
            }

            base.OnApplyTemplate();

            _IsTemplateApplied = true;

            // With no items they are built from EnumType; items already present, e.g. declared in
            // markup, are only synced to Value.
            if( !HasItems )
                SetupItemsFromEnumType( EnumType );
            else
            {
                SelectItemsFromValue( Value );
                UpdateDisplayValue();
            }

            if( Value == null && !IsNullable )
            {
                // if the value is set to an invalid value in the Binding we end up here - so just set it to default and let the Binding update the source
                Dispatcher.BeginInvoke(
                    (Action)( () =>
                    {
                        // Checked again when the dispatcher runs the action, since Value,
                        // IsNullable or EnumType may have changed after it was queued at Input
                        // priority.
                        if( Value == null && !IsNullable && EnumType != null )
                            Value = EnumType.DefaultValue();
                    } ),
                    DispatcherPriority.Input );
            }
        }
        #endregion /-- OnApplyTemplate --/

        #region /-- Prepare/ClearContainerForItemOverride --/
        /// <summary>
        /// Subscribing as each container is prepared lets a user toggle of IsSelected update Value;
        /// ClearContainerForItemOverride removes the handler so cleared containers stop reporting.
        /// </summary>
        protected override void PrepareContainerForItemOverride( DependencyObject element, object item )
        {
            base.PrepareContainerForItemOverride( element, item );

            var enumPickerValue = item as EnumPickerValue;
            if( enumPickerValue != null )
                enumPickerValue.PropertyChanged += HandleEnumItemValuePropertyChanged;
        }

        protected override void ClearContainerForItemOverride( DependencyObject element, object item )
        {
            base.ClearContainerForItemOverride( element, item );

            var enumPickerValue = item as EnumPickerValue;
            if( enumPickerValue != null )
                enumPickerValue.PropertyChanged -= HandleEnumItemValuePropertyChanged;
        }
        #endregion /-- Prepare/ClearContainerForItemOverride --/

        #region /-- On(Mouse/Key)Event --/
        protected override void OnMouseEnter( MouseEventArgs e )
        {
            base.OnMouseEnter( e );
            // The state names must exist in the template's visual state groups; otherwise
            // GoToState returns false and nothing changes.
            VisualStateManager.GoToState( this, "MouseOver", true );
        }

        protected override void OnMouseLeave( MouseEventArgs e )
        {
            base.OnMouseLeave( e );
            VisualStateManager.GoToState( this, "Normal", true );
        }

        protected override void OnKeyDown( KeyEventArgs e )
        {
            base.OnKeyDown( e );

            if( EmulationMode != EnumPickerEmulationMode.ComboBox || IsOpen )
                return;

            // we are a ComboBox, open the popup if user pressed Space or Enter
            if( e.Key == Key.Return || e.Key == Key.Space )
                IsOpen = true;
        }
        #endregion /-- On(Mouse/Key)Event --/

        #region /-- OnGotFocus/OnValueChanged --/
        protected override void OnGotFocus( RoutedEventArgs e )
        {
            base.OnGotFocus( e );

            // ListBox emulation mode: put focus on the selected item instead on the ListBox itself
            if( EmulationMode != EnumPickerEmulationMode.ListBox || !HasItems )
                return;

            FocusSelected();
        }

        /// <summary>
        /// HandleValueChanged calls this only once the control is loaded, so values set during
        /// startup are not reported.
        /// </summary>
        protected virtual void OnValueChanged( object oldValue, object newValue )
        {
            RaiseEvent( new RoutedPropertyChangedEventArgs<object>( oldValue, newValue, ValueChangedEvent ) );
        }
        #endregion /-- OnGotFocus/OnValueChanged --/
        #endregion

        #region [ Private/Internal Methods ]

        #region /-- FocusSelected --/
        private void FocusSelected()
        {
            // Falls back to the first item when none is selected; the caller has checked HasItems,
            // and a non-EnumPickerValue first item makes the cast throw.
            var selected = Items.OfType<EnumPickerValue>().FirstOrDefault( v => v.IsSelected ) ??
                           (EnumPickerValue)Items[ 0 ];
            // The container is null when the item has not been generated, and focus is then left
            // where it is.
            var container = ItemContainerGenerator.ContainerFromItem( selected ) as UIElement;

            if( container != null )
                container.FocusOn();
        }
        #endregion /-- FocusSelected --/

        #region /-- HandleIsOpenChanged --/
        private void HandleIsOpenChanged( bool isOpen )
        {
            if( isOpen )
                return;

            // popup is closing, make sure focus stays with this instance (happens if focus is put onto the internal popup by keyboard)
            var focusedElement = Keyboard.FocusedElement as DependencyObject;
            if( focusedElement != null && focusedElement.IsVisualDescendentOf( this, true ) )
                this.Focus();
        }
        #endregion /-- HandleIsOpenChanged --/

        #region /-- HandleNullValueDisplayStringChanged --/
        /// <summary>
        /// Rebuilt because the null item's text is taken from this property only when the items are
        /// created.
        /// </summary>
        private void HandleNullValueDisplayStringChanged()
        {
            SetupItemsFromEnumType( EnumType );
        }
        #endregion /-- HandleNullValueDisplayStringChanged --/

        #region /-- HandleEnumItemValuePropertyChanged --/
        private void HandleEnumItemValuePropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            // This handler also runs when SelectItemsFromValue sets IsSelected;
            // UpdateValueOnSelectionChange then returns early because _Updating is set, but the
            // focus and popup steps below still run.
            if( e.PropertyName != "IsSelected" ) return;

            var changedValue = (EnumPickerValue)sender;
            UpdateValueOnSelectionChange( changedValue );

            var changedContainer = ItemContainerGenerator.ContainerFromItem( changedValue ) as UIElement;
            // Sets the focused element within this control's focus scope to the changed item's
            // container.
            if( changedContainer != null )
                FocusManager.SetFocusedElement( this, changedContainer );

            // A single-choice combo box closes after a pick; in Flags mode it stays open so
            // several bits can be toggled.
            if( EmulationMode == EnumPickerEmulationMode.ComboBox && !Flags )
                IsOpen = false;
        }
        #endregion /-- HandleEnumItemValuePropertyChanged --/

        #region /-- HandleSortChanged --/
        private void HandleSortChanged()
        {
            // With no items there is nothing to sort yet; SetupItemsFromEnumType adds the
            // description itself when it builds items with Sort on.
            if( Sort )
            {
                if( Items.Count > 0 )
                    Items.SortDescriptions.Add( new SortDescription( "DisplayName", ListSortDirection.Ascending ) );
            }
            else
            {
                Items.SortDescriptions.Clear();
            }
        }
        #endregion /-- HandleSortChanged --/

        #region /-- HandleDisplayNames/IgnoredValuesChanged --/
        /// <summary>
        /// Both handlers rebuild the whole list, since display names and ignored values are applied
        /// only while items are created.
        /// </summary>
        private void HandleDisplayNamesChanged()
        {
            SetupItemsFromEnumType( EnumType );
        }

        private void HandleIgnoredValuesChanged()
        {
            SetupItemsFromEnumType( EnumType );
        }
        #endregion /-- HandleDisplayNames/IgnoredValuesChanged --/

        #region /-- HandleEnumType/ValueChanged --/
        private void HandleEnumTypeChanged( Type oldType, Type newType )
        {
            // Moving from one enum type to another drops the items and the local values of
            // DisplayValue, Flags, Value and IsNullable; the first assignment from null keeps
            // them.
            if( oldType != null )
            {
                Items.Clear();
                this.ClearValue( DisplayValueProperty );
                this.ClearValue( FlagsProperty );
                this.ClearValue( ValueProperty );
                this.ClearValue( IsNullableProperty );
            }

            if( newType == null )
                return;

            bool isNullableType = newType.IsNullable();

            // A nullable type turns IsNullable on unless it was set explicitly.
            if( isNullableType && IsNullableProperty.IsUnsetValue( this, true ) )
                IsNullable = true;

            // if not explicitly set, we initialize the Flags property depending on FlagsAttribute
            if( FlagsProperty.IsUnsetValue( this, true ) )
            {
                // For a Nullable<T> type, FlagsAttribute is read from the underlying enum T.
                if( !isNullableType )
                    Flags = newType.GetCustomAttributes( typeof( FlagsAttribute ), false ).Length != 0;
                else
                    Flags = Nullable.GetUnderlyingType( newType ).GetCustomAttributes( typeof( FlagsAttribute ), false ).Length != 0;
            }

            SetupItemsFromEnumType( newType );

            // Only after loading is an unset Value replaced with the default here; before that,
            // SetupItemsFromEnumType or the deferred step in OnApplyTemplate fills it.
            if( IsLoaded && ValueProperty.IsUnsetValue( this, true ) )
                Value = newType.DefaultValue();
        }

        private void HandleValueChanged( object oldValue, object newValue )
        {
            // initialize EnumType from Value if possible (Value bound, EnumType not set)
            if( EnumType == null && newValue != null )
            {
                var newType = newValue.GetType();
                // Matches boxed enum values only, which also covers a boxed non-null Nullable
                // enum; ints or strings leave EnumType unset.
                if( newType.BaseType == typeof( Enum ) )
                    EnumType = newType;
            }

            // Skipped while _Updating is set, because UpdateValueOnSelectionChange writes Value
            // and then calls SelectItemsFromValue itself.
            if( Items.Count > 0 && !_Updating )
                SelectItemsFromValue( newValue );

            if( IsLoaded )
                OnValueChanged( oldValue, newValue );
        }
        #endregion /-- HandleEnumType/ValueChanged --/

        #region /-- SetupItemsFromEnumType --/
        private void SetupItemsFromEnumType( Type enumType )
        {
            // Returns before the template is applied, without a type, or on re-entry;
            // OnApplyTemplate calls it again once the template exists.
            if( !_IsTemplateApplied || enumType == null || _SettingUpItems )
                return; // setup after template has been applied

            _SettingUpItems = true;

            if( HasItems )
                Items.Clear();

            // A Nullable<T> type is unwrapped so Enum.GetValues and name lookups work on T.
            bool isNullableType = enumType.IsNullable();
            if( isNullableType )
                enumType = Nullable.GetUnderlyingType( enumType );

            // The null item is added only for nullable non-Flags pickers, with a single space as
            // its text when NullValueDisplayString is empty.
            if( IsNullable && !Flags )
                Items.Add( new EnumPickerValue { Value = null, DisplayName = !string.IsNullOrEmpty( NullValueDisplayString ) ? NullValueDisplayString : " " } );

            // get the names and create the items
            var values = GetEnumValues( enumType );

            var defExtraLabels = DisplayNames as IList;
            // DisplayNames are matched by position in the filtered list, so an ignored value
            // shifts later names; a missing or empty name drops that member. Example: members A,
            // B, C with "x;;z" show x for A and z for C, and omit B.
            for( int cnt = 0; cnt < values.Count; cnt++ )
            {
                var value = values[ cnt ];
                string displayName = null;

                if( defExtraLabels == null )
                    displayName = GetEnumName( enumType, value );
                else if( defExtraLabels.Count > cnt )
                    displayName = defExtraLabels[ cnt ].ToString();

                if( !string.IsNullOrEmpty( displayName ) )
                {
                    var newItem = new EnumPickerValue { Value = (Enum)value, DisplayName = displayName };
                    Items.Add( newItem );
                }
            }

            if( Sort )
                Items.SortDescriptions.Add( new SortDescription( "DisplayName", ListSortDirection.Ascending ) );

            // A current Value that IsValidEnumValue rejects for this type is cleared before
            // selection.
            var curValue = Value;
            if( curValue != null && !enumType.IsValidEnumValue( curValue ) )
            {
                this.ClearValue( ValueProperty );
                curValue = null;
            }

            // A non-nullable picker does not keep a null Value; the default is written back and
            // reaches a two-way bound source.
            if( curValue == null && !IsNullable )
                Value = curValue = enumType.DefaultValue();

            SelectItemsFromValue( curValue );
            UpdateDisplayValue();

            // Written while _SettingUpItems is still true, so the DisplayNames change callback it
            // fires returns without rebuilding.
            DisplayNames = defExtraLabels;

            _SettingUpItems = false;
        }

        /// <summary>
        /// Returns the members from Enum.GetValues, ordered by unsigned magnitude, minus each
        /// IgnoredValues entry given as an enum value or member name; names Enum.Parse rejects are
        /// skipped.
        /// </summary>
        private IList GetEnumValues( Type enumType )
        {
            var values = Enum.GetValues( enumType ).Cast<Enum>().ToList();

            var ignoredValues = IgnoredValues as IEnumerable;
            if( ignoredValues != null )
            {
                // remove the ignored values
                foreach( var ignoredValue in ignoredValues )
                {
                    var objectValue = ignoredValue as Enum;
                    if( objectValue == null )
                    {
                        var asString = ignoredValue as string;
                        if( asString != null )
                        {
                            try
                            {
                                objectValue = Enum.Parse( enumType, asString ) as Enum;
                            }
                            catch( ArgumentException )
                            {
                                continue;
                            }
                        }
                    }
                    if( values.Contains( objectValue ) )
                        values.Remove( objectValue );
                }
            }

            return values;
        }

        /// <summary>
        /// Uses the member's DescriptionAttribute text when present, otherwise its name; for a
        /// value shared by several names GetEnumName returns one of them.
        /// </summary>
        private static string GetEnumName( Type enumType, object value )
        {
            var name = enumType.GetEnumName( value );
            var descriptionAttribute = (DescriptionAttribute)
                                       enumType.GetField( name )
                                               .GetCustomAttributes( typeof( DescriptionAttribute ), false )
                                               .FirstOrDefault();
            return descriptionAttribute != null ? descriptionAttribute.Description : name;
        }
        #endregion /-- SetupItemsFromEnumType --/

        #region /-- UpdateDisplayValue --/
        /// <summary>
        /// Joins the DisplayName of each selected item with Separator in item order, e.g. Read and
        /// Write with the default ", " give "Read, Write"; no selection shows
        /// NullValueDisplayString.
        /// </summary>
        private void UpdateDisplayValue()
        {
            if( !_ShouldUpdateDisplayValue )
                return;

            string displayValue = string.Empty;
            var separator = Separator;

            foreach( EnumPickerValue newItem in Items )
            {
                if( newItem.IsSelected )
                {
                    if( displayValue != string.Empty )
                        displayValue += separator;
                    displayValue += newItem.DisplayName;
                }
            }

            if( string.IsNullOrEmpty( displayValue ) )
                displayValue = NullValueDisplayString;

            DisplayValue = displayValue;
        }
        #endregion /-- UpdateDisplayValue --/

        #region /-- SelectValueFromValue --/
        /// <summary>
        /// Shared by SelectItemsFromValue and UpdateValueOnSelectionChange: while set, IsSelected
        /// changes are not written to Value and Value changes do not re-select items.
        /// </summary>
        private bool _Updating;

        private void SelectItemsFromValue( object value )
        {
            // Null maps to 0 and continues; only a value that cannot become an integer returns
            // without touching the items.
            var val = GetEnumIntegerValue( value );

            if( val == null )
                return;

            // make sure we only set the properties on the individual items if we don't trigger the Binding
            _Updating = true;

            try
            {
                // update IsSelected state on individual items
                foreach( EnumPickerValue item in Items )
                {
                    // A null Value selects only the null item, and any non-null Value deselects
                    // the null item.
                    if( value == null || item.Value == null )
                        item.IsSelected = value == null && item.Value == null;
                    else
                    {
                        if( Flags )
                        {
                            // A zero member is selected only when the value is exactly 0; any
                            // other member is selected when all its bits are set. Example: value 5
                            // selects members 1, 4 and a combined 5, but not 2 or 6.
                            if( item.IntegerValue != null )
                                item.IsSelected = item.IntegerValue == 0
                                                      ? val == 0
                                                      : ( ( ( item.IntegerValue.Value & val ?? 0 ) == item.IntegerValue.Value ) );
                        }
                        else if( item.IntegerValue != null )
                            item.IsSelected = item.IntegerValue.Value == ( val ?? 0 );
                    }
                }

                UpdateDisplayValue();
            }
            finally
            {
                _Updating = false;
            }
        }

        /// <summary>
        /// Maps null to 0, boxed enums and numbers through Convert.ToInt32, and strings through
        /// Enum.Parse on EnumType, so "Read, Write" gives the combined value; unparseable input
        /// gives null.
        /// </summary>
        private int? GetEnumIntegerValue( object value )
        {
            if( value == null )
                return 0;

            var asString = value as string;
            if( asString == null )
                try
                {
                    return Convert.ToInt32( value );
                }
                catch( FormatException )
                {
                    return null;
                }

            var type = EnumType;
            if( type == null )
                return null;

            try
            {
                return Convert.ToInt32( Enum.Parse( type, asString ) );
            }
            catch( ArgumentException )
            {
                return null;
            }
            catch( FormatException )
            {
                return null;
            }
        }
        #endregion /-- SelectValueFromValue --/

        #region /-- UpdateValueOnSelectionChange --/
        /// <summary>
        /// Turns one item's IsSelected change into a new Value and then re-syncs every item; it
        /// does nothing while _Updating is set or before the control is loaded.
        /// </summary>
        private void UpdateValueOnSelectionChange( EnumPickerValue changedValue )
        {
            if( _Updating || !IsLoaded )
                return;

            // enum value is changed by the Binding we don't want to trigger the Binding again
            _Updating = true;

            if( Flags && changedValue.Value != null )
            {
                // using flags isn't really elegant but at least components don't need to deal with it - they can keep simply handling the enum type
                var newValue = Value;
                int newVal = 0;
                // The current Value is not read when a zero member is toggled, so selecting a zero
                // member such as None starts from 0 and clears every other flag.
                if( newValue != null && changedValue.IntegerValue != 0 )
                {
                    try
                    {
                        newVal = (int)Convert.ChangeType( newValue, typeof( int ) );
                    }
                    catch
                    {
                        newVal = 0;
                    }
                }

                // Selecting ORs the member's bits in and deselecting XORs them out, e.g. Value 3
                // with member 2 unchecked gives 1.
                if( changedValue.IsSelected )
                {
                    if( changedValue.IntegerValue != null )
                        newVal = newVal | (int)changedValue.IntegerValue;
                }
                else if( changedValue.IntegerValue != null )
                {
                    // For a nullable picker, unchecking the member that makes up the whole value
                    // yields null rather than 0; Int32.MinValue only marks that case.
                    if( IsNullable && newVal == (int)changedValue.IntegerValue )
                    {
                        newVal = Int32.MinValue;
                    }
                    else
                    {
                        newVal = newVal ^ (int)changedValue.IntegerValue;
                    }
                }

                if( newVal == 0 )
                {
                    if( !Items.OfType<EnumPickerValue>().Where( v => v.IntegerValue == 0 ).HasItems() ) // if no field has a 0 value, we simply assign a null value
                    {
                        Value = null;
                        SelectItemsFromValue( Value );
                        // This early return resets _Updating itself, since the reset at the end of
                        // the method is skipped.
                        _Updating = false;
                        return;
                    }
                }

                if( newVal == Int32.MinValue )
                {
                    Value = null;
                }
                else
                {
                    // Value is stored as the underlying enum type even when EnumType is
                    // Nullable<T>.
                    var type = EnumType;
                    if( type.IsNullable() )
                        type = Nullable.GetUnderlyingType( type );
                    Value = Enum.ToObject( type, newVal );
                }
            }
            else if( changedValue.IsSelected )
                Value = changedValue.Value;

            // this also covers multiple selection
            SelectItemsFromValue( Value );

            _Updating = false;
        }
        #endregion /-- UpdateValueOnSelectionChange --/

        #endregion
    }
}
