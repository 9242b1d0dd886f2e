using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Describes one field of a DataForm; unset (null) values are taken from the field.
    /// </summary>
    public class DataFormFieldDescriptor : INotifyPropertyChanged
    {
        private string _PropertyName;
        private object _DisplayName;
        private EditorSettings _EditorSettings;
        private bool? _IsExpanded;
        private bool? _IsReadOnly;
        private bool? _IsVisible;
        private string _StringFormat;
        private DataFormFieldBeginEditTrigger? _BeginEditTrigger;
        private Style _FieldStyle;
        private ObservableCollection<DataFormFieldDescriptor> _SubFields;

        public event PropertyChangedEventHandler PropertyChanged;

        public string PropertyName { get { return _PropertyName; } set { Set( ref _PropertyName, value ); } }

        public object DisplayName { get { return _DisplayName; } set { Set( ref _DisplayName, value ); } }

        public EditorSettings EditorSettings { get { return _EditorSettings; } set { Set( ref _EditorSettings, value ); } }

        public bool? IsExpanded { get { return _IsExpanded; } set { Set( ref _IsExpanded, value ); } }

        public bool? IsReadOnly { get { return _IsReadOnly; } set { Set( ref _IsReadOnly, value ); } }

        public bool? IsVisible { get { return _IsVisible; } set { Set( ref _IsVisible, value ); } }

        public string StringFormat { get { return _StringFormat; } set { Set( ref _StringFormat, value ); } }

        public DataFormFieldBeginEditTrigger? BeginEditTrigger { get { return _BeginEditTrigger; } set { Set( ref _BeginEditTrigger, value ); } }

        public Style FieldStyle { get { return _FieldStyle; } set { Set( ref _FieldStyle, value ); } }

        public DataTemplate ValueTemplate { get; set; }

        public bool HasSubFields { get; set; }

        public PropertyDescriptor PropertyDescriptor { get; set; }

        public ObservableCollection<DataFormFieldDescriptor> SubFields
        {
            get { return _SubFields ?? ( _SubFields = new ObservableCollection<DataFormFieldDescriptor>() ); }
        }

        /// <summary>
        /// The text the form sorts fields by.
        /// </summary>
        public string SortString
        {
            get { return ( DisplayName ?? PropertyName ?? string.Empty ).ToString(); }
        }

        private void Set<T>( ref T field, T value, [CallerMemberName] string propertyName = null )
        {
            if( Equals( field, value ) )
                return;
            field = value;
            var handler = PropertyChanged;
            if( handler != null )
                handler( this, new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
