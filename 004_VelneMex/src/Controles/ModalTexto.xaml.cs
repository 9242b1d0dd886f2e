/*
 * A modal text editor that shows a given text in a TextBox and returns the edited text if the user
 * confirms. Abre sets the starting text and layout before showing the modal. When the modal is
 * maximized, the TextBox accepts Enter and a Print button is added on load. Print puts the text
 * and the modal's title into a table named "Texto", opens a print preview and then confirms the
 * modal.
 */
using VelneMex.Impresion;
using MahApps.Metro.Controls;
using System.Data;
using System.Windows;

namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para ModalTexto.xaml
    /// </summary>
    public partial class ModalTexto : BaseControlModal
    {
        /// <summary>
        /// Optional DataSet supplied by the caller; printing adds the "Texto" table to it, or
        /// creates a new DataSet if none was given.
        /// </summary>
        private DataSet dsImp;
        private bool Maximizado;

        public ModalTexto()
        {
            InitializeComponent();
            Loaded += ModalTexto_Loaded;
        }

        public static string Abre(string Texto, string Titulo = "Descripción", string NombreCampo = "Descripción", bool Maximizado = false, string Descripcion = null, DataSet dsImp = null)
        {
            var ModalTexto = new ModalTexto() { Respuesta = Texto, Maximizado = Maximizado, dsImp = dsImp, NombreCampo = NombreCampo };
            if (Descripcion != null)
            {
                ModalTexto.LabelDescripcion.Text = Descripcion;
                ModalTexto.LabelDescripcion.Visibility = Visibility.Visible;
                // With a description shown, the height is doubled and row 0 ends up sized Auto,
                // because the second assignment replaces the first.
                ModalTexto.Height *= 2;
                ModalTexto.MainPanel.RowDefinitions[0].Height = new GridLength(100, GridUnitType.Star);
                ModalTexto.MainPanel.RowDefinitions[0].Height = new GridLength(0, GridUnitType.Auto);
            }
            if (!Maximizado)
            {
                // When the modal is not maximized, Enter does not insert a line break.
                ModalTexto.TextBoxNombre.AcceptsReturn = false;
            }
            BaseModal baseModal = new BaseModal();
            // The last argument passes Maximizado on to BaseModal; the text is returned only when
            // the result is true, otherwise null.
            return baseModal.Abre(Titulo, ModalTexto, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.ContentSave, MahApps.Metro.IconPacks.PackIconMaterialKind.Close, false, false, Maximizado) == true ? ModalTexto.Respuesta : null;
        }

        public string NombreCampo { get; set; }

        public string Respuesta
        {
            // Reads and writes the TextBox directly, so the value always matches what is on
            // screen.
            get => TextBoxNombre.Text;
            set => TextBoxNombre.Text = value;
        }

        private void ModalTexto_Loaded(object sender, RoutedEventArgs e)
        {
            if (Maximizado)
            {
                BaseModal.Botonera.AddBoton("Imprimir", MahApps.Metro.IconPacks.PackIconMaterialKind.Printer, Imprimir_Click, false);
            }
            // The watermark is the result of Traduce applied to NombreCampo.
            TextBoxNombre.SetValue(TextBoxHelper.WatermarkProperty, Traduce(NombreCampo));
            TextBoxNombre.Focus();
        }

        private void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is disabled before the preview opens, and the modal is then accepted through
            // the base class.
            BaseModal.BtnCancelar.IsEnabled = false;
            DataTable dt = new DataTable("Texto");
            dt.Columns.Add("Texto");
            dt.Columns.Add("Titulo");
            dt.Rows.Add(TextBoxNombre.Text, BaseModal.LabelTitulo.Text);
            if (dsImp == null)
            {
                dsImp = new DataSet();
            }

            dsImp.Tables.Add(dt);
            PreImpresion.Abre("Impresión", "texto", dsImp, "");
            // Calls the base Aceptar_Click directly, not the override; the override's reassignment
            // of Respuesta would have no effect anyway.
            base.Aceptar_Click(sender, e);
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            Respuesta = TextBoxNombre.Text;
            base.Aceptar_Click(null, null);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }
    }
}
