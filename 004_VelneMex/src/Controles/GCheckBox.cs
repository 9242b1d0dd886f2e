using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    /// <summary>
    /// Checkbox whose content is translated once, the first time it loads.
    /// </summary>
    public class GCheckBox : CheckBox
    {
        private bool YaTraducido = false;
        public GCheckBox()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += GLabel_Loaded;
            }
        }

        private void GLabel_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again on each re-entry into the visual tree; the flag stops translating
            // already translated text.
            if (!this.YaTraducido)
            {
                YaTraducido = true;
                this.Content = Base.Traductor.Traduce(this.Content);
            }
        }
    }
}
