using System;
using System.Windows.Data;

namespace VelneMex.Controles
{
    /// <summary>
    /// Combo de un campo del registro: Campo enlaza el valor seleccionado con ese campo del DataContext
    /// y ValuePath es la columna de los elementos que da el valor.
    /// </summary>
    public class GCombo : GComboBox
    {
        /// <summary>Columna de los elementos que da el valor; prevalece sobre SelectedValuePath.</summary>
        public string ValuePath { get; set; }

        private string _Campo;
        /// <summary>Campo del registro enlazado al valor seleccionado.</summary>
        public string Campo
        {
            get { return _Campo; }
            set { _Campo = value; SetBinding(SelectedValueProperty, new Binding(value)); }
        }

        /// <summary>Campo del registro al que se refiere el error de este control.</summary>
        public string CampoError { get; set; }

        protected override void OnInitialized(EventArgs e)
        {
            if (!string.IsNullOrEmpty(ValuePath)) SelectedValuePath = ValuePath;
            base.OnInitialized(e);
        }
    }
}
