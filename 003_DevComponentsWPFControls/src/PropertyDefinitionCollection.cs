using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace DevComponents.WPF.Controls
{
    public class PropertyDefinitionCollection : ObservableCollection<PropertyDefinition>
    {
        /// <summary>
        /// The definitions that apply to the property on targetType, merged; later definitions win.
        /// </summary>
        public PropertyDefinition GetDefinition( PropertyDescriptor property, Type targetType )
        {
            return Merge( new PropertyDefinition { Name = property.Name }, property.Name, targetType );
        }

        /// <summary>
        /// The given definition of a custom property merged with the other definitions naming it.
        /// </summary>
        public PropertyDefinition MergeApplicableDefinitions( PropertyDefinition definition, PropertyGridProperty property )
        {
            var merged = Merge( new PropertyDefinition { Name = property.Name }, property.Name, definition.SelectedObjectType, definition );
            merged.PropertyGridPropertyType = definition.PropertyGridPropertyType;
            merged.SelectedObjectType = definition.SelectedObjectType;
            return merged;
        }

        private PropertyDefinition Merge( PropertyDefinition result, string name, Type targetType, PropertyDefinition first = null )
        {
            var applicable = this.Where( d => d != first && d.PropertyGridPropertyType == null
                                              && ( d.Name == null || d.Name == name )
                                              && ( d.SelectedObjectType == null || targetType != null && d.SelectedObjectType.IsAssignableFrom( targetType ) ) );
            if( first != null )
                applicable = new[] { first }.Concat( applicable );

            foreach( var definition in applicable )
            {
                result.ShowPropertyOverride = definition.ShowPropertyOverride ?? result.ShowPropertyOverride;
                result.IsReadOnlyOverride = definition.IsReadOnlyOverride ?? result.IsReadOnlyOverride;
                result.EditorDescriptor = definition.EditorDescriptor ?? result.EditorDescriptor;
            }

            return result;
        }
    }
}
