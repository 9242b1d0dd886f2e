/*
 * Translates its own text once, through Base.Traductor, on the first Loaded event; in the designer
 * it is left untranslated.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    public class GTextBlock : TextBlock
    {
        private bool YaTraducido = false;
        public GTextBlock()
        {
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                this.Loaded += GLabel_Loaded;
        }
        private void GLabel_Loaded(object sender, RoutedEventArgs e)
        {
            if (!YaTraducido)
            {
                // Set before translating, so that later Loaded events never translate the text
                // twice.
                YaTraducido = true;
                Text = Base.Traductor.Traduce(Text);
            }
        }
    }
}
