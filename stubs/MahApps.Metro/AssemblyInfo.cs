// Stand-in for MahApps.Metro: maps its XAML namespace onto the stand-in controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
