/*
 * Shows one student's account on an external driving-test web service inside the student record,
 * and lets the user link, edit, save and reset it. After the base data loads, CargaDatos checks
 * that the service is reachable and either fills the linked account through TuautoescuelaCarga or
 * shows the sign-up grid, where BtnAlta_Click creates the account and links it. The change
 * handlers set AlgoCambiado, and GrabaDatos pushes the edits through GrabaTuAutoescuela before the
 * base save. All remote calls go through one TorleLio.TuAutoescuelaReader, built on each
 * CargaDatos, which collects parameters with AddParam before each request.
 */
using static TorleLio.BaseWS;
using ControlesUtils = VelneMex;
using VelneMex.Controles;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Alumnos
{
	/// <summary>
	/// Interaction logic for TuAutoescuela.xaml
	/// </summary>
	public partial class TuAutoescuela : VelneMex.Controles.BaseDetalle
    {
        private TorleLio.TuAutoescuelaReader mTuAutoescuelaReader;
        /// <summary>
        /// Values returned by ViewAlumno for the linked student, read by key while the controls are
        /// filled; set to null before each fetch.
        /// </summary>
        private Dictionary<string, string> DatosTuAutoescuela = null;
        /// <summary>
        /// Permission rows for the linked student, with Activo and id_permiso columns; null until
        /// TuautoescuelaCarga loads them, and both the save and the password reset do nothing while
        /// it is null.
        /// </summary>
        private DataTable dtPermisosTuAutoescuela = null;
        /// <summary>
        /// Password sent as clave_alum when a new account is created in BtnAlta_Click.
        /// </summary>
        private readonly string ClaveDefecto = "12345678";
        /// <summary>
        /// Pending-changes flag: set by the change handlers and PreGrabaDatos, cleared at the end
        /// of TuautoescuelaCarga, and required by GrabaTuAutoescuela before it sends anything.
        /// </summary>
        private bool AlgoCambiado;
        /// <summary>
        /// Repetition limit that gets saved; it stays 5 until Limite_repeticiones_ValueChanged
        /// stores a selection.
        /// </summary>
        private int limite_repeticiones_selected = 5;
        public TuAutoescuela()
        {
            this.InitializeComponent();
            this.Tabla = "Clientes";
            IsEnabledChanged += TuAutoescuela_IsEnabledChanged;

            // The configuration is checked once here; if no service email is stored, the panel
            // opens locked and shows the no-access notice.
            if (!Configurado)
            {
                ActivaLabelNo();
            }
        }

        /// <summary>
        /// True when the TuAutoescuela master table has a non-empty "email" value; a missing key
        /// reads as empty, so the control counts as not configured.
        /// </summary>
        private bool Configurado { get { return TablasMaestras.TuAutoescuela.GetValor("email", string.Empty) != string.Empty; } }

        /// <summary>
        /// Shows the no-access panel at full opacity over the main grid, which is disabled and
        /// dimmed to 0.6 so it still shows through.
        /// </summary>
        private void ActivaLabelNo()
        {
            this.PanelSinAcceso.Visibility = Visibility.Visible;
            this.GridTuAutoescuela.IsEnabled = false;
            this.GridTuAutoescuela.Opacity = 0.6;
            this.PanelSinAcceso.Opacity = 1;
        }

        /// <summary>
        /// Sets IsEnabled back to true every time it changes, so the whole control stays enabled;
        /// read-only mode is handled by SoloLectura_Change on the inner panels.
        /// </summary>
        private void TuAutoescuela_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            IsEnabled = true;
        }

        /// <summary>
        /// Only the data and test panels follow the read-only flag; the rest of the control, such
        /// as the statistics grid, stays usable.
        /// </summary>
        protected override void SoloLectura_Change()
        {
            this.Opacity = 1;
            this.PanelDatos.IsEnabled = !this.SoloLectura;
            this.PanelPruebas.IsEnabled = !this.SoloLectura;
        }

        /// <summary>
        /// Rebuilds the repetition-limit combo from ComboUtils.DtVacio, then adds the values 25
        /// down to 1, each used as both key and text.
        /// </summary>
        private void CargaComboRepeticiones()
        {
            // Limite preguntas
            DataTable dt = ControlesUtils.ComboUtils.DtVacio(string.Empty, string.Empty);
            ControlesUtils.ComboUtils.AddTodt("25", "25", dt);
            ControlesUtils.ComboUtils.AddTodt("20", "20", dt);
            ControlesUtils.ComboUtils.AddTodt("15", "15", dt);
            ControlesUtils.ComboUtils.AddTodt("10", "10", dt);
            ControlesUtils.ComboUtils.AddTodt("5", "5", dt);
            ControlesUtils.ComboUtils.AddTodt("4", "4", dt);
            ControlesUtils.ComboUtils.AddTodt("3", "3", dt);
            ControlesUtils.ComboUtils.AddTodt("2", "2", dt);
            ControlesUtils.ComboUtils.AddTodt("1", "1", dt);
            ControlesUtils.ComboUtils.CargaCombo(this.limite_repeticiones, dt);
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            // The statistics buttons are added only on the first load so they are not duplicated,
            // while the combo is rebuilt on every load.
            if (PrimerLoaded)
            {
                // Estadistica
                BotoneraEstadistica.AddBoton("Estadística   ", null, null, false, false, false);
                BotoneraEstadistica.AddBoton("Ver test", MahApps.Metro.IconPacks.PackIconEntypoKind.Magnifier, Ver_Click, false, false, false);
            }
            CargaComboRepeticiones();
        }

        protected override async Task CargaDatos()
        {
            // Nothing is loaded unless the service is configured, so the locked panel from the
            // constructor stays as it is.
            if (Configurado)
            {
                await base.CargaDatos();

                try
                {
                    // Any exception from the reachability check is treated as no connection: the
                    // notice text is replaced and the panel is locked before any reader is built.
                    await WS.AliveAsync();
                }
                catch
                {
                    this.LabelNo1.Content = Traduce("No hay conexión a internet");
                    ActivaLabelNo();
                    return;
                }

                mTuAutoescuelaReader = new TorleLio.TuAutoescuelaReader(Controles.Base.DbCore);

                // A stored link id loads the remote account; without one, the DNI from the record
                // is copied into the sign-up form and the sign-up grid is shown instead.
                if (IsCliTuAutoescuela)
                {
                    TuautoescuelaCarga();
                }
                else if (DrBase != null)
                {
                    this.dniAlta.Text = DrBase["CliDNI"].ToString();
                    CambioVisualizar(false);
                }
            }
        }

        protected override bool GrabaDatos()
        {
            // The refresh flag and the remote update are handled before the base save, so the
            // service receives the values DrBase holds at this point.
            BaseTab.NecesitaActualizacionTuAuto = true;
            GrabaTuAutoescuela();
            return base.GrabaDatos();
        }

        protected override void PreGrabaDatos()
        {
            // Marks changes as pending so that the next GrabaTuAutoescuela sends the data even if
            // no change handler fired.
            AlgoCambiado = true;
        }

        /// <summary>
        /// Graba el test
        /// </summary>
        protected void GrabaTuAutoescuela()
        {
            if (AlgoCambiado && dtPermisosTuAutoescuela != null)
            {
                // DNI and email are sent only when the record has them, so an empty field does not
                // go out as an empty parameter.
                if (!string.IsNullOrEmpty(DrBase["CliDNI"].ToString()))
                {
                    mTuAutoescuelaReader.AddParam("dni=" + DrBase["CliDNI"].ToString());  
                }

                mTuAutoescuelaReader.AddParam("IdGalibo", DrBase["CliId"].ToString());

                if (!string.IsNullOrEmpty(DrBase["CliEMail"].ToString()))
                {
                    mTuAutoescuelaReader.AddParam("email", DrBase["CliEMail"].ToString());
                }

                // Expiry days and test limit are sent only when they parse to a positive integer;
                // zero, empty or unparsable values add no parameter.
                if (Controles.Base.Fun.ToInt(dias_caducidad.Value.ToString(), 0) > 0)
                {
                    mTuAutoescuelaReader.AddParam("dias_caducidad", dias_caducidad.Value.ToString());
                }

                if (Controles.Base.Fun.ToInt(limite_test.Value.ToString(), 0) > 0)
                {
                    mTuAutoescuelaReader.AddParam("limite_test", limite_test.Value.ToString());
                }
                if (Controles.Base.Fun.ToInt(limite_repeticiones_selected.ToString(), 0) > 0)
                {
                    mTuAutoescuelaReader.AddParam("limite_repeticiones", limite_repeticiones_selected.ToString());
                }
                
                // Each checkbox goes out as "1" or "0"; an unchecked or indeterminate box counts
                // as "0". The correction checkbox is sent under the name tipo_test_auto.
                mTuAutoescuelaReader.AddParam("acceso_videos", acceso_videos.IsChecked == true ? "1" : "0");
                mTuAutoescuelaReader.AddParam("explicaciones_previas", explicaciones_previas.IsChecked == true ? "1" : "0");
                mTuAutoescuelaReader.AddParam("bloqueo_resolucion_test", bloqueo_resolucion_test.IsChecked == true ? "1" : "0");
                mTuAutoescuelaReader.AddParam("tipo_test_auto", correccion_test_alumno.IsChecked == true ? "1" : "0");
                mTuAutoescuelaReader.AddParam("manual", manual.IsChecked == true ? "1" : "0");
                mTuAutoescuelaReader.AddParam("manuala1", manuala1.IsChecked == true ? "1" : "0");
                mTuAutoescuelaReader.AddParam("manualam", manualam.IsChecked == true ? "1" : "0");
                mTuAutoescuelaReader.AddParam("acceso_resumen", "1");

                mTuAutoescuelaReader.AddParam("nombre=" + DrBase["CliNombre"].ToString());
                mTuAutoescuelaReader.AddParam("apellidos=" + DrBase["CliApellido1"].ToString() + " " + DrBase["CliApellido2"].ToString());

                mTuAutoescuelaReader.AddParam("estado", estado.IsChecked == true ? "1" : "0");

                // Every row of the full permissions table is checked, including rows hidden by the
                // list's filter, and each active one adds the same parameter name again, so the
                // request carries a list of ids.
                foreach(DataRow row in dtPermisosTuAutoescuela.Rows)
                {
                    if ((bool)row["Activo"])
                    {
                        mTuAutoescuelaReader.AddParam("permisos%5b%5d=" + row["id_permiso"].ToString());
                    }
                }

                try
                {
                    // A false result and an exception both end in a warning dialog; the local save
                    // in GrabaDatos still goes ahead afterwards.
                    if(!mTuAutoescuelaReader.ModificarAlumno(IdTuautoescuela))
                    { 
                        Controles.Base.Alertas.Aviso("tuautoescuela.net a devuelto error", null, VelneMex.Controles.Alertas.Animaciones.Si, false, true);
                    }
                }
                catch (Exception e)
                {
                    Controles.Base.Alertas.Aviso(e.Message, null, VelneMex.Controles.Alertas.Animaciones.Si, false, true);
                }
            }
        }

        /// <summary>
        /// Linked means DrBase exists and CliTuAutoescuela holds a non-null value; IdTuautoescuela
        /// returns 0 when this is false.
        /// </summary>
        private bool IsCliTuAutoescuela => DrBase != null && !Controles.Base.Fun.IsNull(DrBase["CliTuAutoescuela"]);

        private int IdTuautoescuela
        {
            get
            {
                if (IsCliTuAutoescuela)
                {
                    return (int)DrBase["CliTuAutoescuela"];
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Fetches the linked account, shows the main grid, fills every control from the response,
        /// then requests the statistics. Being async void, callers continue before it finishes.
        /// </summary>
        private async void TuautoescuelaCarga()
        {
            if (Configurado)
            {
                if (DrBase == null)
                {
                    return;
                }

                DatosTuAutoescuela = null;
                try
                {
                    DatosTuAutoescuela = await mTuAutoescuelaReader.ViewAlumno(this.IdTuautoescuela);
                }
                catch (Exception ex)
                {
                    // When the error message has the (006) marker, the stored link is cleared from
                    // the record and the sign-up grid is shown; any other error shows a toast and
                    // leaves the grid unchanged.
                    if (ex.Message.IndexOf("(006)") > 0)
                    {
                        if (DrBase != null)
                        {
                            DrBase["CliTuAutoescuela"] = DBNull.Value;
                        }
                        CambioVisualizar(false);
                        return;
                    }
                    Controles.Base.Alertas.Toast(ex);
                    return;
                }

                CambioVisualizar(true);

                dtPermisosTuAutoescuela = await Controles.Base.DbCore.getListBoxPermisosTuAutoescuela(DatosTuAutoescuela["permisos"]);
                // The list shows only rows with estado 1 and a parent permission, ordered by orden
                // and then id_permiso; the RowChanged hook is attached after binding.
                this.ListPermisoTuAutoescuela.ItemsSource = new DataView(dtPermisosTuAutoescuela, "estado = 1 and id_permiso_padre > 0", "orden, id_permiso", DataViewRowState.CurrentRows);
                dtPermisosTuAutoescuela.RowChanged += DtPermisosTuAutoescuela_RowChanged;

                string EmailTuAuto = DatosTuAutoescuela["email"].Trim();
                // The service email replaces the record's email only when it is valid and
                // different, so an invalid remote value never overwrites local data.
                if (Base.Fun.ValidateEmail(EmailTuAuto))
                {
                    if (DrBase["CliEMail"].ToString() != EmailTuAuto)
                    {
                        DrBase["CliEMail"] = EmailTuAuto;
                    }
                }
                // Expiry comes from dias_caducidad, is replaced by dias_caducidad_sistema when
                // conectado reads "False", and is forced to 0 when the original dias_caducidad is
                // negative. Example: dias_caducidad "-3", conectado "False", system value "30"
                // gives -3, then 30, then 0.
                dias_caducidad.Value = Double.Parse(DatosTuAutoescuela["dias_caducidad"]);

                if (DatosTuAutoescuela["conectado"].ToString() == "False")
                {
                    dias_caducidad.Value = Double.Parse(DatosTuAutoescuela["dias_caducidad_sistema"]);
                }

                if (Base.Fun.ToInt(DatosTuAutoescuela["dias_caducidad"], 0) < 0)
                {
                    dias_caducidad.Value = 0;
                }

                limite_test.Value = Base.Fun.ToInt(DatosTuAutoescuela["limite_test"], 0);

                limite_repeticiones.SelectedValue = Base.Fun.ToInt(DatosTuAutoescuela["limite_repeticiones"], 0);

                acceso_videos.IsChecked = DatosTuAutoescuela["acceso_videos"] == "1";
                explicaciones_previas.IsChecked = DatosTuAutoescuela["explicaciones_previas"] == "1";
                bloqueo_resolucion_test.IsChecked = DatosTuAutoescuela["bloqueo_resolucion_test"] == "1";
                correccion_test_alumno.IsChecked = DatosTuAutoescuela["correccion_test_auto"] == "1";
                manual.IsChecked = DatosTuAutoescuela["manual"] == "1";
                manuala1.IsChecked = DatosTuAutoescuela["manuala1"] == "1";
                manualam.IsChecked = DatosTuAutoescuela["manualam"] == "1";
                estado.IsChecked = DatosTuAutoescuela["estado"] == "1";

                // Cleared after all controls are filled, so changes made by loading do not count
                // as user edits.
                AlgoCambiado = false;

                // Estadistica
                Base.LanzaEnOtroHilo(new EventHandler(async (object sender, EventArgs e) =>
                {
                    // The wait indicator is removed on both the error path and the normal path; a
                    // null table leaves the grid's previous data in place.
                    Wait(DataGridEstadistica);
                    DataTable dt = null;
                    try
                    {
                        dt = await mTuAutoescuelaReader.Estadistica(this.IdTuautoescuela);
                    }
                    catch (Exception ex)
                    {
                        EndWait(DataGridEstadistica);
                        Controles.Base.Alertas.Toast(ex);
                        return;
                    }
                    if (dt != null)
                    {
                        TorleLio.dbAccess.DtCampoSoloUnaLinea(dt, "permiso", 1);
                        DataGridEstadistica.DataContext = dt.DefaultView;
                    }

                    EndWait(DataGridEstadistica);
                }));
            }
        }

        private async void BtnReiniciar_Click(object sender, RoutedEventArgs e)
        {
            if (dtPermisosTuAutoescuela != null && DrBase != null)
            {
                // The reset password is drawn at random, eight digits like the sign-up default, so
                // students do not share it. It is shown to the user on success.
                byte[] azar = new byte[4];
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(azar);
                // The four random bytes form an unsigned value that is reduced to at most eight
                // digits and zero-padded. For example, 4294967295 gives 42967295, and 1234 gives
                // "00001234".
                string Clave = (BitConverter.ToUInt32(azar, 0) % 100000000).ToString("D8");
                // The random password is sent as clave_alum for this one CambiarPassword call.
                mTuAutoescuelaReader.AddParam("clave_alum", Clave);
                try
                {
                    if(!mTuAutoescuelaReader.CambiarPassword(IdTuautoescuela))
                    { 
                        await Controles.Base.Alertas.Aviso("tuautoescuela.net ha devuelto error", null, VelneMex.Controles.Alertas.Animaciones.Si, false, true);
                        return;
                    }
                }
                catch(Exception ex)
                {
                    await Controles.Base.Alertas.Aviso(ex.Message, null, VelneMex.Controles.Alertas.Animaciones.Si, false, true);
                    return;
                }
                // The new password is shown only after the service accepts the change.
                await Controles.Base.Alertas.Aviso("Contraseña reiniciada a " + Clave, null, VelneMex.Controles.Alertas.Animaciones.Si, true, true);
            }
        }

        private void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Passes null event args, which DataGrid1_MouseDoubleClick does not read; both paths need
        /// a selected row.
        /// </summary>
        private void Ver_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridEstadistica.SelectedItem is DataRowView)
            {
                DataGrid1_MouseDoubleClick(sender, null);
            }
            else
            {
                Controles.Base.Alertas.Toast("No hay selección", ToastTipos.Warning);
            }
        }

        private void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView drv = DataGridEstadistica.SelectedItem as DataRowView;
            if (drv != null)
            {
                // The link sent to the web window is the row's url followed by the reader's
                // Auth_aux text.
                string Url = drv["url"].ToString() + mTuAutoescuelaReader.Auth_aux;
                ModalWeb.Abre("Estadística TuAutoescuela.Net", Url);
            }
            else
            {
                Controles.Base.Alertas.Toast("No hay selección", ToastTipos.Warning);
            }
        }

        /// <summary>
        /// Checks for missing fields first, then the email format, then the DNI, where ValidaDni
        /// returns a non-empty string when the DNI is wrong. It then creates the account using the
        /// master-table defaults, links the new id to the record, saves and reloads.
        /// </summary>
        private async void BtnAlta_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(emailAlta.Text) || string.IsNullOrEmpty(dniAlta.Text))
            {
                string ErrorDatos;
                if (emailAlta.Text == string.Empty && dniAlta.Text == string.Empty)
                {
                    ErrorDatos = "Para dar de alta el alumno en TuAutoescuela.net es necesario su EMAIL y DNI. Por favor, rellene estos campos en la ficha del alumno.";
                }
                else if (string.IsNullOrEmpty(emailAlta.Text))
                {
                    ErrorDatos = "Para dar de alta el alumno en TuAutoescuela.net es necesario su EMAIL. Por favor, rellene este campo en la ficha del alumno.";
                }
                else
                {
                    ErrorDatos = "Para dar de alta el alumno en TuAutoescuela.net es necesario su DNI. Por favor, rellene este campo en la ficha del alumno.";
                }

                await Controles.Base.Alertas.Aviso(ErrorDatos, null, VelneMex.Controles.Alertas.Animaciones.Si, false, true);
                return;
            }

            if (!Controles.Base.Fun.ValidateEmail(emailAlta.Text))
            {
                await Controles.Base.Alertas.Aviso("El formato del EMAIL no es válido. Por favor, ingrese un EMAIL válido en la ficha del alumno.", null, VelneMex.Controles.Alertas.Animaciones.Si, false, true);
                return;
            }

            if (!string.IsNullOrEmpty(Controles.Base.Fun.ValidaDni(dniAlta.Text)))
            {
                await Controles.Base.Alertas.Aviso("El formato del DNI no es válido. Por favor, ingrese un DNI válido en la ficha del alumno.", null, VelneMex.Controles.Alertas.Animaciones.Si, false, true);
                return;
            }

            MetroDialogSettings settings = new MetroDialogSettings();
            settings.AnimateShow = false;
            settings.AnimateHide = false;

            string Error = string.Empty;

            // The progress dialog cannot be cancelled, and the finally block closes it on every
            // path, including the early returns inside the catch.
            ProgressDialogController controller = await DialogManager.ShowProgressAsync((MetroWindow)MainWindow.Current, "Realizando el alta en TuAutoescuela.net", "por favor espere...", settings: settings);
            controller.SetIndeterminate();
            controller.SetCancelable(false);
            try
            {
                // Initial permissions come from the record's CliPerId, and PTuTuACode supplies
                // each service code.
                DataTable dtPermisosTuAutoescuelaAlta = await Controles.Base.DbCore.getListBoxPermisosTuAutoescuela((Guid)DrBase["CliPerId"]);

                mTuAutoescuelaReader.AddParam("email=" + emailAlta.Text);
                mTuAutoescuelaReader.AddParam("dni=" + dniAlta.Text);
                mTuAutoescuelaReader.AddParam("clave_alum=" + ClaveDefecto);
                // Each default comes from the master table, with the shown fallback when the key
                // is missing.
                mTuAutoescuelaReader.AddParam("dias_caducidad=" + TablasMaestras.TuAutoescuela.GetValor("dias_caducidad", "60"));
                mTuAutoescuelaReader.AddParam("limite_test=" + TablasMaestras.TuAutoescuela.GetValor("limite_text", "60"));
                mTuAutoescuelaReader.AddParam("limite_repeticiones=" + TablasMaestras.TuAutoescuela.GetValor("limite_repeticiones", "5"));

                foreach(DataRow row in dtPermisosTuAutoescuelaAlta.Rows)
                {
                    if ((bool)row["PTuActivo"])
                    {
                        mTuAutoescuelaReader.AddParam("permisos%5b%5d=" + row["PTuTuACode"].ToString());
                    }
                }

                // Convert.ToBoolean accepts only "true" or "false" text, ignoring case; any other
                // stored value throws and is handled by the outer catch.
                mTuAutoescuelaReader.AddParam("acceso_videos=" + (Convert.ToBoolean(TablasMaestras.TuAutoescuela.GetValor("acceso_videos", "true")) ? "1" : "0"));
                mTuAutoescuelaReader.AddParam("explicaciones_previas=" + (Convert.ToBoolean(TablasMaestras.TuAutoescuela.GetValor("explicaciones_previas", "true")) ? "1" : "0"));
                mTuAutoescuelaReader.AddParam("acceso_resumen=1");
                mTuAutoescuelaReader.AddParam("bloqueo_resolucion_test=" + (Convert.ToBoolean(TablasMaestras.TuAutoescuela.GetValor("bloqueo_resolucion_test", "true")) ? "1" : "0"));
                mTuAutoescuelaReader.AddParam("correccion_test_auto=" + (Convert.ToBoolean(TablasMaestras.TuAutoescuela.GetValor("correccion_test_auto", "true")) ? "1" : "0"));
                mTuAutoescuelaReader.AddParam("manual=" + (Convert.ToBoolean(TablasMaestras.TuAutoescuela.GetValor("manual", "true")) ? "1" : "0"));
                mTuAutoescuelaReader.AddParam("manuala1=" + (Convert.ToBoolean(TablasMaestras.TuAutoescuela.GetValor("manuala1", "true")) ? "1" : "0"));
                mTuAutoescuelaReader.AddParam("manualam=" + (Convert.ToBoolean(TablasMaestras.TuAutoescuela.GetValor("manualam", "true")) ? "1" : "0"));

                mTuAutoescuelaReader.AddParam("estado=1");

                mTuAutoescuelaReader.AddParam("nombre=" + DrBase["CliNombre"].ToString());
                mTuAutoescuelaReader.AddParam("apellidos=" + DrBase["CliApellido1"].ToString() + " " + DrBase["CliApellido2"].ToString());
                mTuAutoescuelaReader.AddParam("IdGalibo=" + DrBase["CliId"].ToString());

                int _id_alumno;
                try
                {
                    _id_alumno = await mTuAutoescuelaReader.CrearAlumno();
                }
                catch (Exception ex)
                {
                    // When creation fails with the (003) marker, the service's student list is
                    // searched for this DNI, with single quotes doubled for the Select filter, so
                    // O'X becomes O''X. The first match is linked and loaded. If there is no match
                    // or the lookup fails, the original message is shown.
                    if (ex.Message.IndexOf("(003)") >= 0) // Existe DNI o Email 
                    {
                        try
                        {
                            DataTable DatosClientes = await Base.DbCore.GetBusquedaAlumnosTuAutoescuela();
                            DataRow[] drs = DatosClientes.Select("CliDNI='" + DrBase["CliDNI"].ToString().Replace("'", "''") + "'");
                            if (drs.Length > 0)
                            {
                                DrBase["CliTuAutoescuela"] = Convert.ToInt32(drs[0]["id_alumno"]);
                                TuautoescuelaCarga();
                                return;
                            }
                        }
                        catch { }
                    }

                    await Controles.Base.Alertas.Aviso(ex.Message, null, VelneMex.Controles.Alertas.Animaciones.Si, false, true);
                    return;
                }


                // Only a positive id is linked; the base data is then saved and reloaded before
                // the tab is filled from the service. A zero or negative id just closes the
                // dialog.
                if (_id_alumno > 0)
                {
                    
                    DrBase["CliTuAutoescuela"] = _id_alumno;

                    // Grabo datos galibo
                    base.GrabaDatos();
                    await base.CargaDatos();

                    // Vuelvo a cargar el Tab
                    TuautoescuelaCarga();
                }
            }
            catch (Exception ex)
            {
                // Only exceptions whose message has the (002) marker are shown, after the dialog
                // closes; other exceptions close the dialog without a message.
                if (ex.Message.IndexOf("(002)") >= 0)
                {
                    Error = ex.Message;
                }
            }
            finally
            {
                await controller.CloseAsync();
            }
            if (Error != string.Empty)
            {
                await Controles.Base.Alertas.Aviso(Error, null, VelneMex.Controles.Alertas.Animaciones.Si, true, true);
            }
        }

        /// <summary>
        /// The sign-up grid and the main grid are always shown one at a time, never together.
        /// </summary>
        private void CambioVisualizar(bool TieneId)
        {
            GridTuAutoescuelaAlta.Visibility = Controles.Base.Fun.BoolToVisibility(!TieneId);
            GridTuAutoescuela.Visibility = Controles.Base.Fun.BoolToVisibility(TieneId);
        }

        private void Campo_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Edits count only while the main grid is visible, so typing in the sign-up form never
            // marks the account as changed.
            if (GridTuAutoescuela.IsVisible)
            {
                AlgoCambiado = true;
            }
        }

        private void Campo_Click(object sender, RoutedEventArgs e)
        {
            if (GridTuAutoescuela.IsVisible)
            {
                AlgoCambiado = true;
            }
        }

        private void DtPermisosTuAutoescuela_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            if (GridTuAutoescuela.IsVisible)
            {
                AlgoCambiado = true;
            }
        }

        private void Dias_caducidad_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (GridTuAutoescuela.IsVisible)
            {
                AlgoCambiado = true;
            }
        }

        private void Limite_test_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (GridTuAutoescuela.IsVisible)
            {
                AlgoCambiado = true;
            }
        }

        private void Limite_repeticiones_ValueChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection is stored only when a real row with a non-null value is selected; a
            // value that does not parse becomes 0, which GrabaTuAutoescuela does not send.
            if (GridTuAutoescuela.IsVisible && limite_repeticiones.SelectedItem is DataRowView && limite_repeticiones.SelectedValue != null)
            {
                limite_repeticiones_selected = Controles.Base.Fun.ToInt(limite_repeticiones.SelectedValue, 0);
                AlgoCambiado = true;
            }
        }
    }
}
