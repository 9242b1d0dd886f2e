/*
 * A page for pairing the phone app with this desktop. It shows a QR code carrying this machine's
 * LAN IPv4 address and a short machine tag, plus a switch that starts or stops the shared
 * ServerPasarela. The server lives in a static field, so it keeps running when the page closes,
 * and a new page reads its state to set the switch. Switch changes are persisted through
 * PasarelaVelneMexDroid, and each start or stop is deferred through LanzaEnOtroHilo.
 */
using CefSharp.Wpf;
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using HAPILib;
using MahApps.Metro.Controls;
using PasarelaTcp;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace VelneMex.Android
{
	/// <summary>
	/// Lógica de interacción para VelnemexDroid.xaml
	/// </summary>
	public partial class VelneMexDroid : BaseListado
	{
        /// <summary>
        /// Shared by every page instance and by StartStopPasarela; null when the server is stopped.
        /// </summary>
        public static ServerPasarela mServerPasarela;

        /// <summary>
        /// Persisted on/off preference for the phone gateway, kept in local config under
        /// "VelneMexDroid" and false when never written.
        /// </summary>
        public static bool PasarelaVelneMexDroid
        {
            get
            {
                return ConfigLocal.Read("VelneMexDroid", false);
            }
            set
            {
                ConfigLocal.Write("VelneMexDroid", value);
            }
        }

        public override bool SinControlPrivilegios()
        {
            return true;
        }

        string Ip;
        string Maquina;

        public VelneMexDroid()
		{
			InitializeComponent();
            ConBtnSoloFiltro();
            Ip = GetLocalIPAddress();
            // Takes the first three and last three characters, e.g. ABCDEFGH gives ABCFGH; a name
            // shorter than three characters makes Substring throw. The tooltip shows the same
            // values the QR code carries.
            Maquina = Controles.Base.DbCore.Maquina.Substring(0, 3) + Controles.Base.DbCore.Maquina.Substring(Controles.Base.DbCore.Maquina.Length - 3);
            ImageQr.ToolTip = string.Format("Ip={0}&Maquina={1}", Ip, Maquina);

            // Reflects a server started earlier, possibly by another page instance, since the
            // field is static.
            if (mServerPasarela != null && mServerPasarela.IsStarted)
            {
                SwitchDroid.SetValue(HeaderedContentControl.HeaderProperty, "Comunicaciones con VelneMex Droid: ACTIVADO");
                SwitchDroid.IsOn = true;
                TextoDroid.Visibility = Visibility.Visible;
            }
            else
            {
                SwitchDroid.SetValue(HeaderedContentControl.HeaderProperty, "Comunicaciones con VelneMex Droid: DESACTIVADO");
                SwitchDroid.IsOn = false;
                TextoDroid.Visibility = Visibility.Collapsed;
            }

        }
        protected override async Task OnLoaded()
        {
            // Fetched in OnLoaded because it needs an awaited HTTP call; a failed request throws
            // from here.
            ImageQr.Source = await GenerateQrCodeAsync(Ip, Maquina);
            await base.OnLoaded();
        }
        private static async Task<BitmapImage> GenerateQrCodeAsync(string Ip, string Maquina)
        {
            // The payload is "VelneMexDroidConfig|Ip=...|Maquina=..." with the separators
            // percent-encoded (%7C is "|", %3D is "="); the phone app parses this text, so keep
            // the format.
            string Api = "https://api.qrserver.com/v1/create-qr-code/?data=VelneMexDroidConfig%7CIp%3D" + Ip + "%7CMaquina%3D" + Maquina + "&size=300x300&margin=0";
            using (HttpClient client = new HttpClient())
            {
                using (HttpResponseMessage response = await client.GetAsync(Api))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync())
                        {
                            BitmapImage Logo = new BitmapImage();
                            Logo.BeginInit();
                            // OnLoad reads the whole stream during EndInit, so the image stays
                            // usable after the using blocks dispose the stream and the response.
                            Logo.CacheOption = BitmapCacheOption.OnLoad;
                            Logo.StreamSource = streamToReadFrom;
                            Logo.EndInit();
                            return Logo;
                        }
                    }
                    else
                    {
                        throw new Exception("Error al generar el código QR!");
                    }
                }
            }
        }

        private string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());

            foreach(var ip in host.AddressList)
            {
                if(ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString().StartsWith("192.168.1."))
                {
                    return ip.ToString();
                }
            }

            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString().StartsWith("192.168."))
                {
                    return ip.ToString();
                }
            }

            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }

            throw new Exception("Local IP Address Not Found!");
        }

        private void ToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            ToggleSwitch toggleSwitch = sender as ToggleSwitch;

            if (toggleSwitch == null)
            {
                return;
            }

            bool IsOn = toggleSwitch.IsOn;
            // The server is started only when it is not already running, while switching off
            // always stops it. The header, preference and hint text follow the switch at once,
            // before the deferred start or stop runs.
            bool PasarelaEncendida = mServerPasarela != null && mServerPasarela.IsStarted;

            if (IsOn && !PasarelaEncendida)
            {
                StartStopPasarelaAsync(true);
            }
            else if (!IsOn)
            {
                StartStopPasarelaAsync(false);
            }

            string Texto = IsOn ? "Comunicaciones con VelneMex Droid: ACTIVADO" : "Comunicaciones con VelneMex Droid: DESACTIVADO";
            SwitchDroid.SetValue(HeaderedContentControl.HeaderProperty, Texto);
            PasarelaVelneMexDroid = IsOn;
            TextoDroid.Visibility = Fun.BoolToVisibility(IsOn);
        }

        private int VelneMexFirewallConfig()
        {
            return ApiWindows.ExecuteShellCommandAdmin("any\\VelneMexFirewallConfig.exe", "", ApiWindows.IsCurrentUserAdmin(), true);
        }

        public static void StartStopPasarelaAsync(bool Activa)
        {
            // Returns at once; the start or stop runs later through LanzaEnOtroHilo with the
            // arguments 100 and false.
            Controles.Base.LanzaEnOtroHilo(100, false, new EventHandler((a, b) => StartStopPasarela(Activa)));
        }

        public static void StartStopPasarela(bool Activa)
        {
            if (Activa)
            {
                // A new server replaces the field when none exists or the current one reports not
                // started; a running server is left as it is.
                if (mServerPasarela == null || !mServerPasarela.IsStarted)
                {
                    mServerPasarela = new ServerPasarela();
                }
            }
            else
            {
                // Disposed and nulled so that later IsStarted checks see no server.
                mServerPasarela?.Dispose();
                mServerPasarela = null;
            }
        }
    }
}
