/*
 * A BaseControlModal with its own XAML layout. Its accept and cancel handlers simply call the base
 * handlers, so it closes just as BaseControlModal does.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para MuestraModal.xaml
    /// </summary>
    public partial class MuestraModal : BaseControlModal
    {
        public MuestraModal()
        {
            InitializeComponent();
        }


        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }
    }
}
