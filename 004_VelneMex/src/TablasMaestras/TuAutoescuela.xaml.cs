/*
 * Holds the settings that link the application to the TuAutoescuela.Net service, keeping
 * credentials, test limits and feature switches as configuration entries under the prefix
 * tuautoescuela_ through DbCore.Privilegios. CargaDatos checks connectivity and copies the stored
 * values into the controls, and GrabaDatos writes back only values that differ, then saves the
 * per-permiso permission table. Choosing a permiso saves the previous one's edits before loading
 * the next, with a hash deciding whether anything changed. Comprobar_Click checks the credentials
 * against the service, and Emparejar_Click matches students by email.
 */
using TorleLio;
using Dal;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.Controls;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web;

namespace VelneMex.TablasMaestras
{
    public partial class TuAutoescuela : BaseDetalle
    {
        /// <summary>
        /// Permissions of the permiso currently selected in ListPermiso; null until one has been
        /// loaded.
        /// </summary>
        private DataTable dtPermisosTuAutoescuela;

        /// <summary>
        /// La pueden leer todos, menos modificar
        /// </summary>
        /// <returns></returns>
        public override bool SinControlPrivilegiosEditar()
        {
            return true;
        }

        /// <summary>
        /// Hash of dtPermisosTuAutoescuela as last loaded or saved, compared against a fresh hash
        /// to detect edits.
        /// </summary>
        private string HashPermisosTuAutoescuela = string.Empty;

        public TuAutoescuela()
        {
            InitializeComponent();

            this.Tabla = "TuAutoescuela";
            
            Loaded += new RoutedEventHandler(TuAutoescuela_Loaded);

            DbCore.IdSeleccionado = Guid.NewGuid();
        }

        private void CargaComboRepeticiones()
        {
            // Items run from 25 down to 1, each with the same text and value.
            DataTable dtCombo = ComboUtils.DtVacio(string.Empty, string.Empty);

            ComboUtils.AddTodt("25", "25", dtCombo, true);
            ComboUtils.AddTodt("20", "20", dtCombo, true);
            ComboUtils.AddTodt("15", "15", dtCombo, true);
            ComboUtils.AddTodt("10", "10", dtCombo, true);
            ComboUtils.AddTodt("5", "5", dtCombo, true);
            ComboUtils.AddTodt("4", "4", dtCombo, true);
            ComboUtils.AddTodt("3", "3", dtCombo, true);
            ComboUtils.AddTodt("2", "2", dtCombo, true);
            ComboUtils.AddTodt("1", "1", dtCombo, true);

            ComboUtils.CargaCombo(limite_repeticiones, dtCombo);
        }

        protected override async Task CargaDatos()
        {
            try
            {
                // If the service can't be reached, the user is warned and sent to the Conceptos
                // tab, but loading still carries on below.
                await TorleLio.BaseWS.WS.AliveAsync();
            }
            catch
            {
                Alertas.Aviso("No hay conexión a internet");
                FindParentBaseMasterTab().CambiarTab("Conceptos");
            }

            dsBase = new DataSet();
            IsEnabled = true;

            TextBoxEmail.Text = GetValor("email", "");
            // The stored password is never put in the box; the four asterisks only mark that one
            // exists, and both GrabaDatos and Comprobar_Click read that mark as unchanged.
            if (GetValor("password", "") != string.Empty)
                TextBoxPassword.Password = "****";

            // Combos are loaded before their values are set, so limite_repeticiones has its items
            // when SelectedValue is assigned.
            await CargaCombos();

            // Defaults apply when a key is missing or empty: 60 days, 100 tests, 5 repetitions.
            dias_caducidad.Text = GetValor("dias_caducidad", "60");
            limite_test.Value = Fun.ToInt(GetValor("limite_text", "100"));
            limite_repeticiones.SelectedValue = Fun.ToInt(GetValor("limite_repeticiones", "5"));
            acceso_videos.IsChecked = Convert.ToBoolean(GetValor("acceso_videos", "true"));
            bloqueo_resolucion_test.IsChecked = Convert.ToBoolean(GetValor("bloqueo_resolucion_test", "false"));
            explicaciones_previas.IsChecked = Convert.ToBoolean(GetValor("explicaciones_previas", "false"));
            correccion_test_alumno.IsChecked = Convert.ToBoolean(GetValor("correccion_test_alumno", "true"));
            manual.IsChecked = Convert.ToBoolean(GetValor("manual", "true"));
            manuala1.IsChecked = Convert.ToBoolean(GetValor("manuala1", "false"));
            manualam.IsChecked = Convert.ToBoolean(GetValor("manualam", "false"));
        }
        protected override async Task CargaCombos()
        {
            DataTable dt = await DbCore.getComboPermisosConTipos(true);
            ListPermiso.ItemsSource = ComboUtils.Nombres(dt).DefaultView;

            CargaComboRepeticiones();
        }

