/*
 * A CheckBox whose Content is translated once through Base.Traductor.Traduce on its first Loaded
 * event outside design mode. It adds a bindable Text that writes into Content, a Texto switch that
 * shows only the content, and IsReadOnly to block toggling by the user.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    public class GCheckBox : CheckBox
    {
        private bool YaTraducido = false;
        /// <summary>Texto del checkbox (su Content), enlazable.</summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(GCheckBox),
            new PropertyMetadata(null, (d, e) => ((GCheckBox)d).Content = e.NewValue));
        /// <summary>
        /// Each Text change copies the raw string straight into Content. Only the value present at
        /// the first Loaded is translated, so later changes appear untranslated.
        /// </summary>
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        private bool _Texto;
        /// <summary>Muestra sólo el texto, sin la casilla.</summary>
        public bool Texto
        {
            get { return _Texto; }
            // Setting this to true swaps in a template made of a bare ContentPresenter, so no box
            // is drawn. Setting it to false only stores the flag.
            set { _Texto = value; if (value) Template = new ControlTemplate(typeof(GCheckBox)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) }; }
        }
        /// <summary>Impide que el usuario cambie la marca.</summary>
        public bool IsReadOnly { get; set; }

        protected override void OnToggle()
        {
            // Mouse clicks and keyboard toggles go through OnToggle, so skipping it freezes the
            // mark for the user, while IsChecked can still be set from code or a binding.
            if (!IsReadOnly) base.OnToggle();
        }
        public GCheckBox()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += GLabel_Loaded;
            }
        }

        private void GLabel_Loaded(object sender, RoutedEventArgs e)
        {
            if (!this.YaTraducido)
            {
                YaTraducido = true;
                this.Content = Base.Traductor.Traduce(this.Content);
            }
        }
    }
}
