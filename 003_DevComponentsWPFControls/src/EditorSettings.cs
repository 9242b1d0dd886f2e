using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// How a data form field edits its value; put on a property as an attribute or set on the field.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public class EditorSettings : Attribute
    {
        private Collection<ValidationRule> _ValidationRules;
        private IList _AutoCompleteList;
        private string _StringFormat;

        public EditorSettings()
        {
            IsInCellEditingEnabled = true;
            ToStringValueConverter = new PropertyToStringValueConverter();
        }

        protected virtual ComponentResourceKey DefaultEditorStyleResourceKey
        {
            get { return EditingContentControl.DefaultEditorStyleKey; }
        }

        internal ComponentResourceKey EditorStyleResourceKey
        {
            get { return DefaultEditorStyleResourceKey; }
        }

        public Type PropertyType { get; set; }

        public bool IsInCellEditingEnabled { get; set; }

        public bool AlwaysShowTextBox { get; set; }

        public bool IsButtonHighlightedOnMouseOver { get; set; }

        /// <summary>
        /// True for settings made by EditorSettingsFactory rather than given for the property.
        /// </summary>
        public bool IsDefaultForType { get; internal set; }

        public Style EditorStyle { get; set; }

        public string NullValueDisplayString { get; set; }

        public string DisplayMemberPath { get; set; }

        public IValueConverter ToStringValueConverter { get; set; }

        public virtual string StringFormat
        {
            get { return _StringFormat; }
            set { _StringFormat = value; }
        }

        public virtual IList AutoCompleteList
        {
            get { return _AutoCompleteList; }
            set { _AutoCompleteList = value; }
        }

        public Collection<ValidationRule> ValidationRules
        {
            get { return _ValidationRules ?? ( _ValidationRules = new Collection<ValidationRule>() ); }
        }
    }
}
