using System.Threading.Tasks;
using System.Windows;
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Correo saliente de la sección (columnas SecSmtp... que lee Enviar/EmisorEmail).
    /// </summary>
    public partial class DetConfigEmail : BaseDetalle
    {
        public DetConfigEmail()
        {
            InitializeComponent();
            Tabla = "Secciones";
            PanelCampos = MainPanel;
            conBtnImprimir = false;
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            // La contraseña no se enlaza: se pasa a la fila solo cuando el usuario la escribe.
            if (DrBase != null)
                PasswordSmtpPass.Password = DrBase["SecSmtpPass"].ToString();
        }

        private void PasswordSmtpPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DrBase != null && DrBase["SecSmtpPass"].ToString() != PasswordSmtpPass.Password)
                DrBase["SecSmtpPass"] = PasswordSmtpPass.Password;
        }
    }
}
