/*
 * Chooses a DataTemplate for content. Primitives and strings get DefaultTemplate, while other
 * types get an implicit template keyed by their exact type, falling back to DefaultTemplate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
  public class DefaultContentTemplateSelector : DataTemplateSelector
  {
    public DataTemplate DefaultTemplate
    { get; set; }

    public override DataTemplate SelectTemplate( object item, DependencyObject container )
    {
      // For null or Visual items no template is returned.
      if( item == null || item is Visual )
        return null;

      Type propertyType = item.GetType();
      if( propertyType.IsPrimitive || propertyType == typeof( string ) )
        return DefaultTemplate;

      // Resource lookup starts at the container, or at its nearest FrameworkElement ancestor.
      FrameworkElement frameworkElement = container as FrameworkElement ?? container.GetVisualParent<FrameworkElement>();
      return frameworkElement.TryFindResource( new DataTemplateKey( item.GetType() ) ) as DataTemplate ?? DefaultTemplate;
    }
  }
}
