/*
 * Checks the registry for the Visual C++ redistributable and, if none is found, shows a modal that
 * downloads and runs the installer matching the system's architecture. Comprobacion is the static
 * entry point and returns whether the component was found or the modal ended accepted.
 * IniciaDescarga runs on load and on each Aceptar: it checks the server, then downloads the
 * installer with a new WebClient. The completion handler runs the installer elevated, reports a
 * non-zero exit code, schedules deletion of the file and accepts the modal. Download and run
 * errors go to EnError, which re-enables Aceptar for a retry.
 */
using TorleLio;
using VelneMex.Controles;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;

using Base = VelneMex.Controles.Base;
using WS = TorleLio.BaseWS;

namespace VelneMex.Inicio
{
    public partial class InstallVC : Controles.BaseControlModal
    {
        private string mUrl;
        /// <summary>
        /// The placeholder is filled from XString, giving "vc_redist.x64.exe" or
        /// "vc_redist.x86.exe"; the same name is used for the download address and the local file.
        /// </summary>
        private const string Fichero = "vc_redist.{0}.exe";
        public InstallVC()
        {
            InitializeComponent();
            this.Loaded += InstallVC_Loaded;
        }


        /// <summary>
        /// Returns true at once when a redistributable key is found; otherwise it opens the modal
        /// and returns true only if Abre returns true.
        /// </summary>
        public static bool Comprobacion()
        {
            string VCDisplayName = null;
            if (Esx64)
            {
                // Tries the minor numbers 21 through 40 and stops at the first key with a
                // non-empty DisplayName; for example, i = 22 reads the key ending "14.22,bundle".
                for (int i = 21; i <= 40; i++)
                {
                    VCDisplayName = (string)Registry.GetValue("HKEY_CLASSES_ROOT\\Installer\\Dependencies\\VC,redist.x64,amd64,14." + i.ToString() + ",bundle", "DisplayName", null);
                    if (!string.IsNullOrEmpty(VCDisplayName)) { break; }
                }
            }
            else
            {
                // Same search for the x86 key pattern on a 32-bit system.
                for (int i = 21; i <= 40; i++)
                {
                    VCDisplayName = (string)Registry.GetValue("HKEY_CLASSES_ROOT\\Installer\\Dependencies\\VC,redist.x86,x86,14." + i.ToString() + ",bundle", "DisplayName", null);
                    if (!string.IsNullOrEmpty(VCDisplayName)) { break; }
                }
            }
            // When no key in the range matched, VCDisplayName is null or empty and the modal is
            // shown.
            if (!string.IsNullOrEmpty(VCDisplayName) == true) return true;

            var _InstallVC = new InstallVC();
            BaseModal _Mes = new BaseModal();
            var Result = _Mes.Abre("Visual C++", _InstallVC, null, "Reintentar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.Update, MahApps.Metro.IconPacks.PackIconMaterialKind.Close);
            return Result == true;

        }

        private static bool Esx64
        {
            get
            {
                return Environment.Is64BitOperatingSystem;
            }
        }

        private string XString
        {
            get
            {
                // Used both for the file name and, through it, the download address.
                if (Esx64 == false) return "x86";
                return "x64";
            }
        }
        private string FicheroDestino
        {
            get
            {
                return Path.Combine(dbAccess.DirAppData, string.Format(Fichero, XString));
            }
        }

        private void InstallVC_Loaded(object sender, RoutedEventArgs e)
        {
            IniciaDescarga();
        }


        async void IniciaDescarga()
        {
            // Disabled while downloading so that a second attempt cannot start; EnError enables it
            // again.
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

            WebClient client = new WebClient();
            client.DownloadProgressChanged += Client_DownloadProgressChanged;
            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            // The address is the fixed base plus the same file name as the local copy.
            mUrl = "https://aka.ms/vs/16/release/" + string.Format(Fichero, XString);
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
                // ExecuteShellCommandAdmin returns the installer's exit code.
                int CodeExit = ApiWindows.ExecuteShellCommandAdmin(FicheroDestino, "/passive", true, true);

                // A non-zero exit code only raises a warning; the flow still goes on to accept the
                // modal.
                if (CodeExit != 0)
                {
                    await Base.Alertas.Aviso("Error CodeExit: " + CodeExit.ToString(), null, Controles.Alertas.Animaciones.Si, true, true);
                }
            }
            catch (Exception ex)
            {
                EnError(ex.Message);
                return;
            }

            // The installer is deleted after 2000 ms on another thread, and a failed delete is
            // ignored.
            Base.LanzaEnOtroHilo(2000, new EventHandler((obj, ea) =>
            {
                try
                {
                    File.Delete(FicheroDestino);
                }
                catch
                {
                    /*Ignora si no puede eliminarse*/
                }

            }));

            // Calls the base accept handler rather than the override, which would download again.
            base.Aceptar_Click(null, null);
        }


        /// <summary>
        /// Hides both panels, shows the message and re-enables Aceptar, whose override retries.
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
            IniciaDescarga();
        }
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        #endregion "Es obligatorio para aplicar ahora"



    }
}
