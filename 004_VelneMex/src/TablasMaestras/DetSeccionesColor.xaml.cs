/*
 * Appearance tab that lets a Secciones row carry its own theme colour and background tint. Colors
 * is filled by reflection from the static Color properties of System.Windows.Media.Colors, and
 * OnLoaded turns each entry into a round button tagged with the colour name. Clicking a colour or
 * the tint box changes MainWindow.Current's theme at once and writes the same value into
 * SecAparienciaColor or SecTenirFondo of DrBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;
using VelneMex.Principal;
using System.Windows.Media;

namespace VelneMex.TablasMaestras
{
    public partial class DetSeccionesColor : BaseDetalle
    {
        public List<KeyValuePair<string, Color>> Colors
        {
            get { return (List<KeyValuePair<string, Color>>)GetValue(ColorsProperty); }
            set { SetValue(ColorsProperty, value); }
        }

        public static readonly DependencyProperty ColorsProperty = DependencyProperty.Register("Colors", typeof(List<KeyValuePair<string, Color>>), typeof(DetSeccionesColor), new PropertyMetadata(null));

        public DetSeccionesColor()
        {
            InitializeComponent();
            Tabla = "Secciones";
            conBtnImprimir = false;
            // Each pair is a property name such as Red with its Color; properties of other types
            // are filtered out.
            Colors = typeof(Colors).GetProperties().Where(prop => typeof(Color).IsAssignableFrom(prop.PropertyType))
                .Select(prop => new KeyValuePair<string, Color>(prop.Name, (Color)prop.GetValue(null)))
                .ToList();
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();

            // A DBNull colour leaves the checkbox unchecked.
            ColorCorpora.IsChecked = DrBase["SecAparienciaColor"] != DBNull.Value;
            foreach (KeyValuePair<string, Color> color in Colors)
            {
                Button button = new Button();
                button.Background = new SolidColorBrush(color.Value);
                button.Style = (Style)FindResource("MahApps.Styles.Button.Circle");
                button.Tag = color.Key;
                button.Width = 30;
                button.Height = 30;
                button.Margin = new Thickness(10.0);
                button.Click += MCuadrado_Click;
                MainPanel.Children.Add(button);
            }


            // A null sender makes it only set visibility and the tint box from the loaded row,
            // without overwriting stored values.
            ColorCorpora_Click(null, null);
        }

        protected override bool GrabaDatos()
        {
            // The base save result is returned to the caller. Personalisation
            // reloads even when the save fails.
            bool grabado = base.GrabaDatos();
            MainWindow.Current.CargaPersonalizacion(true);
            return grabado;
        }

        private void MCuadrado_Click(object sender, RoutedEventArgs e)
        {
            // The Tag carries the colour name, so the row stores the name rather than the Color.
            MainWindow.Current.TemaColor = ((Button)sender).Tag.ToString();
            DrBase["SecAparienciaColor"] = MainWindow.Current.TemaColor;
            MainWindow.Current.AplicaTema();
        }

        private void ColorCorpora_Click(object sender, RoutedEventArgs e)
        {
            if (ColorCorpora.IsChecked == false)
            {
                // A non-null sender means the user toggled the box; unchecking then sets both
                // columns to DBNull.
                if (sender != null)
                {
                    DrBase["SecAparienciaColor"] = DBNull.Value;
                    DrBase["SecTenirFondo"] = DBNull.Value;
                }
              
                Tenir.Visibility = Visibility.Collapsed;
                MainPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (sender != null)
                {
                    // Checking seeds the row with the theme values the main window currently
                    // applies.
                    DrBase["SecTenirFondo"] = MainWindow.Current.TemaTenirPrincipal;
                    DrBase["SecAparienciaColor"] = MainWindow.Current.TemaColor;
                }
                Tenir.Visibility = Visibility.Visible;
                MainPanel.Visibility = Visibility.Visible;
                // If SecAparienciaColor is set but SecTenirFondo is DBNull, the tint shows unchecked.
                Tenir.IsChecked = DrBase["SecTenirFondo"] != DBNull.Value && (bool)DrBase["SecTenirFondo"];
            }

        }

        private void Tenir_Click(object sender, RoutedEventArgs e)
        {
            // The tint reaches the main menu immediately, before the row is saved.
            MainWindow.Current.TemaTenirPrincipal = Tenir.IsChecked.Value;
            DrBase["SecTenirFondo"] = MainWindow.Current.TemaTenirPrincipal;
            MenuPrincipal.Current.AplicaTenirFondo();
        }
    }
}
