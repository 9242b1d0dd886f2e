using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace VelneMex.Controles
{
    /// <summary>
    /// Botón que muestra u oculta el elemento enlazado en Panel.
    /// </summary>
    public class BotonPanel : Button
    {
        public static readonly DependencyProperty PanelProperty = DependencyProperty.Register(nameof(Panel), typeof(UIElement), typeof(BotonPanel));
        public UIElement Panel { get => (UIElement)GetValue(PanelProperty); set => SetValue(PanelProperty, value); }

        public BotonPanel()
        {
            Content = new PackIconMaterial { Kind = PackIconMaterialKind.Eye, Width = 16, Height = 16 };
            Click += (s, e) =>
            {
                if (Panel != null) Panel.Visibility = Panel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            };
        }
    }
}
