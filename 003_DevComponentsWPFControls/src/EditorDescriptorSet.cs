using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a set of <see cref="EditorDescriptor"/> instances.
    /// </summary>
    public class EditorDescriptorSet : ObservableCollection<EditorDescriptor>
    {
        /// <summary>
        /// Retrieves a single instance of a <see cref="EditorDescriptor"/> derived class.
        /// </summary>
        /// <param name="editorDescriptorType">
        /// Defines the type of editor descriptor to retrieve.
        /// </param>
        /// <returns>
        /// An descriptor instance or null if none exist.
        /// </returns>
        public EditorDescriptor this[Type editorDescriptorType]
        {
            get
            {
                // LastOrDefault matches on the exact runtime type, so a descriptor added later
                // overrides an earlier one of the same type, and subclasses never match.
                var result = this.LastOrDefault(e => e.GetType() == editorDescriptorType);
                // A missing descriptor type is created with its parameterless constructor and
                // added, so the getter can change the collection. Non-descriptor types return
                // null.
                if (result == null && typeof(EditorDescriptor).IsAssignableFrom(editorDescriptorType))
                {
                    result = (EditorDescriptor)Activator.CreateInstance(editorDescriptorType);
                    this.Add(result);
                }

                return result;
            }
        }

        /// <summary>
        /// Retrieves an editor descriptor for a particular property.
        /// </summary>
        /// <param name="property">
        /// Defines the property for which an editor descriptor is to be retrieved.
        /// </param>
        /// <returns>
        /// An editor descriptor.
        /// </returns>
        public virtual EditorDescriptor GetDescriptor(PropertyGridProperty property)
        {
            EditorDescriptor result;
            // A custom converter with standard values always gets a selector, whatever the
            // property type.
            if (property.HasCustomTypeConverter && property.TypeConverter.GetStandardValuesSupported())
            {
                result = new SelectorEditorDescriptor();
            }
            else
            {
                result = GetDescriptorForType(property.PropertyType);
                // The standard-values selector only replaces the generic fallback; specific
                // editors such as enum or color stay. A new selector is returned each time, so it
                // is never shared.
                if (property.TypeConverter != null && property.TypeConverter.GetStandardValuesSupported() &&
                    result == this[typeof(EditorDescriptor)])
                {
                    result = new SelectorEditorDescriptor();
                }
            }

            return result;
        }

        /// <summary>
        /// Retrieves an editor descriptor for a particular property type.
        /// </summary>
        /// <param name="propertyType">
        /// Defines the property type for which an editor descriptor is to be retrieved.
        /// </param>
        protected virtual EditorDescriptor GetDescriptorForType(Type propertyType)
        {
            if (propertyType == null)
            {
                return this[typeof(EditorDescriptor)];
            }

            bool isNullable = propertyType.IsNullable();
            // Nullable wrappers pick the same editor as their underlying type, except Brush, which
            // matches only the exact type.
            if (propertyType == typeof(bool) || isNullable && Nullable.GetUnderlyingType(propertyType) == typeof(bool))
            {
                return this[typeof(BooleanEditorDescriptor)];
            }
            if (propertyType.IsEnum || isNullable && Nullable.GetUnderlyingType(propertyType).IsEnum)
            {
                return this[typeof(EnumEditorDescriptor)];
            }
            if (propertyType == typeof(Color) || isNullable && Nullable.GetUnderlyingType(propertyType) == typeof(Color))
            {
                return this[typeof(ColorEditorDescriptor)];
            }
            if (propertyType == typeof(Brush))
            {
                return this[typeof(BrushEditorDescriptor)];
            }
            if (StaticMemberPicker.KnownClassTypes.ContainsKey(propertyType))
            {
                // A fresh selector per call, since its value source depends on the property type.
                return new SelectorEditorDescriptor
                {
                    PossibleValuesSource = StaticMemberPicker.KnownClassTypes[propertyType]
                };
            }
            if (!propertyType.IsCollection())
            {
                return this[typeof(EditorDescriptor)];
            }
            var collectionMemberType = propertyType.GetCollectionMemberType();
            if (collectionMemberType != null)
            {
                if (propertyType.IsList())
                {
                    if (ConsiderAsPrimitive(collectionMemberType))
                    {
                        return this[typeof(PrimitiveCollectionEditorDescriptor)];
                    }
                    return this[typeof(CollectionEditorDescriptor)];
                }
                if (propertyType.IsArray && ConsiderAsPrimitive(collectionMemberType))
                {
                    return this[typeof(PrimitiveCollectionEditorDescriptor)];
                }
            }

            // Collections with no recognized editor get a new, non-shared descriptor with in-cell
            // editing off.
            return new EditorDescriptor
            {
                EnableInCellEditing = false
            };
        }

        /// <summary>
        /// Strings and decimals are not CLR primitives but are edited as simple comma-separated
        /// text.
        /// </summary>
        private static bool ConsiderAsPrimitive(Type type)
        {
            if (type == null)
            {
                return false;
            }

            return type.IsPrimitive || type == typeof(string) || type == typeof(decimal);
        }
    }
}
