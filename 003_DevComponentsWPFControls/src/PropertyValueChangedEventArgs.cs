using System;

namespace DevComponents.WPF.Controls
{
    public class PropertyValueChangedEventArgs<T> : EventArgs
    {
        public PropertyValueChangedEventArgs( T oldValue, T newValue )
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; private set; }

        public T NewValue { get; private set; }
    }
}
