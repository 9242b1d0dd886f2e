using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using CefSharp;
using CefSharp.Wpf;
using MahApps.Metro.Controls;
using ControlzEx.Theming;

using System.Xml.Linq;
using TorleLio;
using VelneMex.Alumnos;
using VelneMex.Android;
using VelneMex.Chat;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Documentos;
using VelneMex.Herramientas;
using VelneMex.Inicio;
using VelneMex.Principal;
using VelneMex.TablasMaestras;
using MahApps.Metro.IconPacks;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Security.Cryptography;
using AutoUpdaterDotNET;
using System.Windows.Interop;

namespace VelneMex
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region .Variables
        public DateTime HoraConexion = default;

        private System.Timers.Timer TimerUpdate;
        private int nBuscaActualizacion;
        private int nHijas;
        
        private static bool Iniciado = false;
        public static bool CefSharpInicializado = false;
        public static bool _shutdown = false;
        public static MainWindow Current;
        private bool _HayColorCorporativo = false;

        public ViewModelPie mViewModelPie;

        private string LiteralConectado = "Conectado con el servidor";
        private string LiteralSinConexion = "Sin conexión con el servidor";
        private string LiteralSincronizando = "Sincronizando con el servidor";
        private string LiteralProblemaSincronizado = "Problema en el sincronizado";

        public static readonly string NombreApp = "Telmevex.net Gestión";
        #endregion

        public MainWindow()
        {
            InitializeComponent();
            Current = this;
            new Base();
            Title = NombreApp;
            this.ContentRendered += MainWindow_ContentRendered;
            this.Closed += MainWindow_Closed;
            this.Closing += MainWindow_Closing;

            if (VelneMexDroid.PasarelaVelneMexDroid)
            {
                VelneMexDroid.StartStopPasarelaAsync(true);
            }
        }

        #region .Inicio
        /// <summary>
        /// Iniciamos la aplicación
        /// </summary>
        private async void Inicio()
        {
            try
            {
                // Inicio runs on every ContentRendered; after the first run it only opens the main
                // menu.
                if (Iniciado)
                {
                    Current.AddNavegacion(new MenuPrincipal(), false);
                    return;
                }

                Iniciado = true;

                AddNavegacion(new TituloPantallaCompleta("Comprobaciones previas..."), false);

                // Comprobamos datos básicos
                Directory.CreateDirectory(dbAccess.DirAppData);
                Directory.CreateDirectory(dbAccess.DirUserData);

                // Creamos carpeta del personalizado de reportes del usuario
                Directory.CreateDirectory(Path.Combine(dbAccess.DirAppData, "FastReport"));

                // Para hacer un forzado de WebSocket, desde Telmevex, cambiamos los datos de las bases de datos iniciales para que los coloque en Modo Server
                if (DbCore.EsSqlWS)
                {
                    BaseWS.ForzadoServer = true;
                    BaseFS.ForzadoServer = true;
                    ConServer.ForzadoServer = true;
                }

                // Debemos inicializar las bases de datos remotas por defecto.
                BaseWS.Inicia(true);
                BaseFS.Inicia(true);

                // COMPROBACIONES BÁSICAS: Conexión con los servidores, espacio en disco y... actualizaciones.
                // Si hay actualizaciones se aplican en otro hilo y salimos.
                if (await BuscaActualizacion())
                {
                    return;
                }

                // Comprobamos la conexión con el servidor o nos vamos.
                if (!await CheckConexionAsync()) { App.CerrarAplicacion(); }

                // Comoprobaciones Herramientas de línea de comandos...
                if (!await BBDDLocalHerramientas()) { return; }

                // Forzado de configuraciones del servidor
                ConfigConServer();

                // Chequeo de librerias que estan descargadas del servidor.
                if (await CheckBin())
                {
                    // Se añadieron archivos binarios... reinicio!
                    App.Reiniciar();
                }

                // Comprobamos el espacio en disco.....
                if (!await CheckSpaceAsync()) { App.CerrarAplicacion(); }

                // Limpiamos todo lo comprobado anterior y mostramos la pantalla de titulo
                BackNavegacion(true);
                AddNavegacion(new TituloPantallaCompleta("Iniciando..."), false);

                // Aunque todo este descargado con CheckBin, hay un ensambladore (CefSharpSchedule) que no lo está... por lo que comprobamos.
                // Si no están instalados lo preguntamos.
                if (InstallVC.Comprobacion())
                {
                    // Comprobamos que tenemos SQLServerLocal Instalado
                    if (SqlServerLocal())
                    {
                        // Comprobamos que la base de datos local existe, sino la descargamos.
                        if (await BBDDLocal())
                        {
                            // Check si la autoescuela esta de alta
                            if (!await CheckAutoescuelaDeAltaAsync()) { return; }

                            // LIMPIEZA DE TABLAS TEMPORALES DE LOS LOG de LOS WS Y DE LA BD LOCAL SI EXISTE....
                            BaseWS.WS.LimpiaTablasAsync(DbCore.BBDD);

                            // Si estamos usando una BD local también limpiamos...
                            if (DbCore.EsSqlLocal)
                            {
                                DbCore.LimpiaTablasAsync(DbCore.BBDD);
                            }

                            // Iniciamos traductor.
                            await IniciaTraductor();

                            // Iniciamos las políticas de contraseñas
                            PassPolicities.Inicia();

                            // Finalmente lanzamos el Login y el menu.
                            if (await LanzaLogin())
                            {
                                // Iniciamos el Timer
                                IniciaTimerUpdate();
                                return;
                            }
                        }
                    }
                }

                App.CerrarAplicacion();
            }
            catch (Exception ex)
            {
                await Base.Alertas.Aviso(ex.Message);
                App.CerrarAplicacion();
            }
        }
        #endregion

        #region .ChromiumWebBrowserControl

        /// <summary>
        /// Inicializa CefSharp en local sino de forma aleatoria ralentiza
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InicializaCefSharp()
        {
            // CefSharp can be initialised only once per process, so later calls return here.
            if (CefSharpInicializado) return;

            CefSharp.CefSharpSettings.SubprocessExitIfParentProcessClosed = true;
            string Ruta = "";

            try
            {
                Ruta = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, Environment.Is64BitProcess ? "x64" : "x86", "CefSharp.BrowserSubprocess.exe");

                // When the subprocess for this architecture is missing, CefSharp is left
                // uninitialised and no error is raised.
                if (!File.Exists(Ruta)) return;

                var settings = new CefSharp.Wpf.CefSettings
                {
                    Locale="es-ES",
                    CachePath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"CefSharp\Cache"), //user data cache,
                    BrowserSubprocessPath = Ruta, //Path to a CefSharp.BrowserSubprocess.exe executable,
                    LogFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "CefSharp.log"),
                    LogSeverity = LogSeverity.Error,
                };

                CefSharpSettings.SubprocessExitIfParentProcessClosed = true;

                CefSharp.Cef.Initialize(settings, performDependencyCheck: false, browserProcessHandler: null);

                CefSharpInicializado = true;
            }
            catch (Exception ex)
            {
                Base.Alertas.Aviso(ex.Message + " -->" + Ruta, "Carga CefSharp");
            }
        }
        #endregion
        #region .OTRASFUNCIONES

        /// <summary>
        /// Comprueba el tema de actualizaciones
        /// </summary>
        public async Task<bool> BuscaActualizacion()
        {
            // Si hay actualizaciones las aplicamos en un hilo...
            if (await HayActualizacion())
            {
                LanzaEnOtroHilo(100, true, (se, ev) =>
                {
                    new AutoUpdate(false, false);
                });
                return true;
            }

            // Ahora comprobamos backup...
            if (await HayActualizacionBackup())
            {
                LanzaEnOtroHilo(100, true, (se, ev) =>
                {
                    new AutoUpdate(false, true);
                });
                return true;
            }

            // Si no hay actualizaciones Sincro Documentos...
            if (DbCore.HayBBDD)
            {

                LanzaEnOtroHilo(1000, false, async (se, ev) =>
                {
                    await ActualizaFileServerTodo(true);
                });
            }
            return false;
        }

        /// <summary>
        /// Comprueba si hay actualizaciones del servidor
        /// </summary>
        /// <returns></returns>
        public async Task<bool> HayActualizacion()
        {
            try
            {
                // Conexion WS comprobada al principio!
                await BaseWS.WS.AliveAsync();
            }
            catch
            {
                return false;
            }

            if (await ConServer.IsConnectionSuccessful(ConfigLocal.AdminUrlUpdate + "AutoUpdater.xml"))
            {
                Uri url = new Uri(ConfigLocal.AdminUrlUpdate + "AutoUpdater.xml");

                //Get the assembly information
                Assembly mainAssembly = Assembly.GetEntryAssembly();

                using (HttpClient client = new HttpClient())
                {
                    // NoCache and NoStore make each check fetch the manifest fresh instead of a
                    // proxy-cached copy.
                    client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
                    {
                        NoCache = true,
                        NoStore = true
                    };

                    string result = await client.GetStringAsync(url);

                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(UpdateInfoEventArgs));

                    using (StringReader reader = new StringReader(result))
                    using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { XmlResolver = null }))
                    {
                        // The XmlReader is created with XmlResolver = null so the downloaded
                        // manifest cannot pull in external entities or DTDs.
                        UpdateInfoEventArgs Actualizacion = ((UpdateInfoEventArgs)xmlSerializer.Deserialize(xmlReader));

                        // Despite the name, this is the version published in the manifest; an
                        // update exists only when it is strictly greater than the entry assembly's
                        // version, so equal versions return false.
                        Version installedVersion = new Version(Actualizacion.CurrentVersion);

                        return installedVersion > mainAssembly.GetName().Version;
                    }
                }
            }

            // When the update manifest cannot be reached, this returns false, so Inicio treats an
            // unreachable update URL as no update and carries on.
            return false;
        }


        /// <summary>
        /// Comprueba si hay actualizaciones del servidor BACKUP
        /// </summary>
        /// <returns></returns>
        public async Task<bool> HayActualizacionBackup()
        {
            try
            {
                // Conexion WS comprobada al principio!
                await BaseFS.FS.AliveAsync();
            }
            catch
            {
                return false;
            }


            if (await ConServer.IsConnectionSuccessful(ConfigLocal.AdminUrlUpdateBackup + "AutoUpdater.xml"))
            {
                Uri url = new Uri(ConfigLocal.AdminUrlUpdateBackup + "AutoUpdater.xml");

                //Get the assembly information
                Assembly mainAssembly = Assembly.GetEntryAssembly();

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
                    {
                        NoCache = true,
                        NoStore = true
                    };

                    string result = await client.GetStringAsync(url);

                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(UpdateInfoEventArgs));

                    using (StringReader reader = new StringReader(result))
                    using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { XmlResolver = null }))
                    {
                        UpdateInfoEventArgs Actualizacion = ((UpdateInfoEventArgs)xmlSerializer.Deserialize(xmlReader));

                        Version installedVersion = new Version(Actualizacion.CurrentVersion);

                        return installedVersion > mainAssembly.GetName().Version;
                    }
                }
            }

            // Same rule as HayActualizacion: an unreachable backup manifest counts as no update,
            // as does a failed AliveAsync above.
            return false;
        }


        private string _EstadoSincroDocumentos = "Sin sincronizar";
        public string EstadoSincroDocumentos
        {
            get
            {
                // The lock is taken on the string currently held in the field; the setter swaps
                // that instance, so callers before and after a change may lock different objects.
                lock (_EstadoSincroDocumentos)
                {
                    return _EstadoSincroDocumentos;
                }
            }
            set
            {
                lock (_EstadoSincroDocumentos)
                {
                    _EstadoSincroDocumentos = value;
                }
            }
        }

        /// <summary>
        /// Comprueba la conexion con el servidor.
        /// </summary>
        public async Task<bool> CheckConexionAsync()
        {
            try
            {
                // Comprobamos conexion con el servidor.
                await DbCore.ConServer.MessageSend("at ping");
            }
            catch
            {
                await Base.Alertas.Aviso("La conexión con " + DbCore.ConServer.GetUrlWebSocket() + " no es posible, revise el firewall o pruebe a reiniciar el router.\nPara más información contacte con VelneMex.", null, VelneMex.Controles.Alertas.Animaciones.Si, true);
                return false;
            }

            // Comprobamos conexion con el servidor.
            try
            {
                await BaseFS.FS.AliveAsync();
            }
            catch
            {
                await Base.Alertas.Aviso("La conexión con " + BaseFS.UrlWebService + " no es posible, revise el firewall o pruebe a reiniciar el router.\nPara más información contacte con VelneMex.", null, VelneMex.Controles.Alertas.Animaciones.Si, true);
                return false;

            }

            // Comprobamos WS comprobada
            try
            {
                await BaseWS.WS.AliveAsync();
            }
            catch
            {
                await Base.Alertas.Aviso("La conexión con " + BaseWS.UrlWebService + " no es posible, revise el firewall o pruebe a reiniciar el router.\nPara más información contacte con VelneMex.", null, VelneMex.Controles.Alertas.Animaciones.Si, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Comprobamos que por lo menos hay 1GB libre en el disco.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CheckSpaceAsync()
        {
            DriveInfo di = new DriveInfo("C:");
            // Integer division by 1073741824 (1 GiB) makes anything under 1 GiB count as 0, for
            // example 900 MB free gives 0 and fails the check.
            if (di.AvailableFreeSpace / 1073741824 < 1)
            {
                await Base.Alertas.Aviso("La unidad C: dispone menos de 1Gb, revise que dispone espacio suficiente para ejecutar VelneMex.", null, VelneMex.Controles.Alertas.Animaciones.Si, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Comprobador de Autoescuelas de alta.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CheckAutoescuelaDeAltaAsync()
        {
            if (!await DbCore.AutoescuelaDeAlta())
            {
                await Base.Alertas.Aviso("Autoescuela de baja.\nPara una nueva instalación o activación contacte con soporte.", null, VelneMex.Controles.Alertas.Animaciones.Si, true);
                return false;
            }
            return true;
        }

        public async Task<bool> CheckBin()
        {
            bool HasCefSharp = false;

            try
            {
                // Comprobamos los archivos de Bin.
                string dir = Path.Combine(dbAccess.DirAppData, "bin");
                if (File.Exists(Path.Combine(dir, "CheckSum.md5")) && File.Exists(Path.Combine(dir, "CheckSum.lst")))
                {
                    string BinVersion = Environment.Is64BitProcess ? "x64" : "x86";

                    // The folder for this architecture, tessdata and any are each mirrored from
                    // the bin cache into the application folder, and only when their contents
                    // differ.
                    foreach (var directory in new string[] { BinVersion, "tessdata", "any" })
                    {

                        bool CopiaDir = false;
                        string origenDir = Path.Combine(dir, directory);
                        string destinoDir = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, directory);


                        if (!Directory.Exists(destinoDir))
                        {
                            Directory.CreateDirectory(destinoDir);
                            CopiaDir = true;
                        }
                        else
                        {
                            CopiaDir = !FileLibrary.CompareDirs(origenDir, destinoDir);
                        }

                        // Si ha encontrado diferencias entre arcivos copia el directorio....
                        if (CopiaDir)
                        {
                            FileLibrary.CopyDirectory(origenDir, destinoDir, true);
                            // Si estamos en este directorio no finalizamos y reiniciamos para lanzar CefSharpSchedule
                            if (directory == BinVersion) HasCefSharp = true;
                        }
                    }

                }

                return HasCefSharp;
            }
            catch (Exception ex)
            {
                TorleLio.Fun.RegistraError("CheckCefSharp", TorleLio.Fun.RemoveInvalidXmlChars(ex.Message), TorleLio.Fun.RemoveInvalidXmlChars(ex.StackTrace), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString(), false, false);
                return HasCefSharp;
            }
        }

        
        /// <summary>
        /// Inicia la actualización de archivos con el FileServer en caso de que entre en los parametros.
        /// </summary>
        public async Task ActualizaFileServerTodo(bool ActualizaBin = true)
        {
            if(DbCore.HayBBDD && CheckCarpetaBBDDFS(DbCore.BBDD))
            {
                if(ActualizaBin) await ActualizaFSBin();// Solo se actualiza al principio
                await ActualizaFSReportes();
                await ActualizaFSDocumentos(false); // El nuevo actualizar día actualiza aqui dentro
            }

        }

        /// <summary>
        /// Comprueba que existe la carpeta de la autoescuela actual en el BaseFS o la crea
        /// </summary>
        /// <param name="BBDD"></param>
        /// <returns></returns>
        private bool CheckCarpetaBBDDFS(string BBDD)
        {
            try
            {
                if(BaseFS.FS.Alive())
                {
                    return BaseFS.FS.CreateFolder(Dal.Encryption.Encryption.EncryptData("Documentos/" + BBDD));
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Chequea el backup
        /// </summary>
        /// <returns></returns>
        public async Task BackupDocumentosInicio()
        {
            bool Comprobado;
            try
            {
                Comprobado = BaseFS.FS.Alive();
            }
            catch
            {
                Comprobado = false;
            }


            if (Comprobado && DbCore.HayBBDD)
            {
                DbCore.ConServer.EventoCambioEstado?.Invoke("Chequeando Backup Diario de Documentos", new EventArgs());

                try
                {
                    // No crea carpeta destino... eso se hace en CheckCarpetaBBDDFS
                    BaseFS.FS.Backup(Dal.Encryption.Encryption.EncryptData(DbCore.BBDD));
                }
                catch
                {
                
                    DbCore.ConServer.EventoCambioEstado("No se ha podido comprobar el Backup Diario de Documentos", new EventArgs());

                }

                // Actualizamos la carpeta que corresponda
                await ActualizaFileServerTodo(false);
            }
        }
        /// <summary>
        /// Chequea el informe manual Dbwork.
        /// </summary>
        /// <returns></returns>
        public async Task GenerarInformeAsyncInicio()
        {
            bool Comprobado;
            try
            {
                Comprobado = BaseFS.FS.Alive();
            }
            catch
            {
                Comprobado = false;
            }

            if (Comprobado && DbCore.HayBBDD)
            {
                await Reporte.GenerarInformeAsync(DbCore.BBDD, DbCore.Maquina);
            }
        }

        #region ... FileServer
        public async Task ActualizaFSBin()
        {
            // Solo optimizamos la carpeta BIN que es la que usamos..
            string CarpetaLocal = Path.Combine(dbAccess.DirAppData, "bin");
            // The excluded folder is the opposite architecture of this process, so a 64-bit client
            // never downloads the x86 binaries and a 32-bit client never downloads the x64 ones.
            bool Sincronizado = await ActualizaFS("bin", CarpetaLocal, (Environment.Is64BitProcess ? "x86" : "x64"));

            if (File.Exists(Path.Combine(CarpetaLocal, TelmevexFileServer.FicheroMd5)))
            {
                // Comprobamos en los siguientes casos
                // 1. Si se ha sincronizado vía server. Realmente se reliza esta programación desde el cliente para forzar la copia...
                // 2. Si el fichero no existe ( o no ha encontrado que hay una versión ).
                if (Sincronizado || !File.Exists(Path.Combine(dbAccess.DirExe, TelmevexFileServer.FicheroMd5)))
                {
                    TelmevexFileServer cs = new TelmevexFileServer("bin", CarpetaLocal, false, DbCore);

                    try
                    {
                        // Sino hay fichero MD5 lanzamos error, para que vuelva a recibir la infromación...
                        if (!(cs.CopiaEnDirExe()))
                        {
                            // A false result from CopiaEnDirExe is turned into an exception so
                            // that both failure paths end in the same restart warning.
                            throw new Exception();
                        }
                    }
                    catch
                    {
                        LanzaEnOtroHilo(new EventHandler(async (se, ev) =>
                        {
                            await Base.Alertas.Aviso("Es necesario reiniciar VelneMex", null, VelneMex.Controles.Alertas.Animaciones.Si, true);
                        }));
                    }
                }
            }

        }
        public async Task ActualizaFSReportes()
        {
            await ActualizaFS("Reportes", Path.Combine(dbAccess.DirAppData, "Reportes"), null);
        }
        public async Task ActualizaFSDocumentos(bool ForzaSyncFS = true)
        {
            // Los Documentos los guardo en el directorio Documentos dentro del local user, no del appdata que es el resto....
            if(DbCore.HayBBDD && DbCore.DirDocs != string.Empty)
            {
                // The server is told to sync when local documents changed or when ForzaSyncFS asks
                // for it; "at syncfs" is sent only if Sincronizar succeeded.
                if (( await ActualizaFS(DbCore.BBDD, DbCore.DirDocs) ) || ForzaSyncFS )
                {
                    if(await DbCore.ConServer.Sincronizar(true, true))
                        await DbCore.ConServer.MessageSend("at syncfs");
                }
            }
        }

        public async void NotificaSincronizadoFS(object sender, EventArgs e)
        {
            // Los Documentos los guardo en el directorio Documentos dentro del local user, no del appdata que es el resto....
            if (DbCore.HayBBDD && DbCore.DirDocs != string.Empty)
            {
                await ActualizaFS(DbCore.BBDD, DbCore.DirDocs);
            }
        }

        /// <summary>
        /// Actualiza ficheros del File Server en mi maquina.
        /// </summary>
        /// <param name="CarpetaFileServer"></param>
        /// <param name="CarpetaLocal"></param>
        /// <param name="CarpetaExcluida"></param>
        /// <returns></returns>
        private async Task<bool> ActualizaFS(string CarpetaFileServer, string CarpetaLocal, string CarpetaExcluida = null)
        {
            // Conexion WS comprobada al principio!
            try
            {
                await BaseFS.FS.AliveAsync();
            }
            catch
            {
                return false;
            }

            bool EsBBDDFS = false;
            string Nombre = CarpetaFileServer;
            // Only the folder named like the current database is treated as Documentos and synced
            // both ways; every other folder is only received.
            if (CarpetaFileServer.Equals(DbCore.BBDD))
            {
                Nombre = "Documentos";
                EsBBDDFS = true;
            }

            // Evitamos mostrar mensajes simultaneos en esta variable, ocultando Sincronizando.
            if (EstadoSincroDocumentos.StartsWith("Problema") && !EstadoSincroDocumentos.StartsWith("Problema sincronizando " + Nombre))
            {
                return false;
            }

            bool Sincronizado = false;

            try
            {
                TelmevexFileServer cs = new TelmevexFileServer(CarpetaFileServer, CarpetaLocal, EsBBDDFS, DbCore);

                EstadoSincroDocumentos = "Sincronizando " + Nombre + "...";

                // Si es la base de datos de la autoescuela, realmente realizamos un recibir/enviar sincronizado...
                if (EsBBDDFS)
                {
                    Sincronizado = await cs.Sincronizar();
                }
                else // Recibimos y solo vamos a machacar los archivos con diferentes tamaños o los que no existan.
                {
                    Sincronizado = await cs.RecibirComun(false, true, CarpetaExcluida);
                }
            }
            catch (Exception ex)
            {
                string ErrorMessage = ex.Message;
                if (ex.InnerException != null)
                {
                    ErrorMessage += Environment.NewLine + ex.InnerException.Message;
                }

                EstadoSincroDocumentos = "Problema sincronizando " + Nombre + ": " + ErrorMessage;
                return false;
            }

            // Success resets the shared state to "Sincronizado", which clears any earlier
            // "Problema" text and lets other folders sync again.
            EstadoSincroDocumentos = "Sincronizado";
            return Sincronizado;
        }


        #endregion

        /// <summary>
        /// Comprobamos sql server local
        /// </summary>
        private bool SqlServerLocal()
        {
            if (!ConfigLocal.AdminNoInstallSqlLocal && DbCore.EsSqlLocal)
            {
                if (TorleLio.SqlServerLocal.IsInstall())
                {
                    TorleLio.SqlServerLocal.Start();
                }
                else
                {
                    BackNavegacion(true);
                    InstallSqlServer mInstallSqlServer = new InstallSqlServer();
                    BaseModal mBaseModal = new BaseModal();
                    if (mBaseModal.Abre("Motor de base de datos", mInstallSqlServer, null, "Reintentar", "Cancelar", PackIconMaterialKind.Refresh) != true)
                    {
                        return false;
                    }

                    // Vuelvo a comprobar la instalación....
                    TorleLio.SqlServerLocal.Start();
                }
            }
            return true;
        }

        /// <summary>
        /// Comprobaciones necesarias para iniciar la aplicación
        /// </summary>
        /// <returns></returns>
        private async Task<bool> BBDDLocalHerramientas()
        {
            // Comprobamos ¿Hay parametros? es decir estamos devborrando o añadiendo base de datos locales
            if (App.args.Length >= 2 && App.args[1].ToLower() == "/bbdd") //Interno para desarrollo...
            {
                LisAE();
                return false;
            }

            if (DbCore.EsSqlLocal && App.args.Length >= 3 && App.args[1].ToLower() == "/delbbdd") //Interno para desarrollo...
            {
                BackNavegacion(true);
                AddNavegacion(new TituloPantallaCompleta("Desinstalando autoescuela"), false);
                await DbCore.BorraBBDDLocal(App.args[2]);
                App.Reiniciar();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Comprueba la base de datos que estamos configurando
        /// </summary>
        /// <returns></returns>
        private async Task<bool> BBDDLocal()
        {
            // Comprobamos que la base de datos local existe, sino la descargamos.
            if (!await DbCore.HayBBDDLocal())
            {
                string BBDD = AnadeAE();
                // An empty name means the add-school dialog was cancelled.
                if (BBDD == string.Empty) return false;

                if (DbCore.EsSqlWS)
                {
                    // Cuando es tipo WS, en una MaquinaCaja a veces no quiere o no puede ejecutar el primer contacto.
                    // De esta manera forzamos la instalación de la autoescuela
                    for (int nBBDD = 1; nBBDD <= 9; nBBDD++)
                    {
                        if (ConfigLocal.Read("configBBDD", "BBDD" + nBBDD.ToString(), string.Empty, ConCheckSum.Si) == string.Empty)
                        {
                            ConfigLocal.Write("configBBDD", "BBDD" + nBBDD.ToString(), BBDD, ConCheckSum.Si);
                            break;
                        }
                    }
                }

                // Si estamos en WS no bajamos la base de datos... se hará automaticamente.
                if (!DbCore.EsSqlWS)
                {
                    if (!DescargaBBDD(BBDD)) { return false; }
                }
                DbCore.BBDD = BBDD;
            }
            else
            {
                // The last database used at login takes precedence, and the first local one is
                // used only when there is none.
                DbCore.BBDD = Login.UltBBDD == string.Empty ? await DbCore.PrimerBBDDLocal() : Login.UltBBDD;
            }

            return true;
        }

        /// <summary>
        /// Comprobemos autoescuelas instaladas
        /// </summary>
        /// <returns></returns>
        private bool LisAE()
        {
            BackNavegacion(true);
            LisAE mLisAE = new LisAE();
            BaseModal mBaseModal = new BaseModal();
            return mBaseModal.Abre("Autoescuelas instaladas", mLisAE) == true;
        }

        /// <summary>
        /// Comprobemos autoescuelas añadiadas
        /// </summary>
        /// <returns></returns>
        private string AnadeAE()
        {
            BackNavegacion(true);
            AddAE mAddAE = new AddAE();
            BaseModal mBaseModal = new BaseModal();
            if (mBaseModal.Abre("Acceso a tu autoescuela", mAddAE) == true)
            {
                return mAddAE.BBDD;
            }
            return "";
        }

        /// <summary>
        /// Comprobemos si hay que descargar la BBDD
        /// </summary>
        /// <param name="BBDD"></param>
        /// <returns></returns>
        private bool DescargaBBDD(string BBDD)
        {
            BackNavegacion(true);
            DescargaBBDD mDescargaBBDD = new DescargaBBDD(BBDD);
            BaseModal mBaseModal = new BaseModal();
            return mBaseModal.Abre("Descargando base de datos", mDescargaBBDD, null, "Reintentar", "Cancelar", PackIconMaterialKind.Refresh) == true;
        }

        /// <summary>
        /// Llamada al formulario de Inicio de sessión
        /// </summary>
        /// <returns></returns>
        private async Task<bool> LanzaLogin()
        {
            // Login is shown only when no user is selected; ComprobacionExterna can sign in
            // without showing the dialog.
            if (DbCore == null || DbCore.UsuIdSeleccionada == Guid.Empty)
            {
                BackNavegacion(true);

                // Cerramos toolbar si estuviera abierta...
                FlyoutHerramientas.IsOpen = false;

                //  Llamamos a la comprobación externa...
                Login mLogin = new Login();
                if ((await mLogin.ComprobacionExterna()) == false)
                {
                    // Si no ha habido comprobación se lanza la ventana de login... hay ventanas que permiten sin login...
                    BaseModal mBaseModal = new BaseModal();
                    if (mBaseModal.Abre("Login", mLogin) != true)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Inicia el traductor (si hay que traducir algo)
        /// </summary>
        private async Task IniciaTraductor()
        {
            // Si no está traducido e traduce aplicación:
            if (!VelneMex.Controles.Base.Traductor.Iniciado)
            {
                // Comprobamos que hay que cargar
                await VelneMex.Controles.Base.Traductor.Inicia();

                // Traducimos las zonas estaticas...
                BtnUsuario.Content = VelneMex.Controles.Base.Traductor.Traduce(BtnUsuario.Content);
                FlyoutHerramientas.Header = VelneMex.Controles.Base.Traductor.Traduce(FlyoutHerramientas.Header);

                Traductor.TraduceControl(LabelDia);
                Traductor.TraduceControl(LabelNoche);
                Traductor.TraduceControl(LabelModo);

                LiteralConectado = Traductor.Traduce(LiteralConectado);
                LiteralSinConexion = Traductor.Traduce(LiteralSinConexion);
                LiteralSincronizando = Traductor.Traduce(LiteralSincronizando);
                LiteralProblemaSincronizado = Traductor.Traduce(LiteralProblemaSincronizado);
            }

            // Actualizamos la info del scaleo
            InfoScale();
        }

        /// <summary>
        /// Toda la configuración que depende de tener acceso a internet...
        /// </summary>
        public void ConfigConServer()
        {
            // Cargamos pie.
            HoraConexion = ConfigLocal.Read("HoraConexion", default(DateTime), ConCheckSum.Si);
            DbCore.ConServer.EventoCambioEstado = PintaEstadoConexion;
            PintaEstadoConexion(null, null);

            // Enganchamos evento de cierre de la aplicación para registra Logout
            this.Closing += async (object sender, CancelEventArgs e) =>
            {
                // Registramos Logout
                await DbCore.RegistraLogoutLocal();
            };
        }

        /// <summary>
        /// Función que escribe el estado de la conexión y los elementos a sincronizar en el Footer
        /// </summary>
        private void PintaEstadoConexion(object sender, EventArgs e)
        {
            // Evita error de cierre sin actividad en Telmevex...
            if (Application.Current == null) return;

            if (App.Cerrando) return;
            // Hilo para que no se pare por los mensajes en esta función... no pinta dos mensajes de golpe
            Application.Current.Dispatcher.Invoke(new Action
            (
               delegate ()
               {
                   if (App.Cerrando) return;
                   // Evita error de cierre sin actividad en Telmevex...
                   if (Application.Current == null) return;
                   lock (PieSincronizado)
                   {
                       Label lblMenssaje = LabelPieSincronizado;
                       // Solo el label
                       if (sender != null && sender.GetType() == typeof(string))
                       {
                           lblMenssaje.Content = Traductor.Traduce(sender.ToString());
                           LanzaEnOtroHilo(3000, (se, ev) => { PintaEstadoConexion(null, e); });
                           return;
                       }

                       lblMenssaje.SetValue(Label.FontWeightProperty, !DbCore.ConServer.HayCanalConServer ? FontWeights.UltraBlack : FontWeights.Normal);

                       // Limpiamos el estado.
                       IcoConexionPieSincronizado.Visibility = Visibility.Collapsed;
                       IcoSinConexionPieSincronizado.Visibility = Visibility.Collapsed;
                       IcoSincronizandoPieSincronizado.Visibility = Visibility.Collapsed;
                       IcoErrorPieSincronizado.Visibility = Visibility.Collapsed;

                       // The footer colour follows the accent colour of the theme currently
                       // applied, so it stays in step with AplicaTema.
                       var BG = ThemeManager.Current.DetectTheme(Application.Current).ColorScheme;
                       Color nPrimario = (Color)ColorConverter.ConvertFromString(BG);
                       TimeSpan Diferencia = Ahora.Now - HoraConexion;

                       switch (DbCore.ConServer.Estado)
                       {
                           // Coloreamos el fondo del Pie de color de la barra cambiando color
                           case TorleLio.ConServer.ConServerEstados.Conectado:

                               MainStatusBar.Background = new SolidColorBrush(nPrimario);
                               lblMenssaje.Foreground = new SolidColorBrush(Colors.Black);
                               IcoConexionPieSincronizado.Visibility = Visibility.Visible; // Muestra icono
                               lblMenssaje.Content = LiteralConectado;
                               break;

                           // Color fondo ROJO
                           case TorleLio.ConServer.ConServerEstados.SinConexion:

                               // Within the first minute after the last connection time, the
                               // footer keeps the primary colour and a syncing icon instead of
                               // turning red, so short drops do not flash an alarm; Diferencia is
                               // truncated, so 59 seconds counts as 0.
                               if ((int)Diferencia.TotalMinutes <= 0)
                               {
                                   MainStatusBar.Background = new SolidColorBrush(nPrimario);
                                   lblMenssaje.Foreground = new SolidColorBrush(Colors.Black);
                                   IcoSincronizandoPieSincronizado.Visibility = Visibility.Visible; // Muestra icono
                                   lblMenssaje.SetValue(Label.FontWeightProperty, FontWeights.Normal);
                               }
                               else
                               {
                                   MainStatusBar.Background = new SolidColorBrush(Colors.Red);
                                   lblMenssaje.Foreground = new SolidColorBrush(Colors.White);
                                   IcoSinConexionPieSincronizado.Visibility = Visibility.Visible; // Muestra icono
                               }
                               lblMenssaje.Content = LiteralSinConexion;
                               break;

                           // Fondo color principal, muestra MENSAJE diciendo que esta sincronizando con el servidor
                           case TorleLio.ConServer.ConServerEstados.Sincronizando:

                               MainStatusBar.Background = new SolidColorBrush(nPrimario);
                               lblMenssaje.Foreground = new SolidColorBrush(Colors.Black);
                               IcoSincronizandoPieSincronizado.Visibility = Visibility.Visible; // Muestra icono
                               lblMenssaje.Content = LiteralSincronizando;
                               break;
                           // Si hubo error en la sincronización avisa con fondo rojo
                           case TorleLio.ConServer.ConServerEstados.ProblemaSincronizado:

                               // Same one-minute grace as SinConexion: within that minute the
                               // error icon is shown on the normal background, and after it on
                               // red.
                               if ((int)Diferencia.TotalMinutes <= 0)
                               {
                                   MainStatusBar.Background = new SolidColorBrush(nPrimario);
                                   lblMenssaje.Foreground = new SolidColorBrush(Colors.Black);
                                   IcoErrorPieSincronizado.Visibility = Visibility.Visible; // Muestra icono
                                   lblMenssaje.SetValue(Label.FontWeightProperty, FontWeights.Normal);
                               }
                               else
                               {
                                   MainStatusBar.Background = new SolidColorBrush(Colors.Red);
                                   lblMenssaje.Foreground = new SolidColorBrush(Colors.White);
                                   IcoErrorPieSincronizado.Visibility = Visibility.Visible; // Muestra icono
                               }

                               lblMenssaje.Content = LiteralProblemaSincronizado;
                               break;
                       }

                       // While there is no channel, the label shows how long ago the last
                       // connection was; while there is one, HoraConexion moves forward to now,
                       // which is the time later saved on closing.
                       if (!DbCore.ConServer.HayCanalConServer)
                           lblMenssaje.Content = lblMenssaje.Content + " (" + TimeToHace(HoraConexion) + ")";
                       else
                        if (DbCore.ConServer.HayCanalConServer) HoraConexion = Ahora.Now;
                   }
               }
            ));
        }

        /// <summary>
        /// Muestra el estado de conexión en string.
        /// </summary>
        public string EstadoConexion
        {
            get
            {
                return this.LabelPieSincronizado.Content.ToString();
            }
        }
        #endregion

        #region .Pie

        /// <summary>
        /// Llamada a la tabla de autoescuelas.
        /// </summary>
        private void PieSincronizado_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!TabAutoescuelas.Abierto) AddNavegacion(new TabAutoescuelas(), false, DbCore.IdSeleccionado);
            FlyoutHerramientas.IsOpen = false;
        }

        private readonly Random mRandom = new Random();
        private void IniciaTimerUpdate()
        {
            TimerUpdate = new System.Timers.Timer();
            TimerUpdate.Interval = 1000*60; // 1 minuto
            TimerUpdate.Elapsed += TimerUpdate_Elapsed;
            // The first tick runs at once by hand; that call ends in Start, which is what actually
            // starts the timer, since it is never enabled here.
            TimerUpdate_Elapsed(null, null);
        }

        private void TimerUpdate_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped on every tick and started again only after the work ends, so
            // checks never overlap; on the update path it is restarted in finally, after both
            // awaits.
            TimerUpdate.Stop();
            // Each tick adds a random 1 to 4, so an update check happens roughly every 2 to 5
            // minutes instead of at a fixed rate, and only while the main menu alone is open.
            nBuscaActualizacion+= mRandom.Next(1,5);
            // El contador de intentos me deja el trabajo hecho... esto busca actualización a la hora de consultar sincro
            if(nBuscaActualizacion >= 5 && EnMenuPrincipalNavegacion)
            {
                nBuscaActualizacion = 0;
                Current.Dispatcher.Invoke(new Action(async () =>
                {
                    try
                    {
                        // Busco actualización
                        if (await HayActualizacion())
                        {
                            LanzaEnOtroHilo(100, true, (se, ev) =>
                            {
                                new AutoUpdate(true, false);
                            });
                        }

                        if (await HayActualizacionBackup())
                        {
                            LanzaEnOtroHilo(100, true, (se, ev) =>
                            {
                                new AutoUpdate(true, true);
                            });
                        }
                        
                    }
                    catch
                    {
                        // Excepciones -> Lo intentará mñas tarde
                    }
                    finally
                    {
                        TimerUpdate.Start();
                    }
                }));

                return;
            }

            TimerUpdate.Start();
        }


        /// <summary>
        /// Traduce fecha a hace... horas ... minutos, etc...
        /// </summary>
        /// <param name="Hora"></param>
        /// <returns></returns>
        public string TimeToHace(DateTime Hora, bool MotrarConectado = false)
        {
            TimeSpan tiempo = Ahora.Now - Hora;
            if (tiempo.TotalMinutes > 60)
            {
                // Times more than an hour ago show the full date when they fall on another day and
                // "A las" plus the time when they are today; the dates are compared as strings
                // formatted with the invariant culture.
                if (Hora.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) != Ahora.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))
                    return Hora.ToString("dd/MM/yyyy H:mm");
                else
                    return Traductor.Traduce("A las ") + Hora.ToShortTimeString();
            }
            else
            {
                // Whole minutes are shown between 1 and 60, for example 90 seconds gives "Hace 1
                // minuto".
                if ((int)tiempo.TotalMinutes > 0)
                {
                    return Traductor.Traduce("Hace ")
                         + ((int)tiempo.TotalMinutes).ToString()
                         + ((int)tiempo.TotalMinutes == 1 ? Traductor.Traduce(" minuto") : Traductor.Traduce(" minutos"));
                }
                else
                {
                    if (!MotrarConectado)
                    {
                        return Traductor.Traduce("Menos de un minuto");
                    }
                    else
                    {
                        return Traductor.Traduce("Actualmente conectado");
                    }
                }
            }
        }
        #endregion

        #region .Funciones

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Solo pasa menú principal si no es SUPER
            if (!EnMenuPrincipalNavegacion && !DbCore.EsSuper )
            {
                e.Cancel = !App.Cerrando;
                if(App.Cerrando) return;

                Base.Alertas.Toast("El cierre de la aplicación debe realizarse desde el menu principal", ToastTipos.Warning, true, true);
                e.Cancel = true;
                return;
            }

            // A plain window close is cancelled and sent through CerrarAplicacion, which sets
            // App.Cerrando, so the next Closing lets the window go.
            if (!App.Cerrando)
            {
                e.Cancel = true;
                App.CerrarAplicacion();
            }
        }

        private List<Base> ListaNavegacion = new List<Base>();
        public Base ActualNavegacion
        {
            get
            {
                if (NavegacionCount <= 0)
                    return null;

                return ListaNavegacion[ListaNavegacion.Count - 1];
            }
        }

        public int NavegacionCount
        {
            get
            {
                return ListaNavegacion.Count;
            }
        }

        public void AddNavegacion(Base mBase, bool Hija = false, object idSel = null, object idSel_aux = null)
        {
            // A partir de tres niveles solo se permiten alumnos, chat y seguimientos.
            if (ListaNavegacion.Count >= 3 && !(mBase is VelneMex.Alumnos.TabAlumnos) && !(mBase is VelneMex.Chat.TabChat) && !(mBase is VelneMex.Documentos.TabSeguimientos))
                return;

            // Cerramos modal.
            Modal.CurrentModal = null;

            if (DbCore != null)
            {
                // A null or DBNull id becomes Guid.Empty; any other value must be a Guid or the
                // cast throws.
                idSel = idSel == null || idSel == DBNull.Value ? Guid.Empty : (Guid)idSel;
                idSel_aux = idSel_aux == null || idSel_aux == DBNull.Value ? Guid.Empty : (Guid)idSel_aux;

                if (Hija)
                {
                    mBase.EsHija = true;
                    // A child screen remembers the previous selection only when it is opened with
                    // an id, so BackNavegacion can restore that selection when it closes.
                    mBase.IdAnterior = ((Guid)idSel) != Guid.Empty ? DbCore.IdSeleccionado : Guid.Empty;
                }

                DbCore.IdSeleccionado = (Guid)idSel;
                DbCore.IdSeleccionado_aux = (Guid)idSel_aux;
            }

            if (NavegacionCount > 0)
            {
                if (!Hija)
                {
                    ListaNavegacion[ListaNavegacion.Count - 1].Visibility = Visibility.Collapsed;
                }
                else
                {
                    ListaNavegacion[ListaNavegacion.Count - 1].IsEnabled = false;
                }
            }

            if (Hija)
            {
                nHijas++;
                // Each nested child screen is indented a further 100 pixels, for example 200 at
                // the second level; nHijas goes down again in BackNavegacion.
                mBase.Margin = new Thickness(100 * nHijas, 0, 0, 0);
                mBase.Background = MainPanel.Background;
                // The child shares the main panel's brush instance, so setting its opacity to 0.95
                // also changes the main background until Unloaded puts the old value back.
                double LastOpacity = ((ImageBrush)mBase.Background).Opacity;
                ((ImageBrush)mBase.Background).Opacity = 0.95;
                mBase.Unloaded += (se, ev) =>
                {
                    // Restablecemos ultimo valor de opacidad...
                    ((ImageBrush)mBase.Background).Opacity = LastOpacity;
                };
            }
            ListaNavegacion.Add(mBase);
            MainPanel.Children.Add(mBase);
        }

        public void BackNavegacion(bool PermitirVacio = false)
        {
            if (NavegacionCount == 0)
            {
                return;
            }

            Base LastChild = ListaNavegacion[ListaNavegacion.Count - 1];


            BaseTab mBaseTab = LastChild as BaseTab;
            if (mBaseTab != null)
            {
                // A tab whose data does not validate blocks going back; the screen stays and
                // nothing is removed.
                bool EsValido = mBaseTab.EsTodoValido();
                if (!EsValido)
                    return;
            }

            BaseMasterTab mBaseMasterTab = LastChild as BaseMasterTab;
            if (mBaseMasterTab != null)
            {
                bool EsValido = mBaseMasterTab.EsTodoValido();
                if (!EsValido)
                    return;
            }


            MainPanel.Children.Remove(LastChild);
            ListaNavegacion.Remove(LastChild);

            // Si estamos en menú principal y no está cerrando la aplicación
            if (NavegacionCount == 0)
            {
                FlyoutHerramientas.IsOpen = false;
                if (!PermitirVacio)
                {
                    // Solo el menu principal... (idem logout)
                    LanzaEnOtroHilo(500, new EventHandler(async (se, ev) =>
                    {
                        if(!await LanzaLogin())
                        {
                            App.CerrarAplicacion();
                        }


                    }));
                }

                return;
            }


            Base NextChild = ListaNavegacion[ListaNavegacion.Count - 1];
            NextChild.Visibility = Visibility.Visible;

            if (LastChild.EsHija)
            {
                if (LastChild.IdAnterior != Guid.Empty)
                {
                    DbCore.IdSeleccionado = LastChild.IdAnterior;
                }

                NextChild.IsEnabled = true;
                nHijas--;
            }

            // The closed screen is disposed only after the one below it has been shown again and
            // the selection restored.
            LastChild.Dispose();
        }

        public void NotificaSincronizado(object sender, EventArgs e)
        {
            List<string> Tablas = ((List<string>)sender);
            // Coleccion inicial
            foreach (var mBase in ListaNavegacion)
            {
                NotificaSincronizado(Tablas, mBase);
                // Coleccion interna de Tabs....
                if (mBase is BaseTab)
                {
                    BaseTab mBaseTab = (mBase as BaseTab);
                    if (mBaseTab.mBaseActual != null)
                    {
                        NotificaSincronizado(Tablas, mBaseTab.mBaseActual);
                    }
                }
            }

            if (Modal.CurrentModal != null)
            {
                NotificaSincronizado(Tablas, ((BaseModal)Modal.CurrentModal).mBaseControlModal);
            }
        }

        private void NotificaSincronizado(List<string> Tablas, Base mBase)
        {
            // SuscritoCambiosTablas is a comma-separated list; blank entries are skipped, and each
            // matching table triggers CambiosEnTabla on the UI thread.
            string[] Tabla = mBase.SuscritoCambiosTablas.Split(',');
            for (int i = 0; i < Tabla.Length; i++)
            {
                if (Tabla[i].Trim() != string.Empty && Tablas.Contains(Tabla[i].Trim()))
                {
                    // Invoke is synchronous, so the loop variable i still holds the current index
                    // when the delegate runs.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        mBase.CambiosEnTabla(Tabla[i].Trim());
                    }));
                }
            }
        }

        #endregion

        #region .BackGround / Fondo

        public string FicheroFondoCorporativo => Path.Combine(dbAccess.DirAppData, @"Reportes\Fondos\Corporativo.png");
        public bool HayFondoCorporativo => File.Exists(FicheroFondoCorporativo);
        public bool HayColorCorporativo => _HayColorCorporativo;


        /// <summary>
        /// Carga la personalización junto con sincronizado en un hilo aparte...
        /// </summary>
        public async void CargaPersonalizacion(bool Comprobacion = false)
        {
            // Recuperamos tema de BBDD en caso de no tener lo pasamos en blanco... para que vuelva a pintar.
            try
            {
                if (Comprobacion && !string.IsNullOrEmpty(DbCore.BBDD))
                {
                    var d = await DbCore.getTable("Secciones", DbCore.SecIdSeleccionada, "");
                    var dr = d.Rows[0];

                    // El valor por defecto es en RGB.
                    if (dr["SecAparienciaColor"] != DBNull.Value)
                    {
                        _HayColorCorporativo = true;
                        // The theme is applied again only when the stored colour differs, and it
                        // is delayed 500 ms on another thread.
                        if (TemaColor != dr["SecAparienciaColor"].ToString())
                        {
                            TemaColor = dr["SecAparienciaColor"].ToString();

                            // Evitamos error de aplicación refrescando... hay un problema de carga del CSS en otro diccionario que no soluciono
                            LanzaEnOtroHilo(500, (se, ev) => { Current.AplicaTema(); });
                        }

                        if (dr["SecTenirFondo"] != DBNull.Value && TemaTenirPrincipal != (bool)dr["SecTenirFondo"])
                        {
                            TemaTenirPrincipal = (bool)dr["SecTenirFondo"];

                            // Evitamos error de aplicación refrescando... hay un problema de carga del CSS en otro diccionario que no soluciono
                            LanzaEnOtroHilo(500, (se, ev) => { MenuPrincipal.Current.AplicaTenirFondo(); });
                        }
                    }
                    else
                    {
                        _HayColorCorporativo = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Lo pasamos....
                VelneMex.Controles.Base.Alertas.Toast("Recuperando tema: " + ex.Message, ToastTipos.Info);
            }


            // Without the Reportes\Fondos folder only the default background is used, and the
            // database is not checked.
            if (!Directory.Exists(Path.Combine(dbAccess.DirAppData, @"Reportes\Fondos")))
            {
                Current.FondoImagen.ImageSource = SelFondo.GetFondoImagen;
                return;
            }

            try
            {
                // Recuperamos fondo de BBDD en caso de no tener lo pasamos en blanco... escribirá el que tenga.
                if (Comprobacion && !string.IsNullOrEmpty(DbCore.BBDD))
                {
                    // Si alguno de los ficheros es diferente (MD5) descargamos de nuevo.
                    bool Cargar = true;

                    if (HayFondoCorporativo)
                    {
                        string Archivo_MD5_server = Dal.DbBase.GetMD5(FicheroFondoCorporativo);
                        string Archivo_MD5_bbdd = await DbCore.GetImagenHash("SeccionesFondo", DbCore.SecIdSeleccionada);

                        // The background is downloaded again only when the local file's MD5
                        // differs from the server hash, or when there is no local file.
                        Cargar = Archivo_MD5_server != Archivo_MD5_bbdd;
                    }

                    if (Cargar)
                    {
                        byte[] data = await DbCore.GetImagen("SeccionesFondo", DbCore.SecIdSeleccionada, true);
                        if (data != null)
                        {
                            File.Delete(FicheroFondoCorporativo);
                            File.WriteAllBytes(FicheroFondoCorporativo, data);
                        }
                        else
                        {
                            // With no image on the server the local copy is deleted, so the
                            // default background is used below.
                            File.Delete(FicheroFondoCorporativo);
                        }
                    }
                }

                // Finalmente intentamos recargar.. si existe algún archivo, sino el global....
                if (HayFondoCorporativo)
                {
                    var wazaa = File.ReadAllBytes(FicheroFondoCorporativo);
                    Current.FondoImagen.ImageSource = FunImage.ConvertToBitmapSource((System.Drawing.Bitmap)FunImage.Bytes2Image(wazaa));
                }
                else
                {
                    Current.FondoImagen.ImageSource = SelFondo.GetFondoImagen;
                }
            }
            catch (Exception ex)
            {
                // Lo pasamos....
                VelneMex.Controles.Base.Alertas.Toast("Recuperando fondo: " + ex.Message, ToastTipos.Info);
            }
        }

        #endregion

        #region .Modo Dia / Modo Noche y Tamaño

        /// <summary>
        /// Evento Loaded que carga los datos de modo dia/noche
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            mViewModelPie = new ViewModelPie();
            MainStatusBar.DataContext = mViewModelPie;

            CargaPersonalizacion();

            try
            {
                AplicaTema();
            }
            catch (Exception ex)
            {
                // Lo pasamos....
                VelneMex.Controles.Base.Alertas.Toast("Recuperando tema: " + ex.Message, ToastTipos.Info);
            }

            try
            {
                ScaleSlider.Value = ConfigLocal.Read("AparienciaTamano", 10);
            }
            catch (Exception ex)
            {
                // Lo pasamos....
                VelneMex.Controles.Base.Alertas.Toast("Recuperando tamaño: " + ex.Message, ToastTipos.Info);
            }
        }

        /// <summary>
        /// Evento ContentRendered que inicia la aplicación
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            Inicio();
        }

        /// <summary>
        /// Maneja el cambio de usuario
        /// </summary>
        public void BtnUsuario_Click(object sender, RoutedEventArgs e)
        {
            if(!EnMenuPrincipalNavegacion && !DbCore.EsSuper)
            {
                Base.Alertas.Toast("El cambio de usuario/bloquear debe realizarse desde el menu principal", ToastTipos.Warning, true, true);
                return;
            }

            DbCore.Clear();

            // rollback al menu principal
            while (NavegacionCount > 0)
            {
                int nAntes = NavegacionCount;
                BackNavegacion();
                if (NavegacionCount == nAntes) break;
            }
        }


        /// <summary>
        /// Cuando se cierra la aplicación dispoaramos
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            if(ListaNavegacion != null)
            {
                for(int iBase=0;iBase < ListaNavegacion.Count;iBase++)
                {
                    try
                    {
                        ListaNavegacion[iBase]?.Dispose();
                        ListaNavegacion[iBase] = null;
                    }
                    catch
                    {
                    }
                }
                ListaNavegacion.Clear();
            }
        }


        public bool EnMenuPrincipalNavegacion
        {
            get
            {
                // Solo está abierto el menú principal...
                if(ListaNavegacion.Count == 1 && ListaNavegacion[0].GetType() == typeof(MenuPrincipal))
                {
                    return true;
                }
                return false;
            }
        }
        #endregion



        #region Scale/ Tamaño
        private void BtnAumentar_Click(object sender, RoutedEventArgs e)
        {
            ScaleSlider.Value += 1;
            InfoScale();
        }

        private void BtnReducir_Click(object sender, RoutedEventArgs e)
        {
            ScaleSlider.Value -= 1;
            InfoScale();
        }

        private void BtnScale_Click(object sender, RoutedEventArgs e)
        {
            ScaleSlider.Value = 10;
            InfoScale();
        }

        private readonly ScaleTransform scale = new ScaleTransform(1, 1);
        public double Escala = 1;

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MainPanel == null)
            {
                return;
            }
            InfoScale();
        }

        private void InfoScale()
        {
            if (MainPanel == null)
            {
                return;
            }
            // Every change of the slider is saved at once, in addition to the save done on
            // closing.
            ConfigLocal.Write("AparienciaTamano", ScaleSlider.Value.ToString());

            // The slider runs from 5 to 20 in steps of 1, so the scale runs from 0.5 to 2.0; for
            // example 12 gives 1.2, shown as 120%.
            scale.ScaleX = ScaleSlider.Value / 10;
            scale.ScaleY = ScaleSlider.Value / 10;
            Escala = scale.ScaleX; // Usamos scale.ScaleX global

            MainPanel.LayoutTransform = scale;
            FlyoutHerramientas.LayoutTransform = scale;
            if (Traductor.Iniciado)
            {
                BtnScale.Content = Traductor.Traduce("Tamaño: ") + (ScaleSlider.Value * 10).ToString() + "%";
            }
            else
            {
                BtnScale.Content = "Tamaño: " + (ScaleSlider.Value * 10).ToString() + "%";
            }
        }
        #endregion


        private void BtnModo_Click(object sender, RoutedEventArgs e)
        {
            TemaClaro = !TemaClaro;
            AplicaTema();
        }

        /// <summary>
        /// Cargamos la variable del tema Claro, por defecto siempre en cliente
        /// </summary>
        public bool TemaClaro
        {
            get => ConfigLocal.Read("AparienciaTemaClaro", true);
            set => ConfigLocal.Write("AparienciaTemaClaro", value);
        }

        /// <summary>
        /// Cargamos la variable que del tema color. Con color convertimos a Flat si se especifica... la decision de tema color siempre se aplica en el cliente.
        /// </summary>
        public string TemaColor
        {
            get => ConfigLocal.Read("AparienciaTemaColor", "Default");
            set => ConfigLocal.Write("AparienciaTemaColor", value);
        }

        /// <summary>
        /// Cargamos si queremos que tenga el color por defecto, siempre se aplica en el cliente.
        /// </summary>
        public bool TemaTenirPrincipal
        {
            get => ConfigLocal.Read("AparienciaTenirPrincipal", true);
            set => ConfigLocal.Write("AparienciaTenirPrincipal", value);
        }


        public void AplicaTema()
        {
            LabelDia.SetValue(Label.FontWeightProperty, TemaClaro ? FontWeights.UltraBlack : FontWeights.Normal);
            LabelNoche.SetValue(Label.FontWeightProperty, !TemaClaro ? FontWeights.UltraBlack : FontWeights.Normal);


            // Color por defecto...
            Color Primario = (Color)ColorConverter.ConvertFromString("#FF0078D7");
            // A stored colour that cannot be parsed is ignored and the default accent is kept.
            if (TemaColor.Equals("Default") == false)
            {
                try
                {
                    Primario = (Color)ColorConverter.ConvertFromString(TemaColor);
                }
                catch { }
            }

            // A runtime theme is built from light or dark and the accent colour, then registered
            // and applied to the whole application.
            ThemeManager.Current.ChangeTheme(Application.Current, ThemeManager.Current.AddTheme(ControlzEx.Theming.RuntimeThemeGenerator.Current.GenerateRuntimeTheme(TemaClaro ? "Light" : "Dark", Primario)));


            SolidColorBrush BG = new SolidColorBrush(Primario);
            MainStatusBar.Background = BG;

            NotificarCambioTema();
        }

        #region .Notificar cambio de tema
        private void NotificarCambioTema()
        {
            foreach (Base mBase in ListaNavegacion)
            {
                if (mBase != null) // Puede que IsSelected esté en medio...
                {
                    mBase.CambioTema(TemaClaro);
                    if (mBase is BaseTab)
                    {
                        (mBase as BaseTab).mBaseActual?.CambioTema(TemaClaro);
                    }
                }
            }
        }
        #endregion

        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Si sale bien guardamos fecha y hora de ejecución para el tiempo en el API
                TorleLio.Ahora.GrabaDiferencia();
                ConfigLocal.Write("AparienciaTamano", (int)ScaleSlider.Value, ConCheckSum.No);
                ConfigLocal.Write("HoraConexion", HoraConexion, ConCheckSum.Si);
            }
            catch (Exception)
            {

            }
        }

        private void IconoChatComun_Click(object sender, RoutedEventArgs e)
        {
            if(MenuPrincipal.Current == null) return;
            MenuPrincipal.Current.Chat_Click(sender, null);
        }
        private void IconoAlarmas_Click(object sender, RoutedEventArgs e)
        {
            if (MenuPrincipal.Current == null) return;
            MenuPrincipal.Current.Seguimientos_Click(sender, null);
        }

        private void IconoPrivilegios_Click(object sender, RoutedEventArgs e)
        {
            if (MenuPrincipal.Current == null) return;
            MenuPrincipal.Current.Chat_Click(sender, null);
        }

        private void MetroWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Header controls are hidden as the window narrows: the user button below 1000 px, the
            // slider and mode label below 800 px, and the size button below 640 px.
            BtnUsuario.Visibility = ActualWidth >= 1000 ? Visibility.Visible : Visibility.Collapsed;
            ScaleSlider.Visibility = ActualWidth >= 800 ? Visibility.Visible : Visibility.Collapsed;
            LabelModo.Visibility = ActualWidth >= 800 ? Visibility.Visible : Visibility.Collapsed;
            BtnScale.Visibility = ActualWidth >= 640 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
