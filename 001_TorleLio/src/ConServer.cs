/*
 * Keeps a WebSocket link to the admin server open and drives database synchronization around it.
 * The constructor starts everything. A 10-second check timer reopens a dropped socket, and on
 * every sixth tick it sends a ping guarded by a 30-second pong timer whose expiry resets the
 * socket. When the socket opens, the channel flag is set, state listeners are told, and a sync is
 * scheduled two seconds later. Sincronizar sends and receives through dbCore and reports the
 * changed tables back over the socket. Incoming text is parsed into commands that answer server
 * queries, raise events or start sync work, while DatosGuardados batches local saves into delayed
 * syncs.
 */
using Dal;
using SuperSocket.ClientEngine;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using WebSocket4Net;

namespace TorleLio
{
    public class ConServer
    {
        /// <summary>
        /// Estado derives one of these values, checking in priority order: a running sync first,
        /// then a stored sync error, then whether the channel is up.
        /// </summary>
        public enum ConServerEstados
        {
            SinConexion = 0,
            Conectado = 1,
            Sincronizando = 2,
            ProblemaSincronizado = 3
        }

        /// <summary>
        /// Debounce delay used by DatosGuardados: each save restarts this 10-second wait before a
        /// sync runs.
        /// </summary>
        TimeSpan Tiempo = new TimeSpan(0, 0, 10);
        private readonly dbAccess dbCore;
        private readonly CommonHelpers helpers;
        public static bool ForzadoServer ;
        private bool open;
        /// <summary>
        /// Pending table names and registrosPendientes are read and written only under a lock on
        /// this list; Sincronizar takes a snapshot of both and clears them at the start of each
        /// pass.
        /// </summary>
        private readonly List<string> tablasPendientes = new List<string>();
        private readonly string errorConexion = string.Empty;
        /// <summary>
        /// Non-empty after a failed pass, so Estado reports ProblemaSincronizado until a later pass
        /// succeeds and empties it.
        /// </summary>
        private string errorSincronizado = string.Empty;
        public EventHandler EventoCambioEstado;
        public EventHandler EventoReStart;
        public EventHandler EventoForzarDescarga;
        public EventHandler EventoStop;
        public EventHandler EventoNotificaSincronizado;
        public EventHandler EventoNotificaSincronizadoFileSever;
        public EventHandler EventoMensajeDeServer;
        private bool hayCanal;
        private bool sincronizando ;
        /// <summary>
        /// Set when a sync is requested while one is already running, or when the repair step
        /// returns a message; the finally block of Sincronizar turns it into a new sync five
        /// seconds later.
        /// </summary>
        private bool resincronizar;
        private System.Timers.Timer timerSincronizar ;
        private int registrosPendientes ;
        public bool Cerrado ;
        /// <summary>
        /// One-shot 30-second guard started after each scheduled ping; if it elapses, OnTimerPong
        /// resets the socket. ResetSocket and the server's CambioBase command stop it.
        /// </summary>
        private System.Timers.Timer timerPong;
        /// <summary>
        /// Counts check ticks that found the socket open or connecting; at 6 ticks of 10 seconds a
        /// ping goes out, so pings are roughly 60 seconds apart.
        /// </summary>
        private int contadorPing;
        private readonly System.Timers.Timer timerComprobacion = new System.Timers.Timer();
        private WebSocket webSocket;
        private System.Timers.Timer timerReconexion;
        /// <summary>
        /// Busy flag that MessageSend polls so that only one Send call is in flight at a time.
        /// </summary>
        private bool enviando ;
        /// <summary>
        /// Local UTC ticks minus the tick value the server sent in its last pong. GetKey subtracts
        /// it to work on the server's clock.
        /// </summary>
        private long desfaseTicks ;

        /// <summary>
        /// Links the privileges object back to the same dbCore, then calls Inicializa, so
        /// constructing an instance immediately starts connecting and starts the check timer.
        /// </summary>
        public ConServer(dbAccess DbCore)
        {
            helpers = new CommonHelpers();
            dbCore = DbCore;
            dbCore.Privilegios.Db = dbCore;
            Inicializa();
        }
 
