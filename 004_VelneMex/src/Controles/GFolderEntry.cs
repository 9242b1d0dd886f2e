using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    /// <summary>
    /// Carpeta escrita o elegida con el selector de carpetas.
    /// </summary>
    public class GFolderEntry : UserControl
    {
        private readonly TextBox TextBoxCarpeta = new TextBox();

        public string Text
        {
            get => TextBoxCarpeta.Text;
            set => TextBoxCarpeta.Text = value;
        }

        public GFolderEntry()
        {
            var Boton = new Button { Content = "...", Width = 30, Margin = new Thickness(4, 0, 0, 0) };
            Boton.Click += (s, e) =>
            {
                using (var Dialogo = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = Text })
                {
                    if (Dialogo.ShowDialog() == System.Windows.Forms.DialogResult.OK) Text = Dialogo.SelectedPath;
                }
            };
            var Panel = new DockPanel();
            DockPanel.SetDock(Boton, Dock.Right);
            Panel.Children.Add(Boton);
            Panel.Children.Add(TextBoxCarpeta);
            Content = Panel;
        }
    }
}
