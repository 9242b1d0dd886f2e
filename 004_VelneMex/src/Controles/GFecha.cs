using System.Windows.Controls;
using System.Windows.Data;

namespace VelneMex.Controles
{
    /// <summary>
    /// Selector de fecha enlazado al campo del registro indicado en Campo.
    /// </summary>
    public class GFecha : DatePicker
    {
        private string _Campo;
        public string Campo
        {
            get { return _Campo; }
            set { _Campo = value; SetBinding(SelectedDateProperty, new Binding(value)); }
        }
    }
}
