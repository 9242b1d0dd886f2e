using System;
using System.Net;
using System.Windows;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.Principal
{
    /// <summary>
    /// Copia de seguridad de la base de datos del servidor: el servicio la prepara y se descarga en Fichero.
    /// </summary>
    public partial class BackupBBDD : BaseControlModal
    {
        private readonly string BBDD;
        private readonly string Fichero;
        private readonly WebClient Cliente = new WebClient();

        public BackupBBDD(string BBDD, string Fichero)
        {
            InitializeComponent();
            this.BBDD = BBDD;
            this.Fichero = Fichero;
            Loaded += BackupBBDD_Loaded;
        }

        private async void BackupBBDD_Loaded(object sender, RoutedEventArgs e)
        {
            BaseModal.BtnAceptar.IsEnabled = false;
            try
            {
                var Respuesta = await BaseWS.WS.PreparaBackupAsync(BBDD);
                Cliente.DownloadProgressChanged += (s, a) => Progreso.Value = a.ProgressPercentage;
                Cliente.DownloadFileCompleted += async (s, a) =>
                {
                    BaseWS.WS.ReciclarBackup(BBDD, Respuesta.Fichero);
                    if (a.Error != null)
                    {
                        await Alertas.Aviso(a.Error.Message);
                        Cancelar_Click(null, null);
                        return;
                    }
                    Aceptar_Click(null, null);
                };
                Cliente.DownloadFileAsync(new Uri(Respuesta.Url), Fichero);
            }
            catch (Exception ex)
            {
                await Alertas.Aviso(ex);
                Cancelar_Click(null, null);
            }
        }
    }
}
