using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
	/// <summary>
	/// Defines a collection of UI properties bound to target properties.
	/// </summary>
	public class PropertyGridPropertyCollection : ObservableCollection<PropertyGridProperty>
	{
		#region Private Variables

		/// <summary>
		/// Shared by every collection; changing it affects all grids in the process.
		/// </summary>
		private static string _MultipleTargetsWithDifferentValuesDisplayString = "(multiple values)";
		/// <summary>
		/// Entries whose Show is false are parked here instead of in the visible list, so name and
		/// descriptor lookups can still find them.
		/// </summary>
		private List<PropertyGridProperty> _HiddenProperties;
		private object _Target;

		#endregion

		#region Static

		/// <summary>
		/// Gets or sets the display value for properties when multiple targets have 
		/// different values for a property.
		/// </summary>
		public static string MultipleTargetsWithDifferentValuesDisplayString
		{
			get { return _MultipleTargetsWithDifferentValuesDisplayString; }
			set { _MultipleTargetsWithDifferentValuesDisplayString = value; }
		}

		#endregion

		#region Create

		/// <summary>
		/// Initializes new instance of <see cref="PropertyGridPropertyCollection"/> object.
		/// </summary>
		public PropertyGridPropertyCollection(PropertyGrid grid, object target)
		{
			// Grid must be set first; loading reads its definitions, attributes and filters.
			this.Grid = grid;
			this.SetTarget(target);
			this.LoadPropertiesFromSingleTarget();
		}

		/// <summary>
		/// Initializes new instance of <see cref="PropertyGridPropertyCollection"/> object.
		/// </summary>
		public PropertyGridPropertyCollection(PropertyGrid grid)
		{
			this.Grid = grid;
		}

		/// <summary>
		/// Initializes new instance of <see cref="PropertyGridPropertyCollection"/> object.
		/// </summary>
		public PropertyGridPropertyCollection(PropertyGridProperty parentProperty, PropertyGrid grid)
		{
			this.Grid = grid;
			// ParentProperty must be set before loading so the parent's value becomes the target
			// and the child descriptors are used.
			this.ParentProperty = parentProperty;
			this.LoadProperties();
		}

		#endregion

		#region Events

		/// <summary>
		/// <see cref="TargetChanged"/> event.
		/// </summary>
		public event EventHandler TargetChanged;

		/// <summary>
		/// <see cref="PropertyValueChanged"/> event.
		/// </summary>
		public event PropertyChangedEventHandler PropertyValueChanged;

		#endregion

		#region Internal Properties

		internal PropertyGrid Grid { get; private set; }

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the value indicating whether properties in this collection are sub properties of parent property
		/// and can be reset only if parent reset method is defined by property descriptor.
		/// </summary>
		/// <remarks>
		/// Value is relevant only to sub collections that have parent property defined. Check the
		/// <see cref="IsSubPropertyCollection"/> to check whether property collection is collection of sub properties.
		/// This is most useful with complex nested properties. 
		/// </remarks>
		public bool AllowResetOnlyIfPropertyDescriptorCan { get; set; }

		/// <summary>
		/// Gets the parent property for collection that represents sub properties.
		/// </summary>
		public PropertyGridProperty ParentProperty { get; private set; }

		/// <summary>
		/// Gets the value indicating whether collection is a collection of sub properties, that is, whether underlying property type has sub-properties.
		/// </summary>
		public bool IsSubPropertyCollection
		{
			get { return this.ParentProperty != null; }
		}

		/// <summary>
		/// Gets the default property.
		/// </summary>
		public PropertyGridProperty DefaultProperty { get; set; }

		/// <summary>
		/// Gets the target.
		/// </summary>
		public object Target
		{
			get { return _Target; }
		}

		/// <summary>
		/// Gets the targets.
		/// </summary>
		public ObservableCollection<object> Targets { get; private set; }

		/// <summary>
		/// Gets object type of parent owner.
		/// </summary>
		public Type TargetType
		{
			get
			{
				// A parent property's declared type wins over the runtime type of its value.
				// Without a parent, a single target comes before the first of several targets.
				if (this.ParentProperty != null && this.ParentProperty.PropertyType != null)
					return this.ParentProperty.PropertyType;

				if (this.Target != null)
					return this.Target.GetType();

				if (this.Targets != null && this.Targets.Count > 0)
					return this.Targets[0].GetType();

				return null;
			}
		}

		/// <summary>
		/// Gets the properties of specified type and optionally any derived types.
		/// </summary>
		/// <param name="propertyType">Type of properties to return.</param>
		/// <param name="includeDerived">Indicates whether type should include derived types or specified type only.</param>
		/// <returns>Properties of specified type.</returns>
		public IEnumerable<PropertyGridProperty> this[Type propertyType, bool includeDerived = true]
		{
			get
			{
				foreach (PropertyGridProperty property in this)
				{
					if (includeDerived)
					{
						// With includeDerived, a request for object matches every property, and a
						// base type matches its subclasses.
						if (propertyType.IsAssignableFrom(property.PropertyType))
							yield return property;
					}
					else
					{
						if (propertyType == property.PropertyType)
							yield return property;
					}
				}
			}
		}

		/// <summary>
		/// Gets the property with given name or null if not found.
		/// </summary>
		public PropertyGridProperty this[string propertyName]
		{
			get
			{
				// Visible entries are searched first; hidden ones are searched only when no
				// visible entry has the name.
				PropertyGridProperty property = this.FirstOrDefault(prop => prop.Name == propertyName);
				if (property == null)
				{
					if (_HiddenProperties == null)
						return null;

					property = _HiddenProperties.FirstOrDefault(prop => prop.Name == propertyName);
				}

				return property;
			}
		}

		/// <summary>
		/// Gets the property for associated property descriptor or null if not found.
		/// </summary>
		internal PropertyGridProperty this[PropertyDescriptor property]
		{
			get
			{
				foreach (PropertyGridProperty prop in this)
				{
					// Descriptors are compared by reference, so an equal but different descriptor
					// instance is not a match.
					if (prop.Property == property)
						return prop;
				}

				if (_HiddenProperties != null)
				{
					foreach (PropertyGridProperty prop in _HiddenProperties)
					{
						if (prop.Property == property)
							return prop;
					}
				}

				return null;
			}
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// Inserts the specified property. If it is hidden, adds it to the hidden properties collection.
		/// </summary>
		protected override void InsertItem(int index, PropertyGridProperty item)
		{
			// The owner is set even for hidden items, so they can later be restored into this
			// collection.
			item.ParentCollection = this;
			if (item.Show)
			{
				// An index past the end is clamped to an append instead of throwing.
				if (index > this.Count)
					index = this.Count;

				base.InsertItem(index, item);
			}
			else
			{
				// Hidden items never raise a collection-changed notification, so bound views do
				// not see them.
				AddToHiddenProperties(item);
			}
		}

		/// <summary>
		/// Loads collection of properties for target object.
		/// </summary>
		/// <returns>true if new target was loaded; otherwise false.</returns>
		public bool Load()
		{
			// Only a change of target raises TargetChanged; reloading the same target refreshes
			// values silently.
			bool targetChanged = LoadProperties();
			if (targetChanged)
				OnTargetChanged();
			return targetChanged;
		}

		/// <summary>
		/// Refreshes collection of properties for target object.
		/// </summary>
		public void Refresh()
		{
			if (this.LoadProperties())
				this.OnTargetChanged();
		}

		/// <summary>
		/// Called when target has changed.
		/// </summary>
		protected virtual void OnTargetChanged()
		{
			this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(TargetType)));
			EventHandler handler = this.TargetChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Called when properties values have changed on target object.
		/// </summary>
		protected virtual void OnPropertyValueChanged(PropertyChangedEventArgs e)
		{
			PropertyChangedEventHandler handler = this.PropertyValueChanged;
			if (handler != null)
				handler(this, e);
		}

		#endregion

		#region Internal Methods

		/// <summary>
		/// Hides specified property.
		/// </summary>
		internal void Hide(PropertyGridProperty property)
		{
			if (this.Contains(property))
			{
				this.Remove(property);
				this.AddToHiddenProperties(property);
			}
		}

		/// <summary>
		/// Shows or adds specified property.
		/// </summary>
		internal void AddOrRestore(PropertyGridProperty property)
		{
			if (this.Contains(property))
				return;

			if (_HiddenProperties != null && _HiddenProperties.Contains(property))
				_HiddenProperties.Remove(property);
			this.Add(property);
		}

		/// <summary>
		/// Fires PropertyValueChanged event for with target changed event args.
		/// </summary>
		internal void FirePropertyValueChanged(string propertyName)
		{
			// A sub-property change is reported at the top level as a change of the parent's name.
			// With nesting, it bubbles up level by level.
			if (this.ParentProperty == null)
				this.OnPropertyValueChanged(new PropertyChangedEventArgs(propertyName));
			else
				this.ParentProperty.ParentCollection.FirePropertyValueChanged(ParentProperty.Name);
		}

		/// <summary>
		/// Moves the specified property to the ordered position according to SortString property.
		/// </summary>
		/// <param name="property">Property to move.</param>
		internal void MoveToOrderedPosition(PropertyGridProperty property)
		{
			// Only sub-property collections are kept sorted; top-level ordering is left to the
			// grid.
			if (!this.IsSubPropertyCollection || !this.Grid.SortProperties)
				return;

			string sortString = property.SortString ?? String.Empty;
			int index = this.IndexOf(property);
			for (int i = 0; i < this.Count; i++)
			{
				// The property moves in front of the first entry whose sort string is greater by
				// ordinal comparison. For example, "B" among "A","C","D" goes to index 1. A null
				// sort string counts as empty, so it sorts first.
				if (String.Compare(sortString, this[i].SortString, StringComparison.Ordinal) < 0)
				{
					Move(index, i);
					return;
				}
			}

			// Nothing is greater, so the property belongs at the end.
			if (index < this.Count - 1)
				Move(index, this.Count - 1);
		}

		#endregion

		#region Private Methods

		private void InsertInOrder(PropertyGridProperty property)
		{
			// An empty collection or an unsorted grid just appends, so the result matches the load
			// order.
			if (this.Count <= 0 || !this.Grid.SortProperties || !this.IsSubPropertyCollection)
			{
				this.Add(property);
			}
			else
			{
				string sortString = property.SortString ?? String.Empty;
				int i = 0;
				for (; i < this.Count; i++)
				{
					if (String.Compare(sortString, this[i].SortString, StringComparison.Ordinal) < 0)
						break;
				}
				// InsertItem is called directly, so a hidden property still goes to the hidden
				// list rather than into the sorted position.
				this.InsertItem(i, property);
			}
		}

		/// <summary>
		/// Loads the properties.
		/// </summary>
		private bool LoadProperties()
		{
			bool targetChanged = false;
			if (this.ParentProperty != null)
			{
				targetChanged = this.SetTarget(this.ParentProperty.Value);
				this.LoadPropertiesFromSingleTarget();
			}
			else if (this.Grid != null)
			{
				// A non-empty SelectedObjects takes priority. SetTargets sets Targets to null when
				// that list is empty, which selects the single-object path.
				targetChanged = this.SetTargets(this.Grid.SelectedObjects);
				if (this.Targets != null)
				{
					this.LoadPropertiesFromMultipleTargets();
				}
				else
				{
					// |= keeps a change already reported when the multi-target list was cleared.
					targetChanged |= this.SetTarget(this.Grid.SelectedObject);
					this.LoadPropertiesFromSingleTarget();
				}
			}

			return targetChanged;
		}

		/// <summary>
		/// Sets the target.
		/// </summary>
		private bool SetTarget(object target)
		{
			// The comparison is by reference. Re-setting the same object keeps its handler and
			// reports no change.
			if (this.Target == target)
				return false;

			// Remove handler from previously selected object
			INotifyPropertyChanged notifyTarget = _Target as INotifyPropertyChanged;
			// The old handler is removed before the new one is attached, so a replaced target no
			// longer refreshes this collection.
			if (notifyTarget != null)
				notifyTarget.PropertyChanged -= this.HandleTargetPropertyChanged;

			// Attach handler on newly selected object
			_Target = target;
			notifyTarget = _Target as INotifyPropertyChanged;
			if (notifyTarget != null)
				notifyTarget.PropertyChanged += this.HandleTargetPropertyChanged;

			return true;
		}

		private bool SetTargets(System.Collections.IList targets)
		{
			bool changed = false;

			if (targets != null && targets.Count > 0)
			{
				// All handlers are detached before synchronizing and reattached afterwards. This
				// way an object that stays selected is subscribed exactly once.
				if (this.Targets == null)
					this.Targets = new ObservableCollection<object>();
				else if (this.Targets.Count > 0)
				{
					// Remove handler from previously selected objects
					foreach (INotifyPropertyChanged target in this.Targets.OfType<INotifyPropertyChanged>())
						target.PropertyChanged -= this.HandleMultipleTargetsPropertyChanged;
				}

				changed = this.Targets.SynchronizeWith(targets);

				// Attach handler on newly selected objects
				foreach (INotifyPropertyChanged target in this.Targets.OfType<INotifyPropertyChanged>())
					target.PropertyChanged += this.HandleMultipleTargetsPropertyChanged;
			}
			else if (this.Targets != null)
			{
				// Remove handler from previously selected objects
				foreach (INotifyPropertyChanged target in this.Targets.OfType<INotifyPropertyChanged>())
					target.PropertyChanged -= this.HandleMultipleTargetsPropertyChanged;

				// Going from some targets to none counts as a change; a list that was already
				// empty does not.
				changed = (this.Targets.Count > 0);
				this.Targets = null;
			}

			return changed;
		}

		private void HandleMultipleTargetsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			PropertyGridProperty property = this[e.PropertyName];
			// UpdatingValue is true while the grid writes the value itself, so its own writes do
			// not trigger a reload.
			if (property == null || property.UpdatingValue)
				return;

			// The whole multi-target load is rerun later instead of refreshing one entry, because
			// the "different values" flags have to be recomputed across all targets.
			Dispatcher.CurrentDispatcher.ScheduleInvoke(DispatcherPriority.Normal, new Action(this.LoadPropertiesFromMultipleTargets));
		}

		/// <summary>
		/// Handles the target property changed.
		/// </summary>
		private void HandleTargetPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			PropertyGridProperty property = this[e.PropertyName];
			if (property != null && !property.UpdatingValue)
				property.Refresh();
		}

		/// <summary>
		/// Adds the property to hidden properties.
		/// </summary>
		private void AddToHiddenProperties(PropertyGridProperty property)
		{
			if (_HiddenProperties == null)
				_HiddenProperties = new List<PropertyGridProperty>();
			if (!_HiddenProperties.Contains(property))
				_HiddenProperties.Add(property);
		}

		/// <summary>
		/// Loads properties from single expected single target
		/// </summary>
		private void LoadPropertiesFromSingleTarget()
		{
			var propertyDescriptors = GetPropertyDescriptors();
			// With no descriptors, every visible entry is dropped; hidden entries are left in
			// place.
			if (propertyDescriptors == null || propertyDescriptors.Count == 0)
				this.Clear();
			else
			{
				this.LoadProperties(propertyDescriptors.Cast<PropertyDescriptor>(), this.TargetType, null);
				this.AddCustomProperties(this.Target);
				if (this.Target != null && (this.ParentProperty == null || this.ParentProperty.Property == null))
					this.DefaultProperty = this.GetDefaultProperty(this.Target);
			}
		}

		private PropertyDescriptorCollection GetPropertyDescriptors()
		{
			if (this.ParentProperty != null && this.ParentProperty.Property != null)
				return this.ParentProperty.Property.GetChildProperties(this.ParentProperty.Value, GetEffectiveAttributes(this.Grid.BrowsableAttributes));

			if (this.Target != null)
			{
				// The default property is resolved only for a top-level single target, not for
				// sub-properties.
				this.DefaultProperty = this.GetDefaultProperty(this.Target);
				return GetPropertyDescriptors(this.Target, GetEffectiveAttributes(this.Grid.BrowsableAttributes), false);
			}

			return null;
		}

		/// <summary>
		/// Loads properties from multiple targets
		/// </summary>
		private void LoadPropertiesFromMultipleTargets()
		{
			if (this.Targets == null || this.Targets.Count == 0)
			{
				this.Clear();
				return;
			}

			// targetsType stays set only when every target has exactly the same runtime type.
			// Otherwise it becomes null, so definitions are looked up without a type.
			Type targetsType = this.Targets[0].GetType();
			for (int j = 1; j < this.Targets.Count; j++)
			{
				if (this.Targets[j].GetType() != targetsType)
				{
					targetsType = null;
					break;
				}
			}

			List<PropertyDescriptor> differentValues = new List<PropertyDescriptor>();
			IEnumerable<PropertyDescriptor> descriptors = GetPropertyDescriptors(this.Targets, GetEffectiveAttributes(this.Grid.BrowsableAttributes), differentValues);
			LoadProperties(descriptors, targetsType, differentValues);

			// Custom properties that require a selected object type can only match when exactly
			// one object is selected.
			this.AddCustomProperties(this.Targets.Count == 1 ? this.Targets[0] : null);

			// This runs after loading, because the default is looked up among entries that now
			// exist.
			this.DefaultProperty = this.GetDefaultProperty(this.Targets);
		}

		/// <summary>
		/// Loads properties from collection of property descriptors, single or multiple targets.
		/// </summary>
		private void LoadProperties(IEnumerable<PropertyDescriptor> propertyDescriptors, Type targetType, List<PropertyDescriptor> differentValues)
		{
			List<PropertyGridProperty> found = new List<PropertyGridProperty>();

			foreach (PropertyDescriptor property in propertyDescriptors)
			{
				PropertyDefinition definition = this.Grid.PropertyDefinitions.GetDefinition(property, targetType);
				if (!this.ShowProperty(property, definition, this.Grid.IgnoredCategories, this.Grid.IgnoredProperties))
				{
					// A property with an explicit show override still gets an entry even when the
					// override hides it. InsertItem then decides whether it is visible or parked.
					if (definition == null || definition.ShowPropertyOverride == null)
						continue;
				}

				PropertyGridProperty gridProperty = this[property];
				if (gridProperty != null)
				{
					// An existing entry is reused and only gets the new definition, so its
					// position and state survive a reload.
					gridProperty.PropertyDefinition = definition;
				}
				else
				{
					gridProperty = new PropertyGridProperty(property, definition)
					{
						ParentCollection = this,
					};
					this.InsertInOrder(gridProperty);
				}

				found.Add(gridProperty);
				if (differentValues == null || !differentValues.Contains(property))
				{
					gridProperty.HasMultipleTargetsWithDifferentValues = false;
					// A getter that throws leaves the previous displayed value in place, so one
					// failing property does not abort the load.
					try
					{
						gridProperty.SetValueFromPropertySource(false);
					}
					catch (TargetInvocationException)
					{
					}
				}
				else
				{
					// A definition with a read-only override never shows the multiple-values
					// marker.
					if (definition == null || definition.IsReadOnlyOverride == null)
						gridProperty.HasMultipleTargetsWithDifferentValues = true;
					else
						gridProperty.HasMultipleTargetsWithDifferentValues = false;
				}
			}

			//Remove any properties that are no longer valid
			for (int i = this.Count - 1; i >= 0; i--)
			{
				PropertyGridProperty gridProperty = this[i];
				if (!found.Contains(gridProperty))
					this.RemoveAt(i);
			}
		}

		private void AddCustomProperties(object target)
		{
			// Custom property types are added only at the top level, never inside sub-property
			// collections.
			if (this.ParentProperty != null)
				return;

			foreach (PropertyDefinition definition in this.Grid.PropertyDefinitions.Where(p => p.PropertyGridPropertyType != null))
			{
				if (definition.SelectedObjectType != null && (target == null || !definition.SelectedObjectType.IsInstanceOfType(target)))
					continue;

				// At most one instance of each custom property type is added, so repeated loads do
				// not duplicate it.
				if (this.Count == 0 || !this.Where(p => p.GetType() == definition.PropertyGridPropertyType).HasItems())
				{
					PropertyGridProperty property = Activator.CreateInstance(definition.PropertyGridPropertyType) as PropertyGridProperty;
					if (property != null)
					{
						property.PropertyDefinition = this.Grid.PropertyDefinitions.MergeApplicableDefinitions(definition, property);
						property.ParentCollection = this;
						this.Add(property);
					}
				}
			}
		}

		/// <summary>
		/// Gets the value indicating whether to show the property or not.
		/// </summary>
		private bool ShowProperty(PropertyDescriptor property, PropertyDefinition propertyDefinition, IEnumerable<string> ignoredCategories, IEnumerable<string> ignoredProperties)
		{
			if (propertyDefinition != null)
			{
				// An explicit override decides alone; none of the later filters apply to it.
				if (propertyDefinition.ShowPropertyOverride != null)
					return propertyDefinition.ShowPropertyOverride.Value;
				if (!property.IsBrowsable && !(propertyDefinition.ShowPropertyOverride == true))
					return false;
				// A read-only property is shown if the grid shows read-only properties, or if the
				// definition overrides it to be writable.
				if (property.IsReadOnly && !(propertyDefinition.IsReadOnlyOverride == false) && !this.Grid.ShowReadOnlyProperties)
					return false;
			}
			if (!this.Grid.ShowAttachedDependencyProperties)
			{
				// Attached dependency properties are dropped unless the grid asks for them.
				var dependencyProperty = DependencyPropertyDescriptor.FromProperty(property);
				if (dependencyProperty != null && dependencyProperty.IsAttached)
					return false;
			}

			if (ignoredProperties != null && ignoredProperties.Contains(property.Name))
				return false;
			if (ignoredCategories != null && ignoredCategories.Contains(property.Category))
				return false;

			return true;
		}

		/// <summary>
		/// Gets the property descriptors for object.
		/// </summary>
		private static PropertyDescriptorCollection GetPropertyDescriptors(object target, Attribute[] attributes, bool multipleTargets)
		{
			// A custom type descriptor fully controls the property list, and the type converter is
			// not consulted.
			ICustomTypeDescriptor customTypeDescriptor = target as ICustomTypeDescriptor;
			if (customTypeDescriptor != null)
				return customTypeDescriptor.GetProperties(attributes);

			var typeConverter = TypeDescriptor.GetConverter(target);
			var properties = typeConverter.GetPropertiesSupported() ? 
			                 typeConverter.GetProperties(null, target, attributes) : 
			                 TypeDescriptor.GetProperties(target, attributes);

			// Reordering below is done only when comparing several targets.
			if (!multipleTargets || properties == null || properties.Count == 0)
				return properties;

			var targetInterfaces = target.GetType().GetInterfaces();
			if (targetInterfaces.Length == 0)
				return properties;

			var interfaceProps = targetInterfaces.SelectMany(i => TypeDescriptor.GetProperties(i, attributes).Cast<PropertyDescriptor>()).Where(p => properties.Contains(p)).ToArray();
			if (interfaceProps.Length == 0)
				return properties;

			// Properties that also come from the target's interfaces are moved to the end. Remove
			// then Add keeps their relative order after the other properties.
			PropertyDescriptorCollection collection = new PropertyDescriptorCollection(properties.OfType<PropertyDescriptor>().ToArray());
			foreach (var prop in interfaceProps)
			{
				collection.Remove(prop);
				collection.Add(prop);
			}

			return collection;
		}

		private static IEnumerable<PropertyDescriptor> GetPropertyDescriptors(System.Collections.IList targets, Attribute[] attributes, List<PropertyDescriptor> differentValues)
		{
			if (targets == null || targets.Count == 0)
				return null;

			List<PropertyDescriptor> props = new List<PropertyDescriptor>();
			// The result is the intersection of property sets, starting from the first target's
			// list and in its order.
			props.AddRange(GetPropertyDescriptors(targets[0], attributes, true).Cast<PropertyDescriptor>());

			for (int index = 1; index < targets.Count; index++)
			{
				var targetProperties = GetPropertyDescriptors(targets[index], attributes, true);

				// The loop walks backwards so RemoveAt is safe while pruning.
				for (int i = props.Count - 1; i >= 0; i--)
				{
					var prop = props[i];
					if (!targetProperties.Contains(prop))
						props.RemoveAt(i);
					else
					{
						// Each target is compared with the first one only. For example, with
						// values 5, 5, 7 the property is flagged when the third target is checked.
						var value0 = prop.GetValue(targets[0]);
						var valueN = prop.GetValue(targets[index]);

						// Values are compared with Equals, and two nulls count as equal.
						if (value0 != null && !value0.Equals(valueN) || value0 == null && valueN != null)
							differentValues.Add(prop);
					}
				}
			}

			return props;
		}

		private PropertyGridProperty GetDefaultProperty(object target)
		{
			PropertyDescriptor property = null;
			ICustomTypeDescriptor customTypeDescriptor = target as ICustomTypeDescriptor;
			if (customTypeDescriptor != null)
				property = customTypeDescriptor.GetDefaultProperty();
			if (property == null)
				property = TypeDescriptor.GetDefaultProperty(target);
			// A default found by name can also be a hidden entry.
			if (property != null)
				return this[property.Name];

			// Without a declared default, the XAML content property is used.
			var attribute = TypeDescriptor.GetAttributes(target)[typeof(ContentPropertyAttribute)] as ContentPropertyAttribute;
			return attribute == null ? null : this[attribute.Name];
		}

		/// <summary>
		/// Gets the default property from multiple targets.
		/// </summary>
		private PropertyGridProperty GetDefaultProperty(System.Collections.IEnumerable targets)
		{
			PropertyGridProperty defaultProperty = null;
			foreach (object target in targets)
			{
				PropertyGridProperty prop = this.GetDefaultProperty(target);
				// A default is reported only when all targets agree on the same entry. A
				// disagreement gives null.
				if (defaultProperty == null)
					defaultProperty = prop;
				else if (defaultProperty != prop)
				{
					defaultProperty = null;
					break;
				}
			}

			return defaultProperty;
		}

		/// <summary>
		/// Gets the effective attributes.
		/// </summary>
		private static Attribute[] GetEffectiveAttributes(AttributeCollection gridBrowsableAttributes)
		{
			Attribute[] attributes;
			// The grid's attributes are copied into a fresh array, so the descriptor calls never
			// modify the grid's collection.
			if (gridBrowsableAttributes != null && gridBrowsableAttributes.Count > 0)
			{
				attributes = new Attribute[gridBrowsableAttributes.Count];
				gridBrowsableAttributes.CopyTo(attributes, 0);
			}
			else
				attributes = new Attribute[] { BrowsableAttribute.Yes };
			return attributes;
		}

		#endregion
	}
}
