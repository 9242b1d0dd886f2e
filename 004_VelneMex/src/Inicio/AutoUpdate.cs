/*
 * Hooks AutoUpdater.NET into startup: the constructor subscribes two handlers, then starts a check
 * against an XML feed at the primary or backup admin URL. When an update is found, the library's
 * form is shown if there is a changelog URL; otherwise the update is downloaded and the app
 * closes.
 */
using AutoUpdaterDotNET;
using TorleLio;

namespace VelneMex.Inicio
{
    internal class AutoUpdate
    {
        /// <summary>
        /// When true, the current login parameters are passed on to the installer.
        /// </summary>
        private readonly bool Autologin;

        public AutoUpdate(bool Autologin = false, bool UrlBackup = false)
        {
            this.Autologin = Autologin;

            // Both events are static, so each new instance adds another subscription.
            AutoUpdaterDotNET.AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
            AutoUpdaterDotNET.AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;
            AutoUpdaterDotNET.AutoUpdater.Start(UrlBackup ? ConfigLocal.AdminUrlUpdateBackup + "AutoUpdater.xml" : ConfigLocal.AdminUrlUpdate + "AutoUpdater.xml");
        }

        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args != null && args.IsUpdateAvailable)
            {
                AutoUpdaterDotNET.AutoUpdater.RunUpdateAsAdmin = false;
                if (Autologin && Login.ParamsIniciado != string.Empty)
                {
                    // Appends to any existing installer arguments, so the restarted app can log in
                    // again.
                    args.InstallerArgs = args.InstallerArgs + " /Autologin=\"" + Login.ParamsIniciado + " /EsReinicio\"";
                }
                // Errors from the form or the download are swallowed, and the app keeps running.
                try
                {
                    if (args.ChangelogURL != null && args.ChangelogURL.Length > 0)
                    {
                        AutoUpdaterDotNET.AutoUpdater.ShowUpdateForm(args);
                    }
                    else
                    {
                        // The app closes only when DownloadUpdate returns true.
                        if (AutoUpdaterDotNET.AutoUpdater.DownloadUpdate(args)) App.CerrarAplicacion();
                    }

                }
                catch
                {
                    /* ignored */
                }
            }
        }

        private void AutoUpdater_ApplicationExitEvent()
        {
            App.CerrarAplicacion();
        }
    }
}
