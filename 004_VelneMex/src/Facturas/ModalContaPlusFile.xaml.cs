/*
 * Collects a billing series, a ContaPlus version, a date range, a number range, a cash-entries
 * option and an export folder, then passes them to DbCore.GenerarContaPlusFile, which writes the
 * export files and reports progress to a progress bar. Abre hosts the form in a BaseModal labelled
 * for income or expenses according to TabFacturas.EsIngresos. On load the combos fill
 * asynchronously and the last used folder and version come back from ConfigLocal; Aceptar_Click
 * stores them again once its checks pass. While generation runs the accept button is disabled, and
 * Cancelar_Click will not close the modal in that state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;

namespace VelneMex.Facturas
{
    /// <summary>
    /// Interaction logic for ModalContaPlusFile.xaml
    /// </summary>
    public partial class ModalContaPlusFile
    {
        public ModalContaPlusFile()
        {
            InitializeComponent();
            Loaded += ModalContaPlusFile_Loaded;
            // The progress panel stays hidden until Aceptar_Click starts a generation.
            PanelProgreso.Visibility = Visibility.Collapsed;
        }
        public static bool Abre()
        {
            var mfac = new ModalContaPlusFile();
            var m = new BaseModal();

            var ret = m.Abre("Generar ContaPlus", mfac, null, "Ficheros|" + (TabFacturas.EsIngresos ? "Ingresos" : "Gastos"), "Cancelar", PackIconMaterialKind.FileArrowRightOutline, PackIconMaterialKind.Cancel);
            // Comparing with true turns every other modal result into false.
            return ret == true;
        }
        public async override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Each check shows a toast and returns before any setting is saved or the button state
            // changes.
            if (ComboSerie.SelectedValue == null)
            {
                Alertas.Toast("Por favor seleccione la serie de facturación");
                return;
            }
            if (ComboContaPlusVersion.SelectedValue == null)
            {
                Alertas.Toast("Por favor seleccione la versión de ContaPlus");
                return;
            }
            if (!Directory.Exists(TextFileContaPlusFolder.Text))
            {
                Alertas.Toast("Por favor seleccione un Directorio de exportación válido");
                return;
            }
            // Settings are written only after validation, so the next Loaded restores a folder
            // that existed at export time.
            ConfigLocal.Write("FileContaPlusFolder", TextFileContaPlusFolder.Text);
            ConfigLocal.Write("ComboContaPlusVersion", ComboContaPlusVersion.SelectedIndex);

            // A disabled accept button also makes Cancelar_Click ignore clicks until generation
            // ends.
            BaseModal.BtnAceptar.IsEnabled = false;
            PanelProgreso.Visibility = Visibility.Visible;
            Progreso.Value = 0;

            var IdsFras = await DbCore.GenerarContaPlusFile((Guid)ComboSerie.SelectedValue, ComboSerie.Text, TabFacturas.EsIngresos, GDesdeHasta1.Desde, GDesdeHasta1.Hasta, TextNDesde.Text, TextNHasta.Text, (Guid)ComboContaPlusVersion.SelectedValue, CheckAsientosCaja.IsChecked.Value, TextFileContaPlusFolder.Text, (mSender, mE) =>
            {
                LanzaEnUI((b, c) =>
                {
                    // The callback's first argument carries the progress value; LanzaEnUI puts the
                    // update on the UI thread.
                    Progreso.Value = Convert.ToDouble(mSender);
                });
            });

            PanelProgreso.Visibility = Visibility.Collapsed;
            // A negative result is reported as a user cancellation; zero or more is reported as
            // success.
            if (IdsFras >= 0)
            {
                await Alertas.Aviso("Ficheros de " + (TabFacturas.EsIngresos ? "ingresos" : "gastos") + " generados en la ruta:\n" + TextFileContaPlusFolder.Text + ".");
            }
            else
            {
                await Alertas.Aviso("Generación de ficheros cancelado por el usuario, no se han generado ficheros");
            }

            base.Aceptar_Click(null, null);
        }
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            if (BaseModal.BtnAceptar.IsEnabled == false)
            {
                return;
            }
            base.Cancelar_Click(sender, e);
        }

        void ModalContaPlusFile_Loaded(object sender, RoutedEventArgs e)
        {
            ComboSerie.IsEnabled = GetPrivilegio("TodoGrupos", TiposPrivilegio.Lectura) && GetPrivilegio("Todas_Series_" + (TabFacturas.EsIngresos ? "Ingresos" : "Gastos"), TiposPrivilegio.Lectura);
            ComboUtils.CargaComboAsync(ComboSerie, DbCore.getComboFraSeries(TabFacturas.EsIngresos, true, false));

            ComboUtils.CargaComboAsync(ComboContaPlusVersion, DbCore.getComboVersionContaplus(true), (b, c) =>
            {
                // Runs after the combo items load, so the default index is valid: with no saved
                // value, four versions select index 3, the last one.
                ComboContaPlusVersion.SelectedIndex = ConfigLocal.Read("ComboContaPlusVersion", ComboContaPlusVersion.Items.Count - 1);
            });

            string FileContaPlusFolder = ConfigLocal.Read("FileContaPlusFolder", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            // A stored folder that no longer exists falls back to the Personal folder.
            if (!Directory.Exists(FileContaPlusFolder))
                FileContaPlusFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);



            LanzaEnOtroHilo((b, c) =>
            {
                GDesdeHasta1.Desde = Ahora.GetQuarterStartingDate(Ahora.Today);
                // The range is one quarter: a quarter start of 1 April gives an end of 1 July
                // minus one day, which is 30 June.
                GDesdeHasta1.Hasta = Ahora.GetQuarterStartingDate(Ahora.Today).AddMonths(3).AddDays(-1);
                TextFileContaPlusFolder.Text = FileContaPlusFolder;

            });


        }

    }
}
