using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VelneMex.Controles
{
    /// <summary>
    /// Interruptor de un campo S/N: Valor es "S" cuando está marcado y "N" cuando no; Campo lo enlaza
    /// con ese campo del registro.
    /// </summary>
    public class GSwitch : CheckBox
    {
        public static readonly DependencyProperty ValorProperty = DependencyProperty.Register(nameof(Valor), typeof(string), typeof(GSwitch),
            new FrameworkPropertyMetadata("N", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((GSwitch)d).IsChecked = (e.NewValue as string) == "S"));
        public string Valor { get => (string)GetValue(ValorProperty); set => SetValue(ValorProperty, value); }

        private string _Campo;
        public string Campo
        {
            get { return _Campo; }
            set { _Campo = value; SetBinding(ValorProperty, new Binding(value)); }
        }

        /// <summary>Campo del registro al que se refiere el error de este control.</summary>
        public string CampoError { get; set; }

        protected override void OnChecked(RoutedEventArgs e)
        {
            Valor = "S";
            base.OnChecked(e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            Valor = "N";
            base.OnUnchecked(e);
        }
    }
}
