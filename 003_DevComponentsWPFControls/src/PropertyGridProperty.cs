using System;
using System.ComponentModel;
using System.Linq;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// One property in a PropertyGrid, read from and written to the target(s); without a descriptor it keeps its own value.
    /// </summary>
    public class PropertyGridProperty : INotifyPropertyChanged
    {
        private object _Value;
        private bool _HasMultipleTargetsWithDifferentValues;
        private PropertyDefinition _PropertyDefinition;

        public PropertyGridProperty()
        {
        }

        public PropertyGridProperty( PropertyDescriptor property, PropertyDefinition definition )
        {
            Property = property;
            _PropertyDefinition = definition;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public PropertyDescriptor Property { get; private set; }

        public PropertyGridPropertyCollection ParentCollection { get; set; }

        public PropertyDefinition PropertyDefinition
        {
            get { return _PropertyDefinition; }
            set
            {
                _PropertyDefinition = value;
                OnPropertyChanged( "PropertyDefinition" );
                OnPropertyChanged( "EditorDescriptor" );
            }
        }

        public virtual string Name
        {
            get { return Property != null ? Property.Name : GetType().Name; }
        }

        public virtual Type PropertyType
        {
            get { return Property != null ? Property.PropertyType : ( _Value != null ? _Value.GetType() : null ); }
        }

        public string SortString
        {
            get { return Property != null ? Property.DisplayName : Name; }
        }

        /// <summary>
        /// False when a definition hides the property; the collection then keeps it aside.
        /// </summary>
        public bool Show
        {
            get { return PropertyDefinition == null || PropertyDefinition.ShowPropertyOverride != false; }
        }

        public bool UpdatingValue { get; private set; }

        public bool HasMultipleTargetsWithDifferentValues
        {
            get { return _HasMultipleTargetsWithDifferentValues; }
            set
            {
                _HasMultipleTargetsWithDifferentValues = value;
                OnPropertyChanged( "HasMultipleTargetsWithDifferentValues" );
            }
        }

        public TypeConverter TypeConverter
        {
            get { return Property != null ? Property.Converter : PropertyType != null ? TypeDescriptor.GetConverter( PropertyType ) : null; }
        }

        /// <summary>
        /// True when the property names a converter other than its type's own.
        /// </summary>
        public bool HasCustomTypeConverter
        {
            get { return Property != null && TypeConverter != null && TypeConverter.GetType() != TypeDescriptor.GetConverter( Property.PropertyType ).GetType(); }
        }

        public EditorDescriptor EditorDescriptor
        {
            get
            {
                if( PropertyDefinition != null && PropertyDefinition.EditorDescriptor != null )
                    return PropertyDefinition.EditorDescriptor;
                var grid = ParentCollection != null ? ParentCollection.Grid : null;
                return grid != null ? grid.EditorDescriptors.GetDescriptor( this ) : null;
            }
        }

        /// <summary>
        /// Setting the value writes it to every target.
        /// </summary>
        public object Value
        {
            get { return _Value; }
            set
            {
                _Value = value;
                if( Property != null && ParentCollection != null )
                {
                    UpdatingValue = true;
                    try
                    {
                        foreach( var target in GetTargets() )
                            Property.SetValue( target, value );
                    }
                    finally
                    {
                        UpdatingValue = false;
                    }
                    HasMultipleTargetsWithDifferentValues = false;
                    ParentCollection.FirePropertyValueChanged( Name );
                }
                OnPropertyChanged( "Value" );
            }
        }

        /// <summary>
        /// Reads the value from the (first) target.
        /// </summary>
        public void SetValueFromPropertySource( bool notifyValueChanged )
        {
            var target = Property != null && ParentCollection != null ? GetTargets().FirstOrDefault() : null;
            if( target == null )
                return;

            _Value = Property.GetValue( target );
            OnPropertyChanged( "Value" );
            if( notifyValueChanged )
                ParentCollection.FirePropertyValueChanged( Name );
        }

        public void Refresh()
        {
            SetValueFromPropertySource( false );
        }

        private System.Collections.Generic.IEnumerable<object> GetTargets()
        {
            if( ParentCollection.Targets != null && ParentCollection.Targets.Count > 0 )
                return ParentCollection.Targets;
            return ParentCollection.Target != null ? new[] { ParentCollection.Target } : new object[ 0 ];
        }

        protected void OnPropertyChanged( string propertyName )
        {
            var handler = PropertyChanged;
            if( handler != null )
                handler( this, new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
