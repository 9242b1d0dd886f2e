using System;
using System.Windows;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.Inicio
{
    /// <summary>
    /// Acceso a una autoescuela: el servidor comprueba la autoescuela y su contraseña y devuelve su base de datos.
    /// </summary>
    public partial class AddAE : BaseControlModal
    {
        /// <summary>Base de datos de la autoescuela aceptada.</summary>
        public string BBDD { get; private set; } = string.Empty;

        public AddAE()
        {
            InitializeComponent();
        }

        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            if (TextBoxAE.Text.Trim() == string.Empty)
            {
                await Alertas.Aviso("Indique la autoescuela");
                return;
            }
            MainPanel.IsEnabled = false;
            BaseModal.BtnAceptar.IsEnabled = false;
            try
            {
                var Respuesta = await BaseWS.WS.AccesoAEAsync(TextBoxAE.Text.Trim(), TextBoxPassword.Password);
                if (!string.IsNullOrEmpty(Respuesta.Error))
                {
                    await Alertas.Aviso(Respuesta.Error);
                    return;
                }
                BBDD = Respuesta.BBDD;
                base.Aceptar_Click(sender, e);
            }
            catch (Exception ex)
            {
                await Alertas.Aviso(ex);
            }
            finally
            {
                MainPanel.IsEnabled = true;
                BaseModal.BtnAceptar.IsEnabled = true;
            }
        }
    }
}
