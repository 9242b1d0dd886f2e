using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Overrides how the PropertyGrid shows a property (every property when Name is null), or adds a custom one.
    /// </summary>
    public class PropertyDefinition
    {
        public string Name { get; set; }

        public Type SelectedObjectType { get; set; }

        public bool? ShowPropertyOverride { get; set; }

        public bool? IsReadOnlyOverride { get; set; }

        public Type PropertyGridPropertyType { get; set; }

        public EditorDescriptor EditorDescriptor { get; set; }
    }
}
