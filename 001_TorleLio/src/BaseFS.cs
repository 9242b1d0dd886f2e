using System;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net;
using System.Security.Cryptography;
using TorleLio.FS;
using System.Web;

namespace TorleLio
{
    /// <summary>
    /// Static holder for the file-service client; every access through FS rebuilds the client with
    /// a fresh signed query string, so callers should not cache the returned instance.
    /// </summary>
    public class BaseFS
    {
        #region Properties
        private static BasicHttpBinding _bindingws;

        public static FileServiceSoapClient FsClient = null;

        //Nuevo para usuario anonimo, ya que siempre trata de coger primero la definida en el webconfig, este dice que sea forzado.
        public static Boolean ForzadoServer = false;

        //Fecha en que se sincroniza el uctServer
        private static DateTime utcServerSynced = DateTime.MinValue;

        //Sincronización del tiempo del servidor
        protected static Int64 utcServer = Int64.MaxValue;
        /// <summary>
        /// Fuente servicio web
        /// </summary>
        public static FileServiceSoapClient FS
        {
            get
            {
                // Each read re-signs the endpoint because the CurTick value changes with elapsed
                // time.
                RefreshParameters();

                return FsClient;
            }
        }

        /// <summary>
        /// URL del servicio web
        /// </summary>
        public static String UrlWebService
        {
            get
            {
                return ConfigLocal.AdminUrlWebServiceFS;
            }
        }
        /// <summary>
        /// Inicializa la fuente con la url desde el fichero de config
        /// </summary>
        public static void Inicia(Boolean Forzado = false)
        {
            // Passing Forzado rebuilds the binding and client even when one already exists,
            // resetting any timeout set through OpenTimeout.
            if (FsClient == null || (Forzado))
            {
                _bindingws = new System.ServiceModel.BasicHttpBinding
                {
                    MaxReceivedMessageSize = 2147483647,
                    ReceiveTimeout = TimeSpan.FromMinutes(2),
                    OpenTimeout = TimeSpan.FromMinutes(2),
                    CloseTimeout = TimeSpan.FromMinutes(2),
                    SendTimeout = TimeSpan.FromMinutes(2)
                };

                // Transport security is only switched on for https URLs; the protocol setting is
                // process-wide and affects every other connection too.
                if (UrlWebService.StartsWith("https://"))
                {
                    _bindingws.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                var endpoint = new System.ServiceModel.EndpointAddress(UrlWebService);
                FsClient = new FileServiceSoapClient(_bindingws, endpoint);

                RefreshParameters();
            }
        }

        /// <summary>
        /// Establece y obtiene el OpenOutTimeout 
        /// </summary>
        public static TimeSpan OpenTimeout
        {
            get
            {
                // Throws if read before Inicia has created the binding.
                return _bindingws.OpenTimeout;
            }
            set
            {
                // One value drives all four timeouts, so the send and receive limits cannot differ
                // after this setter runs.
                _bindingws.OpenTimeout = value;
                _bindingws.ReceiveTimeout = value;
                _bindingws.CloseTimeout = value;
                _bindingws.SendTimeout = value;
                RefreshParameters();
            }
        }

        /// <summary>
        /// Setea los parámetros del servidor web para la autenticación
        /// </summary>
        public static void RefreshParameters()
        {
            //Permite realizar un reintento con el init
            if (utcServer == Int64.MaxValue || utcServerSynced.AddHours(1) < DateTime.UtcNow)
            {
                // A client is needed here only to call AhoraTicksUTC during the sync; it is
                // replaced right after.
                if (FsClient == null)
                {
                    var endpoint = new System.ServiceModel.EndpointAddress(UrlWebService);
                    FsClient = new FileServiceSoapClient(_bindingws, endpoint);
                }

                // Runs when no sync has succeeded yet (utcServer still at Int64.MaxValue) or the
                // last one is over an hour old.
                SyncTicks();
            }

            // The signed query string is appended to the base URL, giving a new client per call.
            var endpointParam = new System.ServiceModel.EndpointAddress(UrlWebService + Parameters);
            FsClient = new FileServiceSoapClient(_bindingws, endpointParam);
        }

        // devuelve los ticks (tiempos) actuales del utcServer
        protected static Int64 UtcTicksReq
        {
            // Server time estimated from local elapsed time; e.g. a sync returning 1000 ticks and
            // 500 ticks passing gives 1500. Before a sync this adds to Int64.MaxValue and
            // overflows.
            get { return utcServer + ElapsedTime.Ticks; }
        }

        /// <summary>
        /// Tiempo que ha pasado desde la sincronización
        /// </summary>
        protected static TimeSpan ElapsedTime
        {
            get { return DateTime.UtcNow - utcServerSynced; }
        }

        /// <summary>
        /// Sincroniza el time del servidor web
        /// </summary>
        public static void SyncTicks()
        {
            int i = 0;
            //5 intentos
            while (i < 5)
            {
                try
                {
                    // A success here falls through to the break after the catch, ending the loop
                    // on the first good answer.
                    utcServer = FsClient.AhoraTicksUTC();

                    utcServerSynced = DateTime.UtcNow;
                }
                catch
                {
                    i++;

                    // At most five failures of the SOAP call; on the fifth the HTTP fallback is
                    // not tried and utcServer keeps its old value.
                    if (i >= 5) break;

                    try
                    {
                        // Fallback source of server time when the SOAP call fails.
                        utcServer = GetUTCTicktsAsync();

                        utcServerSynced = DateTime.UtcNow;

                        break;
                    }
                    catch
                    {
                        // Pause only when both sources fail, before the next SOAP attempt.
                        System.Threading.Thread.Sleep(1000);
                    }
                    continue;//Reintenta hasta 5 veces
                }
                break;
            }
        }

        private static Int64 GetUTCTicktsAsync()
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var response = httpClient.GetAsync(ConfigLocal.AdminUrlGetDateTimeUTC).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    var serverResponse = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    var dateTime = JsonConvert.DeserializeObject<dynamic>(serverResponse);
                    // Unix epoch as the base; DateTimeUTC is read as seconds since it, e.g. 86400
                    // becomes the epoch ticks plus 86400 × 10,000,000.
                    var azureDateTime = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    // Throws if the JSON lacks DateTimeUTC or it is not numeric, which sends
                    // SyncTicks to its retry path.
                    var Ticks = (long)dateTime.DateTimeUTC;
                    var result = azureDateTime.Ticks + (Ticks * TimeSpan.TicksPerSecond);
                    return result;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Obtiene el Parámetro de llamada con la url y la seguridad para el webservice
        /// </summary>
        public static String Parameters
        {
            get
            {
                var ticksUTCReq = UtcTicksReq.ToString();

                // The hash below covers exactly this tick string, so both must come from the same
                // UtcTicksReq read.
                String uri = String.Format("/?CurTick={0}&CurCode=", HttpUtility.UrlEncode(ticksUTCReq));

                using (SHA1Managed sha1 = new SHA1Managed())
                {
                    StringBuilder str1 = new StringBuilder();

                    // Order of key, ticks, key and the UTF-16 encoding must match what the server
                    // hashes, or the code will not verify.
                    str1.Append(Data.Config.ADM1());//Clave confidencial
                    str1.Append(ticksUTCReq);
                    str1.Append(Data.Config.ADM2());    //Clave confidencial

                    byte[] dataBytes = Encoding.Unicode.GetBytes(str1.ToString());
                    byte[] hashBytes = sha1.ComputeHash(dataBytes);

                    // Base64 may contain '+', '/' and '=', hence the URL encoding.
                    uri += HttpUtility.UrlEncode(Convert.ToBase64String(hashBytes));
                }

                return uri;
            }
        }
        #endregion
    }
}
