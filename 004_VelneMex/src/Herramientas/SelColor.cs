using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelneMex.Controles;

namespace VelneMex.Herramientas
{
    /// <summary>
    /// Tema de la aplicación: claro u oscuro, color principal ("Default" o uno de la lista) y si se tiñe la
    /// pantalla principal. Cada cambio se guarda y se aplica con MainWindow.AplicaTema (el teñido, con
    /// MenuPrincipal.AplicaTenirFondo).
    /// </summary>
    public class SelColor : Base
    {
        private static readonly string[] Colores =
        {
            "Default", "#FFE51400", "#FFFA6800", "#FFF0A30A", "#FF60A917", "#FF008A00", "#FF00ABA9", "#FF1BA1E2",
            "#FF0050EF", "#FF6A00FF", "#FFAA00FF", "#FFF472D0", "#FFD80073", "#FFA20025", "#FF825A2C", "#FF647687"
        };

        public override bool SinControlPrivilegios()
        {
            return true;
        }

        public SelColor()
        {
            MainWindow mw = MainWindow.Current;
            CheckBox Claro = new CheckBox { Content = Traduce("Tema claro"), IsChecked = mw.TemaClaro, Margin = new Thickness(10) };
            Claro.Click += (s, e) => { mw.TemaClaro = Claro.IsChecked == true; mw.AplicaTema(); };
            CheckBox Tenir = new CheckBox { Content = Traduce("Teñir la pantalla principal"), IsChecked = mw.TemaTenirPrincipal, Margin = new Thickness(10) };
            Tenir.Click += (s, e) => { mw.TemaTenirPrincipal = Tenir.IsChecked == true; Principal.MenuPrincipal.Current?.AplicaTenirFondo(); };

            WrapPanel Panel = new WrapPanel();
            foreach (string Color in Colores)
            {
                Button b = new Button { Width = 100, Height = 60, Margin = new Thickness(10), Tag = Color };
                if (Color == "Default") b.Content = Traduce("Por defecto");
                else b.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Color));
                b.Click += (s, e) => { mw.TemaColor = (string)((Button)s).Tag; mw.AplicaTema(); };
                Panel.Children.Add(b);
            }
            Content = new StackPanel { Children = { Claro, Tenir, Panel } };
        }
    }
}
