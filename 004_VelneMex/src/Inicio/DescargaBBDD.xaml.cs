/*
 * Downloads a database backup from the server and restores it locally, inside a modal whose
 * buttons stay hidden while it works. When the control loads, IniciaDescarga checks that the
 * server answers and, if asked to, sends local changes first. It then asks the server to prepare
 * the backup, deletes the local database and the .bak files, and starts downloading the main file.
 * Client_DownloadFileCompleted chains a second download of the auxiliary file, then Restaura
 * rebuilds the database and accepts the modal. One WebClient serves both downloads,
 * EnSegundaDescarga tells them apart, and every failure goes through EnError, which exposes
 * Aceptar so a retry reruns the whole sequence.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Alertas;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;

using WS = TorleLio.BaseWS;

namespace VelneMex.Inicio
{
    public partial class DescargaBBDD : Controles.BaseControlModal
    {
        /// <summary>
        /// Database name asked of the server; it is passed to PreparaBackupAsync, ReciclarBackup
        /// and RestauraBBDDLocal.
        /// </summary>
        private readonly string BBDDaDescargar;
        /// <summary>
        /// When true, and a local database exists, local data is sent to the server before the
        /// database is deleted.
        /// </summary>
        private readonly bool ConEvio;
        /// <summary>
        /// Created once and reused for both downloads, so the handlers are attached only once, in
        /// the constructor.
        /// </summary>
        private readonly WebClient client;
        /// <summary>
        /// Server reply shared by the steps: Url and Fichero feed the first download, UrlAux and
        /// FicheroAux the second, and Fecha the restore.
        /// </summary>
        private TorleLio.WS.PreparaBBDDRespuesta mPreparaBBDDRespuesta;
        /// <summary>
        /// False while the main file downloads and true during the auxiliary one; the completion
        /// handler and the overall progress mapping both read it.
        /// </summary>
        private bool EnSegundaDescarga;

        public DescargaBBDD(string BBDDaDescargar, bool ConEvio = false)
        {
            this.BBDDaDescargar = BBDDaDescargar;
            this.ConEvio = ConEvio;
            InitializeComponent();
            client = new WebClient();
            client.DownloadProgressChanged += Client_DownloadProgressChanged;
            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            this.Loaded += DescargaBBDD_Loaded;
        }

        private void DescargaBBDD_Loaded(object sender, RoutedEventArgs e)
        {
            // Hidden so the user cannot close or restart the modal mid-process; EnError shows
            // Aceptar again.
            BaseModal.BtnAceptar.Visibility = Visibility.Hidden;
            BaseModal.BtnCancelar.Visibility = Visibility.Hidden;
            IniciaDescarga();
        }

        /// <summary>
        /// Shows only the panel for step nPro (1 sending, 2 preparing, 3 downloading, 4
        /// installing); any other value, such as 0, hides all four.
        /// </summary>
        private void EstadoProgresos(int nPro)
        {
            PanelSubiendo.Visibility = nPro == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelPreparando.Visibility = nPro == 2 ? Visibility.Visible : Visibility.Collapsed;
            PanelDescarga.Visibility = nPro == 3 ? Visibility.Visible : Visibility.Collapsed;
            PanelInstalacion.Visibility = nPro == 4 ? Visibility.Visible : Visibility.Collapsed;
        }


        async void IniciaDescarga()
        {
            EstadoProgresos(0);
            // Reset so that a retry starts again with the main file.
            EnSegundaDescarga = false;
            Progress1.Value = 0;
            Progress2.Value = 0;
            try
            {
                // If the alive check fails, the process stops before anything local is touched.
                await WS.WS.AliveAsync();
            }
            catch
            {
                EnError("No hay conexión con el servidor, ahora mismo es necesaria");
                return;
            }

            try
            {
                // Sending only happens when it was requested, a database name is set, and
                // HayBBDDLocal confirms that database exists.
                bool EvioAux = ConEvio && !string.IsNullOrEmpty(Base.DbCore.BBDD);
                if (EvioAux)
                {
                    EvioAux = await Base.DbCore.HayBBDDLocal();
                }

                if (EvioAux)
                {
                    EstadoProgresos(1);
                    // If Sincronizar returns false with an empty ErrorSincronizado, the process
                    // continues without asking the user.
                    if (await Base.DbCore.ConServer.Sincronizar(true, true, false) == false)
                    {
                        if (Base.DbCore.ConServer.ErrorSincronizado != string.Empty)
                        {
                            string Mensaje = "No ha sido posible enviar al servidor: " + Environment.NewLine + Base.DbCore.ConServer.ErrorSincronizado;
                            await Base.Alertas.Aviso(Mensaje, null, Animaciones.Si, false, true);
                            // Only an explicit affirmative answer continues, after which the later
                            // steps delete the local data without it having been sent.
                            var result = await Base.Alertas.Pregunta("No ha sido posible enviar al servidor: " + Environment.NewLine + "Si continua se perderan los datos en local de manera permanente" + Environment.NewLine + "¿Desea continuar bajo su responsabilidad?", TiposPregunta.AceptarCancelar, null, Animaciones.Si, false, true);
                            if (result != MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                            {
                                // An empty message makes EnError skip the alert and only re-enable
                                // Aceptar.
                                EnError("");
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EnError(ex.Message);
                return;
            }


            try
            {
                EstadoProgresos(2);

                // The server is asked to prepare the backup before any local deletion, so if this
                // call throws, the local database is left as it was.
                mPreparaBBDDRespuesta = await WS.WS.PreparaBackupAsync(BBDDaDescargar);

                // Errors are swallowed inside, so the download starts even if the deletion failed.
                await BorradodeBBDDs();

                BorradodeBaks();

                EstadoProgresos(3);
                // Only the first of the two downloads starts here; the completion handler starts
                // the second.
                DescargaFichero(mPreparaBBDDRespuesta.Url, Path.Combine(dbAccess.DirAppData, mPreparaBBDDRespuesta.Fichero));

            }
            catch (Exception ex)
            {
                EnError(ex.Message);
            }
        }

        private async System.Threading.Tasks.Task BorradodeBBDDs()
        {
            try
            {
                Base.DbCore.CloseDB();
                // The local database is deleted under the downloaded file's name without its
                // extension; for example, Fichero "Empresa.bak" deletes "Empresa".
                await Base.DbCore.BorraBBDDLocal(Path.GetFileNameWithoutExtension(mPreparaBBDDRespuesta.Fichero));
            }
            catch { }
        }

        private void BorradodeBaks()
        {
            // Removes every .bak file in DirAppData, not only this download's, and skips each
            // failed delete so that one locked file does not stop the rest.
            foreach (var Fichero in Directory.GetFiles(dbAccess.DirAppData, "*.bak"))
            {
                try
                {
                    File.Delete(Fichero);
                }
                catch { }
            }
        }

        private void DescargaFichero(string Url, string Fichero)
        {
            client.DownloadFileAsync(new Uri(Url), Fichero);
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The percentage is truncated to a whole number; for example, 512 of 2048 bytes gives
            // 25.
            double bytesIn = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            double percentage = bytesIn / totalBytes * 100;
            Progress1.Value = int.Parse(System.Math.Truncate(percentage).ToString());
        }


        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                EnError(e.Error.Message);
                return;
            }


            // The handler runs once per file, so it runs twice per attempt and the flag decides
            // which file just finished.
            if (EnSegundaDescarga == false)
            {
                // Starts the auxiliary file on the same client; from now on, progress fills the
                // upper half of Progress2.
                DescargaFichero(mPreparaBBDDRespuesta.UrlAux, Path.Combine(dbAccess.DirAppData, mPreparaBBDDRespuesta.FicheroAux));
                EnSegundaDescarga = true;
                return;
            }
            Progress2.Value = Progress2.Maximum;


            // Called only after both files are on disk.
            WS.WS.ReciclarBackup(BBDDaDescargar, mPreparaBBDDRespuesta.Fichero);
            Restaura();
        }

        private async void Restaura()
        {
            EstadoProgresos(4);
            try
            {
                Base.DbCore.CloseDB();
                // The server's Fecha is moved five minutes back; for example, 10:30 is passed as
                // 10:25.
                await Base.DbCore.RestauraBBDDLocal(BBDDaDescargar, mPreparaBBDDRespuesta.Fichero, mPreparaBBDDRespuesta.FicheroAux, mPreparaBBDDRespuesta.Fecha.AddMinutes(-5));
                BorradodeBaks();
            }
            catch (Exception ex)
            {
                EnError(ex.Message);
                return;
            }
            // Calls the base accept handler rather than the override, which would start the
            // download again.
            base.Aceptar_Click(null, null);
        }

        private void EnError(string Mensaje)
        {
            EstadoProgresos(0);
            if (Mensaje != string.Empty)
            {
                Base.Alertas.Aviso(Mensaje, null, Animaciones.Si, false, true);
            }
            // Showing and enabling Aceptar lets the user retry, because Aceptar_Click runs
            // IniciaDescarga again.
            BaseModal.BtnAceptar.Visibility = Visibility.Visible;
            BaseModal.BtnAceptar.IsEnabled = true;
        }

        /// <summary>
        /// Progress2 shows both downloads: the first fills 0 to 50 and the second 50 to 100, so
        /// Progress1 at 40 shows 20 during the first file and 70 during the second.
        /// </summary>
        private void Progress1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Progress2.Value = Progress1.Value * 0.5d;
            if (EnSegundaDescarga) Progress2.Value += 50;
        }
        #region "Es obligatorio para aplicar ahora"
        /// <summary>
        /// Acts as the retry button that EnError exposes.
        /// </summary>
        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            BaseModal.BtnAceptar.Visibility = Visibility.Hidden;
            IniciaDescarga();
        }
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Cancelling removes downloaded .bak files before the modal closes.
                BorradodeBaks();
            }
            catch
            {
            }
            base.Cancelar_Click(sender, e);
        }


        #endregion "Es obligatorio para aplicar ahora"


    }
}
