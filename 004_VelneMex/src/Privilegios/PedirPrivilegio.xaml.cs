/*
 * A modal that asks another user, through private chat, to grant a privilege. Abrir sets the
 * privilege code, type and optional selection, then opens the modal. The Loaded handler fills one
 * request row and lists the candidate users. Double-clicking a user sends the request by chat,
 * saves the row as "En espera" and switches to the chat view. CargaChat adds only new messages to
 * the chat and turns on Accept once the saved result reads "Privilegio concedido". Cancelling
 * after a request was sent saves and announces the cancellation.
 */
using TorleLio;
using Dal;
using VelneMex.Chat;
using VelneMex.Comun;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace VelneMex.Privilegios
{
    /// <summary>
    /// Interaction logic for PedirPrivilegio.xaml
    /// </summary>
    public partial class PedirPrivilegio : BaseControlModal
    {
        /// <summary>
        /// Abrir sets these before the modal opens, and the Loaded handler reads them, so that
        /// order must hold.
        /// </summary>
        private string PriCode, Seleccion = null;
        private TiposPrivilegio TipoProvilegio;

        private DataTable dtPeticion;
        /// <summary>
        /// This stays empty until a request is sent, so Cancelar_Click records a cancellation only
        /// for a request that really went out.
        /// </summary>
        private string RespuestaCancelacion = string.Empty;
        /// <summary>
        /// This is the lower bound for the chat query. It starts a week back, and CargaChat moves
        /// it to the newest message it has loaded.
        /// </summary>
        DateTime FechaAnteriorUsuario = Ahora.Today.AddDays(-7);

        public PedirPrivilegio()
        {
            InitializeComponent();
            Loaded += PedirPrivilegio_Loaded;

            // Any change to these tables reaches CambiosEnTabla, which reloads the chat whatever
            // table name it gets.
            SuscritoCambiosTablas = "Chat,Login,PeticionPrivilegios";
        }

        public override void CambiosEnTabla(string Tabla)
        {
            CargaChat();
        }

        /// <summary>
        /// These are the ids of messages already painted. Each reload queries with an overlap, and
        /// this list is used to drop the repeats.
        /// </summary>
        private List<Guid> ChaIdsUsuario;

        public static bool Abrir(
            string PriCode,
            TiposPrivilegio TipoProvilegio = TiposPrivilegio.Privado,
            string Seleccion = null)
        {
            var c = new PedirPrivilegio();
            var cm = new BaseModal();
            c.PriCode = PriCode;
            c.TipoProvilegio = TipoProvilegio;
            c.Seleccion = Seleccion;
            // The result is true only when Abre returns true. A false or null answer gives false.
            return cm.Abre("Pedir privilegio remoto", c) == true;
        }

        private async void PedirPrivilegio_Loaded(object sender, RoutedEventArgs e)
        {
            // Every later step reads and writes row 0 of this table, which is the request that
            // GrabaPeticion saves.
            dtPeticion = await DbCore.getTable("PeticionPrivilegios", DbCore.ConstanteNuevoId);
            PanelPrincipal.DataContext = dtPeticion.DefaultView[0];
            // Accept stays off until CargaChat sees the grant.
            BaseModal.BtnAceptar.IsEnabled = false;
            BaseModal.BtnAceptar.IsDefault = false;
            ChaIdsUsuario = new List<Guid>();

            var r = await DbCore.GetRowPrivilegios(PriCode);

            dtPeticion.Rows[0]["PPrTipo"] = TipoProvilegio.ToString();
            // A privilege flagged PriEspeciales always records the type "Permitir", whatever type
            // was passed in.
            if (r != null && (bool)r["PriEspeciales"])
            {
                dtPeticion.Rows[0]["PPrTipo"] = "Permitir";
            }

            tbPrivilegio.Text = await DbCore.GetNombrePrivilegios(PriCode);
            if (Seleccion == null)
            {
                dtPeticion.Rows[0]["PPrSeleccionado"] = await DbCore.getNombreIdentificador();
            }
            else
            {
                dtPeticion.Rows[0]["PPrSeleccionado"] = Seleccion;
            }
            tbSeleccion.Visibility = tbSeleccion.Text != string.Empty ? Visibility.Visible : Visibility.Collapsed;
            dtPeticion.Rows[0]["PPrPriCode"] = PriCode;
            dtPeticion.Rows[0]["PPrResultado"] = "Es necesario seleccionar usuario";
            dtPeticion.Rows[0]["PPrUsuId"] = DbCore.UsuIdSeleccionada;

            // The original id is stored only when a selection text is present.
            if (tbSeleccion.Text != string.Empty)
            {
                dtPeticion.Rows[0]["PPrOriginalId"] = DbCore.IdSeleccionado;
            }

            DataTable dtUsuarios = await DbCore.getChatUsuariosConexionesPrivilegios(PriCode, TipoProvilegio.ToString());
            ChatComun.Iconos(dtUsuarios);
            ListUsuarios.ItemsSource = dtUsuarios.DefaultView;
        }

        private void GrabaPeticion()
        {
            int regs = DbCore.setDataTable(dtPeticion);
            // If zero rows are written, this throws instead of carrying on with an unsaved
            // request.
            if (regs == 0) throw new Exception("No se pudo grabar");
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            base.Aceptar_Click(sender, e);
        }

        /// <summary>
        /// This gives Guid.Empty when no user is selected.
        /// </summary>
        private Guid UsuId {  get {
                DataRowView dr = ListUsuarios.SelectedItem as DataRowView;
                if (dr == null) return Guid.Empty;
                return (Guid)dr["UsuId"];
            } }
        private void ListUsuarios_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ListUsuarios.SelectedItem == null) return;
            // Passing true clears the panel, the id list and the date for the newly picked user.
            // CargaChat is async void, so the code below runs without waiting for it.
            CargaChat(true);

            BorderUsuarios.Visibility = Visibility.Hidden;
            GroupBoxUsuario.Visibility = Visibility.Visible;

            var Mensaje = "Petición privilegio remoto" + Environment.NewLine +
                "Tipo privilegio\t: " + TipoProvilegio.ToString() + Environment.NewLine +
                "Nombre privilegio: " + tbPrivilegio.Text;

            if (tbSeleccion.Text != string.Empty)
            {
                Mensaje += Environment.NewLine + "Selección\t: " + tbSeleccion.Text;
            }

            DbCore.addChat(Mensaje, UsuId);
            // The destination user and the "En espera" state are saved only after the chat message
            // has been sent.
            dtPeticion.Rows[0]["PPrDesUsuId"] = UsuId;
            dtPeticion.Rows[0]["PPrResultado"] = "En espera";
            GrabaPeticion();
            NotificarDatosGuardados(1, new List<string>() { "Chat", "PeticionPrivilegios" });
            CargaChat();
            LanzaEnOtroHilo(300, (o, a) => TextBoxMensajeUsuario.Focus());

            // From this point, cancelling writes the cancellation to chat and to the request row.
            RespuestaCancelacion = "Petición de privilegios cancelada";
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            if (RespuestaCancelacion != string.Empty)
            {
                DbCore.addChat(RespuestaCancelacion, UsuId);
                dtPeticion.Rows[0]["PPrResultado"] = "Petición cancelada";
                GrabaPeticion();
                NotificarDatosGuardados(1, new List<string>() { "Chat", "PeticionPrivilegios" });
            }
            base.Cancelar_Click(sender, e);
        }


        private async void CargaChat(bool NuevoUsuario = false)
        {
            var dr = ListUsuarios.SelectedItem as DataRowView;
            if (dr != null)
            {
                if (NuevoUsuario)
                {
                    FechaAnteriorUsuario = Ahora.Today.AddDays(-7);
                    PanelChatUsuario.Children.Clear();
                    ChaIdsUsuario.Clear();
                }
                LabelHeaderUsuario.Content = Traduce("Chat privado con ") + dr["_UsuIdentificador"]?.ToString();
                FotoPrf.ImaOrigenId = UsuId;

                // The query starts five minutes before the last loaded message. For example, a
                // last message at 10:00 gives a query from 9:55, and rows already painted are
                // removed below by their ChaId.
                DataTable dt = await DbCore.getChatUsuario(FechaAnteriorUsuario.AddMinutes(-5), UsuId);

                foreach (var x in ChaIdsUsuario)
                {
                    foreach (var r in dt.Select("ChaId='" + x.ToString() + "'"))
                    {
                        dt.Rows.Remove(r);
                    }
                }
                // The removals are committed before the remaining rows are recorded and painted.
                dt.AcceptChanges();

                foreach (DataRow r in dt.Rows)
                {
                    ChaIdsUsuario.Add((Guid)r["ChaId"]);
                }

                ChatComun.PintaChat(PanelChatUsuario, dt, this, FechaAnteriorUsuario);

                // The last row's ChaFecha becomes the next lower bound. With no new rows, the
                // bound stays the same.
                if (dt.Rows.Count > 0) FechaAnteriorUsuario = (DateTime)dt.Rows[dt.Rows.Count - 1]["ChaFecha"];

                ScrollViewerUsuario.ScrollToBottom();

                if (NuevoUsuario) TextBoxMensajeUsuario.Text = string.Empty;

                // The result is read back from the database, keyed by the request's first column.
                // This runs on every reload, so each table change after a grant shows the toast
                // again.
                object Resultado = await (Task<object>)DbCore.GetCampo("PeticionPrivilegios", "PPrResultado", (Guid)dtPeticion.Rows[0][0]);
                if (Resultado != null && Resultado.ToString() == "Privilegio concedido")
                {
                    BaseModal.BtnAceptar.IsEnabled = true;
                    Alertas.Toast(Resultado?.ToString() + Environment.NewLine + "Acepta para continuar", ToastTipos.Info, true);
                    Sonidos.Afirmativo();
                }
            }
        }
        private void GButtonUsuario_Click(object sender, RoutedEventArgs e)
        {
            if (ListUsuarios.SelectedItem == null) return;
            // Nothing is sent when no user is selected or when the text is blank or only
            // whitespace.
            if (TextBoxMensajeUsuario.Text.Trim() == string.Empty) return;

            DbCore.addChat(TextBoxMensajeUsuario.Text, UsuId);

            TextBoxMensajeUsuario.Text = string.Empty;
            NotificarDatosGuardados(1, new List<string>() { "Chat" });
            CargaChat();
            LanzaEnOtroHilo(100, true, (o, a) => TextBoxMensajeUsuario.Focus());
            MainWindow.Current.IconoChatUsuario.Opacity = 0.5;
        }

        private void TextBoxMensajeUsuario_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Return sends the message and marks the key as handled, so the text box does not
            // process it as well.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                GButtonUsuario_Click(null, null);
            }
        }
    }
}
