using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// How a PropertyGrid edits a property (style, text conversion, validation); this base edits the value as text.
    /// </summary>
    public class EditorDescriptor
    {
        private static readonly PropertyToStringValueConverter _DefaultValueConverter = new PropertyToStringValueConverter();

        protected IValueConverter _ToStringValueConverter;
        private Collection<ValidationRule> _ValidationRules;

        public EditorDescriptor()
            : this( true )
        {
        }

        public EditorDescriptor( bool enableInCellEditing )
        {
            EnableInCellEditing = enableInCellEditing;
        }

        public bool EnableInCellEditing { get; set; }

        public AutoCompleteMode AutoComplete { get; set; }

        public IList AutoCompleteList { get; set; }

        public virtual IValueConverter ToStringValueConverter
        {
            get { return _ToStringValueConverter ?? _DefaultValueConverter; }
            set { _ToStringValueConverter = value; }
        }

        public Collection<ValidationRule> ValidationRules
        {
            get { return _ValidationRules ?? ( _ValidationRules = new Collection<ValidationRule>() ); }
        }

        public virtual Style GetEditorStyle( PropertyGridItem property )
        {
            return property.TryFindResource( PropertyGridEditor.DefaultEditorStyleKey ) as Style;
        }

        /// <summary>
        /// Called when the editor gets its property; gives it the style of this descriptor.
        /// </summary>
        protected internal virtual void PrepareEditor( PropertyGridEditor editor )
        {
            var item = editor.GetVisualParent<PropertyGridItem>();
            var style = item != null ? GetEditorStyle( item ) : null;
            if( style != null )
                editor.Style = style;
        }
    }
}
