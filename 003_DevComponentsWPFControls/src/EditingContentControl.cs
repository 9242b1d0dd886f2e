using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Shows a value as text through its EditorSettings and edits it; changes stay pending until committed.
    /// </summary>
    public class EditingContentControl : ContentControl
    {
        public static readonly ComponentResourceKey DefaultEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultBooleanEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultBooleanEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultDataFormEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultDataFormEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultDateEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultDateEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultDialogWindowEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultDialogWindowEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultEnumEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultEnumEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultNumericEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultNumericEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultPrimitiveTypeCollectionEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultPrimitiveTypeCollectionEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultSelectorEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultSelectorEditorStyleKey" );
        public static readonly ComponentResourceKey DefaultTimeOfDayEditorStyleKey = new ComponentResourceKey( typeof( EditingContentControl ), "DefaultTimeOfDayEditorStyleKey" );

        public static readonly DependencyProperty EditorSettingsProperty =
            DependencyProperty.Register( "EditorSettings", typeof( EditorSettings ), typeof( EditingContentControl ),
                new PropertyMetadata( null, ( s, e ) => ( (EditingContentControl)s ).HandleEditorSettingsChanged( (EditorSettings)e.NewValue ) ) );

        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register( "IsEditing", typeof( bool ), typeof( EditingContentControl ),
                new PropertyMetadata( false, ( s, e ) => ( (EditingContentControl)s ).OnIsEditingChanged() ) );

        public static readonly DependencyProperty ContentStringProperty =
            DependencyProperty.Register( "ContentString", typeof( string ), typeof( EditingContentControl ) );

        public static readonly DependencyProperty EditingBackgroundProperty =
            DependencyProperty.Register( "EditingBackground", typeof( Brush ), typeof( EditingContentControl ) );

        public static readonly DependencyProperty EditingBorderBrushProperty =
            DependencyProperty.Register( "EditingBorderBrush", typeof( Brush ), typeof( EditingContentControl ) );

        private static readonly PropertyToStringValueConverter _DefaultConverter = new PropertyToStringValueConverter();

        public event EventHandler IsEditingChanged;

        public EditorSettings EditorSettings
        {
            get { return (EditorSettings)GetValue( EditorSettingsProperty ); }
            set { SetValue( EditorSettingsProperty, value ); }
        }

        public bool IsEditing
        {
            get { return (bool)GetValue( IsEditingProperty ); }
            set { SetValue( IsEditingProperty, value ); }
        }

        /// <summary>
        /// The content as text; the text box of the template binds to it.
        /// </summary>
        public string ContentString
        {
            get { return (string)GetValue( ContentStringProperty ); }
            set { SetValue( ContentStringProperty, value ); }
        }

        public bool IsInCellEditingEnabled { get; set; } = true;

        /// <summary>
        /// When true each new content is checked against the EditorSettings validation rules.
        /// </summary>
        public bool ValidateOnContentChange { get; set; }

        private IValueConverter Converter
        {
            get { return ( EditorSettings != null ? EditorSettings.ToStringValueConverter : null ) ?? _DefaultConverter; }
        }

        public void BeginEdit( string initialText )
        {
            if( IsEditing && initialText == null )
                return;

            IsEditing = true;
            if( initialText != null && IsInCellEditingEnabled )
                ContentString = initialText;
            EnsureFocusInternal();
        }

        public void EndEdit( EditEndingAction action )
        {
            if( action == EditEndingAction.Commit )
                CommitPendingChanges();
            else
                ClearPendingChanges();
            IsEditing = false;
        }

        /// <summary>
        /// Reads the typed text back into Content and pushes Content to its source.
        /// </summary>
        public void CommitPendingChanges()
        {
            if( IsInCellEditingEnabled && ContentString != Convert( Content ) )
            {
                try
                {
                    SetCurrentValue( ContentProperty, Converter.ConvertBack( ContentString, typeof( object ), this, CultureInfo.CurrentCulture ) );
                }
                catch( Exception ex )
                {
                    var failed = GetBindingExpression( ContentProperty );
                    if( failed != null )
                        Validation.MarkInvalid( failed, new ValidationError( new ExceptionValidationRule(), failed, ex.Message, ex ) );
                    return;
                }
            }

            var expression = GetBindingExpression( ContentProperty );
            if( expression != null )
                expression.UpdateSource();
        }

        public void ClearPendingChanges()
        {
            var expression = GetBindingExpression( ContentProperty );
            if( expression != null )
                expression.UpdateTarget();
            InvalidateContentString();
        }

        public void InvalidateContentString()
        {
            ContentString = Convert( Content );
        }

        internal void EnsureFocusInternal()
        {
            var textBox = this.GetFirstDescendent<TextBox>();
            if( textBox != null && IsInCellEditingEnabled )
                textBox.Focus();
            else if( !IsKeyboardFocusWithin )
                Focus();
        }

        protected override void OnContentChanged( object oldContent, object newContent )
        {
            base.OnContentChanged( oldContent, newContent );
            InvalidateContentString();
            if( ValidateOnContentChange )
                Validate();
        }

        private string Convert( object value )
        {
            return Converter.Convert( value, typeof( string ), this, CultureInfo.CurrentCulture ) as string;
        }

        private void Validate()
        {
            var expression = GetBindingExpression( ContentProperty );
            if( expression == null || EditorSettings == null )
                return;

            foreach( var rule in EditorSettings.ValidationRules )
            {
                var result = rule.Validate( Content, CultureInfo.CurrentCulture );
                if( !result.IsValid )
                {
                    Validation.MarkInvalid( expression, new ValidationError( rule, expression, result.ErrorContent, null ) );
                    return;
                }
            }

            if( Validation.GetHasError( this ) && !Validation.GetErrors( this ).Any( e => e.Exception != null ) )
                Validation.ClearInvalid( expression );
        }

        private void HandleEditorSettingsChanged( EditorSettings settings )
        {
            if( settings != null && StyleProperty.IsUnsetValue( this, BaseValueSource.Default, BaseValueSource.DefaultStyle ) )
                SetResourceReference( StyleProperty, settings.EditorStyleResourceKey );
            InvalidateContentString();
        }

        private void OnIsEditingChanged()
        {
            var handler = IsEditingChanged;
            if( handler != null )
                handler( this, EventArgs.Empty );
        }
    }
}
