using System;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    public enum EnumPickerEmulationMode
    {
        ComboBox,
        ListBox
    }

    /// <summary>
    /// One choice of an EnumPicker: an enum value with its display name and selection state.
    /// </summary>
    public class EnumPickerValue : INotifyPropertyChanged
    {
        private bool _IsSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public Enum Value { get; set; }

        public string DisplayName { get; set; }

        public int? IntegerValue
        {
            get { return Value == null ? (int?)null : Convert.ToInt32( Value ); }
        }

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if( _IsSelected == value )
                    return;
                _IsSelected = value;
                var handler = PropertyChanged;
                if( handler != null )
                    handler( this, new PropertyChangedEventArgs( "IsSelected" ) );
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
