/*
 * Shows a group chat and a private chat with one chosen user in a single view, and keeps both
 * current by polling the database whenever the Chat, Login or PeticionPrivilegios tables change.
 * CargaChat fetches recent group messages, drops the ones already drawn by id, draws the rest with
 * PintaChat and AddChat, then rebuilds the user list. Rebuilding the list feeds
 * ListUsuarios_SelectionChanged, which loads the private conversation and any pending privilege
 * request for that user in the same way. The static helpers are also used to draw a short message
 * summary elsewhere, and the static FechaLectura bounds the messages that summary asks for.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VelneMex.Controles;
using TorleLio;
using static VelneMex.Controles.Base;
using VelneMex.Principal;
using ControlzEx.Theming;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace VelneMex.Chat
{
    public partial class ChatComun : BaseListado
    {
        /// <summary>
        /// Ids of group messages already drawn. Each fetch overlaps the previous one by five
        /// minutes, so these ids keep rows from being drawn twice.
        /// </summary>
        private List<Guid> ChaIdsComun;
        private List<Guid> ChaIdsUsuario;
        /// <summary>
        /// Date of the newest group message drawn so far. It starts seven days back, which limits
        /// the first load to the last week.
        /// </summary>
        private DateTime FechaAnteriorComun = Ahora.Today.AddDays(-7);
        private DateTime FechaAnteriorUsuario = Ahora.Today.AddDays(-7);
        /// <summary>
        /// Shared across instances: it is raised to the newest group message date seen and passed
        /// to getChatPrincipal by PintaChatPrincipal.
        /// </summary>
        public static DateTime FechaLectura = Ahora.Now;
        private Timer TimerLeido;
        /// <summary>
        /// Index of the user last selected in ListUsuarios, or -1 when none has been chosen yet. It
        /// survives list rebuilds so the same row stays selected.
        /// </summary>
        private int LastSelectIndex = -1;
        /// <summary>
        /// Id of the pending privilege request for the selected user. SetPrivilegio writes its
        /// result here, and it is Guid.Empty when no request exists.
        /// </summary>
        Guid PPrId = Guid.Empty;
        public ChatComun()
        {
            InitializeComponent();
            conBtnBuscar = false;
            conBtnNuevo = false;
            conBtnBaja = false;
            conBtnOrden = false;
            conBtnDefecto = false;
            conBtnImprimir = false;
            // Any change to these tables makes CambiosEnTabla call CargaChat.
            SuscritoCambiosTablas = "Chat,Login,PeticionPrivilegios";
            Tabla = "Chat";
            VelneMex.Controles.Base.Traductor.TraduceControl(LabelHeaderComun);
            VelneMex.Controles.Base.Traductor.TraduceControl(LabelHeaderUsuario);
            // The menu holds references to this view's icons only while it is loaded.
            Unloaded += (a, b) =>
            {
                MenuPrincipal.Current.IconoChatComun2 = null;
                MenuPrincipal.Current.IconoChatUsuario2 = null;
            };
        }
        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            MenuPrincipal.Current.IconoChatComun2 = IconoChatComun;
            MenuPrincipal.Current.IconoChatUsuario2 = IconoChatUsuario;
            CargaChat(true);

            // Without a channel to the server the message boxes are disabled, so nothing can be
            // sent.
            if (!DbCore.ConServer.HayCanalConServer)
            {
                TextBoxMensajeComun.IsEnabled = false;
                TextBoxMensajeUsuario.IsEnabled = false;
                Alertas.Aviso("No tienes conexión");
            }
            ChaIdsComun = new List<Guid>();
            ChaIdsUsuario = new List<Guid>();

            PanelPrivilegios.Visibility = Visibility.Collapsed;
        }

        protected override void CargarBotonesInicio()
        {
        }

        protected override void ContentRendered()
        {
            // Focus is requested twice, after 200 and after 600 ms, so the group message box ends
            // up with it once rendering settles.
            Base.LanzaEnOtroHilo(200, true, (a, b) =>
            {
                TextBoxMensajeComun.Focus();
            });
            Base.LanzaEnOtroHilo(600, true, (a, b) =>
            {
                TextBoxMensajeComun.Focus();
            });
        }

        /// <summary>
        /// Inicial is true only for the first load, so the selection handler resets the private
        /// pane. Later reloads just append new messages.
        /// </summary>
        async void CargaChat(bool Inicial = false)
        {
            #region Chat común
            // Example: if the last message drawn is at 10:00, rows from 09:55 on are fetched. Rows
            // whose ChaId is already listed are removed before drawing.
            DataTable dt = await DbCore.getChatComun(FechaAnteriorComun.AddMinutes(-5));
            foreach (var Id in ChaIdsComun)
            {
                foreach (DataRow Row in dt.Select("ChaId='" + Id + "'")) dt.Rows.Remove(Row);
            }
            // Commits the removals so the Rows loop below sees only the new messages.
            dt.AcceptChanges();
            foreach (DataRow Row in dt.Rows)
            {
                ChaIdsComun.Add((Guid)Row["ChaId"]);
            }
            PintaChat(PanelChatComun, dt, this, FechaAnteriorComun);
            if(dt.Rows.Count>0)
            {
                // Assumes the rows arrive oldest first, so the last row is the newest and becomes
                // the start of the next fetch.
                FechaAnteriorComun = (DateTime)dt.Rows[dt.Rows.Count - 1]["ChaFecha"];
                if (FechaLectura < FechaAnteriorComun) FechaLectura = FechaAnteriorComun;
            }
            
            ScrollViewerComun.ScrollToBottom();
            #endregion

            #region Lista de conectados al chat
            // Detached while the list is rebound so that setting ItemsSource and SelectedIndex do
            // not trigger a reload. It is reattached below.
            ListUsuarios.SelectionChanged -= ListUsuarios_SelectionChanged;

            dt = await DbCore.getChatUsuariosConexiones();
            Iconos(dt);
            ListUsuarios.ItemsSource = dt.DefaultView;
            int i = 0;
            // On the first load, the last row with Chat true wins, because the loop keeps
            // overwriting the index. If no row has Chat true, the private chat stays disabled.
            if (LastSelectIndex < 0)
            {
                foreach (DataRow Row in dt.Rows)
                {
                    if ((bool)Row["Chat"])
                    {
                        LastSelectIndex = i;
                    }
                    i++;
                }
                if (LastSelectIndex < 0)
                {
                    GroupBoxUsuario.IsEnabled = false;
                }
            }
            ListUsuarios.SelectedIndex = LastSelectIndex;
            ListUsuarios.SelectionChanged += ListUsuarios_SelectionChanged;
            if (LastSelectIndex >= 0)
            {
                // A non-null sender tells the handler this is a newly selected user, so it clears
                // the private pane. Null keeps what is already drawn.
                if (Inicial)
                    ListUsuarios_SelectionChanged(this, null);
                else
                    ListUsuarios_SelectionChanged(null, null);
            }
            #endregion
        }

        /// <summary>
        /// Picks each user's icon. Chat beats Conectado, which beats DesConectado. Example: a
        /// connected user with no pending chat on a dark theme gets
        /// "/Assets/Iconos/Invertido/Conectado_32.png".
        /// </summary>
        public static void Iconos(DataTable dt)
        {
            if (!dt.Columns.Contains("ImageFilePath")) dt.Columns.Add("ImageFilePath");
            string Invertido = string.Empty;
            if (!MainWindow.Current.TemaClaro) Invertido = "Invertido/";
            string s = "/Assets/Iconos/{0}{1}_32.png";
            foreach (DataRow Row in dt.Rows)
            {
                string Icono = "DesConectado";
                if ((bool)Row["Conectado"]) Icono = "Conectado";
                if ((bool)Row["Chat"]) Icono = "Chat";
                Row["ImageFilePath"] = string.Format(s, Invertido, Icono);
            }            
        }

        public enum TiposChat { Fecha, Izquierda, Derecha }
        /// <summary>
        /// Appends one bubble per row and inserts a date header whenever a row falls on a later day
        /// than the previous one. FechaAnterior is a local copy, so callers advance their own date
        /// field afterwards. The current user's messages go on the right. Everyone else's go on the
        /// left, with their identifier after the time, for example "14:05 " followed by the
        /// identifier.
        /// </summary>
        public static void PintaChat(StackPanel PanelChat, DataTable dt, UserControl Contexto, DateTime FechaAnterior)
        {
            foreach (DataRow Row in dt.Rows)
            {
                DateTime Fecha = (DateTime)Row["ChaFecha"];
                if (Fecha.Date > FechaAnterior.Date)
                {
                    FechaAnterior = Fecha;
                    PanelChat.Children.Add(AddChat(Contexto, FechaToString(Fecha), "", TiposChat.Fecha));
                }
                string MensajeMini = Fecha.ToString("HH:mm");
                TiposChat TipoChat = TiposChat.Izquierda;
                if ((Guid)Row["ChaUsuId"] != DbCore.UsuIdSeleccionada)
                {
                    MensajeMini += " " + Row["_UsuIdentificador"]?.ToString();
                }
                else
                {
                    TipoChat = TiposChat.Derecha;
                }
                PanelChat.Children.Add(AddChat(Contexto, Row["ChaMensaje"].ToString(), MensajeMini, TipoChat));
            }
        }

        async void ListUsuarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            object Sel = ListUsuarios.SelectedItem;
            DataRowView Row = Sel as DataRowView;
            if (Row != null)
            {
                GroupBoxUsuario.IsEnabled = true;
                // Only CargaChat(true) passes a non-null sender. A real selection change also
                // arrives with a non-null sender, so it resets the pane too.
                bool NuevoUsuario = sender != null;
                if (NuevoUsuario)
                {
                    FechaAnteriorUsuario = Ahora.Today.AddDays(-7);
                    PanelChatUsuario.Children.Clear();
                    ChaIdsUsuario.Clear();
                }
                Guid UsuId = (Guid)Row["UsuId"];
                LabelHeaderUsuario.Content = Traduce("Chat privado con ") + Row["_UsuIdentificador"]?.ToString();
                FotoPrf.ImaOrigenId = UsuId;

                // Any timer from a previously selected user is dropped, so it cannot clear the
                // wrong row's flag.
                if (TimerLeido != null)
                {
                    TimerLeido.Dispose();
                    TimerLeido = null;
                }
                if ((bool)Row["Chat"])
                {
                    // After 3 s on screen the user's unread flag is cleared locally and the icons
                    // are rebuilt on the UI thread, since the timer fires on a System.Timers thread.
                    TimerLeido = new Timer() { Interval = 3000 };
                    TimerLeido.Elapsed += (a, b) =>
                    {
                        TimerLeido.Stop();
                        Dispatcher.Invoke(() =>
                        {
                            Row["Chat"] = false;
                            Iconos(Row.DataView.Table);
                        });
                        TimerLeido.Dispose();
                        TimerLeido = null;
                    };
                    TimerLeido.Start();
                }
                // Saved so the next CargaChat restores this selection after rebuilding the list.
                LastSelectIndex = ListUsuarios.SelectedIndex;
                #region Chat en privado
                // Same overlap-and-dedupe fetch as the group chat, filtered to the selected user
                // and tracked in ChaIdsUsuario.
                DataTable dt = await DbCore.getChatUsuario(FechaAnteriorUsuario.AddMinutes(-5), UsuId);
                foreach (var Id in ChaIdsUsuario)
                {
                    foreach (DataRow Row2 in dt.Select("ChaId='" + Id + "'")) dt.Rows.Remove(Row2);
                }
                dt.AcceptChanges();
                foreach (DataRow Row2 in dt.Rows)
                {
                    ChaIdsUsuario.Add((Guid)Row2["ChaId"]);
                }
                PintaChat(PanelChatUsuario, dt, this, FechaAnteriorUsuario);
                if (dt.Rows.Count > 0)
                {
                    FechaAnteriorUsuario = (DateTime)dt.Rows[dt.Rows.Count - 1]["ChaFecha"];
                }

                ScrollViewerUsuario.ScrollToBottom();
                if (NuevoUsuario) TextBoxMensajeUsuario.Text = string.Empty;
                #endregion
                PPrId = Guid.Empty;
                dt = await DbCore.getPeticionPrivilegios(UsuId);
                // The panel is shown only when the user has a privilege request. The first row's
                // PPrId is the one that SetPrivilegio answers.
                PanelPrivilegios.Visibility = dt.Rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (dt.Rows.Count>0)
                {
                    PPrId = (Guid)dt.Rows[0]["PPrId"]; 
                }
            }
        }

        /// <summary>
        /// Draws a few of the latest messages newer than FechaLectura, in compact form. The first
        /// loop spends one unit of m on the first date it finds and two on each strictly earlier
        /// date after that. Example: rows spanning one day leave m=5, so up to six rows are drawn.
        /// Rows spanning two descending days leave m=3, so up to four rows are drawn. Rows are then
        /// drawn from index m down to 0, with a date header whenever the day advances.
        /// </summary>
        public static async Task<TorleLio.dbAccess.getChatPrincipalRespuesta> PintaChatPrincipal(StackPanel PanelChat, UserControl Contexto)
        {
            int m = 6;
            TorleLio.dbAccess.getChatPrincipalRespuesta Resp = await DbCore.getChatPrincipal(5, FechaLectura);
            DataTable dt = Resp.dt;
            #region Obtiene la fecha menor de todos los chat
            DateTime MyMin = DateTime.MaxValue;
            foreach (DataRow Row in dt.Rows)
            {
                DateTime CurrentMin = (DateTime)Row["ChaFecha"];
                if (CurrentMin.Date < MyMin.Date)
                {
                    if (MyMin != DateTime.MaxValue) m--;
                    MyMin = CurrentMin;
                    m--;
                }
            }
            #endregion
            #region Pinta los últimos mensajes
            MyMin = DateTime.MinValue;
            // Clamps m so that fewer rows than the limit still index safely. An empty table gives
            // m=-1, and nothing is drawn.
            if (m > dt.Rows.Count - 1) m = dt.Rows.Count - 1;
            for (int i = m; i >= 0; i--)
            {
                DataRow Row = dt.Rows[i];
                DateTime Fecha = (DateTime)Row["ChaFecha"];
                if (Fecha.Date > MyMin.Date)
                {
                    MyMin = Fecha;
                    PanelChat.Children.Add(AddChat(Contexto, FechaToString(Fecha), "", TiposChat.Fecha, true));
                }
                string MensajeMini = Fecha.ToString("HH:mm");
                TiposChat TipoChat = TiposChat.Izquierda;
                if ((Guid)Row["ChaUsuId"] != DbCore.UsuIdSeleccionada)
                {
                    MensajeMini += " " + Row["_UsuIdentificador"]?.ToString();
                }
                else
                {
                    TipoChat = TiposChat.Derecha;
                }
                PanelChat.Children.Add(AddChat(Contexto, Row["ChaMensaje"].ToString(), MensajeMini, TipoChat, true));
            }
            #endregion

            return Resp;
        }
        /// <summary>
        /// Se ejecuta cuando han modificado una o varias tabla de SuscritoCambiosTablas
        /// </summary>
        public override void CambiosEnTabla(string Tabla)
        {
            CargaChat();
        }
        /// <summary>
        /// Returns "Hoy" for today and "Ayer" for yesterday. Any other day uses the long date
        /// format of the current culture.
        /// </summary>
        public static string FechaToString(DateTime Fecha)
        {
            if (Fecha.Date == Ahora.Today) return "Hoy";
            if (Fecha.Date == Ahora.Today.AddDays(-1)) return "Ayer";

            return Fecha.Date.ToLongDateString();
        }
        /// <summary>
        /// Builds one bubble whose border style depends on TipoChat. In compact mode the content is
        /// a StackPanel; otherwise it is a WrapPanel, so the time label can wrap under long text.
        /// Date headers pass an empty MensajeMini and so get no time label.
        /// </summary>
        public static Border AddChat(UserControl Contexto, string Mensaje, string MensajeMini, TiposChat TipoChat, bool EnPrincipal = false)
        {
            string scrap = string.Empty;
            Border borderChild = new Border();
            switch (TipoChat)
            {
                case TiposChat.Fecha:
                    borderChild.Style = Contexto.Resources["BorderChatCenterStyle"] as Style;
                    break;
                case TiposChat.Izquierda:
                    borderChild.Style = Contexto.Resources["BorderChatLeftStyle"] as Style;
                    break;
                case TiposChat.Derecha:
                    borderChild.Style = Contexto.Resources["BorderChatRight" + scrap + "Style"] as Style;
                    break;
            }

            Panel HorizontalPanel;
            if (!EnPrincipal)
            {
                HorizontalPanel = new WrapPanel();
                (HorizontalPanel as WrapPanel).Orientation = System.Windows.Controls.Orientation.Horizontal;
            }
            else
            {
                HorizontalPanel = new StackPanel();
                (HorizontalPanel as StackPanel).Orientation = System.Windows.Controls.Orientation.Horizontal;
            }

            Label lab = new Label()
            {
                Style = Contexto.Resources["LabelChatStyle"] as Style,
                Content = new AccessText
                {
                    TextWrapping = TextWrapping.WrapWithOverflow,
                    Text = Mensaje
                }
            };
            HorizontalPanel.Children.Add(lab);
            if (MensajeMini != string.Empty)
            {
                Label lab2 = new Label()
                {
                    Style = Contexto.Resources["LabelChatMiniStyle"] as Style,
                    Content = MensajeMini
                };
                HorizontalPanel.Children.Add(lab2);
            }

            borderChild.Child = HorizontalPanel;

            return borderChild;
        }

        private void GButtonComun_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text is not sent. The group chat sends with Guid.Empty as the
            // recipient, while private sends use the selected user's id.
            if (TextBoxMensajeComun.Text.Trim() == string.Empty) return;
            DbCore.addChat(TextBoxMensajeComun.Text, Guid.Empty);
            TextBoxMensajeComun.Text = string.Empty;
            // Notifies other views that the Chat table changed, then reloads here so the new
            // message appears.
            NotificarDatosGuardados(1, new List<string> { "Chat" });
            CargaChat();
            VelneMex.Controles.Base.LanzaEnOtroHilo(100, true, (a, b) =>
            {
                TextBoxMensajeComun.Focus();
            });
            MainWindow.Current.IconoChatComun.Opacity = 0.5;
        }

        private void TextBoxMensajeComun_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return sends the message. The key is marked handled so it is not processed
                // further.
                e.Handled = true;
                GButtonComun_Click(null, null);
            }
        }

        private void BaseListado_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the user list border six units shorter than the view.
            BorderUsuarios.Height = ActualHeight-6;
        }

        private void GButtonUsuario_Click(object sender, RoutedEventArgs e)
        {
            DataRowView Row = ListUsuarios.SelectedItem as DataRowView;
            if (Row != null)
            {
                Guid UsuId = (Guid)Row["UsuId"];
                // The text check comes after the selection check, so with no user selected nothing
                // happens either way.
                if (TextBoxMensajeUsuario.Text.Trim() == string.Empty) return;
                DbCore.addChat(TextBoxMensajeUsuario.Text, UsuId);
                TextBoxMensajeUsuario.Text=string.Empty;
                NotificarDatosGuardados(1, new List<string> { "Chat" });
                CargaChat();
                VelneMex.Controles.Base.LanzaEnOtroHilo(100, true, (a, b) =>
                {
                    TextBoxMensajeUsuario.Focus();
                });
                MainWindow.Current.IconoChatUsuario.Opacity = 0.5;
            }
        }

        private void TextBoxMensajeUsuario_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                GButtonUsuario_Click(null, null);
            }
        }
        /// <summary>
        /// Answers the selected user's privilege request. The answer is sent as a private message
        /// and stored in PPrResultado of the request PPrId. Both tables are then announced, so
        /// other views reload.
        /// </summary>
        void SetPrivilegio(string Estado)
        {
            DataRowView Row = ListUsuarios.SelectedItem as DataRowView;
            if (Row != null)
            {
                Guid UsuId = (Guid)Row["UsuId"];
                DbCore.addChat(Estado, UsuId);
                DbCore.setCampo("PeticionPrivilegios", PPrId, "PPrResultado", Estado);
                NotificarDatosGuardados(1, new List<string> { "Chat", "PeticionPrivilegios" });
                CargaChat();
            }
        }

        private void Conceder_Click(object sender, RoutedEventArgs e)
        {
            SetPrivilegio("Privilegio concedido");
        }

        private void Denegar_Click(object sender, RoutedEventArgs e)
        {
            SetPrivilegio("Privilegio DENEGADO");
        }

        private void GButton_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
