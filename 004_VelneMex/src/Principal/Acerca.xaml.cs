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

        /// <summary>Teléfono comercial, de la configuración local (vacío si no está).</summary>
        public string TelefonoComercial => TorleLio.ConfigLocal.Read("TelefonoComercial", string.Empty);

        public static void Abre() => new BaseModal().Abre("Acerca de", new Acerca());
    }
}
