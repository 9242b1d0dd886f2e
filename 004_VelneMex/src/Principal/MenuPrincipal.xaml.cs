/*
 * Drives the main menu page: after login with a database available, it fills labels for the
 * current user, their latest clock record, the section, recent logins, chat, news, partner tiles,
 * system messages, expiring items and diary overlaps, and keeps them current. CargaPrincipal runs
 * every loader and then subscribes to table names, so CambiosEnTabla later reruns only the loaders
 * tied to each changed table. Most loaders first check App.Cerrando, DbCore.HayBBDD and
 * DbCore.IsLogin and return early otherwise. Timers drive recurring work: news every three hours,
 * chat icon blinking, and polling for the remote-assistance ID. Click handlers open tabs through
 * AbrirVentana, and several hook Unloaded to refresh counters when the tab closes.
 */
using TorleLio;
using VelneMex.Alumnos;
using VelneMex.Android;
using VelneMex.Cajas;
using VelneMex.CaduTodos;
using VelneMex.Chat;
using VelneMex.Comun;
using VelneMex.Controles;
using VelneMex.Documentos;
using VelneMex.DGT;
using VelneMex.Diario;
using VelneMex.Enviar;
using VelneMex.Facturas;
using VelneMex.Herramientas;
using VelneMex.Historiales;
using VelneMex.Inicio;
using VelneMex.Relaciones;
using VelneMex.TablasMaestras;
using MahApps.Metro.IconPacks;
using System;
using System.Data;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Wpf.UI.Transitionz;
using Forms = System.Windows.Forms;

namespace VelneMex.Principal
{
    public partial class MenuPrincipal : Controles.Base
    {
        // Noticias
        private System.Timers.Timer TimerNoticias = null;
        /// <summary>
        /// 10,800,000 ms. CargaNoticias assigns it as TimerNoticias.Interval on every exit, so a
        /// new news item is fetched every three hours.
        /// </summary>
        private readonly int TiempoNoticias = 3 * 60 * 60 * 1000; // 3 horas * 60 minutos * 60 segundos * 1000 milisegundos
        /// <summary>
        /// Id of the news item shown last, Guid.Empty before the first load. CargaNoticias retries
        /// while the fetched row carries this same id, so the text changes on each cycle when the
        /// database has more than one item.
        /// </summary>
        private Guid UltNotId = Guid.Empty;
        /// <summary>
        /// Lets the first CargaNoticias call into the loading block even if the app is not ready
        /// yet; the inner check there still returns before any query runs.
        /// </summary>
        private bool primeraCarga = true;
        /// <summary>
        /// True while a system message notice is queued or inside its two-hour repeat window, so
        /// extra CargaMensajesSistema calls do not queue the same notice twice.
        /// </summary>
        private bool MensajeSistemaProgramado = false;

        // Chat
        public MahApps.Metro.IconPacks.PackIconFontAwesome IconoChatUsuario2;
        /// <summary>
        /// Optional extra copies of the chat icons, assigned from outside this class; every use
        /// below checks them for null before changing opacity.
        /// </summary>
        public MahApps.Metro.IconPacks.PackIconFontAwesome IconoChatComun2;
        /// <summary>
        /// Drives the blink sequence started in CargaChat; it is replaced on each new notification
        /// and disposed and nulled after the last blink.
        /// </summary>
        private System.Timers.Timer TimerChat = null;
        /// <summary>
        /// Blinks left in the current sequence; counts down from 9 and its parity picks full or
        /// half opacity.
        /// </summary>
        private int ParpadeosChat = 0;
        /// <summary>
        /// Chat counts that have already been notified. When the next CargaChat returns the same
        /// count, it is zeroed so the same unread total does not sound or blink again.
        /// </summary>
        private int LastRespuestaChatComun = 0;
        private int LastRespuestaChatUsuario = 0;

        // Privilegios y seguimientos
        private Parpadeo ParpadeoPrivilegios = null;
        /// <summary>
        /// Blinkers for the privileges and follow-ups icons on the main window; each is created on
        /// first need and disposed and nulled when nothing is pending.
        /// </summary>
        private Parpadeo ParpadeoSeguimientos = null;

        /// <summary>
        /// Set by the constructor to the newest instance, so StaticAbrirVentana can reach the menu
        /// from static code.
        /// </summary>
        public static MenuPrincipal Current;

        /// <summary>
        /// MainWindow.Current captured at construction; the chat, privileges and follow-ups icons
        /// updated here live on it.
        /// </summary>
        private readonly MainWindow mainWindow;

        /// <summary>
        /// Starts every loader in a fixed order. Most are async void or scheduled jobs, so they
        /// begin here and finish later without waiting on each other. Runs on Loaded and again when
        /// the master tables or users tabs unload.
        /// </summary>
        public void CargaPrincipal()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            // The server status refresh is scheduled apart and any exception from it is swallowed,
            // so it never holds up the loaders below.
            LanzaEnOtroHilo(async (s, a) =>
            {
                try
                {
                    await DbCore.ActualizaEstadoServer();
                }
                catch
                {
                }
            });

            CargaUsuario();
            CargaRegistro();
            CargaSeccion();
            CargaConexiones(true);
            CargaChat();
            CargaNoticias();
            CargaPartner();
            CargaMensajesSistema();
            CargaCaducidades();
            CargaSolapamiento();

