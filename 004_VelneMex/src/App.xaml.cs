using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using WpfSingleInstanceByEventWaitHandle;

namespace VelneMex
{
    /// <summary>
    /// Inicio de la aplicación: una sola instancia, la ventana principal, cierre y reinicio.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Línea de comandos con el ejecutable en [0].</summary>
        public static string[] args = Environment.GetCommandLineArgs();

        /// <summary>Cierto desde que se pide el cierre: la ventana principal ya puede cerrarse.</summary>
        public static bool Cerrando;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!WpfSingleInstance.Make(VelneMex.MainWindow.NombreApp))
            {
                Shutdown();
                return;
            }
            // Tras una actualización, AutoUpdate pasa el acceso como /Autologin="usuario contraseña /EsReinicio".
            string Autologin = args.FirstOrDefault(a => a.StartsWith("/Autologin=", StringComparison.OrdinalIgnoreCase));
            if (Autologin != null)
            {
                string[] Acceso = Autologin.Substring("/Autologin=".Length).Replace(" /EsReinicio", string.Empty).Trim('"').Split(new[] { ' ' }, 2);
                Inicio.Login.UsuarioInicio = Acceso[0];
                Inicio.Login.PasswordInicio = Acceso.Length > 1 ? Acceso[1] : string.Empty;
            }
            new VelneMex.MainWindow().Show();
        }

        public static void CerrarAplicacion()
        {
            Cerrando = true;
            // Se cierra fuera del evento en curso (puede llamarse desde Closing).
            Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                VelneMex.MainWindow.Current?.Close();
                Current.Shutdown();
            }));
        }

        /// <summary>Arranca de nuevo el ejecutable con Argumentos (null: los actuales) y cierra este.</summary>
        public static void Reiniciar(string Argumentos = null)
        {
            if (Argumentos == null)
                Argumentos = string.Join(" ", args.Skip(1).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            WpfSingleInstance.Stop();
            Process.Start(args[0], Argumentos);
            CerrarAplicacion();
        }

        public static void ShowException(Exception ex)
        {
            if (Controles.Base.Alertas != null)
                Controles.Base.Alertas.NotificaError(ex);
            else
                MessageBox.Show(ex.ToString(), VelneMex.MainWindow.NombreApp);
        }
    }
}
