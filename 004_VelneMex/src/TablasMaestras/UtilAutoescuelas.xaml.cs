/*
 * Shows a status panel for the current driving-school database and offers maintenance actions.
 * PintaEstado rebuilds a two-column table each time it runs. The table covers the database name,
 * sync state, app version and date, machine, OS and architecture. A one-second timer repeats that
 * refresh for as long as the control is loaded. The slower check for unsynchronized tables runs
 * only when DbCore.EsSqlLocal and DbCore.CheckTablas are both true. It writes its result into
 * TablasNoSync, which later refreshes pick up, and shows the failing ids in DataGrid2 with a
 * repair button. The destructive actions are deleting test data, forcing a full download and
 * changing the vouchers setting. The first and last of these are guarded by Confirmacion's key
 * check. Before deleting or downloading, the timer is stopped and the app is restarted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Reflection;
using System.IO;
using System.Globalization;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using TorleLio;
using VelneMex.Controles;
using System.Net.Mail;
using System.Timers;
using System.Threading;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Interaction logic for UtilAutoescuelas.xaml
    /// </summary>
    public partial class UtilAutoescuelas : BaseDetalle
    {
        /// <summary>
        /// Text for the "Tablas no sincronizadas" row. Empty means the comparison has not finished,
        /// and PintaEstado then shows a waiting message.
        /// </summary>
        string TablasNoSync = string.Empty;

        public UtilAutoescuelas()
        {
            InitializeComponent();
            Tabla = string.Empty;
            PanelCampos = MainPanel;
            // Uses the new-record id so the base detail control treats this panel as always in
            // edit mode.
            DbCore.IdSeleccionado = DbCore.ConstanteNuevoId;//este control siempre esta en modo edición

            #region formato de la cuadricula
            conBtnAceptar = false;
            conBtnCancelar = false;
            conBtnImprimir = false;
            #endregion
            // The timer is only released in the Unloaded handler. Without this subscription it
            // would keep firing after the control is closed.
            Unloaded += UtilAutoescuelas_Unloaded;


            // The download button only makes sense with a local SQL copy, so it is hidden in the
            // other modes.
            if (DbCore.EsSqlLocal)//Boton de descargar el contenido del servidor
            {
                BtnDescarga.Visibility = Visibility.Visible;
            }

        }

        protected override async Task OnLoaded()
        {
            // The status is drawn at once, then the sync comparison starts. The comparison's task
            // is not awaited, so loading continues, and each timer tick redraws with the current
            // TablasNoSync.
            PintaEstado();
            PintaNombreTablasErrorSincronizado();
            IniciaTimerUpdate();
            await base.OnLoaded();
        }

        #region Refresca el control mientras está visible

        private System.Timers.Timer TimerUpdate;

        private void IniciaTimerUpdate()
        {
            //Lanzar listener de cambios en tablas
            TimerUpdate = new System.Timers.Timer();
            // Interval is in milliseconds, so the status panel refreshes once a second.
            TimerUpdate.Interval = 1000; //Segundos de intervalo
            TimerUpdate.Elapsed += TimerUpdate_Elapsed;
            // AutoReset makes Elapsed repeat until Stop is called.
            TimerUpdate.AutoReset = true;
            TimerUpdate.Start();

        }

        private void TimerUpdate_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread. The redraw is therefore
            // handed to LanzaEnUI instead of touching DataGrid1 directly.
            LanzaEnUI((a, b) =>
            {
                PintaEstado();
            });
        }

        private void UtilAutoescuelas_Unloaded(object sender, RoutedEventArgs e)
        {
            //Liberar timers y eventos
            if (TimerUpdate != null)
            {
                TimerUpdate.Stop();
                TimerUpdate.Dispose();
            }
            // Setting the field to null lets the button handlers test it before stopping the timer
            // again.
            TimerUpdate = null;
        }

        #endregion

        /// <summary>
        /// Empty: this panel adds no buttons to the bar.
        /// </summary>
        protected override void CargarBotones()
        {
        }

        //Avisar y solicitar autorización para realizar una operación
        static bool Confirmacion(string Titulo, string Descripcion)
        {
            // Shows a random key between 0 and 9998 and asks for a counter-key, which is only
            // accepted if it matches a value derived from the key with integer arithmetic. An
            // empty or cancelled reply returns false right away.
            Random RandomContraClave = new Random();
            Thread.Sleep(100);
            int ClaveAut = RandomContraClave.Next(9999);
            string ContraClave = ModalTexto.Abre("", Titulo, "Contra clave:", false, Descripcion + "\n" + $@"Debido a la peligrosidad de este proceso es necesario llamar a AutoGest {new Principal.Acerca().TelefonoComercial}" + "\n" + $@"Clave autorización:{ClaveAut}");
            if (string.IsNullOrEmpty(ContraClave)) return false;
            // Integer division truncates, so for a key of 10 the expected reply is (10 - 4) * 3 /
            // 2 = 9. A key below 4 gives a negative number.
            int Cruzada = (ClaveAut - 4) * 3 / 2;

            if (ContraClave == Cruzada.ToString())
            {
                return true;
            }
            else
            {
                Thread.Sleep(500);
                Alertas.Aviso(("Contra clave incorrecta"));
                return false;
            }
        }

        #region Botones

        private async void BorrarDatos_click(object sender, RoutedEventArgs e)
        {
            // Runs only after the counter-key check passes.
            if (Confirmacion("Borrar datos de prueba", @"Se borraran todos los datos de prueba, se mantienen las tablas maestras (Configuración, usuarios, profesores, tarifas, etc)"))
            {
                try
                {
                    // A full-screen title is pushed on top while the deletion runs. If the
                    // deletion throws, the catch pops that title before rethrowing.
                    MainWindow.Current.AddNavegacion(new Inicio.TituloPantallaCompleta("Borrar datos de prueba..."));
                    // Stops the refresh so PintaEstado does not run against data being deleted
                    // before the restart.
                    if (TimerUpdate != null) { TimerUpdate.Stop(); TimerUpdate.Dispose(); }
                    TimerUpdate = null;
                    await DbCore.BorrarDatosPrueba();
                    App.Reiniciar();
                }
                catch
                {
                    MainWindow.Current.BackNavegacion(false);
                    throw;
                }
            }
        }

        private void SecMaquina_click(object sender, RoutedEventArgs e)
        {
            // Needs the "ModSecMaquina" privilege.
            if (!GetPrivilegio("ModSecMaquina")) { Alertas.Aviso("No tienes privilegio"); return; }
            // Resets the default section stored for this machine's database to Guid.Empty, then
            // clears DbCore.
            Inicio.Login.SeccionDefecto(DbCore.BBDD, Guid.Empty);
            DbCore.Clear();
            // Pops navigation entries until none are left. It also stops if a BackNavegacion call
            // leaves the count unchanged, so the loop cannot spin forever on an entry that refuses
            // to close.
            for (; ; )
            {
                if (MainWindow.Current.NavegacionCount == 0) break;
                int nAntes = MainWindow.Current.NavegacionCount;
                MainWindow.Current.BackNavegacion(false);
                if (MainWindow.Current.NavegacionCount == nAntes) break;
            }
        }

        private async void Descarga_Click(object sender, RoutedEventArgs e)
        {
            string Mensaje = "ATENCIÓN: Este proceso realizará los siguiente pasos:" + Environment.NewLine +
                "     - Envía los datos locales al servidor" + Environment.NewLine +
                "     - Borrará la base de datos local en esta máquina" + Environment.NewLine +
                "     - Descargará la base de datos completa desde el servidor" + Environment.NewLine +
                "¿Desea continuar? (Si no estás seguro no realices este proceso, consulta con soporte técnico)";

            // The user must confirm the message explicitly. Any other answer leaves everything
            // untouched.
            if (await Alertas.Pregunta(Mensaje, Alertas.TiposPregunta.AceptarCancelar, null, Alertas.Animaciones.Si, false) == MessageDialogResult.Affirmative)
            {
                // Stops the refresh timer before the forced download is flagged and the app
                // restarts.
                if (TimerUpdate != null) { TimerUpdate.Stop(); TimerUpdate.Dispose(); }
                TimerUpdate = null;
                DbCore.ForzarDescargaBBDD();
                App.Reiniciar();
            }

        }

        private void ReparaSincronizado_click(object sender, RoutedEventArgs e)
        {
            //Wait cursor y deshabilitar controles
            Mouse.OverrideCursor = Cursors.Wait;
            // Wait and the wait cursor block input while ReparaSincronizadoTablas(true) runs
            // synchronously on the UI thread.
            Wait(MainPanel);
            try
            {
                DbCore.ReparaSincronizadoTablas(true);
                // On success, hides the error grid and the repair button and marks all tables as
                // synchronized. The next redraw then stops showing the waiting text.
                DataGrid2.DataContext = null;
                DataGrid2.Visibility = Visibility.Hidden;
                BtnReparaSincronizado.Visibility = Visibility.Hidden;
                TablasNoSync = "Todas Sincronizadas";
                PintaEstado();
            }
            catch 
            {
                //Restore cursor y volver a habilitar cotroles
                Mouse.OverrideCursor = null;
                EndWait(MainPanel);
            }

            //Restore cursor y volver a habilitar cotroles
            Mouse.OverrideCursor = null;
            EndWait(MainPanel);
        }

        #endregion
        //Pintar estado de la aplicación
        private void PintaEstado()
        {
            //Fecha ejecución de app
            DateTime appDateTime = System.IO.File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location);

            //Versión sql y tablas no sincronizadas
            DataTable dataGrid1 = ComboUtils.DtVacio(string.Empty, string.Empty);
            // Each row is a label and value pair. The labels go through Traduce, and the values
            // are shown as they are.
            dataGrid1.Rows.Add(Traduce("Nombre autoescuela"), DbCore.BBDDNombre);
            dataGrid1.Rows.Add(Traduce("BBDD autoescuela"), DbCore.BBDD);
            // The sync row appears only when local SQL is in use with table checking on, matching
            // the condition in PintaNombreTablasErrorSincronizado.
            if (DbCore.EsSqlLocal && DbCore.CheckTablas)
            {
                if (TablasNoSync == string.Empty)
                {
                    dataGrid1.Rows.Add(Traduce("Tablas no sincronizadas"), "Comparando tablas locales con el servidor, por favor espere...");
                }
                else
                {
                    dataGrid1.Rows.Add(Traduce("Tablas no sincronizadas"), TablasNoSync);
                }
            }
            dataGrid1.Rows.Add(Traduce("Versión " + MainWindow.NombreApp), "V" + DbCore.AppVersion.ToString(3));
            dataGrid1.Rows.Add(Traduce("Fecha " + MainWindow.NombreApp), appDateTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            dataGrid1.Rows.Add(Traduce("Máquina"), DbCore.Maquina);
            dataGrid1.Rows.Add(Traduce("OSVersion"), System.Environment.OSVersion.ToString());
            // Reports the operating system's bitness, not the bitness of the app's own process.
            dataGrid1.Rows.Add(Traduce("Arquitectura"), System.Environment.Is64BitOperatingSystem ? "x64" : "x86");

            // The whole source is replaced each time, so any selection in DataGrid1 is lost on
            // every tick.
            DataGrid1.ItemsSource = dataGrid1.DefaultView;
        }
        //Buscar Tablas sincronizadas con error
        private async Task PintaNombreTablasErrorSincronizado()
        {
            if (DbCore.EsSqlLocal && DbCore.CheckTablas)
            {
                #region Confirmar conexión con el servidor
                try
                {
                    // Probes the web service before synchronizing. A failure is caught here and
                    // only recorded as a message in TablasNoSync.
                    BaseWS.WS.Alive();
                }
                catch 
                {
                    TablasNoSync = "No hay conexión con el servidor, ahora mismo es necesaria";
                }
                #endregion

                // Syncs first, so the list of failing tables reflects the server state after this
                // push.
                await DbCore.ConServer.Sincronizar(true);
                List<string> ListTablasNoSync = await DbCore.GetNombreTablasErrorSincronizado();

                // An empty joined list means no table failed. Otherwise the names are joined with
                // ", ", for example "Alumnos, Clases".
                TablasNoSync = (Fun.Concatena(ListTablasNoSync, "", ", ") == string.Empty) ? "Todas Sincronizadas" : Fun.Concatena(ListTablasNoSync, "", ", ");

                DataTable dt = await DbCore.GetIdsTablasErrorSincronizado(ListTablasNoSync);
                if (dt.Rows.Count > 0)
                {
                    // Only when failing ids exist are the id grid and the repair button shown.
                    DataGrid2.ItemsSource = dt.DefaultView;
                    DataGrid2.Visibility = Visibility.Visible;
                    BtnReparaSincronizado.Visibility = Visibility.Visible;

                    // Registrar Errores tablas sincronizadas
                    LanzaEnOtroHilo(2000, (o, a) =>
                    {
                        TorleLio.Fun.RegistraError("UtilAutoescuelas.TablasErrorSincronizado", TorleLio.Fun.RemoveInvalidXmlChars(Fun.Concatena(ListTablasNoSync, "", ", ")), TorleLio.Fun.RemoveInvalidXmlChars(string.Join(Environment.NewLine, dt.Rows.OfType<DataRow>().Select(x => string.Join(" ; ", x.ItemArray)))), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                    });
                }
                else
                {
                    DataGrid2.DataContext = null;
                    DataGrid2.Visibility = Visibility.Hidden;
                    BtnReparaSincronizado.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Always returns true and loads no record, since this panel has no table behind it.
        /// </summary>
        protected override async Task<bool> NuevosDatos()
        {
            return true;
        }

        protected override async Task CargaDatos()
        {
        }

        private void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //evita que salte el selector en la tabla de contactos
            LanzaEnOtroHilo((o, a) =>
            {
                DataGrid1.SelectedItem = null;
            });
        }

        #region Activar / Desactivar vales
        private void Vales_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same counter-key check as deleting test data, here with no description
            // text.
            if (Confirmacion("Vales de clases", ""))
            {
                SetVales(this);
            }
        }

        /// <summary>
        /// Static, so other screens can call it with their own Base to show the same vouchers
        /// question.
        /// </summary>
        static public async void SetVales(Base mBase)
        {
            bool Vales =
              await Alertas.Pregunta("¿Usas vales de clases?\nEn ese caso las clases se cargaran en la ficha del alumno | Vales,\nen caso de que no uses vales se cargaran automáticamente al confirmar una clase en el diario", Alertas.TiposPregunta.SiNo) == MessageDialogResult.Affirmative;

            // Answering yes (vouchers in use) stores an empty DiarioCargoAuto. Answering no stores
            // "S". The second key records that the question has been answered.
            DbCore.Privilegios.SetConfig("DiarioCargoAuto", Vales ? string.Empty : "S");
            DbCore.Privilegios.SetConfig("DiarioCargoAutoConfigurado", "S");

            // Tells the base that the "Config" table changed, and then reloads the privileges so
            // the new setting takes effect.
            mBase.NotificarDatosGuardados(1, new List<string> { "Config" }, true);

            await DbCore.Privilegios.Inicia();
        }

        #endregion

    }
}
