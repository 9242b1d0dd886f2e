using System;
using System.Threading.Tasks;
using System.Windows;
using VelneMex.Controles;

namespace VelneMex.Super
{
    /// <summary>
    /// Contraseña del superusuario conectado. El servicio (setSuperPassword) comprueba la actual y
    /// la nueva; aquí solo se envían y se muestra su respuesta.
    /// </summary>
    public partial class SuperUsuarios : BaseDetalle
    {
        public SuperUsuarios()
        {
            InitializeComponent();
            Tabla = string.Empty;
            DbCore.IdSeleccionado = DbCore.ConstanteNuevoId;
            conBtnAceptar = false;
            conBtnCancelar = false;
            conBtnImprimir = false;
        }

        // No hay registro: con la selección "nuevo" se muestra igual que al cargar.
        protected override async Task<bool> NuevosDatos()
        {
            await CargaDatos();
            return true;
        }

        protected override Task CargaDatos()
        {
            BtnCambiar.IsEnabled = DbCore.EsSuper;
            return Task.CompletedTask;
        }

        private async void BtnCambiar_Click(object sender, RoutedEventArgs e)
        {
            if (!DbCore.EsSuper)
                return;
            try
            {
                string res = await DbCore.setSuperPassword(PasswordActual.Password, PasswordNueva.Password, PasswordNueva2.Password);
                PasswordActual.Clear();
                PasswordNueva.Clear();
                PasswordNueva2.Clear();
                await Alertas.Aviso(string.IsNullOrEmpty(res) ? "Contraseña cambiada" : res);
            }
            catch (Exception exc)
            {
                App.ShowException(exc);
            }
        }
    }
}
