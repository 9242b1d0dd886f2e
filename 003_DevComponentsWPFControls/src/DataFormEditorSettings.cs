/*
 * Configures a dialog-window editor for a data form. The constructor gives the window a default
 * title and turns on CreateNewIfNull. Field descriptors and form-level validation rules live in
 * lists that are created on first read.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    public class DataFormEditorSettings: DialogWindowEditorSettings
    {
        private IList _FieldDescriptors;
        private List<ValidationRule> _FormValidationRules;

        public DataFormEditorSettings()
        {
            DialogWindowTitle = "Data Form";
            CreateNewIfNull = true;
        }

        public bool ShowSubFields { get; set; }

        public bool ShowReadOnlyFields { get; set; }


        /// <summary>
        /// Created on first read as a List&lt;DataFormFieldDescriptor&gt;; with no setter, callers
        /// fill it in place, and adding an item of another type through the IList interface throws
        /// ArgumentException.
        /// </summary>
        public IList FieldDescriptors
        {
            get
            {
                if (_FieldDescriptors == null)
                    _FieldDescriptors = new List<DataFormFieldDescriptor>();

                return _FieldDescriptors;
            }

        }

        public List<ValidationRule> FormValidationRules
        {
            get
            {
                if (_FormValidationRules == null)
                    _FormValidationRules = new List<ValidationRule>();
                return _FormValidationRules;
            }
            // Assigning null is accepted; the next read replaces it with a new empty list.
            set { _FormValidationRules = value; }
        }

        protected override ComponentResourceKey DefaultEditorStyleResourceKey
        {
            get { return EditingContentControl.DefaultDataFormEditorStyleKey;  }
        }
    }
}
