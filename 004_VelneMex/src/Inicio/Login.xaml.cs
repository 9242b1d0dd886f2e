/*
 * Runs the application's login screen: the user picks a database and a section, then signs in with
 * a user and password or with a fingerprint, and the screen opens the main menu or the super-user
 * screen. Loading the screen checks the system clock against network time, fills the database
 * combo from the local file and starts the fingerprint reader. Choosing a database loads its
 * sections and its active users, and those user rows are what captured fingerprints are matched
 * against. Accept runs Comprobacion directly, and a fingerprint match runs it with fingerprint
 * access. Static fields keep auto-login credentials and the last-used values across Login
 * instances, so ComprobacionExterna can sign in automatically on the first start.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Alertas;
using VelneMex.Huellas;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;

namespace VelneMex.Inicio
{
    public partial class Login : BaseControlModal
    {
        // Usuarios
        private static string UltUsuario = string.Empty;

        // Login automático
        public static string UsuarioInicio = string.Empty;
        /// <summary>
        /// UsuarioInicio and PasswordInicio are read only by ComprobacionExterna and are cleared
        /// both there and in Login_Loaded. UsuarioIniciado and PasswordIniciado hold the
        /// credentials of the session that was accepted.
        /// </summary>
        public static string PasswordInicio = string.Empty;
        public static string UsuarioIniciado = string.Empty;
        public static string PasswordIniciado = string.Empty;
        /// <summary>
        /// Static and true until Login_Loaded runs or ComprobacionExterna succeeds;
        /// ComprobacionExterna does nothing unless it is still true.
        /// </summary>
        private static bool PrimerInicio = true;
        /// <summary>
        /// Set only by a fingerprint match; while true, ParamsIniciado returns an empty string
        /// instead of the credentials.
        /// </summary>
        private static bool IsInicioHuella = false;

        // Huella
        private static bool InitializeReader = false;
        /// <summary>
        /// Token source handed to FingerPrint.StartCapture; InitEngineZK replaces it on each call,
        /// and EndEngineZK cancels and disposes it.
        /// </summary>
        private CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly FingerPrint FingerPrint = new FingerPrint();

        // Modos invisible
        int IntentosModoInvisible = 3;

        // Traducciones
        private bool YaTraducido;

        /// <summary>
        /// Clears DbCore.BBDD so nothing from an earlier session stays selected until the database
        /// combo sets it again.
        /// </summary>
        public Login()
        {
            
            InitializeComponent();

            ((MainWindow)MainWindow.Current).Title = MainWindow.NombreApp;

            // Al entrar pido borre RAM datos asignados
            DbCore.BBDD = string.Empty;
            
            // Eventos de inicio
            Loaded += Login_Loaded;
            // Sections, fingerprint users and a reader restart all depend on this handler, so it
            // must run before Accept can be used.
            ComboAE.SelectionChanged += ComboAE_SelectionChanged;

            // Stays hidden until the title has been clicked three times (see Title_Click in
            // Login_Loaded).
            CheckInvisible.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Joins user and password with a space only when there is a password: "user1" and "pw"
        /// give "user1 pw", "user1" with an empty password gives "user1", and after a fingerprint
        /// login the result is empty.
        /// </summary>
        public static string ParamsIniciado => (!IsInicioHuella) ? UsuarioIniciado + (PasswordIniciado != string.Empty ? " " : "") + PasswordIniciado : string.Empty;


        /// <summary>
        /// Static, so only the first section load in the process picks the machine's default
        /// section; later loads prefer UltSeccion.
        /// </summary>
        private static bool PrimeraCargaComboSeccion = true;
        /// <summary>
        /// Lets ComboAE_SelectionChanged skip the external database check when the same database is
        /// selected again.
        /// </summary>
        private string LastBBDDSeleccionada = string.Empty;

        #region InicioPagina
        /// <summary>
        /// Builds the screen each time it is loaded: adds the attendance button, checks the clock,
        /// sets up the hidden invisible mode, fills the combos and starts the reader.
        /// </summary>
        private void Login_Loaded(object sender, RoutedEventArgs e)
        {
            
            // Boton de registro con huellero
            var btnAdd = BaseModal.Botonera.AddBoton("Registrar|Asistencia", PackIconMaterialKind.AttendanceLogout, RegistrarAsistencia_Click, false, false, false);
            // AddBoton returns the button, and its parent panel is kept so the fingerprint code
            // can enable, disable or hide the whole button.
            BtnRegistrarAsistencia = (StackPanel)btnAdd.Parent;
            
            // Comprobación hora sistema
            TimeSpan Diferencia = (DateTime.UtcNow - Ahora.GetNetworkTimeUTC());
            // Tolerance is 15 minutes either way; for example, a local clock 20 minutes fast gives
            // 00:20:00, which exceeds the limit and triggers the prompt.
            if (Diferencia > new TimeSpan(0, 15, 0) || Diferencia < new TimeSpan(0, -15, 0))
            {
                // The question runs on another thread. Any answer other than Affirmative closes
                // the application, and an exception from the web service Alive call also closes
                // it.
                LanzaEnOtroHilo(async (b, c) =>
                {
                    if (await Alertas.Pregunta("La fecha/hora del sistema es incorrecta en más de 15 minutos, en una aplicación de gestión es de suma importancia que sea correcta.\n ¿Desea continuar igualmente bajo su responsabilidad?", TiposPregunta.AceptarCancelar) !=
                        MessageDialogResult.Affirmative) App.CerrarAplicacion();
                    try
                    {
                        BaseWS.WS.Alive();
                    }
                    catch
                    {
                        App.CerrarAplicacion();
                    }
                });
            }


            // Programar modo invisible
            BaseModal.Title_Click = (b,c) =>
            {
                // Each title click uses up one attempt; when the count reaches zero the checkbox
                // is shown and ticked. Later clicks make the count negative and change nothing.
                IntentosModoInvisible--;
                if (IntentosModoInvisible==0)
                {
                    CheckInvisible.Visibility=Visibility.Visible;
                    CheckInvisible.IsChecked = true;
                }
            };

            // Desactivo validación hasta que los combos tengan información
            BaseModal.BtnAceptar.IsEnabled = false;

            // Traducciones
            if (!YaTraducido)
            {
                // Per-instance guard, so the password watermark is translated only once even if
                // Loaded fires again for this instance.
                YaTraducido = true;
                var Wattemark = TextBoxPassword.GetValue(TextBoxHelper.WatermarkProperty);
                TextBoxPassword.SetValue(TextBoxHelper.WatermarkProperty, Traductor.Traduce(Wattemark));
            }

            // Carga de BBDD del archivo local
            ComboUtils.CargaCombo(ComboAE, DbCore.GetBBDDLocalNoAsync(), true, true);
            // Prefills the last successful user; focus goes to the password box when a user is
            // already known.
            TextBoxUsuario.Text = UltUsuario;
            if (UltUsuario == string.Empty)
                TextBoxUsuario.Focus();
            else
                TextBoxPassword.Focus();

            // Limpiar login automático
            UsuarioInicio = string.Empty;
            // Clears the auto-login values; once PrimerInicio is false, ComprobacionExterna
            // returns false immediately.
            PasswordInicio = string.Empty;
            UsuarioIniciado = string.Empty;
            PasswordIniciado = string.Empty;
            PrimerInicio = false;

            // The static flag stops a second reader start while one is already running.
            if (!InitializeReader) InitEngineZK();
        }
        #endregion InicioPagina


        #region Huella

        /// <summary>
        /// Releases any earlier reader, subscribes Captured, replaces the token source and opens
        /// the reader. An Init result of -1 or any exception dims the icon, disables attendance and
        /// closes the reader again.
        /// </summary>
        private void InitEngineZK()
        {
            try
            {
                FingerPrint.Free();
                FingerPrint.Captured += FingerPrint_Captured;
                _cancel?.Cancel();
                _cancel?.Dispose();
                _cancel = new CancellationTokenSource();
                // -1 is the failure value checked here; any other value starts capture with the
                // new token.
                if(FingerPrint.Init() == -1)
                {
                    // An opacity of 0.10 marks the reader as unavailable; EnError restores the
                    // opacity from InitializeReader in the same way.
                    IconoHuellaLogin.Opacity = 0.10;
                    BtnRegistrarAsistencia.IsEnabled=false;
                    EndEngineZK();
                }
                else
                {
                    IconoHuellaLogin.Opacity = 1;
                    BtnRegistrarAsistencia.IsEnabled = true;
                    InitializeReader = true;
                    FingerPrint.StartCapture(_cancel.Token);
                }
            }
            catch
            {
                IconoHuellaLogin.Opacity = 0.10;
                BtnRegistrarAsistencia.IsEnabled = false;
                EndEngineZK();
            }
        }

        /// <summary>
        /// Cancels capture, unsubscribes the handler and closes the device. Even if one of these
        /// throws, InitializeReader is cleared, so a later Loaded or database change tries to start
        /// the reader again.
        /// </summary>
        public void EndEngineZK()
        {
            try
            {
                _cancel?.Cancel();
                _cancel?.Dispose();
                FingerPrint.Captured -= FingerPrint_Captured;
                InitializeReader = false;
                FingerPrint.CloseZK();
            } catch  { InitializeReader = false; }
        }

        /// <summary>
        /// Captured arrives off the UI thread, so the work is marshalled to the UI. The template is
        /// compared with each row's HueTemplateStr in dUsuarios and the first match wins. If
        /// dUsuarios has not been loaded yet, the exception falls into the catch and shows the red
        /// result.
        /// </summary>
        private void FingerPrint_Captured(object sender, CapturedEventArgs e)
        {
            LanzaEnUI((b, c) => {
                try
                {
                    var template = e.TemplateCapture;
                    foreach (DataRow dr in dUsuarios.Rows)
                        if (FingerPrint.VerFingerFromStr(dr["HueTemplateStr"].ToString(), template))
                        {
                            IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.Green);
                            FingerPrint.Light("green", 500);
                            // After 100 ms the manual panel is swapped for a greeting. Hours 6–12
                            // get "Buenos días", 13–20 get "Buenas tardes" and 21–5 get "Buenas
                            // noches"; for example, 13:30 has hour 13 and takes the afternoon
                            // branch.
                            DbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 0, 0, 100), true, (x, y) => {
                                BaseModal.LabelTitulo.Text = "Correcto";
                                BaseModal.BtnAceptar.Visibility = Visibility.Hidden;
                                BaseModal.BtnCancelar.Visibility = Visibility.Hidden;
                                BtnRegistrarAsistencia.Visibility = Visibility.Hidden;
                                StackPanelManual.Visibility = Visibility.Hidden;
                                StackPanelHuella.Visibility = Visibility.Visible;
                                if (Ahora.Now.Hour >= 6 && Ahora.Now.Hour < 13) LabelUsuario.Content = "Buenos días " + Fun.DBToString(dr["UsuNombre"]);
                                if (Ahora.Now.Hour >= 13 && Ahora.Now.Hour < 21) LabelUsuario.Content = "Buenas tardes " + Fun.DBToString(dr["UsuNombre"]);
                                if (Ahora.Now.Hour >= 21 || Ahora.Now.Hour < 6) LabelUsuario.Content = "Buenas noches " + Fun.DBToString(dr["UsuNombre"]);
                                TextBoxUsuario.Text = dr["UsuLogin"].ToString();
                                // The matched login is placed in TextBoxUsuario because
                                // Comprobacion reads the user from there. One second later it runs
                                // with fingerprint access and the reader is closed.
                                IsInicioHuella = true;
                                DbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 1), true, (p, q) => { Comprobacion(IsInicioHuella); EndEngineZK(); });
                            });
                            return;
                        }
                    // No row matched: the device flashes red and the icon turns red, then returns
                    // to black after one second.
                    FingerPrint.Light("red", 500);
                    IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.Red);
                    DbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 1), true, (x, y) => { IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.Black); });
                }
                catch
                {
                    // Any failure during matching shows the same red feedback as a non-match.
                    FingerPrint.Light("red", 500);
                    IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.Red);
                    DbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 1), true, (x, y) => { IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.Black); });
                }
            });
        }
        #endregion Huella

        #region Combos
        /// <summary>
        /// Sets the active database, runs the external check when the database changed, loads its
        /// sections and then the active users used for fingerprint matching.
        /// </summary>
        private async void ComboAE_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Muestra sección en maquina
            LabelSeccion.Visibility =SeccionDefecto(ComboAE.SelectedValue.ToString())==Guid.Empty ? Visibility.Visible : Visibility.Collapsed;

            // DbCore.BBDD must be set before the check and the section and user loads, because
            // those calls run against the active database.
            DbCore.BBDD = ComboAE.SelectedValue.ToString();

            // Antes de continuar compruebo errores en BBDD de SWS y lo arreglo
            if(LastBBDDSeleccionada!=DbCore.BBDD)
                if(await ActualizaBBDD.ComprobacionExterna(DbCore.BBDD))
                    DbCore.LanzaEnOtroHilo(new TimeSpan(0,0,5), true, (b, c) =>{ DbCore.ConServer.Sincronizar(false, false, true); });
            // Recorded after the check so that selecting the same database again skips it.
            LastBBDDSeleccionada = DbCore.BBDD;

            // Cargo seccion para esta BBDD
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true), (b, c) => {
                // Accept was disabled in Login_Loaded and is only enabled once a section list
                // exists to read SelectedValue from.
                BaseModal.BtnAceptar.IsEnabled = true;
                

                // Selecciono última seccion usada
                var SeccionDefectoA=UltSeccion;
                // On the first load the machine default for this database replaces UltSeccion. If
                // ComboSelect returns false, for example because that value is not in the list,
                // the first section is selected.
                if (PrimeraCargaComboSeccion)
                {
                    PrimeraCargaComboSeccion=false;
                    SeccionDefectoA= SeccionDefecto(ComboAE.SelectedValue.ToString());
                }
                if (!ComboUtils.ComboSelect(ComboSeccion, SeccionDefectoA)) ComboSeccion.SelectedIndex = 0;
                // The machine-section label shows the display text of whichever item matches this
                // database's default section.
                foreach (DataRowView dvr in ComboSeccion.ItemsSource)
                    if ((Guid)dvr["Value"]== SeccionDefecto(ComboAE.SelectedValue.ToString())) LabelMaquina.Content = "Sección de esta maquina: "+ dvr["Display"].ToString();
            });

            // Cargo datos de huella
            dUsuarios = await DbCore.getUsuariosActivosGestion();
            // Restarts the reader if it was closed, for example after a failed start or a failed
            // login.
            if (!InitializeReader) InitEngineZK();
        }


        /// <summary>
        /// Última BBDD usada
        /// </summary>
        public static string UltBBDD { 
            // Stored in local configuration with no checksum.
            get { return ConfigLocal.Read("LoginUltBBDD", string.Empty, ConCheckSum.Nunca); }
            set { ConfigLocal.Write("LoginUltBBDD", value, ConCheckSum.Nunca); }
        }

        /// <summary>
        /// Última seccion usada
        /// </summary>
        public static Guid UltSeccion {
            // Guid.Empty when nothing has been stored; ComprobacionExterna treats that as "no
            // previous section".
            get { return ConfigLocal.Read("LoginUltSeccion", Guid.Empty, ConCheckSum.Nunca); }
            set { ConfigLocal.Write("LoginUltSeccion", value, ConCheckSum.Nunca); }
        }

        /// <summary>
        /// Seccion por defecto de esta máquina que se asigna automáticamente para cada BBDD
        /// </summary>
        public static Guid SeccionDefecto(string BBDD) { return ConfigLocal.Read("LoginSeccionDefecto" + BBDD, Guid.Empty); }
        /// <summary>
        /// The key is per database, so each database keeps its own default section on this machine.
        /// </summary>
        public static void SeccionDefecto(string BBDD, Guid SecId) { ConfigLocal.Write("LoginSeccionDefecto" + BBDD, SecId); }

        /// <summary>
        /// Guarda fecha login usuario
        /// </summary>
        public static DateTime UltFechaLogin {
            // When nothing is stored, today's date is returned.
            get { return ConfigLocal.Read("LoginUltFechaLogin", Ahora.Today); }
            set { ConfigLocal.Write("LoginUltFechaLogin", value); }
        }
        #endregion Combos

        #region Acceso
        /// <summary>
        /// Acceso automático en el primer inicio con la última BBDD y sección usadas
        /// </summary>
        public async Task<bool> ComprobacionExterna()
        {
            // Automatic access needs all three: first start, a stored database and a stored
            // section.
            if (!PrimerInicio || UltBBDD == string.Empty || UltSeccion == Guid.Empty) return false;

            // Uses the stored database and section together with the machine default for that
            // database.
            dbAccess.AccesoUsuarioRespuesta r = await DbCore.AccesoUsuario(UsuarioInicio, PasswordInicio, UltBBDD, UltSeccion, SeccionDefecto(UltBBDD));

            // An empty Error means access was granted; on failure nothing is changed and the
            // normal screen is used.
            if (string.IsNullOrEmpty(r.Error))
            {
                UltFechaLogin = Ahora.Today;
                UltUsuario = UsuarioInicio;
                UsuarioIniciado = UsuarioInicio;
                PasswordIniciado = PasswordInicio;
                UsuarioInicio = string.Empty;
                PasswordInicio = string.Empty;
                // Session selection is set before privileges are loaded and the login is
                // registered, because those calls use these values.
                DbCore.BBDD = UltBBDD;
                DbCore.SecIdSeleccionada = UltSeccion;
                DbCore.UsuIdSeleccionada = r.UsuId;
                await DbCore.Privilegios.Inicia();
                await DbCore.RegistraLogin(false);
                await DbCore.RegistraLoginAsync(null, null, true);
                ((MainWindow)MainWindow.Current).CargaPersonalizacion(true);
                ((MainWindow)MainWindow.Current).BackNavegacion(true);
                ((MainWindow)MainWindow.Current).AddNavegacion(new VelneMex.Principal.MenuPrincipal(), false);

                if (DbCore.EsSqlWS) DbCore.ModoSqlWS = true;


                // Set again here so a second call in the same process does not log in
                // automatically.
                PrimerInicio = false;
                // One second later the external database check runs, and if it returns true a sync
                // is scheduled five seconds after that.
                LanzaEnOtroHilo(1000, async (b, c) =>
                {
                    if (await ActualizaBBDD.ComprobacionExterna(DbCore.BBDD))
                        DbCore.LanzaEnOtroHilo(new TimeSpan(0, 0, 5), true, (d, e) => { DbCore.ConServer.Sincronizar(false, false, true); });
                });
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Validates the form or fingerprint login. The panel is locked while it runs and unlocked
        /// in finally. Users starting with "super" take the AccesoSuper path. On success it stores
        /// the last-used values, handles password change and invisible mode, registers the login
        /// and opens the main menu.
        /// </summary>
        private async void Comprobacion(bool AccesoHuella = false)
        {
            try
            {
                

                // Bloqueado
                BaseModal.BtnAceptar.IsEnabled = false;
                // The panel stays locked until finally, which also runs after the early returns.
                MainPanel.IsEnabled = false;

                // In SqlWS mode the web service, file service and server connection are all forced
                // to use the server.
                if (DbCore.EsSqlWS) { BaseWS.ForzadoServer=true; BaseFS.ForzadoServer = true; ConServer.ForzadoServer = true; }

                
                // Usuario especial super
                if(TextBoxUsuario.Text.ToLower().StartsWith("super"))
                {
                    // The prefix check is case-insensitive, so "Super1" also takes this path. The
                    // reader is closed and the normal access check is skipped.
                    AccesoSuper();
                    EndEngineZK();
                    return;
                }

                // Datos acceso
                dbAccess.AccesoUsuarioRespuesta r= await DbCore.AccesoUsuario(TextBoxUsuario.Text, TextBoxPassword.Password, ComboAE.SelectedValue.ToString(), (Guid)ComboSeccion.SelectedValue, SeccionDefecto(ComboAE.SelectedValue.ToString()), AccesoHuella:AccesoHuella);


                
                // Error de acceso
                if (!string.IsNullOrEmpty(r.Error)) { EnError(r.Error);return; }

                // Correcto acceso
                UltFechaLogin = Ahora.Today;
                // These values are stored only after a successful access, so the next start
                // pre-fills and auto-logs in with credentials that worked.
                UsuarioIniciado = TextBoxUsuario.Text;
                UltUsuario = TextBoxUsuario.Text;
                PasswordIniciado = TextBoxPassword.Password;
                UltBBDD = ComboAE.SelectedValue.ToString();
                UltSeccion = (Guid)ComboSeccion.SelectedValue;
                // The first successful login on a database from this machine makes the chosen
                // section that database's default.
                if (SeccionDefecto(UltBBDD) == Guid.Empty) SeccionDefecto(UltBBDD, (Guid)ComboSeccion.SelectedValue);
                DbCore.SecIdSeleccionada = UltSeccion;
                DbCore.UsuIdSeleccionada = r.UsuId;
                await DbCore.Privilegios.Inicia();

                // Mensaje de cambiar contraseña pasados X días
                if (!string.IsNullOrEmpty(r.MensajeCambioPassword))
                {
                    // The user must complete the password change; if CambioPassword.Abrir returns
                    // false, the login is rejected through EnError.
                    await Alertas.Aviso(r.MensajeCambioPassword);
                    if (!CambioPassword.Abrir(TextBoxPassword.Password))
                    {
                        EnError("No puedes continuar sin cambiar la contraseña");
                        return;
                    }
                }

                if(CheckInvisible.IsChecked==true)
                {
                    // Privileges are loaded again before ModoInvisible is checked, and the box is
                    // cleared if the user lacks that privilege.
                    await DbCore.Privilegios.Inicia();
                    if (!GetPrivilegio("ModoInvisible", TiposPrivilegio.Normal))
                    {
                        Alertas.Toast("No tienes privilegios para entrar en modo invisible", ToastTipos.Info);
                        CheckInvisible.IsChecked = false;
                    }
                }
                DbCore.ModoInvisible=CheckInvisible.IsChecked==true;
                if (DbCore.EsSqlWS) DbCore.ModoSqlWS = true;

                // Invisible mode skips the local logout, the login registration and the async
                // login record.
                if(!DbCore.ModoInvisible) 
                {
                    await DbCore.RegistraLogoutLocal();
                    await DbCore.RegistraLogin(false);
                    await DbCore.RegistraLoginAsync(null, null, true);
                }

                await Traductor.Inicia();
                // Document backup and report generation start two seconds later on another thread,
                // so navigation is not held up.
                LanzaEnOtroHilo(2000, false, async (b, c) => { await ((MainWindow)MainWindow.Current).BackupDocumentosInicio(); });
                LanzaEnOtroHilo(2000, false, async (b, c) => { await ((MainWindow)MainWindow.Current).GenerarInformeAsyncInicio(); });
                ((MainWindow)MainWindow.Current).CargaPersonalizacion(true);
                // The base accept closes the modal before the main menu is navigated to.
                base.Aceptar_Click(null, null);
                ((MainWindow)MainWindow.Current).BackNavegacion(true);
                ((MainWindow)MainWindow.Current).AddNavegacion(new VelneMex.Principal.MenuPrincipal(), false);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                
                // Desbloqueado
                BaseModal.BtnAceptar.IsEnabled = true;
                MainPanel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sends the super credentials, stores the returned ids, forces a password change when one
        /// is requested, and then opens the super screen or shows the error.
        /// </summary>
        private async void AccesoSuper()
        {
            TorleLio.WS.AccesoSuperRespuesta Resultado = await DbCore.AccesoSuper(TextBoxUsuario.Text, TextBoxPassword.Password);
            // The ids are assigned before Error is checked.
            DbCore.SUsIdSeleccionada = Resultado.SUsId;
            DbCore.SUsParCodeSeleccionada = Resultado.SUsParCode;
            if (!string.IsNullOrEmpty(Resultado.MensajeCambioPassword))
            {
                await Alertas.Aviso(Resultado.MensajeCambioPassword);
                // The extra true argument selects the super-user variant of the password change.
                if (!CambioPassword.Abrir(TextBoxPassword.Password, true))
                {
                    EnError("No puedes continuar sin cambiar la contraseña");
                    return;
                }
            }

            if (string.IsNullOrEmpty(Resultado.Error)){
                base.Aceptar_Click(null, null);
                ((MainWindow)MainWindow.Current).BackNavegacion(true);
                ((MainWindow)MainWindow.Current).AddNavegacion(new VelneMex.Super.MasterTabSuper(), false);
            }
            else
            {
                // On error the modal stays open and only the message is shown.
                await Alertas.Aviso(Resultado.Error);
            }

        }
        #endregion Acceso 

        #region Resto
        /// <summary>
        /// Puts the screen back into manual mode: buttons visible, greeting hidden and the icon
        /// restored to match the reader state. It clears the password and re-enables input only
        /// after the warning has been shown.
        /// </summary>
        private async void EnError(string Mensaje)
        {
            BaseModal.LabelTitulo.Text = "Login";
            BaseModal.BtnAceptar.Visibility = Visibility.Visible;
            BaseModal.BtnCancelar.Visibility = Visibility.Visible;
            BtnRegistrarAsistencia.Visibility = Visibility.Visible;
            IconoHuellaLogin.Foreground = new SolidColorBrush(Colors.Black);
            IconoHuellaLogin.Opacity = InitializeReader ? 1 : 0.1;
            StackPanelManual.Visibility = Visibility.Visible;
            StackPanelHuella.Visibility=Visibility.Collapsed;
            TextBoxPassword.Password = string.Empty;
            await Alertas.Aviso(Mensaje, null, Animaciones.Si, false);
            BaseModal.BtnAceptar.IsEnabled = true;
            MainPanel.IsEnabled = true;
        }

        /// <summary>
        /// The Accept button always runs the password path, with fingerprint access off.
        /// </summary>
        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            Comprobacion();
        }

        /// <summary>
        /// Closes the modal, shows a "closing" screen and exits the application three seconds
        /// later.
        /// </summary>
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Aceptar_Click(sender, e);
            ((MainWindow)MainWindow.Current).AddNavegacion(new TituloPantallaCompleta("Cerrando..."), false);
            LanzaEnOtroHilo(3000, (b, c) => { App.CerrarAplicacion(); });
        }
        /// <summary>
        /// Parent panel of the attendance button, assigned in Login_Loaded; the reader code relies
        /// on it being set before InitEngineZK runs.
        /// </summary>
        protected StackPanel BtnRegistrarAsistencia;
        /// <summary>
        /// Active users of the selected database, loaded on each database change and read by
        /// FingerPrint_Captured.
        /// </summary>
        private DataTable dUsuarios;

        /// <summary>
        /// Closes the login and releases the reader before opening the fingerprint registration
        /// modal.
        /// </summary>
        private void RegistrarAsistencia_Click(object sender, RoutedEventArgs e)
        {
            base.Aceptar_Click(sender, e);
            EndEngineZK();
            ModalRecordFingerprint.Abre(true);
        }

        #endregion Resto

        private void BtnForzarServer_Click(object sender, RoutedEventArgs e)
        {
            

        }

        private void BtnForzarServerLocal_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
