using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VelneMex.Controles
{
    /// <summary>
    /// RichTextBox enlazable: Text guarda el documento en RTF (un texto que no es RTF se carga como texto plano).
    /// </summary>
    public class GRichTextBox : RichTextBox
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(GRichTextBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((GRichTextBox)d).CargaTexto()));

        private bool EnCambio;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public GRichTextBox()
        {
            TextChanged += (s, e) =>
            {
                if (EnCambio) return;
                EnCambio = true;
                var Rango = new TextRange(Document.ContentStart, Document.ContentEnd);
                using (var ms = new MemoryStream())
                {
                    Rango.Save(ms, DataFormats.Rtf);
                    Text = Encoding.Default.GetString(ms.ToArray());
                }
                EnCambio = false;
            };
        }

        private void CargaTexto()
        {
            if (EnCambio) return;
            EnCambio = true;
            string Texto = Text ?? string.Empty;
            var Rango = new TextRange(Document.ContentStart, Document.ContentEnd);
            if (Texto.StartsWith(@"{\rtf"))
                using (var ms = new MemoryStream(Encoding.Default.GetBytes(Texto))) Rango.Load(ms, DataFormats.Rtf);
            else
                Rango.Text = Texto;
            EnCambio = false;
        }
    }

    /// <summary>
    /// Barra de formato (negrita, cursiva, subrayado) para el GRichTextBox con el foco.
    /// </summary>
    public class RichTextBoxToolBar : ToolBar
    {
        public RichTextBoxToolBar()
        {
            Items.Add(new Button { Content = "N", FontWeight = FontWeights.Bold, Command = EditingCommands.ToggleBold });
            Items.Add(new Button { Content = "K", FontStyle = FontStyles.Italic, Command = EditingCommands.ToggleItalic });
            Items.Add(new Button { Content = "S", Command = EditingCommands.ToggleUnderline });
        }
    }
}