        private async void ListPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GetValor("email", string.Empty) == string.Empty)
                return;

            // The previous permiso's edits are saved before dtPermisosTuAutoescuela is replaced,
            // since after the replacement they would be lost.
            GrabaDatosPermisosTuAutoescuela();
            try
            {
                dtPermisosTuAutoescuela = await DbCore.getListBoxPermisosTuAutoescuela((Guid)ListPermiso.SelectedValue);
            }
            catch (Exception ex)
            {
                // On a load error the previous table and its view stay in place.
                Alertas.Toast(ex);
                return;
            }

            // The hash is taken on the freshly loaded table, so only later edits make
            // GrabaDatosPermisosTuAutoescuela send it.
            HashPermisosTuAutoescuela = DbBase.GetHash(dtPermisosTuAutoescuela);
            // Shows only rows with _estado 1 and a parent permiso above 0, ordered by _orden and
            // then _id_permiso.
            ListPermisoTuAutoescuela.ItemsSource = new DataView(dtPermisosTuAutoescuela, "_estado = 1 and _id_permiso_padre > 0", "_orden, _id_permiso", DataViewRowState.CurrentRows);
        }


        /// <summary>
        /// Returns true only when the table changed and was sent to be saved. The stored hash is always
        /// refreshed afterwards, even on failure, so the same edits are never sent twice.
        /// </summary>
        private Boolean GrabaDatosPermisosTuAutoescuela()
        {
            if (dtPermisosTuAutoescuela != null)
            {
                try
                {
                    if (HashPermisosTuAutoescuela == DbBase.GetHash(dtPermisosTuAutoescuela))
                        return false;

                    // A copy goes into a new DataSet so QuitarCamposDiferentePrefijo removes
                    // columns only from what is sent, not from the table bound to the list.
                    DataSet ds = new DataSet();
                    ds.Tables.Add(dtPermisosTuAutoescuela.Copy());
                    Dal.DbBase.QuitarCamposDiferentePrefijo(ds);

                    DbCore.setDataSet(ds);

                    return true;
                }
                finally
                {
                    HashPermisosTuAutoescuela = DbBase.GetHash(dtPermisosTuAutoescuela);
                }
            }
            else
                return false;
        }

        protected override Boolean GrabaDatos()
        {
            // Nothing is saved while the app is closing, after a cancel, while the screen is
            // disabled or with no dsBase; true is returned in these cases too.
            if (App.Cerrando || Cancelado || !IsEnabled || dsBase == null)
                return true;

            Boolean ModificadosDatos = false;

            if (SetValor("email", TextBoxEmail.Text))
                ModificadosDatos = true;

            // The asterisk placeholder means the password was not retyped, so the stored one is
            // kept.
            if (TextBoxPassword.Password != "****" && SetValor("password", TextBoxPassword.Password))
                ModificadosDatos = true;

            // 60, 100 and 5 are passed to Fun.ToInt as defaults, matching the defaults CargaDatos
            // uses.
            int dias_caducidadvalor = Fun.ToInt(dias_caducidad.Text, 60);
            if (SetValor("dias_caducidad", dias_caducidadvalor.ToString()))
                ModificadosDatos = true;

            int limite_testvalor = Fun.ToInt(limite_test.Value, 100);
            if (SetValor("limite_text", limite_testvalor.ToString()))
                ModificadosDatos = true;

            int limite_repeticionesvalor = Fun.ToInt(limite_repeticiones.SelectedValue, 5);
            if (SetValor("limite_repeticiones", limite_repeticionesvalor.ToString()))
                ModificadosDatos = true;

            // IsChecked is nullable, so only a checked box is written as true; null and unchecked
            // both become false.
            if (SetValor("acceso_videos", acceso_videos.IsChecked == true ? "true" : "false"))
                ModificadosDatos = true;

            if (SetValor("bloqueo_resolucion_test", bloqueo_resolucion_test.IsChecked == true ? "true" : "false"))
                ModificadosDatos = true;

            if (SetValor("explicaciones_previas", explicaciones_previas.IsChecked == true ? "true" : "false"))
                ModificadosDatos = true;

            if (SetValor("correccion_test_alumno", correccion_test_alumno.IsChecked == true ? "true" : "false"))
                ModificadosDatos = true;

            if (SetValor("manual", manual.IsChecked == true ? "true" : "false"))
                ModificadosDatos = true;

            if (SetValor("manuala1", manuala1.IsChecked == true ? "true" : "false"))
                ModificadosDatos = true;

            if (SetValor("manualam", manualam.IsChecked == true ? "true" : "false"))
                ModificadosDatos = true;

            if (ModificadosDatos)
            {
                // Changed settings restart the privilege data, and the Config save notice is
                // raised afterwards through LanzaEnOtroHilo with 1000.
                DbCore.Privilegios.Inicia();

                LanzaEnOtroHilo(1000, (s, ev) =>
                {
                    NotificarDatosGuardados(1, "Config");
                });
            }

            // The permission table is saved whether or not any setting changed.
            GrabaDatosPermisosTuAutoescuela();

            return true;
        }

        static public string GetValor(string Key, string Defecto)
        {
            // An empty stored value is treated like a missing one. Example: with email never set,
            // GetValor of email with default x returns x.
            string Valor = DbCore.Privilegios.GetConfig("tuautoescuela_" + Key);
            if (Valor != string.Empty)
                return Valor;
            else
                return Defecto;
        }
        static public bool SetValor(string Key, string Valor)
        {
            // A new Guid as default can't equal any real value, so a missing or empty key always
            // counts as changed. Example: if manual was never stored, saving true writes it even
            // though CargaDatos already showed true, and an empty email is rewritten on every
            // save.
            string vConfig = GetValor(Key, Guid.NewGuid().ToString());
            if (Valor != vConfig)
            {
                DbCore.Privilegios.SetConfig("tuautoescuela_" + Key, Valor);
                return true;
            }
            else
                return false;
        }

        protected override void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            // Accepting only moves to the Conceptos tab; this override doesn't call GrabaDatos.
            FindParentBaseMasterTab().CambiarTab("Conceptos");
        }


        private void TuAutoescuela_Loaded(object sender, RoutedEventArgs e)
        {
            CargaComboRepeticiones();
        }

        private void ListPermisoTuAutoescuela_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private async void Comprobar_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled during the check, and the finally block re-enables it on
            // every exit, the error return included.
            BtnComprobar.IsEnabled = false;
            try
            {
                string pass = TextBoxPassword.Password;
                if (pass == "****")
                    pass = DbCore.Privilegios.GetConfig("tuautoescuela_password");
                TuAutoescuelaReader oTA = new TuAutoescuelaReader(TextBoxEmail.Text, pass);
                // A failure shows up as an exception whose message is displayed, and then nothing
                // is saved.
                await oTA.Permisos();
            }
            catch (Exception ex)
            {
                await Alertas.Aviso(ex.Message, null, Alertas.Animaciones.Si, false);
                return;
            }
            finally
            {
                BtnComprobar.IsEnabled = true;
            }

            // The entered credentials are saved only after a successful check, and only then is
            // the pairing button shown.
            GrabaDatos();

            await Alertas.Aviso("Acceso a TuAutoescuela.Net correcto");
            BtnEmparejar.Visibility = Visibility.Visible;
        }

        private async void Emparejar_Click(object sender, RoutedEventArgs e)
        {
            DataTable dtTuAuto;
            try
            {
                dtTuAuto = await DbCore.GetBusquedaAlumnosTuAutoescuela();
            }
            catch (Exception ex)
            {
                await Alertas.Aviso(ex.Message, null, Alertas.Animaciones.Si, false);
                return;
            }

            // Only students with a non-empty email are offered for pairing, and the returned count
            // is shown to the user.
            int emparejados = await DbCore.EmparejarTuAutoescuela(dtTuAuto.Select("email<>''"));
            await Alertas.Aviso(emparejados + " alumnos emparejados entre la VelneMex y tuautoescuela.net por tener el mismo email", null, Alertas.Animaciones.Si, false);
        }

    }
}
