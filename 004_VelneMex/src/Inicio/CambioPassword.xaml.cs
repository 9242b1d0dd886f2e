using System;
using System.Windows;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.Inicio
{
    /// <summary>
    /// Cambio de la contraseña del usuario (o del superusuario), con la política de contraseñas del servidor o de la base de datos.
    /// </summary>
    public partial class CambioPassword : BaseControlModal
    {
        private bool EsSuper;

        public CambioPassword()
        {
            InitializeComponent();
        }

        /// <summary>Devuelve true si la contraseña se ha cambiado. Con Actual no se pide la contraseña actual.</summary>
        public static bool Abrir(string Actual = null, bool EsSuper = false)
        {
            var c = new CambioPassword { EsSuper = EsSuper };
            if (Actual != null)
            {
                c.TextBoxActual.Password = Actual;
                c.TextBoxActual.Visibility = Visibility.Collapsed;
            }
            return new BaseModal().Abre("Cambio de contraseña", c) == true;
        }

        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            MainPanel.IsEnabled = false;
            try
            {
                string Error = EsSuper
                    ? await BaseWS.WS.setSuperPasswordAsync(DbCore.SUsIdSeleccionada, TextBoxActual.Password, TextBoxNueva.Password, TextBoxNueva2.Password)
                    : await DbCore.SetPasswordUsuario(DbCore.UsuIdSeleccionada, TextBoxActual.Password, TextBoxNueva.Password, TextBoxNueva2.Password);
                if (!string.IsNullOrEmpty(Error))
                {
                    await Alertas.Aviso(Error);
                    return;
                }
                Alertas.Toast("Contraseña cambiada", ToastTipos.Success);
                base.Aceptar_Click(sender, e);
            }
            catch (Exception ex)
            {
                await Alertas.Aviso(ex);
            }
            finally
            {
                MainPanel.IsEnabled = true;
            }
        }
    }
}