        public static string UrlWebSocket
        {
            get
            {
                return ConfigLocal.AdminUrlWebSocket;
            }
        }
        public bool Open
        {
            get
            {
                return open;
            }
            set
            {
                open = value;
            }
        }
        /// <summary>
        /// Single place where channel state changes. Listeners are notified on every change, and
        /// only a transition to connected schedules a sync two seconds later through
        /// OnSincronizarDiferido.
        /// </summary>
        private void CambiaCanal(bool e)
        {
            SetHayCanal(e);
            EventoCambioEstado?.Invoke(this, new EventArgs());
            if (e) { dbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 2), false, OnSincronizarDiferido); }
        }
        public bool HayCanalConServer
        {
            get
            {
                return hayCanal;
            }
        }
        private void SetHayCanal(bool e)
        {
            hayCanal = e;
        }

        public bool Sincronizando
        {
            get
            {
                return sincronizando;
            }
        }
        private void SetSincronizando(bool e)
        {
            sincronizando = e;
        }
        /// <summary>
        /// A running sync hides everything else. Otherwise a stored error wins over connection
        /// state, so a failed sync shows as ProblemaSincronizado even while the channel is up.
        /// </summary>
        public ConServerEstados Estado
        {
            get
            {
                if (!this.Sincronizando)
                {
                    if (this.errorSincronizado != string.Empty) { return ConServerEstados.ProblemaSincronizado; }
                    else if (!this.HayCanalConServer) { return ConServerEstados.SinConexion; }
                    else { return ConServerEstados.Conectado; }
                }
                else { return ConServerEstados.Sincronizando; }
            }
        }
        /// <summary>
        /// Handles the server's notice that other clients changed tables. The payload is a
        /// separator-joined list of table names, and empty entries are dropped. The sync runs
        /// silently only when Alumnos is in the list. Any exception is swallowed, and nothing
        /// happens without a database.
        /// </summary>
        public async void NotificaSincronizado(string sTablas)
        {
            try
            {
                if (!dbCore.HayBBDD) { return; }
                List<string> Tablas = new List<string>(sTablas.Split(new string[] { ConVar.Separador }, StringSplitOptions.RemoveEmptyEntries));
                bool bSincro = await Sincronizar(Tablas.Contains(Tb.Alumnos), false, false);
                // The table list itself is passed as the sender so handlers can see which tables
                // changed.
                this.EventoNotificaSincronizado?.Invoke(Tablas, new EventArgs());
                this.dbCore.ComprobacionCacheDataTables(Tablas);
                Tablas = null;
            }
            catch { }
        }
        private void NotificaSincronizadoFileSever()
        {
            this.EventoNotificaSincronizadoFileSever?.Invoke(null, new EventArgs());
        }
        /// <summary>
        /// Returns false without doing anything when there is no database name, no channel, or the
        /// school is not active (the last case records an error). A call made while a pass is
        /// running only marks resincronizar and returns false. Otherwise it sends and receives the
        /// main database, then the server-side database, and returns true on success.
        /// </summary>
        public async Task<bool> Sincronizar(bool Silencioso = false, bool SoloEnvio = false, bool FuerzaServer = false)
        {
            if (string.IsNullOrEmpty(dbCore.BBDD)) { return false; }
            string BBDD = dbCore.BBDD;
            if (!this.HayCanalConServer) { return false; }
            if (!await dbCore.AutoescuelaDeAlta())
            {
                lock (this.errorSincronizado)
                {
                    this.errorSincronizado = Str.AutoescuelaBaja;
                }
                this.EventoCambioEstado.Invoke(Str.AutoescuelaBaja, new EventArgs());
                return false;
            }
            if (Sincronizando) { this.resincronizar = true; return false; }
            this.SetSincronizando(true);
            int nReg = 0;
            var outputString = string.Empty;
            // The snapshot is taken before any network work. On failure the cleared tables are not
            // put back.
            lock (this.tablasPendientes)
            {
                nReg = registrosPendientes;
                foreach (var item in tablasPendientes)
                {
                    this.helpers.Concatena(ref outputString, item, ConVar.Separador, true, string.Empty);
                }
                registrosPendientes = 0;
                this.tablasPendientes.Clear();
            }
            // Tracks the current phase for the error text: true while sending or before any
            // receive starts, false during a receive step.
            bool Recibido = true;
            var ServResultMensage = string.Empty;
            try
            {
                try
                {
                    if (!Silencioso && this.EventoCambioEstado != null) { this.EventoCambioEstado.Invoke(this, new EventArgs()); }
                    // Data exchange happens only with a local SQL database and a non-super user;
                    // in every other case the pass still clears the error and records the sync
                    // time.
                    if (await this.dbCore.HayBBDDLocal() && dbCore.EsSqlLocal && !dbCore.EsSuper)
                    {
                        await dbCore.SincronizadorEnviar(BBDD);
                        if (!SoloEnvio)
                        {
                            Recibido = false;
                            await dbCore.SincronizadorRecibir(BBDD);
                            var Respuesta = await dbCore.ReparaSincronizadoTablas(FuerzaServer);
                            ServResultMensage = Respuesta;
                            // The repair message, trimmed to at most 250 characters, is stored
                            // with the login record; an empty message stores null instead.
                            if (ServResultMensage == string.Empty) { this.dbCore.RegistraLoginSinSync(null, null); }
                            else { this.dbCore.RegistraLoginSinSync(null, this.helpers.MaxLength(ServResultMensage, 250)); }
                        }
                        Recibido = true;
                        await dbCore.SincronizadorEnviar(BBDD + Str.Server);
                        if (!SoloEnvio)
                        {
                            Recibido = false;
                            await dbCore.SincronizadorRecibir(BBDD + Str.Server);
                        }
                    }
                    lock (errorSincronizado)
                    {
                        errorSincronizado = string.Empty;
                    }
                    if (!Silencioso && this.EventoCambioEstado != null) { this.EventoCambioEstado.Invoke(Str.Alumno, new EventArgs()); }
                    // A non-empty repair result is sent along with the changed tables and forces
                    // one more pass after this one finishes.
                    if (ServResultMensage != string.Empty)
                    {
                        outputString += ConVar.Separador + ServResultMensage;
                        resincronizar = true;
                    }
                    // The server is told about changed tables only when local saves were counted
                    // since the previous pass.
                    if (nReg > 0 && outputString != string.Empty) { await this.MessageSend(Str.Comandos.EnviadosDatos + outputString); }
                    this.HoraSincronizado = Ahora.Now;
                }
                catch (Exception e)
                {
                    this.resincronizar = false;
                    lock (this.errorSincronizado)
                    {
                        // The first text is used when the failure happened outside a receive step,
                        // the second during a receive step; the inner exception message is
                        // appended on a new line only when it differs.
                        this.errorSincronizado = (Recibido ? Str.ProblemaAlRecibirDatos : Str.ProblemaAlRegistrarDatos) + e.Message + (e.InnerException != null && e.Message != e.InnerException.Message ? Environment.NewLine + e.InnerException.Message : string.Empty);
                    }
                    if (!Silencioso && this.EventoCambioEstado != null) { this.EventoCambioEstado.Invoke(Str.Error, new EventArgs()); }
                    // After a failure, resincronizar is cleared so the finally block does not
                    // reschedule; instead a retry runs in five minutes.
                    this.dbCore.LanzaEnOtroHilo(new TimeSpan(0, 5, 0), true, OnReintentarSincronizar);
                    return false;
                }
            }
            finally
            {
                this.SetSincronizando(false);
                if (resincronizar) { resincronizar = false; this.dbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 5), true, this.OnResincronizar); }
            }
            return true;
        }
        /// <summary>
        /// Called after local saves. It adds nReg to the pending count, merges table names without
        /// duplicates, and cancels any earlier debounce timer. For example, saves at 0 s and 4 s
        /// without the immediate flag lead to one sync at about 14 s, with both counts added
        /// together.
        /// </summary>
        public void DatosGuardados(int nReg, List<string> NombreTablas, bool SincronizadoInmediato)
        {
            if (this.timerSincronizar != null)
            {
                this.timerSincronizar.Stop();
                this.timerSincronizar.Dispose();
                this.timerSincronizar = null;
            }
            lock (this.tablasPendientes)
            {
                this.registrosPendientes += nReg;
                foreach (var item in NombreTablas)
                {
                    if (!this.tablasPendientes.Contains(item)) { this.tablasPendientes.Add(item); }
                }
            }
            // Not awaited, so this returns at the first await inside Sincronizar; the sync is
            // silent only when Alumnos is the sole table saved.
            if (SincronizadoInmediato) { this.Sincronizar(NombreTablas.Count == 1 && NombreTablas[0] == Tb.Alumnos, false, false); }
            else
            {
                this.timerSincronizar = new System.Timers.Timer() { Interval = Tiempo.TotalMilliseconds };
                this.timerSincronizar.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimerSincronizar);
                this.timerSincronizar.Start();
            }
        }
        /// <summary>
        /// The timer is stopped first so it fires only once. Sincronizar is not awaited, so the
        /// timer is disposed as soon as the sync reaches its first await.
        /// </summary>
        private void OnTimerSincronizar(object e, ElapsedEventArgs o)
        {
            this.timerSincronizar.Stop();
            try { this.Sincronizar(); }
            finally
            {
                if (this.timerSincronizar != null)
                {
                    this.timerSincronizar.Dispose();
                    this.timerSincronizar = null;
                }
            }
        }
        public string ErrorConexion
        {
            get
            {
                lock (this.errorConexion) { return this.errorConexion; }
            }
        }
        public string ErrorSincronizado
        {
            get
            {
                lock (this.errorSincronizado) { return this.errorSincronizado; }
            }
        }
        /// <summary>
        /// Stored in local configuration with a checksum; the read falls back to 1 January 1900 as
        /// its default value.
        /// </summary>
        public DateTime HoraSincronizado
        {
            get
            {
                return ConfigLocal.Read(Tb.ConfigHoraSincronizado, new DateTime(1900, 1, 1), ConCheckSum.Si);
            }
            set
            {
                ConfigLocal.Write(Tb.ConfigHoraSincronizado, value, ConCheckSum.Si);
            }
        }
        public string GetUrlWebSocket()
        {
            return UrlWebSocket;
        }
        /// <summary>
        /// The pong timer is set up before the socket is created. The check timer then repeats
        /// every 10 seconds for the life of the object.
        /// </summary>
        private void Inicializa()
        {
            timerPong = new System.Timers.Timer();
            timerPong.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimerPong);
            timerPong.AutoReset = false;
            timerPong.Interval = 30000;
            CreaSocket();
            timerComprobacion.AutoReset = true;
            timerComprobacion.Interval = 10000;
            timerComprobacion.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimerComprobacion);
            timerComprobacion.AutoReset = true;
            timerComprobacion.Start();
        }
        private void OnTimerComprobacion(object e, ElapsedEventArgs o)
        {
            // A missing or closed socket triggers a reset, unless Cerrado is set, in which case
            // nothing happens on this tick.
            if (webSocket == null || (webSocket.State != WebSocketState.Open && webSocket.State != WebSocketState.Connecting))
            {
                if (!Cerrado)
                {
                    ResetSocket();
                    return;
                }
            }
            else
            {
                contadorPing++;
                if (contadorPing >= 6)
                {
                    EnviaPing();
                    contadorPing = 0;
                    timerPong.Interval = 30000;
                    timerPong.Start();
                }
            }
        }
        public async void EnviaPing()
        {
            await MessageSend(Str.Comandos.Ping);
        }
        public async void EnviaSelect(string Msg)
        {
            await this.MessageSend(Str.Comandos.EnviadosDatos + Msg);
        }
        public async void EnviaAutentificacion()
        {
            await this.MessageSend(Str.Comandos.CadenaKey);
        }
        public async void EnviaVariables()
        {
            if (!string.IsNullOrEmpty(this.dbCore.BBDD)) { await this.MessageSend(Str.Comandos.NombreAutoescuela + this.dbCore.BBDD); }
            if (this.dbCore.LogIdSeleccionada != Guid.Empty) { await this.MessageSend(Str.Comandos.AsignaUsuario + this.dbCore.LogIdSeleccionada.ToString()); }
        }
        /// <summary>
        /// Always tears down the previous socket before building a new one. The new socket gets the
        /// library's own 30-second auto ping, and the four handlers are attached before Open is
        /// called.
        /// </summary>
        private void CreaSocket()
        {
            CloseSocket();
            this.webSocket = new WebSocket(UrlWebSocket, String.Empty)
            {
                AutoSendPingInterval = 30 * 1000,
                EnableAutoSendPing = true
            };
            // TLS 1.0 to 1.2 is enabled only when the URL starts with the secure prefix; any other
            // URL gets SslProtocols.None.
            this.webSocket.Security.EnabledSslProtocols = (UrlWebSocket.StartsWith(Str.EncriptHttps) ? SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 : SslProtocols.None);
            this.webSocket.Opened += new EventHandler(this.WebsocketOnOpen);
            this.webSocket.Error += (new EventHandler<ErrorEventArgs>(this.WebSocketOnError));
            this.webSocket.Closed += (new EventHandler(this.WebsocketOnClosed));
            this.webSocket.MessageReceived += (new EventHandler<MessageReceivedEventArgs>(this.WebsocketOnMessageReceive));
            // If Open throws, OpendSocket retries, and when that also fails it schedules the
            // 5-second reconnection timer.
            try { this.webSocket.Open(); }
            catch { this.OpendSocket(); }
        }

        /// <summary>
        /// Disables the reconnection timer, marks the channel up (which schedules a sync) and sends
        /// a ping at once.
        /// </summary>
        protected void WebsocketOnOpen(object sender, EventArgs e)
        {
            if (this.timerReconexion != null) { this.timerReconexion.Enabled = false; }
            CambiaCanal(true);
            this.EnviaPing();
        }
        protected void WebSocketOnError(object sender, ErrorEventArgs e)
        {
            this.ResetSocket();
        }
        protected void WebsocketOnClosed(object o, EventArgs e)
        {
            CambiaCanal(false);
        }     
        protected void WebsocketOnMessageReceive(object o, MessageReceivedEventArgs messageReceivedEventArgs)
        {
            ProcesaMensaje(messageReceivedEventArgs.Message);
        }
        #region WebSocket
        /// <summary>
        /// Does nothing when the socket is already connecting or open; otherwise it calls Open
        /// repeatedly until the state is Open, and any exception switches to the reconnection
        /// timer.
        /// </summary>
        public void OpendSocket()
        {
            try
            {
                if (this.webSocket.State != WebSocketState.Connecting && this.webSocket.State != WebSocketState.Open)
                    while (this.webSocket.State != WebSocketState.Open)
                    {
                        this.webSocket.Open();
                    }
            }
            catch
            {
                this.ProgramaReconexion();
            }
        }
        /// <summary>
        /// Creates the repeating 5-second timer on first use and only re-enables it afterwards, so
        /// at most one such timer exists. WebsocketOnOpen disables it.
        /// </summary>
        private void ProgramaReconexion()
        {
            if (this.timerReconexion == null)
            {
                this.timerReconexion = new System.Timers.Timer(5000);
                this.timerReconexion.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimerReconexion);
                this.timerReconexion.AutoReset = true;
                this.timerReconexion.Enabled = true;
            }
            else if (!this.timerReconexion.Enabled)
            {
                this.timerReconexion.Enabled = true;
            }
        }
        /// <summary>
        /// Each tick discards the current socket and builds a fresh one, and swallows any exception
        /// so the timer keeps running.
        /// </summary>
        private void OnTimerReconexion(object e, ElapsedEventArgs o)
        {
            try
            {
                if (this.webSocket != null)
                {
                    this.CloseSocket();
                }
                CreaSocket();
            }
            catch { }
        }
        /// <summary>
        /// Handlers are detached first so that events from the old socket no longer reach this
        /// instance. Removal with a new delegate works because delegates compare equal on target
        /// and method.
        /// </summary>
        public void CloseSocket()
        {
            if (this.webSocket != null)
            {
                try
                {
                    this.webSocket.Opened -= new EventHandler(this.WebsocketOnOpen);
                    this.webSocket.Error -= new EventHandler<ErrorEventArgs>(this.WebSocketOnError);
                    this.webSocket.Closed -= new EventHandler(this.WebsocketOnClosed);
                    this.webSocket.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(this.WebsocketOnMessageReceive);
                    // Only a socket that is not already closing or closed is closed, disposed and
                    // set to null; the loop polls every 200 ms until the state changes.
                    if (this.webSocket.State != WebSocketState.Closing && this.webSocket.State != WebSocketState.Closed)
                    {
                        this.webSocket?.Close();
                        while (true)
                        {
                            if (this.webSocket.State == WebSocketState.Closing || this.webSocket.State == WebSocketState.Closed)
                            {
                                this.webSocket?.Dispose();
                                this.webSocket = null;
                                break;
                            }
                            else
                            {
                                Thread.Sleep(200);
                            }
                        }
                    }

                }
                catch { }
            }
        }
        /// <summary>
        /// Sends nothing unless the channel flag is set and the socket is open. The method has no
        /// await, so it completes on the calling thread, including the 100 ms sleeps while another
        /// send holds enviando. A send failure resets the socket.
        /// </summary>
        public async Task MessageSend(string Msg)
        {
            if (this.HayCanalConServer &&
                this.webSocket != null &&
                this.webSocket.State == WebSocketState.Open)
            {
                while (this.enviando) { Thread.Sleep(100); }
                try
                {
                    this.enviando = true;
                    this.webSocket.Send(Msg);
                }
                catch { this.ResetSocket(); }
                finally { this.enviando = false; }
            }
        }
        /// <summary>
        /// The finally block runs even on the early return for Cerrado, so a reconnect is always
        /// scheduled two seconds later; OnReconectar checks Cerrado again and then does nothing.
        /// </summary>
        public void ResetSocket()
        {
            try
            {
                this.timerPong.Stop();
                if (this.Cerrado) { return; }
                this.CambiaCanal(false);
                this.CloseSocket();
            }
            catch { return; }
            finally { dbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 2), true, OnReconectar); }
        }
        /// <summary>
        /// Accepts only messages whose first space-separated token, in lower case, matches the
        /// expected prefix; the second token, in lower case, selects the command. A message with
        /// fewer than two tokens is ignored.
        /// </summary>
        private void ProcesaMensaje(string e)
        {
            var re = e.Split(new char[] { ' ' });
            if (re.Length < 2) { return; }
            if (re[0].ToLower() != Str.Comandos.LoQueHay) { return; }
            var Comandos = re[1].ToLower();
            // Removes the prefix built from the first two tokens in their original case, and the
            // trimmed remainder is the payload; for a message of three tokens A B C the payload is
            // C.
            e = e.Replace(re[0] + Str.Separadores.Espacio + re[1], string.Empty).Trim();
            switch (Comandos)
            {
                case Str.Comandos.Pong:
                    // The payload is the server's tick count. If the local clock is 5 seconds
                    // ahead, the offset becomes 50,000,000 ticks.
                    this.desfaseTicks = DateTime.UtcNow.Ticks - Convert.ToInt64(e);

                    // Answers the pong with a key derived from the server-adjusted time, so both
                    // sides must agree on the same minute.
                    this.MessageSend(Str.Comandos.YaTeEnvio + GetKey());
                    break;
                case Str.Comandos.Update:
                    if (e == Str.Comandos.SolicitoActualizar)
                    {
                        this.EventoMensajeDeServer?.Invoke(Str.Comandos.ActualizarVersion, null);
                    }
                    break;
                case Str.Comandos.CambioBase:
                    this.timerPong.Stop();
                    this.EventoCambioEstado?.Invoke(this, new EventArgs());
                    break;
                case Str.Comandos.MensajeConClave:
                    this.EventoMensajeDeServer?.Invoke(e, null);
                    break;
                case Str.Comandos.SolicitoCrearXml:
                    MessageSend(Str.Comandos.AsignaUsuario + this.dbCore.LogIdSeleccionada.ToString());
                    break;
                case Str.Comandos.SolicitoTablet:
                    MessageSend(Str.Comandos.NombreAutoescuela + this.dbCore.BBDD);
                    break;
                case Str.Comandos.SolicitoMaquina:
                    MessageSend(Str.Comandos.EnviaMaquina + this.dbCore.Maquina);
                    break;
                case Str.Comandos.SolicitoVersion:
                    MessageSend(Str.Comandos.EnviaVersion + this.dbCore.AppVersion?.ToString());
                    break;
                case Str.Comandos.SolicitoVersionCore:
                    MessageSend(Str.Comandos.EnviaVersionCore + this.dbCore.DbVersion?.ToString());
                    break;
                case Str.Comandos.ResetSew:
                    this.ResetSocket();
                    break;
                case Str.Comandos.ReStart:
                    this.EventoReStart?.Invoke(this, new EventArgs());
                    break;
                case Str.ForzarDescarga:
                    this.EventoForzarDescarga?.Invoke(this, new EventArgs());
                    break;
                case Str.Comandos.Stop:
                    this.EventoStop?.Invoke(this, new EventArgs());
                    break;
                case Str.Comandos.NotificaSincro:
                    // Sync-related commands run on pool threads so the socket's message handler
                    // returns quickly.
                    Task.Run(() => this.NotificaSincronizado(e));
                    break;
                case Str.Comandos.NotificaSincroFileSever:
                    Task.Run(() => this.NotificaSincronizadoFileSever());
                    break;
                case Str.Comandos.AvisoColAlumnos:
                    Task.Run(() => this.EjecutaSqlPendiente());
                    break;
                case Str.Comandos.AvisoColAlumnosFijo:
                    Task.Run(() => this.ReparaSincronizado());
                    break;

            }
        }

        /// <summary>
        /// Builds a text from the server-adjusted UTC year, month, day, hour and minute joined with
        /// fixed separators, and returns its MD5 hash; the key therefore changes once per minute.
        /// </summary>
        private string GetKey()
        {
            var dt = DateTime.UtcNow.AddTicks(-desfaseTicks);
            var odt = Str.UnoDos + dt.Year.ToString() + Str.Separador_derecha_vertical + dt.Month.ToString() + Str.Separador_derecha_vertical + dt.Day.ToString() + Str.DosUno + dt.Hour.ToString() + Str.Separador_izquierda_horizontal + dt.Minute.ToString();
            return Dal.DbBase.GetMD5(Encoding.UTF8.GetBytes(odt));
        }
       
        #endregion
        private void EjecutaSqlPendiente()
        {
            dbCore.SqlPendiente();
        }
        private void ReparaSincronizado()
        {
            dbCore.ReparaSincronizadoTablas(true);
        }
        /// <summary>
        /// Issues one HTTP GET and reports whether the status code signals success; any exception,
        /// such as a failed connection, yields false.
        /// </summary>
        public static async Task<bool> IsConnectionSuccessful(string url)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    var result = await client.GetAsync(url);
                    return result.IsSuccessStatusCode;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Callbacks for delayed work scheduled through dbCore.LanzaEnOtroHilo: the sync after the
        /// channel comes up, the five-minute retry and the five-second rerun.
        /// </summary>
        private async void OnSincronizarDiferido(object e, EventArgs o)
        {
            await Sincronizar();
        }
        private void OnReintentarSincronizar(object e, EventArgs o)
        {
            Sincronizar(false, false, false);
        }
        private void OnResincronizar(object e, EventArgs o)
        {
            Sincronizar(false, false, false);
        }
        private void OnTimerPong(object e, ElapsedEventArgs o)
        {
            ResetSocket();
        }
        /// <summary>
        /// Target of the delayed reconnect from ResetSocket; it builds a new socket unless the
        /// instance has been marked Cerrado.
        /// </summary>
        private void OnReconectar(object e, EventArgs o)
        {
            if (Cerrado) { return; }
            CreaSocket();
        }
    }
}