            // Points the user picture and the logo at the selected user and section ids.
            ImageUsuario.ImaOrigenId = DbCore.UsuIdSeleccionada;
            ImageLogo.ImaOrigenId = DbCore.SecIdSeleccionada;

            // Comma-separated table names this page listens to; CambiosEnTabla receives each
            // changed name and maps it to the matching loaders.
            SuscritoCambiosTablas = "Login,Chat,Usuarios,Secciones,PeticionPrivilegios,Clases,UsuariosRegistros";
        }

        /// <summary>
        /// Each check is an independent if, so a name that matches none of them does nothing.
        /// Usuarios reloads both the user card and the logins list, because that list shows user
        /// identifiers.
        /// </summary>
        public override void CambiosEnTabla(string Tabla)
        {
            if (Tabla == "Login")
                CargaConexiones(false);

            if (Tabla == "Chat")
                CargaChat();

            if (Tabla == "Usuarios")
            {
                CargaUsuario();
                CargaConexiones(false);
            }

            if (Tabla == "UsuariosRegistros")
                CargaRegistro();

            if (Tabla == "Secciones")
                CargaSeccion();

            if (Tabla == "PeticionPrivilegios")
                EstadoPrivilegios();

            if (Tabla == "Clases")
                CargaSolapamiento();
        }

