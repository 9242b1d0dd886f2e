using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Edits the value of one PropertyGridProperty, prepared by the property's EditorDescriptor.
    /// </summary>
    public class PropertyGridEditor : Control
    {
        public static readonly ComponentResourceKey DefaultEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultBooleanEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultBooleanEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultBrushEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultBrushEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultCollectionEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultCollectionEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultColorEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultColorEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultDialogWindowEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultDialogWindowEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultEnumEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultEnumEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultNumericEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultNumericEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultPrimitiveTypeCollectionEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultPrimitiveTypeCollectionEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultSelectorEditorStyleKey = new ComponentResourceKey( typeof( PropertyGridEditor ), "DefaultSelectorEditorStyleKey" );

        public static readonly DependencyProperty PropertyProperty =
            DependencyProperty.Register( "Property", typeof( PropertyGridProperty ), typeof( PropertyGridEditor ),
                new PropertyMetadata( null, ( s, e ) => ( (PropertyGridEditor)s ).HandlePropertyChanged( (PropertyGridProperty)e.NewValue ) ) );

        public static readonly DependencyProperty DropDownClosesOnClickProperty =
            DependencyProperty.Register( "DropDownClosesOnClick", typeof( bool ), typeof( PropertyGridEditor ), new PropertyMetadata( true ) );

        public PropertyGridProperty Property
        {
            get { return (PropertyGridProperty)GetValue( PropertyProperty ); }
            set { SetValue( PropertyProperty, value ); }
        }

        /// <summary>
        /// False keeps the drop down open after a pick, so that several flags can be chosen.
        /// </summary>
        public bool DropDownClosesOnClick
        {
            get { return (bool)GetValue( DropDownClosesOnClickProperty ); }
            set { SetValue( DropDownClosesOnClickProperty, value ); }
        }

        private void HandlePropertyChanged( PropertyGridProperty property )
        {
            var descriptor = property != null ? property.EditorDescriptor : null;
            if( descriptor != null )
                descriptor.PrepareEditor( this );
        }
    }
}
