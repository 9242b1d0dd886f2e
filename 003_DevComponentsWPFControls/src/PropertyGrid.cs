using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Lists the properties of SelectedObject, or the common properties of SelectedObjects, as PropertyGridItems.
    /// </summary>
    [DesignTimeVisible( true )]
    public class PropertyGrid : ItemsControl
    {
        public static readonly DependencyProperty SelectedObjectProperty =
            DependencyProperty.Register( "SelectedObject", typeof( object ), typeof( PropertyGrid ),
                new PropertyMetadata( null, ( s, e ) => ( (PropertyGrid)s ).Properties.Load() ) );

        public static readonly DependencyProperty SelectedObjectsProperty =
            DependencyProperty.Register( "SelectedObjects", typeof( IList ), typeof( PropertyGrid ),
                new PropertyMetadata( null, ( s, e ) => ( (PropertyGrid)s ).Properties.Load() ) );

        static PropertyGrid()
        {
            DefaultStyleKeyProperty.OverrideMetadata( typeof( PropertyGrid ), new FrameworkPropertyMetadata( typeof( PropertyGrid ) ) );
        }

        public PropertyGrid()
        {
            PropertyDefinitions = new PropertyDefinitionCollection();
            EditorDescriptors = new EditorDescriptorSet();
            Properties = new PropertyGridPropertyCollection( this );
            ItemsSource = Properties;
        }

        public object SelectedObject
        {
            get { return GetValue( SelectedObjectProperty ); }
            set { SetValue( SelectedObjectProperty, value ); }
        }

        public IList SelectedObjects
        {
            get { return (IList)GetValue( SelectedObjectsProperty ); }
            set { SetValue( SelectedObjectsProperty, value ); }
        }

        public PropertyGridPropertyCollection Properties { get; private set; }

        public PropertyDefinitionCollection PropertyDefinitions { get; private set; }

        public EditorDescriptorSet EditorDescriptors { get; private set; }

        /// <summary>
        /// Only properties carrying these attributes are listed; empty means Browsable(true).
        /// </summary>
        public AttributeCollection BrowsableAttributes { get; set; }

        public IEnumerable<string> IgnoredCategories { get; set; }

        public IEnumerable<string> IgnoredProperties { get; set; }

        public bool ShowReadOnlyProperties { get; set; }

        public bool ShowAttachedDependencyProperties { get; set; }

        public bool SortProperties
        {
            get { return Items.SortDescriptions.Count > 0; }
            set
            {
                Items.SortDescriptions.Clear();
                if( value )
                    Items.SortDescriptions.Add( new SortDescription( "SortString", ListSortDirection.Ascending ) );
            }
        }

        protected override bool IsItemItsOwnContainerOverride( object item )
        {
            return item is PropertyGridItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new PropertyGridItem();
        }
    }
}