        /// <summary>
        /// Shows in LabelCaducidades how many items expire within the next seven days for the
        /// selected section, using the document-type filters saved locally. Also rerun when the
        /// students or expirations tabs unload.
        /// </summary>
        private void CargaCaducidades()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            LanzaEnOtroHilo(3000, async (s, a) =>
            {
                // State is checked again inside the job, because logout or shutdown can happen
                // during the 3000 ms wait.
                if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                    return;

                int Caducidades = 0;

                // Each document-type flag is read from local settings with true as the default, so
                // with no saved settings every type is counted.
                dbAccess.ParamCaducidades param = new dbAccess.ParamCaducidades()
                {
                    SecId = DbCore.SecIdSeleccionada,
                    Aptos = ConfigLocal.Read("CaduTodosAptos", true),
                    Tasas = ConfigLocal.Read("CaduTodosTasas", true),
                    DNI = ConfigLocal.Read("CaduTodosDNIs", true),
                    Contrato = ConfigLocal.Read("CaduTodosContratos", true),
                    RecMedi = ConfigLocal.Read("CaduTodosRecMedicos", true),
                    CirA12 = ConfigLocal.Read("CaduTodosCirA12", true),
                    Activo = 1
                };
                // With every type switched off there is nothing to count: the badge is blanked and
                // no query runs.
                if (!param.Aptos && !param.Tasas && !param.Contrato && !param.DNI && !param.RecMedi && !param.CirA12)
                {
                    LabelCaducidades.Content = string.Empty;
                    return;
                }
                try
                {
                    // The range runs from today to seven days ahead; on a Monday it ends the next
                    // Monday. A failed query is swallowed and leaves the count at 0, which blanks
                    // the badge.
                    var Dt = await DbCore.GetCaducidades(Ahora.Today, Ahora.Today.AddDays(7), param, true);
                    Caducidades = Dt.Rows.Count;
                }
                catch
                {
                }
                // Zero is shown as empty text rather than "0", so the badge only appears when
                // there is something to see.
                LabelCaducidades.Content = Caducidades > 0 ? Caducidades.ToString() : string.Empty;
            });
        }

        /// <summary>
        /// Shows in LabelSolapamiento the number of diary overlaps for the zone of the selected
        /// section. Rerun on the Clases table change and when the diary or overlaps tabs unload.
        /// </summary>
        private async void CargaSolapamiento()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            LanzaEnOtroHilo(3000, async (s, a) =>
            {
                if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                    return;

                int NSolapamientos = 0;
                try
                {
                    // Passes the DiarioTodasZonas annotate privilege and the SecZonId of the
                    // selected section, read through GetCampo. A failure in either awaited call
                    // leaves NSolapamientos at 0 and the label empty.
                    NSolapamientos = await DbCore.CargaSolapamiento(GetPrivilegio("DiarioTodasZonas", TiposPrivilegio.Anotar), ((Guid)await DbCore.GetCampo("Secciones", "SecZonId", DbCore.SecIdSeleccionada)));
                }
                catch
                {
                }
                LabelSolapamiento.Content = NSolapamientos > 0 ? NSolapamientos.ToString() : string.Empty;
            });
        }

        /// <summary>
        /// Loads one news item into tbNoticias and rearms TimerNoticias, whose Elapsed handler
        /// calls this method again, so the pair forms a repeating loop. The timer is created only
        /// once and stopped on entry, so a slow load does not overlap the next tick.
        /// </summary>
        private async void CargaNoticias()
        {
            try
            {
                if (TimerNoticias == null)
                {
                    TimerNoticias = new System.Timers.Timer();
                    TimerNoticias.Elapsed += (s, a) =>
                    {
                        CargaNoticias();
                    };
                }
                TimerNoticias.Stop();

                // The outer test lets the very first call through even when not ready; the inner
                // test then returns before loading, and the finally block still starts the timer,
                // so the loop keeps ticking until login.
                if (primeraCarga || (!App.Cerrando && DbCore.HayBBDD && DbCore.IsLogin && tbNoticias != null))
                {
                    primeraCarga = false;
                    if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin || tbNoticias == null)
                        return;

                    DataRow dr = null;
                    // Ends after 10 attempts or as soon as a row arrives whose NotId differs from
                    // UltNotId. If all 10 calls return the item already shown, that same row is
                    // displayed again.
                    for (int i = 10; (i > 0) && (dr == null || UltNotId == (Guid)dr["NotId"]); i--) // reintentando cargar noticias solo cuando no cargó o se coge la anterior (10 veces máximo)
                    {
                        DataRow drResp = await DbCore.GetNoticias();
                        dr = drResp;
                    }

                    // Date, title and text are read here; the title gets a trailing newline only
                    // when it is present and not empty.
                    if (dr != null)
                    {
                        UltNotId = (Guid)dr["NotId"];

                        var fecha = Fun.FechaAprox((DateTime)dr["NotFecha"]);
                        var titulo = dr["NotTitulo"] != DBNull.Value && dr["NotTitulo"].ToString() != string.Empty ? dr["NotTitulo"].ToString() + Environment.NewLine : "";
                        var texto = dr["NotTexto"].ToString();
                        LanzaEnUI((s, a) =>
                        {
                            if (!App.Cerrando)
                            {
                                // The text is hidden first and shown again 500 ms later, so the
                                // Transitionz visibility transition plays again for the new item.
                                tbNoticias.Visibility = Visibility.Hidden;
                                tbNoticias.SetValue(Transitionz.VisibilityProperty, Visibility.Hidden);

                                tbNoticias.Text = fecha + " - " + titulo + texto;
                                // The Tag keeps the NotId so TileNoticias_Click can preselect this
                                // item.
                                tbNoticias.Tag = dr["NotId"];

                                LanzaEnOtroHilo(500, (s2, a2) =>
                                {
                                    if (!App.Cerrando)
                                    {
                                        tbNoticias.Visibility = Visibility.Visible;
                                        tbNoticias.SetValue(Transitionz.VisibilityProperty, Visibility.Visible);
                                    }
                                });
                            }
                        });
                    }
                }
            }
            catch
            {
                TimerNoticias.Interval = TiempoNoticias * 2;
            }
            finally
            {
                // Iniciar TIMER
                TimerNoticias.Interval = TiempoNoticias;
                // The finally block runs on every exit path, including the early return above, so
                // the loop is rearmed at TiempoNoticias.
                TimerNoticias.Start();
            }
        }

        /// <summary>
        /// When the database reports exactly one partner row, swaps the about tile for TileTelmevex
        /// and shows TileAsociado with the partner abbreviation and logo. Zero or several rows
        /// leave the tiles unchanged.
        /// </summary>
        private void CargaPartner()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            LanzaEnOtroHilo(3000, async (s, a) =>
            {
                if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                    return;

                var dt = await DbCore.getPartnerBBDD();
                if (dt.Rows.Count == 1)
                {
                    TileTelmevex.Title = "VelneMex Gestión";
                    // Staged transition: TileAcerca is hidden now, 1800 ms later it is collapsed
                    // and TileTelmevex shown, and 1000 ms after that TileAsociado appears. Each
                    // later step checks App.Cerrando first.
                    TileAcerca.SetValue(Transitionz.VisibilityProperty, Visibility.Hidden);
                    LanzaEnOtroHilo(1800, (s2, a2) =>
                    {
                        if (App.Cerrando)
                            return;

                        TileAcerca.Visibility = Visibility.Collapsed;
                        TileTelmevex.SetValue(Transitionz.VisibilityProperty, Visibility.Visible);
                        LanzaEnOtroHilo(1000, (s3, a3) =>
                        {
                            if (App.Cerrando)
                                return;

                            TileAsociado.SetValue(Transitionz.VisibilityProperty, Visibility.Visible);
                        });
                    });

                    TileAsociado.Title = dt.Rows[0]["ParAbreviatura"].ToString();
                    // The logo is used only when the column is not null and its byte array is not
                    // empty; otherwise the image is cleared.
                    if (dt.Rows[0]["ParLogo"] != DBNull.Value && ((byte[])dt.Rows[0]["ParLogo"]).Length != 0)
                    {
                        var img = (System.Drawing.Bitmap)FunImage.Bytes2Image((byte[])dt.Rows[0]["ParLogo"]);
                        ImageAsociado.Source = FunImage.ConvertToBitmapSource(img, null);
                    }
                    else
                        ImageAsociado.Source = null;
                }
            });
        }

        /// <summary>
        /// Dims every chat icon to half opacity, the same resting state the blink sequence uses.
        /// Chat_Click calls it before opening the chat tab.
        /// </summary>
        public void LimpiaChats()
        {
            IconChat.Opacity = 0.5;
            mainWindow.IconoChatComun.Opacity = 0.5;
            mainWindow.IconoChatUsuario.Opacity = 0.5;
            if (IconoChatComun2 != null)
                IconoChatComun2.Opacity = 0.5;
            if (IconoChatUsuario2 != null)
                IconoChatUsuario2.Opacity = 0.5;
        }

        /// <summary>
        /// Repaints the chat panel, shows the total unread count, and sounds and blinks only for
        /// counts that changed since the last call.
        /// </summary>
        private async void CargaChat()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            PanelChat.Children.Clear();
            var Respuesta = await ChatComun.PintaChatPrincipal(PanelChat, this);

            // The label shows the full total before the counts are zeroed below.
            LabelNChat.Content = (Respuesta.ChatComun + Respuesta.ChatUsuario).ToString();
            // Example: last common count 3 and now 3 gives 0, so no notice; now 4 is stored and
            // notified. A drop, such as 3 to 1, also counts as a change.
            if (LastRespuestaChatComun == Respuesta.ChatComun)
                Respuesta.ChatComun = 0; // ya se notificó con este número
            else
                LastRespuestaChatComun = Respuesta.ChatComun;
            if (LastRespuestaChatUsuario == Respuesta.ChatUsuario)
                Respuesta.ChatUsuario = 0; // ya se notificó con este número
            else
                LastRespuestaChatUsuario = Respuesta.ChatUsuario;

            if ((Respuesta.ChatComun + Respuesta.ChatUsuario) > 0)
            {
                // The sound depends on the user chat count; when both counts changed, the user
                // chat sound is played.
                if (Respuesta.ChatUsuario > 0)
                    Sonidos.Afirmativo();
                else
                    Sonidos.Neutral();

                // A blink sequence still running is disposed, so only one timer drives the icons.
                if (TimerChat != null)
                {
                    TimerChat.Dispose();
                    TimerChat = null;
                }
                // Nine ticks at 200 ms: ParpadeosChat goes 8, 7, … 0, so even values light the
                // icons and odd values dim them, ending lit on 0 after about 1.8 s.
                ParpadeosChat = 9;
                TimerChat = new System.Timers.Timer()
                {
                    Interval = 200
                };
                // The timer is stopped at each tick and restarted at its end, so ticks do not
                // overlap. The handler captures Respuesta, so only the icons for counts that
                // changed blink.
                TimerChat.Elapsed += delegate
                {
                    TimerChat.Stop();
                    ParpadeosChat--;
                    LanzaEnOtroHilo((s, a) =>
                    {
                        if (ParpadeosChat % 2 == 0)
                        {
                            IconChat.Opacity = 1;
                            if (Respuesta.ChatComun > 0)
                            {
                                mainWindow.IconoChatComun.Opacity = 1;
                                if (IconoChatComun2 != null)
                                    IconoChatComun2.Opacity = 1;
                            }
                            if (Respuesta.ChatUsuario > 0)
                            {
                                mainWindow.IconoChatUsuario.Opacity = 1;
                                if (IconoChatUsuario2 != null)
                                    IconoChatUsuario2.Opacity = 1;
                            }
                        }
                        else
                        {
                            IconChat.Opacity = 0.5;
                            if (Respuesta.ChatComun > 0)
                            {
                                mainWindow.IconoChatComun.Opacity = 0.5;
                                if (IconoChatComun2 != null)
                                    IconoChatComun2.Opacity = 0.5;
                            }
                            if (Respuesta.ChatUsuario > 0)
                            {
                                mainWindow.IconoChatUsuario.Opacity = 0.5;
                                if (IconoChatUsuario2 != null)
                                    IconoChatUsuario2.Opacity = 0.5;
                            }
                        }
                    });
                    // After the last tick the timer is disposed and nulled, so the next
                    // notification creates a fresh one.
                    if (ParpadeosChat == 0)
                    {
                        TimerChat.Dispose();
                        TimerChat = null;
                    }
                    else
                        TimerChat.Start();
                };
                TimerChat.Start();
            }
        }

        /// <summary>
        /// Starts the privileges icon blink when getPeticionPrivilegios for Guid.Empty returns any
        /// row, and stops it when it returns none.
        /// </summary>
        public async void EstadoPrivilegios()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            bool prvCambio = (await DbCore.getPeticionPrivilegios(Guid.Empty)).Rows.Count > 0;
            EstadoPrivilegios(prvCambio);
        }
        /// <summary>
        /// The blinker is created once and reused while requests stay pending; false disposes it
        /// and drops the reference, so the next true builds a new one.
        /// </summary>
        public void EstadoPrivilegios(bool ConPri)
        {
            if (ConPri)
            {
                if (ParpadeoPrivilegios == null)
                    ParpadeoPrivilegios = new Parpadeo(mainWindow.IconoPrivilegios);
                ParpadeoPrivilegios.Start(0, 200);
            }
            else
            {
                ParpadeoPrivilegios?.Dispose();
                ParpadeoPrivilegios = null;
            }
        }

        /// <summary>
        /// Starts the follow-ups icon blink while the alarm count is above zero, and stops it
        /// otherwise.
        /// </summary>
        public async void EstadoSeguimientos()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            bool conSeg = await DbCore.CountBusSeguimientosAlarmas() > 0;
            EstadoSeguimientos(conSeg);
        }
        /// <summary>
        /// Same pattern as EstadoPrivilegios(bool), but Start gets 1000 instead of 200.
        /// </summary>
        public void EstadoSeguimientos(bool ConSeg)
        {
            if (ConSeg)
            {
                if (ParpadeoSeguimientos == null)
                    ParpadeoSeguimientos = new Parpadeo(mainWindow.IconoSeguimientos);
                ParpadeoSeguimientos.Start(0, 1000);
            }
            else
            {
                ParpadeoSeguimientos?.Dispose();
                ParpadeoSeguimientos = null;
            }
        }

        /// <summary>
        /// Fills the user card: the identifier on one label, then phones one per line (each ", "
        /// becomes a newline), then the e-mail on its own line when it is not empty. Example: "600,
        /// 700" with no e-mail shows two lines.
        /// </summary>
        private async void CargaUsuario()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            var dt = await DbCore.getTable("vistaUsuarios", DbCore.UsuIdSeleccionada);
            if (dt != null && dt.Rows.Count > 0)
            {
                var dr = dt.Rows[0];
                LabelUsuario.Content = dr["_UsuIdentificador"].ToString();
                LabelUsuario2.Content = dr["_UsuTelefonos"].ToString().Replace(", ", Environment.NewLine);
                if (dr["UsuEMail"].ToString() != string.Empty)
                    LabelUsuario2.Content += Environment.NewLine + dr["UsuEMail"].ToString();
            }
        }

        /// <summary>
        /// Shows the selected user's latest clock record: an up arrow for an entry, a down arrow
        /// for an exit, plus its time. With no record, both labels and the icon are hidden.
        /// </summary>
        private async void CargaRegistro()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            var dr = await DbCore.getLastRecord(DbCore.UsuIdSeleccionada, "Usuarios");
            if (dr == null)
            {
                LabelRegistro.Visibility = Visibility.Hidden;
                LabelRegistro2.Visibility = Visibility.Hidden;
                IconClock.Visibility = Visibility.Hidden;
            }
            else
            {
                LabelRegistro.Visibility = Visibility.Visible;
                LabelRegistro2.Visibility = Visibility.Visible;
                IconClock.Visibility = Visibility.Visible;
                IconClock.Kind = (bool)dr["UsREntrada"] ? PackIconModernKind.ClockArrowUp : PackIconModernKind.ClockArrowDown;
                LabelRegistro2.Content = ((DateTime)dr["UsRFAlta"]).ToString();
            }
        }

        /// <summary>
        /// Shows the database's AutMsg, if any, as a modal notice followed by a toast after 1000
        /// ms, then rechecks two hours later. An empty message schedules nothing, so no later
        /// recheck happens from here.
        /// </summary>
        private async void CargaMensajesSistema()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            var dt = await DbCore.getAutoescuelaBBDD();
            if (dt != null && dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                if (dr["AutMsg"] != DBNull.Value && dr["AutMsg"].ToString() != string.Empty)
                {
                    // A second call while a notice is queued or waiting returns here; only the
                    // two-hour job clears the flag before reloading.
                    if (MensajeSistemaProgramado)
                        return;
                    MensajeSistemaProgramado = true;
                    LanzaEnOtroHilo(1000, async (s, a) =>
                    {
                        await Alertas.Aviso(dr["AutMsg"].ToString(), "Mensaje importante");
                        Alertas.Toast(dr["AutMsg"].ToString(), ToastTipos.Warning, false);
                        // TimeSpan(2, 0, 0) is two hours; after it the flag is reset and the
                        // message reread, so clearing AutMsg in the database ends the cycle.
                        LanzaEnOtroHilo(new TimeSpan(2, 0, 0), true, (s2, a2) =>
                        {
                            MensajeSistemaProgramado = false;
                            CargaMensajesSistema();
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Fills the section name and address block, sets the window title, and refreshes the
        /// privileges and follow-ups blinks, so those also update when the Secciones table changes.
        /// </summary>
        private async void CargaSeccion()
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            var dt = await DbCore.getTable("vistaSecciones", DbCore.SecIdSeleccionada);
            if (dt != null && dt.Rows.Count > 0)
            {
                var dr = dt.Rows[0];
                LabelAE.Content = dr["_SecNombre"].ToString();
                // Builds a multi-line block: NAE, address, postcode with town and province in
                // brackets, phones, and the e-mail only when it is not empty.
                LabelAE2.Content = dr["_SecNAE"].ToString() + Environment.NewLine + dr["_SecDomicilio"]?.ToString() + Environment.NewLine + dr["SecCodPos"]?.ToString() + " " + dr["_SecPoblaMuni"]?.ToString() + " (" + dr["ProNombre"]?.ToString() + ")" + Environment.NewLine + dr["_SecTelefonos"]?.ToString() + (dr["SecEMail"].ToString() != string.Empty ? Environment.NewLine + dr["SecEMail"]?.ToString() : "");
                // Title prefix: web service mode overrides invisible mode because both assign;
                // otherwise non-local SQL Server does. Invisible mode on a local database keeps
                // "(Modo invisible) ".
                MainWindow.Current.Title = string.Empty;
                if (DbCore.ModoInvisible)
                    MainWindow.Current.Title = "(Modo invisible) ";
                if (DbCore.EsSqlWS)
                    MainWindow.Current.Title = "(Modo Servicio Web) ";
                else if (!DbCore.EsSqlLocal)
                    MainWindow.Current.Title = "(Modo SqlServer) ";
                MainWindow.Current.Title += dr["_SecNombre"]?.ToString() + " " + dr["_secNAE"]?.ToString() + " - " + MainWindow.NombreApp;
                EstadoSeguimientos();
                EstadoPrivilegios();
            }
        }

        /// <summary>
        /// Lists up to four recent logins, each as approximate date, time, section and user. Called
        /// with true only from CargaPrincipal; table changes and the login history tab pass false.
        /// </summary>
        private async void CargaConexiones(bool RetroRefresco = false)
        {
            if (App.Cerrando || !DbCore.HayBBDD || !DbCore.IsLogin)
                return;

            var dt = await DbCore.getInicioConexiones();
            int cont = 0;
            // The label is cleared only when the first row arrives, so an empty result keeps the
            // previous text. At most four lines are written and "..." is appended when there are
            // more rows.
            foreach (DataRow dr in dt.Rows)
            {
                if (cont == 0)
                    LabelConexiones.Content = string.Empty;

                var fecha = (DateTime)dr["LogFAlta"];
                LabelConexiones.Content += Fun.FechaAprox(fecha) + " " + fecha.ToString("HH:mm") + " " + dr["_SecIdentificador"]?.ToString() + " " + dr["_UsuIdentificador"]?.ToString() + Environment.NewLine;
                cont++;
                if (cont == 4)
                    break;
            }
            if (dt.Rows.Count > 4)
                LabelConexiones.Content += "...";

            // Only a call with true schedules a follow-up after 60000 ms, and that follow-up
            // passes false, so it schedules nothing itself.
            if (RetroRefresco)
                LanzaEnOtroHilo(60000, (s, a) =>
                {
                    CargaConexiones(false);
                });
        }

        /// <summary>
        /// Sets Current and caches the main window before Loaded fires. The tools panel starts
        /// collapsed until BtnHerramientas_Click moves it into the flyout, and the vouchers tile is
        /// hidden when IsSinVales is set.
        /// </summary>
        public MenuPrincipal()
        {
            InitializeComponent();

            mainWindow = MainWindow.Current;
            Current = this;

            PanelHerramientas.Visibility = Visibility.Collapsed;
            TileVales.Visibility = Fun.BoolToVisibility(!DbCore.IsSinVales);

            Loaded += MenuPrincipal_Loaded;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Translates every Tile title through Traduce, applies the background tint, then runs
        /// CargaPrincipal. An exception from it is swallowed, so the about panel still gets its
        /// DataContext.
        /// </summary>
        private void MenuPrincipal_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (var tile in GetLogicalChildCollection<Control>(MainGrid))
                if (tile.GetType() == typeof(MahApps.Metro.Controls.Tile)) // Busco en todos los tiles y traduzco sus textos
                {
                    var tileT = (MahApps.Metro.Controls.Tile)tile;
                    tileT.Title = Traduce(tileT.Title);
                }
            AplicaTenirFondo();

            try
            {
                CargaPrincipal();
            }
            catch
            {
            }

            AcercaPanel.DataContext = new Acerca();
        }

        /// <summary>
        /// SetResourceReference keeps the background bound to the accent brush resource, so it
        /// follows theme changes; with the option off the background is cleared.
        /// </summary>
        public void AplicaTenirFondo()
        {
            if (MainWindow.Current.TemaTenirPrincipal)
                ScrollViewer1.SetResourceReference(BackgroundProperty, "MahApps.Brushes.Accent4");
            else
                ScrollViewer1.Background = null;
        }

        /// <summary>
        /// Adds the tab to the main window navigation and closes the tools flyout, since several
        /// tool buttons open tabs from inside it.
        /// </summary>
        private void AbrirVentana(Base UC, bool Hija = false, object idSel = null)
        {
            MainWindow.Current.AddNavegacion(UC, Hija, idSel, null);
            MainWindow.Current.FlyoutHerramientas.IsOpen = false;
        }
        /// <summary>
        /// Defaults Hija to true, unlike the instance method, and needs a constructed menu so that
        /// Current is set.
        /// </summary>
        public static void StaticAbrirVentana(Base UC, bool Hija = true, object idSel = null)
        {
            Current.AbrirVentana(UC, Hija, idSel);
        }

        /// <summary>
        /// Expirations are recounted when the students tab unloads.
        /// </summary>
        private void FichaAlumnos_Click(object sender, RoutedEventArgs e)
        {
            TabAlumnos tab = new TabAlumnos("");
            tab.Unloaded += (s, a) =>
            {
                LanzaEnOtroHilo((s2, a2) =>
                {
                    CargaCaducidades();
                });
            };

            AbrirVentana(tab);
        }

        private void Presupuestos_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabPresupuestos());
        }

        private void Listados_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabListado());
        }

        private void AE_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabSecciones());
        }

        /// <summary>
        /// The connections list is reloaded once when the login history tab unloads.
        /// </summary>
        private void Conexiones_Click(object sender, RoutedEventArgs e)
        {
            var tab = new TabHisLogin();
            tab.Unloaded += (s, a) =>
            {
                CargaConexiones(false);
            };
            AbrirVentana(tab);
        }

        /// <summary>
        /// On first use the tools panel is moved from MainGrid into the flyout panel and made
        /// visible; the empty-children check keeps the move from repeating, and later clicks only
        /// reopen the flyout.
        /// </summary>
        private void BtnHerramientas_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Current.FlyoutPanelHerramientas.Children.Count == 0)
            {
                MainGrid.Children.Remove(PanelHerramientas);
                MainWindow.Current.FlyoutPanelHerramientas.Children.Add(PanelHerramientas);
                PanelHerramientas.Visibility = Visibility.Visible;
            }
            MainWindow.Current.FlyoutHerramientas.IsOpen = true;
        }

        private void Color_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabApariencia());
        }

        private void TablasMaestras_Click(object sender, RoutedEventArgs e)
        {
            AbreTabTablasMaestras(MasterTabTablasMaestras.ReferentesMasterTab.Generales);
        }

        /// <summary>
        /// When the master tables tab unloads, every loader reruns through CargaPrincipal.
        /// </summary>
        private void AbreTabTablasMaestras(MasterTabTablasMaestras.ReferentesMasterTab ReferenteMasterTab)
        {
            var tab = new MasterTabTablasMaestras(ReferenteMasterTab);
            tab.Unloaded += (s, a) =>
            {
                LanzaEnOtroHilo((s2, a2) =>
                {
                    CargaPrincipal();
                });
            };
            AbrirVentana(tab);
        }

        /// <summary>
        /// Opens the diary with GrabarPreferencias set and reloads the overlap count when it
        /// unloads.
        /// </summary>
        private void Diario_Click(object sender, RoutedEventArgs e)
        {
            var tab = new Diario.Diario()
            {
                GrabarPreferencias = true
            };
            tab.Unloaded += (s, a) =>
            {
                LanzaEnOtroHilo((s2, a2) =>
                {
                    CargaSolapamiento();
                });
            };
            AbrirVentana(tab);
        }

        private void TileAcerca_Click(object sender, RoutedEventArgs e)
        {
            Acerca.Abre();
        }

        private void Historiales_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabHistoriales());
        }

        private void Movimientos_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabMovimientos());
        }

        private void Arqueos_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabArqueos());
        }

        private void VelneMexDroid_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabVelneMexDroid());
        }

        /// <summary>
        /// Opens the chat tab only when none is open, dimming the icons first; on unload the chat
        /// counts and the privileges blink are reloaded.
        /// </summary>
        public void Chat_Click(object sender, RoutedEventArgs e)
        {
            if (!TabChat.Abierto)
            {
                LimpiaChats();

                var tab = new TabChat();
                tab.Unloaded += (s, a) =>
                {
                    CargaChat();
                    EstadoPrivilegios();
                };
                AbrirVentana(tab);
            }
        }

        private void Relaciones_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new Relaciones.Relaciones());
        }

        private void Documentos_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabDocumentos());
        }

        public void Seguimientos_Click(object sender, RoutedEventArgs e)
        {
            if (!TabSeguimientos.Abierto)
            {
                var tab = new TabSeguimientos();
                // A null e sets TabSeguimientos.Avisos to true, which marks a call made without
                // event args; a real click sets false. It is set before AbrirVentana.
                TabSeguimientos.Avisos = e == null;

                AbrirVentana(tab);
            }
        }

        private void DGT_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabDGT());
        }

        private void RelacionFechas_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabFechaRelaciones());
        }

        /// <summary>
        /// Preselects the news item currently shown by copying its NotId from the Tag into
        /// DbCore.IdSeleccionado.
        /// </summary>
        private void TileNoticias_Click(object sender, RoutedEventArgs e)
        {
            if (tbNoticias.Tag != null)
                DbCore.IdSeleccionado = (Guid)tbNoticias.Tag;

            AbrirVentana(new TabNoticias());
        }

        private void Caducidades_Click(object sender, RoutedEventArgs e)
        {
            var tab = new TabCaduTodos();
            tab.Unloaded += (s, a) =>
            {
                LanzaEnOtroHilo((s2, a2) =>
                {
                    CargaCaducidades();
                });
            };
            AbrirVentana(tab);
        }

        private void Clave_Click(object sender, RoutedEventArgs e)
        {
            CambioPassword.Abrir();
        }

        private void BtnEnviar_Click(object sender, RoutedEventArgs e)
        {
            PreEmisor.Abre();
        }

        private void Asistencia_click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current.FlyoutHerramientas.IsOpen = false;

            // Launching is delayed 100 ms so the flyout closes first; the polling timer is
            // created before the tool starts, so it exists before the tool exits.
            LanzaEnOtroHilo(100, false, (s, a) =>
            {
                // CheckId must run first because RemoteVelneMexAsync stops and disposes mTimeGetId
                // when the tool exits.
                CheckId();

                RemoteVelneMexAsync();
            });
        }

        /// <summary>
        /// Every 5 s runs the remote tool with --get-id piped through SORT. A 9-character result
        /// other than SERVICE_NOT_RUNNING is grouped 3-3-3 and registered with the login, then
        /// polling stops. Errors are swallowed and polling goes on. A timer that already exists is
        /// left as it is.
        /// </summary>
        private void CheckId()
        {
            if (mTimeGetId == null)
            {
                mTimeGetId = new Timer()
                {
                    Interval = 5000,
                    AutoReset = true,
                    Enabled = true
                };
                mTimeGetId.Elapsed += (s, a) => // Timer de comprobación
                {
                    try
                    {
                        string res = ApiWindows.ExecuteShellCommand(Path.Combine(dbAccess.DirAppData + "\\bin\\any", "RemoteVelneMex.exe"), "--get-id | SORT").Trim();
                        if (!res.Equals("SERVICE_NOT_RUNNING") && res.Length == 9)
                        {
                            // Example: 123456789 becomes "123 456 789".
                            res = res.Substring(0, 3) + " " + res.Substring(3, 3) + " " + res.Substring(6, 3);
                            DbCore.RegistraLoginSinSync(res);

                            mTimeGetId.Stop();
                            mTimeGetId.Dispose();
                        }
                    }
                    catch
                    {
                    }
                };
            }
        }

        /// <summary>
        /// Shared by CheckId and RemoteVelneMexAsync: created by the first, stopped by either, and
        /// set to null only after the tool exits.
        /// </summary>
        private Timer mTimeGetId = null;

        /// <summary>
        /// Runs the remote tool in Task.Run, passing whether the current user is an admin. When
        /// that call returns, it stops polling, calls RegistraLoginSinSync with no id and tells the
        /// user the remote session ended.
        /// </summary>
        private async System.Threading.Tasks.Task RemoteVelneMexAsync()
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                ApiWindows.ExecuteShellCommandAdmin(Path.Combine(dbAccess.DirAppData + "\\bin\\any", "RemoteVelneMex.exe"), "", ApiWindows.IsCurrentUserAdmin(), true);
                mTimeGetId.Stop();
                mTimeGetId.Dispose();
                mTimeGetId = null;
                DbCore.RegistraLoginSinSync();
                LanzaEnOtroHilo(100, (s, a) =>
                {
                    Alertas.Aviso("La sesión remota ha sido desconectada, el control remoto está desactivado hasta que vuelva a entrar a 'Asistencia remota'");
                });
            });
        }

        /// <summary>
        /// Same launch and notice for RemoteVelneMexV2.exe, without touching the polling timer or
        /// the registered id.
        /// </summary>
        private async System.Threading.Tasks.Task RemoteVelneMexV2Async()
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                ApiWindows.ExecuteShellCommandAdmin(Path.Combine(dbAccess.DirAppData + "\\bin\\any", "RemoteVelneMexV2.exe"), "", ApiWindows.IsCurrentUserAdmin(), true);
                LanzaEnOtroHilo(100, (s, a) =>
                {
                    Alertas.Aviso("La sesión remota ha sido desconectada, el control remoto está desactivado hasta que vuelva a entrar a 'Asistencia remota'");
                });
            });
        }

        private void HistorialDiario_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabHisDiarioClases());
        }

        private void FaltaVales_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabFaltaVales());
        }

        private void SolapamientoDiario_Click(object sender, RoutedEventArgs e)
        {
            var tab = new TabSolapamientoDiario();
            tab.Unloaded += (s, a) =>
            {
                CargaSolapamiento();
            };

            AbrirVentana(tab);
        }

        private void Agenda_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabDirecciones());
        }

        private void Ingresos_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new MasterTabIngresos());
        }

        private void Gastos_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new MasterTabGastos());
        }

        private void HistorialRelaciones_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabHisDiarioRelaciones());
        }

        private void HistorialMovimientos_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new TabHisMovimientos());
        }

        /// <summary>
        /// Caching is switched off while the users tab is open; on unload it is switched back on,
        /// every loader reruns and a sync with the server starts.
        /// </summary>
        private void Usuarios_Click(object sender, RoutedEventArgs e)
        {
            // Evitamos cacheos pues son operaciones puntuales
            DbCore.CacheEnable = false;

            var tab = new TabUsuarios();
            tab.Unloaded += (s, a) =>
            {
                LanzaEnOtroHilo((s2, a2) =>
                {
                    DbCore.CacheEnable = true; // Volvemos a activar el cacheo
                    CargaPrincipal();
                    DbCore.ConServer.Sincronizar(false, false, false);
                });
            };
            AbrirVentana(tab);
        }

        /// <summary>
        /// Same caching toggle and sync as Usuarios_Click, but the page loaders are not rerun.
        /// </summary>
        private void Vehiculos_Click(object sender, RoutedEventArgs e)
        {
            // Evitamos cacheos pues son operaciones puntuales
            DbCore.CacheEnable = false;

            var tab = new TabVehiculos();
            tab.Unloaded += (s, a) =>
            {
                DbCore.CacheEnable = true; // Volvemos a activar el cacheo
                DbCore.ConServer.Sincronizar(false, false, false);
            };
            AbrirVentana(tab);
        }

        private void AltaAuto_Click(object sender, RoutedEventArgs e)
        {
            VelneMex.Dnis.SelDni.Abre();
        }

        private void Instalacion_click(object sender, RoutedEventArgs e)
        {
            // Opens the installation tab only when none is open.
            if (!TabAutoescuelas.Abierto)
                AbrirVentana(new TabAutoescuelas());
        }

        /// <summary>
        /// When the dialog is accepted, the web service backend downloads the backup through
        /// BackupBBDD in a modal, and otherwise SqlServerLocal writes it to the chosen path.
        /// Cancelling does nothing.
        /// </summary>
        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            var w = new Forms.SaveFileDialog
            {
                FileName = "Copia de seguridad VelneMex.bak",
                Filter = "Backup SQL Server (*.bak)|*.bak",
                DefaultExt = "bak"
            };
            if (w.ShowDialog() == Forms.DialogResult.OK)
            {
                if (DbCore.EsSqlWS)
                {
                    var bbdd = new BackupBBDD(DbCore.BBDD, w.FileName);
                    new BaseModal().Abre("Descargando base de datos", bbdd);
                    Alertas.Aviso("Copia de seguridad realizada con éxito");
                }
                else
                {
                    SqlServerLocal.Backup(DbCore.BBDD, w.FileName);
                    Alertas.Aviso("Copia de seguridad realizada con éxito");
                }
            }
        }

        /// <summary>
        /// Handler with timer-style arguments that reruns CargaMensajesSistema.
        /// </summary>
        private void CargaMensajesSistema_Tick(object s, EventArgs a)
        {
            CargaMensajesSistema();
        }
    }
}
