/*
 * Downloads the SqlLocalDB installer, installs it and restarts the application. IniciaDescarga
 * checks that the server answers, then downloads the installer to FicheroDestino with a new
 * WebClient for each attempt. The completion handler runs msiexec elevated and, if
 * SqlServerLocal.IsInstall still reports false, runs the downloaded file directly as a fallback.
 * On success, the installer is deleted on another thread after a delay and the application
 * restarts. Errors go to EnError, which re-enables Aceptar, and Aceptar retries from the start.
 */
using TorleLio;
using VelneMex.Controles;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;

using Base = VelneMex.Controles.Base;
using WS = TorleLio.BaseWS;

namespace VelneMex.Inicio
{
    public partial class InstallSqlServer : Controles.BaseControlModal
    {

        public static readonly string Sql2022LocalDB = "https://download.microsoft.com/download/b/b/1/bb191a5f-78fa-48c8-80bd-b0541172a619/SqlLocalDB.msi";
        public static readonly string Sql2019LocalDB = "https://download.microsoft.com/download/7/c/1/7c14e92e-bdcb-4f89-b7cf-93543e7112d1/SqlLocalDB.msi";
        /// <summary>
        /// The architecture of this installer is chosen by Environment.Is64BitOperatingSystem.
        /// </summary>
        public static readonly string Sql2014LocalDB = Environment.Is64BitOperatingSystem ? "https://download.microsoft.com/download/A/A/1/AA1ADC1B-E2C2-4C5F-92FF-29356F6E649A/ESN/x64/SqlLocalDB.msi" : "https://download.microsoft.com/download/A/A/1/AA1ADC1B-E2C2-4C5F-92FF-29356F6E649A/ESN/x86/SqlLocalDB.msi";
        /// <summary>
        /// Sql2022LocalDB is used only on a 64-bit system whose GetOperatingSystem is not Linux;
        /// otherwise Sql2014LocalDB is used.
        /// </summary>
        public static readonly string FicheroUrl = Environment.Is64BitOperatingSystem && ApiWindows.GetOperatingSystem() != ApiWindows.OperatingSystem.Linux ? Sql2022LocalDB : Sql2014LocalDB;

        /// <summary>
        /// Kept so that a download error can show which address failed.
        /// </summary>
        private string mUrl;


        public InstallSqlServer()
        {
            InitializeComponent();
            this.Loaded += InstallSqlServer_Loaded;
        }

        private string FicheroDestino
        {
            get
            {
                // Fixed file name, so every attempt writes to the same path.
                return Path.Combine(dbAccess.DirAppData, "SqlLocalDB.msi");
            }
        }

        private void InstallSqlServer_Loaded(object sender, RoutedEventArgs e)
        {
            IniciaDescarga();
        }


        void IniciaDescarga()
        {
            // Disabled during the download so that a second attempt cannot start; EnError enables
            // it again.
            BaseModal.BtnAceptar.IsEnabled = false;
            PanelDescarga.Visibility = Visibility.Visible;
            PanelInstalacion.Visibility = Visibility.Collapsed;

            try
            {
                WS.WS.Alive();
            }
            catch
            {
                EnError("No hay conexión con el servidor, ahora mismo es necesaria");
                return;
            }

            // A new client and new handler subscriptions are made on each attempt.
            WebClient client = new WebClient();
            client.DownloadProgressChanged += Client_DownloadProgressChanged;
            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            mUrl = FicheroUrl;
            client.DownloadFileAsync(new Uri(mUrl), FicheroDestino);
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesIn = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            double percentage = bytesIn / totalBytes * 100;
            Progress1.Value = int.Parse(System.Math.Truncate(percentage).ToString());
        }

        private async void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                EnError(e.Error.Message + Environment.NewLine + mUrl);
                return;
            }


            PanelDescarga.Visibility = Visibility.Collapsed;
            PanelInstalacion.Visibility = Visibility.Visible;
            try
            {
                // Runs msiexec elevated in passive mode with the license property set; exceptions
                // are ignored because IsInstall checks the outcome next.
                ApiWindows.ExecuteShellCommandAdmin(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\system32\msiexec.exe", "/i \"" + FicheroDestino + "\" IACCEPTSQLLOCALDBLICENSETERMS=YES /passive", true, true);
            }
            catch
            {/*Ignorar error*/}
            try
            {
                if (SqlServerLocal.IsInstall() == false)
                {
                    // Fallback: runs the downloaded file itself and shows any non-empty output
                    // before checking again.
                    string por = ApiWindows.ExecuteShellCommand(FicheroDestino, "");
                    if (!string.IsNullOrEmpty(por))
                    {
                        await Base.Alertas.Aviso(por, null, Controles.Alertas.Animaciones.Si, true, true);
                    }
                }
                // This second check alone decides whether the installation counts as failed.
                if (SqlServerLocal.IsInstall() == false)
                {
                    throw new Exception("No ha sido posible instalar " + FicheroDestino);
                }
            }
            catch (Exception ex)
            {
                EnError(ex.Message);
                return;
            }

            // After 1000 ms on another thread, the installer is deleted, and the finally block
            // restarts the application whether or not the delete worked.
            Base.LanzaEnOtroHilo(1000, new EventHandler((obj, ea) =>
            {
                try
                {
                    File.Delete(FicheroDestino);
                }
                catch
                {
                    /*Ignora si no puede eliminarse*/
                }
                finally
                {
                    /*Se cierra la aplicacion para actualizar*/
                    App.Reiniciar("");
                }

            }));
        }

        /// <summary>
        /// Hides both panels, shows the message and re-enables Aceptar so the user can retry.
        /// </summary>
        private void EnError(string Mensaje)
        {
            PanelDescarga.Visibility = Visibility.Collapsed;
            PanelInstalacion.Visibility = Visibility.Collapsed;
            Base.Alertas.Aviso(Mensaje, null, Controles.Alertas.Animaciones.Si, false, true);
            BaseModal.BtnAceptar.IsEnabled = true;
        }



        #region "Es obligatorio para aplicar ahora"
        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Retry: repeats the alive check and the whole download.
            IniciaDescarga();
        }
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        #endregion "Es obligatorio para aplicar ahora"



    }
}
