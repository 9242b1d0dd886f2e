/*
 * A TextBox that, outside design mode, translates its MahApps watermark through
 * Base.Traductor.Traduce on its first Loaded event, leaving the typed text alone.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace VelneMex.Controles
{
    public class GTextBox : TextBox
    {
        private bool YaTraducido = false;
        /// <summary>El watermark de MahApps como propiedad propia, para poder asignarlo o enlazarlo como Watermark.</summary>
        public static readonly DependencyProperty WatermarkProperty = TextBoxHelper.WatermarkProperty.AddOwner(typeof(GTextBox));
        /// <summary>
        /// AddOwner makes Watermark and TextBoxHelper.WatermarkProperty the same property, so a
        /// value set or bound here is the one read and replaced in the Loaded handler.
        /// </summary>
        public string Watermark { get => (string)GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }
        public GTextBox()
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
                object Valor = this.GetValue(TextBoxHelper.WatermarkProperty);
                this.SetValue(TextBoxHelper.WatermarkProperty, Base.Traductor.Traduce(Valor));
            }
        }
    }
}
