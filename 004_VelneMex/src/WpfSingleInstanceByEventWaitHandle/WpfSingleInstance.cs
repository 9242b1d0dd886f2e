using System;
using System.Threading;
using System.Windows;

namespace WpfSingleInstanceByEventWaitHandle
{
    /// <summary>
    /// Una sola instancia por usuario: la segunda ejecución avisa a la primera (que pasa al frente) y termina.
    /// </summary>
    public static class WpfSingleInstance
    {
        private static EventWaitHandle Evento;

        public static SingleInstanceModes Modo { get; private set; } = SingleInstanceModes.NotInited;

        /// <summary>Devuelve false si ya hay otra instancia (a la que se ha avisado).</summary>
        public static bool Make(string NombreApp, SingleInstanceModes mModo = SingleInstanceModes.ForEveryUser)
        {
            string Nombre = NombreApp + "_" + Environment.UserDomainName + "_" + Environment.UserName;
            Evento = new EventWaitHandle(false, EventResetMode.AutoReset, Nombre, out bool Creado);
            if (!Creado)
            {
                Evento.Set();
                Evento.Dispose();
                Evento = null;
                return false;
            }
            Modo = mModo;
            var Hilo = new Thread(() => Espera(Evento)) { IsBackground = true };
            Hilo.Start();
            return true;
        }

        private static void Espera(EventWaitHandle mEvento)
        {
            try
            {
                while (mEvento.WaitOne())
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Window w = Application.Current.MainWindow;
                        if (w == null) return;
                        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                        w.Activate();
                    }));
                }
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Libera el nombre (antes de reiniciar, para que la nueva instancia no se tome por segunda).</summary>
        public static void Stop()
        {
            Evento?.Dispose();
            Evento = null;
            Modo = SingleInstanceModes.NotInited;
        }
    }
}
