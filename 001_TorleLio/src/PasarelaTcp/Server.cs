using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PasarelaTcp
{
    /// <summary>
    /// TCP server the VelneMex Droid phone app talks to. Every message, both ways, is one frame:
    /// a 4-byte big-endian length N followed by N bytes holding the command word (ASCII), a '\n'
    /// and the payload. The command word is the name of the method that handles it:
    /// Mrz and AltaDoc (payload: PasarelaAltaDoc as UTF-8 JSON), IntroVale (the voucher number,
    /// UTF-8), SendCamera (the raw image bytes), EnAlta (TipoDoc as UTF-8 decimal text),
    /// EnDetallesFoto, EnDocumentos and EnVales (no payload). The answer frame repeats the command
    /// word and carries the method's string as UTF-8; an empty string means success or "go on".
    /// </summary>
    public abstract class Server : IDisposable
    {
        /// <summary>
        /// Port used when the config has no "PuertoPasarela" setting.
        /// </summary>
        public const int PuertoPorDefecto = 9050;

        private readonly TcpListener mListener;
        private readonly List<TcpClient> mClientes = new List<TcpClient>();

        public bool IsStarted { get; private set; }

        /// <summary>
        /// Port actually listened on (the one picked by the system when built with port 0).
        /// </summary>
        public int Puerto => ((IPEndPoint)mListener.LocalEndpoint).Port;

        protected Server() : this(int.TryParse(ConfigurationManager.AppSettings["PuertoPasarela"], out int mPuerto) ? mPuerto : PuertoPorDefecto)
        {
        }

        /// <summary>
        /// Starts listening on every local address straight away.
        /// </summary>
        protected Server(int Puerto)
        {
            mListener = new TcpListener(IPAddress.Any, Puerto);
            Start();
        }

        public void Start()
        {
            if (IsStarted) return;
            mListener.Start();
            IsStarted = true;
            // The loop runs on the thread pool so the commands are never handled on the caller's
            // (UI) thread.
            Task.Run(EsperaClientes);
        }

        public void Stop()
        {
            if (!IsStarted) return;
            IsStarted = false;
            mListener.Stop();
            lock (mClientes)
            {
                foreach (TcpClient mCliente in mClientes) mCliente.Close();
                mClientes.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task EsperaClientes()
        {
            while (IsStarted)
            {
                TcpClient mCliente;
                try
                {
                    mCliente = await mListener.AcceptTcpClientAsync();
                }
                catch (Exception) when (!IsStarted)
                {
                    return;
                }
                lock (mClientes) mClientes.Add(mCliente);
                Task.Run(() => AtiendeCliente(mCliente));
            }
        }

        /// <summary>
        /// Answers the frames of one phone, in order, until it closes the connection or the server
        /// stops.
        /// </summary>
        private async Task AtiendeCliente(TcpClient mCliente)
        {
            try
            {
                using (mCliente)
                using (NetworkStream mStream = mCliente.GetStream())
                {
                    byte[] mTrama;
                    while ((mTrama = await LeeTrama(mStream)) != null)
                    {
                        int Salto = Array.IndexOf(mTrama, (byte)'\n');
                        if (Salto < 0) Salto = mTrama.Length;
                        string Comando = Encoding.ASCII.GetString(mTrama, 0, Salto);
                        byte[] Datos = new byte[Math.Max(0, mTrama.Length - Salto - 1)];
                        Array.Copy(mTrama, Math.Min(Salto + 1, mTrama.Length), Datos, 0, Datos.Length);

                        string Respuesta;
                        try
                        {
                            Respuesta = await Ejecuta(Comando, Datos) ?? "";
                        }
                        catch (Exception ex)
                        {
                            Respuesta = ex.Message;
                        }
                        await EscribeTrama(mStream, Comando, Encoding.UTF8.GetBytes(Respuesta));
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (mClientes) mClientes.Remove(mCliente);
            }
        }

        private Task<string> Ejecuta(string Comando, byte[] Datos)
        {
            switch (Comando)
            {
                case "Mrz": return Mrz(AltaDocDe(Datos));
                case "AltaDoc": return AltaDoc(AltaDocDe(Datos));
                case "IntroVale": return IntroVale(Encoding.UTF8.GetString(Datos));
                case "SendCamera": return SendCamera(Datos);
                case "EnAlta": return Task.FromResult(EnAlta(int.Parse(Encoding.UTF8.GetString(Datos))));
                case "EnDetallesFoto": return Task.FromResult(EnDetallesFoto());
                case "EnDocumentos": return Task.FromResult(EnDocumentos());
                case "EnVales": return Task.FromResult(EnVales());
                default: return Task.FromResult("Comando desconocido: " + Comando);
            }
        }

        private static PasarelaAltaDoc AltaDocDe(byte[] Datos)
        {
            return JsonConvert.DeserializeObject<PasarelaAltaDoc>(Encoding.UTF8.GetString(Datos));
        }

        /// <summary>
        /// Reads one frame's body; null when the phone closed the connection.
        /// </summary>
        public static async Task<byte[]> LeeTrama(Stream mStream)
        {
            byte[] Largo = await LeeBytes(mStream, 4);
            if (Largo == null) return null;
            return await LeeBytes(mStream, (Largo[0] << 24) | (Largo[1] << 16) | (Largo[2] << 8) | Largo[3]);
        }

        private static async Task<byte[]> LeeBytes(Stream mStream, int Cuantos)
        {
            byte[] Buffer = new byte[Cuantos];
            int Leidos = 0;
            while (Leidos < Cuantos)
            {
                int n = await mStream.ReadAsync(Buffer, Leidos, Cuantos - Leidos);
                if (n == 0) return null;
                Leidos += n;
            }
            return Buffer;
        }

        /// <summary>
        /// Writes one frame: the length, the command word, '\n' and the payload.
        /// </summary>
        public static async Task EscribeTrama(Stream mStream, string Comando, byte[] Datos)
        {
            byte[] Cabecera = Encoding.ASCII.GetBytes(Comando + "\n");
            int Largo = Cabecera.Length + Datos.Length;
            byte[] Trama = new byte[4 + Largo];
            Trama[0] = (byte)(Largo >> 24);
            Trama[1] = (byte)(Largo >> 16);
            Trama[2] = (byte)(Largo >> 8);
            Trama[3] = (byte)Largo;
            Cabecera.CopyTo(Trama, 4);
            Datos.CopyTo(Trama, 4 + Cabecera.Length);
            await mStream.WriteAsync(Trama, 0, Trama.Length);
        }

        protected abstract Task<string> Mrz(PasarelaAltaDoc ParamMrz);

        protected abstract Task<string> AltaDoc(PasarelaAltaDoc mAltaDoc);

        protected abstract Task<string> IntroVale(string NVale);

        protected abstract Task<string> SendCamera(byte[] mFrame);

        /// <summary>
        /// Each En... answers whether VelneMex is on the screen the phone needs: "" when it is (or
        /// once it has been opened), otherwise the message to show on the phone.
        /// </summary>
        protected abstract string EnAlta(int TipoDoc);

        protected abstract string EnDetallesFoto();

        protected abstract string EnDocumentos();

        protected abstract string EnVales();
    }
}
