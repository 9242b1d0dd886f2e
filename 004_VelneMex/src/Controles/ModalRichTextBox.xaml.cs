/*
 * Shows a FlowDocument as RTF text in an editable box inside a BaseModal dialog. The static Abre
 * method builds the control, copies its arguments into fields and opens the modal. The Loaded
 * handler then converts the document to an RTF string, stores it in a one-row DataTable and makes
 * that row the DataContext. In maximized mode a print button adds the text and title as a table to
 * dsImp, opens a print preview and then accepts the dialog.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.IconPacks;
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;

namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para ModalRichTextBox.xaml
    /// </summary>
    public partial class ModalRichTextBox : BaseControlModal
    {
        /// <summary>
        /// Data set supplied by the caller for printing; Imprimir_Click creates an empty one if it
        /// is null.
        /// </summary>
        private DataSet dsImp;
        private bool Maximizado;

        public ModalRichTextBox()
        {
            InitializeComponent();
            Loaded += ModalRichTextBox_Loaded;
        }

        private FlowDocument Texto { get; set; }

        public static void Abre(FlowDocument Texto, string Titulo = "Descripción", string NombreCampo = "Descripción", bool Maximizado = false, string Descripcion = null, DataSet dsImp = null)
        {
            var ctrl = new ModalRichTextBox { Texto = Texto, Maximizado = Maximizado, dsImp = dsImp, NombreCampo = NombreCampo };
            if (Descripcion != null)
            {
                ctrl.LabelDescripcion.Text = Descripcion;
                ctrl.LabelDescripcion.Visibility = Visibility.Visible;
                ctrl.Height *= 2;
                ctrl.MainPanel.RowDefinitions[0].Height = new GridLength(100, GridUnitType.Star);
                ctrl.MainPanel.RowDefinitions[0].Height = new GridLength(0, GridUnitType.Auto);
            }
            if (!Maximizado)
            {
                // Outside maximized mode, pressing Enter does not insert line breaks in the text
                // box.
                ctrl.TextBoxNombre.AcceptsReturn = false;
            }
            var baseModal = new BaseModal();
            baseModal.Abre(Titulo, ctrl, null, "Aceptar", "Cancelar", PackIconMaterialKind.CheckboxMultipleMarkedCircleOutline, PackIconMaterialKind.Cancel, false, false, Maximizado);
        }

        public string NombreCampo { get; set; }

        private void ModalRichTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            BaseModal.BtnCancelar.Visibility = Visibility.Collapsed;
            var data = new DataTable();
            data.Columns.Add("_Text", typeof(string));
            var dr = data.NewRow();
            data.Rows.Add(dr);
            // The whole document goes through GetRtfText, so the cell holds RTF markup rather than
            // plain text.
            data.Rows[0]["_Text"] = GetRtfText(Texto);
            // With the row view as DataContext, bindings on the _Text column read and write this
            // single row.
            DataContext = data.DefaultView[0];
            if (Maximizado)
            {
                BaseModal.Botonera.AddBoton("Imprimir", PackIconMaterialKind.Printer, Imprimir_Click);
            }
            TextBoxNombre.SetValue(TextBoxHelper.WatermarkProperty, Traduce(NombreCampo));
            TextBoxNombre.Focus();
        }

        private void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            BaseModal.BtnCancelar.IsEnabled = false;
            var dt = new DataTable("Texto");
            dt.Columns.Add("Texto");
            dt.Columns.Add("Titulo");
            dt.Rows.Add(new[] { TextBoxNombre.Text, BaseModal.LabelTitulo.Text });
            if (dsImp == null)
            {
                dsImp = new DataSet();
            }
            // DataSet throws if it already holds a table named Texto, for example one passed in by
            // the caller.
            dsImp.Tables.Add(dt);
            Impresion.PreImpresion.Abre("Impresión", "texto enriquecido", dsImp);
            // Once the preview is open, the base accept handler runs.
            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        private static string GetRtfText(FlowDocument document)
        {
            var textRange = new TextRange(document.ContentStart, document.ContentEnd);
            using (var memStream = new MemoryStream())
            {
                textRange.Save(memStream, DataFormats.Rtf);
                // The RTF bytes are decoded with Encoding.Default, whose code page depends on the
                // runtime.
                return Encoding.Default.GetString(memStream.ToArray());
            }
        }
    }
}
