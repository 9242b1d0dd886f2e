// Stand-in for MahApps.Metro: small helpers that build the plain templates of the stand-in controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MahApps.Metro.Controls
{
    internal static class Templates
    {
        internal static FrameworkElementFactory Make<T>(params FrameworkElementFactory[] children)
        {
            var f = new FrameworkElementFactory(typeof(T));
            foreach (var c in children) f.AppendChild(c);
            return f;
        }

        internal static FrameworkElementFactory Bound<T>(DependencyProperty target, string path, BindingMode mode = BindingMode.OneWay)
        {
            var f = new FrameworkElementFactory(typeof(T));
            f.SetBinding(target, new Binding(path) { RelativeSource = RelativeSource.TemplatedParent, Mode = mode });
            return f;
        }

        internal static FrameworkElementFactory Border(FrameworkElementFactory child)
        {
            var b = Make<Border>(child);
            b.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            b.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            b.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            b.SetValue(System.Windows.Controls.Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            return b;
        }

        internal static ControlTemplate Of<T>(FrameworkElementFactory root)
        {
            return new ControlTemplate(typeof(T)) { VisualTree = root };
        }
    }
}
