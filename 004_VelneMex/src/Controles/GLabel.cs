/*
 * A Label that, outside design mode, replaces its Content on the first Loaded event with what
 * Base.Traductor.Traduce returns. The flag stops later Loaded events from translating it again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    public class GLabel : Label
    {
        private bool YaTraducido = false;
        public GLabel()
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
                this.Content = Base.Traductor.Traduce(this.Content);
            }
        }
    }
}
