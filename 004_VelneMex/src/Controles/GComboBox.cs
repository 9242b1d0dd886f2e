/*
 * A ComboBox that, on its first Loaded event outside design mode, translates its MahApps watermark
 * through Base.Traductor.Traduce. When Label is set and the parent is a Panel, it also inserts a
 * translated Label just before itself in that panel.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace VelneMex.Controles
{
    public class GComboBox : ComboBox
    {
        private bool YaTraducido = false;
        /// <summary>El watermark de MahApps como propiedad propia, para poder asignarlo o enlazarlo como Watermark.</summary>
        public static readonly DependencyProperty WatermarkProperty = TextBoxHelper.WatermarkProperty.AddOwner(typeof(GComboBox));
        /// <summary>
        /// AddOwner makes this wrapper and TextBoxHelper.WatermarkProperty read and write the same
        /// value, and the Loaded handler reads that value to translate it.
        /// </summary>
        public string Watermark { get => (string)GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }
        /// <summary>Texto de la etiqueta que se muestra delante del combo, en el mismo panel.</summary>
        public string Label { get; set; }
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
                object Valor = this.GetValue(TextBoxHelper.WatermarkProperty);
                this.SetValue(TextBoxHelper.WatermarkProperty, Base.Traductor.Traduce(Valor));
                // Inserting at this control's own index pushes the combo one slot later, so the
                // label comes first. If the parent is not a Panel, no label is added. The flag
                // limits this to a single insertion.
                if (!string.IsNullOrEmpty(Label) && Parent is Panel mPanel)
                {
                    mPanel.Children.Insert(mPanel.Children.IndexOf(this), new System.Windows.Controls.Label { Content = Base.Traductor.Traduce(Label), VerticalAlignment = VerticalAlignment.Center });
                }
            }
        }
    }
}
