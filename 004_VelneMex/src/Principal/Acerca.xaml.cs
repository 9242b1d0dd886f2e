using VelneMex.Controles;

namespace VelneMex.Principal
{
    /// <summary>
    /// Acerca del programa: nombre, versión y autoescuela conectada.
    /// </summary>
    public partial class Acerca : BaseControlModal
    {
        public Acerca()
        {
            InitializeComponent();
            LabelNombre.Content = MainWindow.NombreApp;
            LabelVersion.Content = Traduce("Versión") + " " + DbCore.AppVersion;
            LabelBBDD.Content = DbCore.BBDD;
        }

        public static void Abre() => new BaseModal().Abre("Acerca de", new Acerca());
    }
}
