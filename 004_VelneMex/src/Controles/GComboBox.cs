using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace VelneMex.Controles
{
    /// <summary>
    /// Combo box whose MahApps watermark hint is translated once on first load.
    /// </summary>
    public class GComboBox : ComboBox
    {
        private bool YaTraducido = false;
        public GComboBox()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += GLabel_Loaded;
            }
        }

        private void GLabel_Loaded(object sender, RoutedEventArgs e)
        {
            if (!this.YaTraducido)
            {
                YaTraducido = true;
                // The watermark is an attached property, so it is read and written through
                // GetValue and SetValue, not Text.
                object Valor = this.GetValue(TextBoxHelper.WatermarkProperty);
                this.SetValue(TextBoxHelper.WatermarkProperty, Base.Traductor.Traduce(Valor));
            }
        }
    }
}
