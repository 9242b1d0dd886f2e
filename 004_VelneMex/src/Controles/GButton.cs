/*
 * A Button that disables itself on each click and hands Base.LanzaEnOtroHilo the value 500 with a
 * callback that enables it again. Outside design mode, it also replaces its Content once, on the
 * first Loaded event, with what Base.Traductor.Traduce returns.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    public class GButton : Button
    {
        private bool YaTraducido = false;
        public GButton()
        {
            this.Click += GButton_Click;
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += GLabel_Loaded;
            }
        }

        private void GButton_Click(object sender, RoutedEventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            Base.LanzaEnOtroHilo(500, delegate (object b, EventArgs c)
            {
                if (sender != null)
                {
                    ((Button)sender).IsEnabled = true;
                }
            });
        }

        private void GLabel_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised again when the button re-enters the visual tree, and this flag
            // keeps Content from being translated a second time.
            if (!this.YaTraducido)
            {
                YaTraducido = true;
                this.Content = Base.Traductor.Traduce(this.Content);
            }
        }
    }
}
