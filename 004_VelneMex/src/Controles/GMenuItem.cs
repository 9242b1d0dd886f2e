/*
 * A MenuItem that, outside design mode, replaces its Header on the first Loaded event with what
 * Base.Traductor.Traduce returns. The flag keeps a repeated Loaded from translating the header
 * twice.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    public class GMenuItem : MenuItem
    {
        private bool YaTraducido = false;
        public GMenuItem()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += GMenuItem_Loaded;
            }
        }

        private void GMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (!this.YaTraducido)
            {
                YaTraducido = true;
                this.Header = Base.Traductor.Traduce(this.Header);
            }
        }
    }
}
