/*
 * Shows a print-preview modal that lists report templates, loads the chosen one into a FastReport
 * viewer with the caller's data, and prints or exports it. The templates are .frx files from a
 * folder per report group plus per-user custom reports stored in the database. The static Abre
 * method builds the control with the data and shows it inside a BaseModal, and the Loaded handler
 * then adds the buttons, fills the printer list and starts loading the report lists. Selecting a
 * report runs CargaFrx, which reads key=value parameters from the report description into
 * ReporteParams, may host a BaseForm named by the "form" parameter, and has CargaDatos register
 * every data table through AddTabla. Those parameters also control row padding, table copies, the
 * export file name and a LibreOffice mode that turns off the FastReport print and export actions.
 * The last report, printer and copy count are saved per report group through ReadCfg and WriteCfg.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using FastReport;
using VelneMex.Controles;
using MahApps.Metro.Controls;
using System.Windows.Controls.Primitives;
using Dal;
using MahApps.Metro.Controls.Dialogs;
using System.Xml.Linq;

namespace VelneMex.Impresion
{
    /// <summary>
    /// Interaction logic for PreImpresion.xaml
    /// </summary>
    public partial class PreImpresion : BaseControlModal
    {
        /// <summary>
        /// Report wrapper for the current selection; CargaFrx replaces it with a new instance on
        /// every selection, and while it is null CargandoFrx reports the control as still loading.
        /// </summary>
        public BaseFrx mBaseFrx;

        /// <summary>
        /// True while CargaFrx runs and reset in its finally block; every action button checks it
        /// through CargandoFrx before doing anything.
        /// </summary>
        private Boolean EnCargaFrx = false;
        /// <summary>
        /// Set from the "libreoffice" report parameter; while true the print, export, sign, email
        /// and design actions refuse, and only the LibreOffice button acts.
        /// </summary>
        private Boolean LibreOffice = false;

        /// <summary>
        /// Set to the most recently constructed instance and cleared when any instance unloads.
        /// </summary>
        public static PreImpresion Current;
        /// <summary>
        /// Static, so it is shared by every instance: once one viewer has been created, later opens
        /// wait 100 ms instead of 600 ms before creating theirs.
        /// </summary>
        private static bool FastReportPreCargado = false;
        private BaseFastReport BaseFastReport1 = null;

        /// <summary>
        /// Recipients passed to EMail; the Email button sets this to null after each send.
        /// </summary>
        public List<string> ListaEmails = new List<string>();

        /// <summary>
        /// TipoImpresion and Tabla are joined into GrupoReporte, which names the report folder and
        /// the config keys; DirAux names an optional second folder under the reports root.
        /// </summary>
        public String TipoImpresion, DirAux = string.Empty,Tabla;
        public DataSet ds;
        /// <summary>
        /// Views registered on the report under their underlying table names, after the tables of
        /// ds.
        /// </summary>
        public DataView[] dws;
        /// <summary>
        /// FraId values from a FraCab table, collected again by every CargaDatos; they are marked
        /// as sent after an email and as printed after a print.
        /// </summary>
        private List<string> listaFraIds = new List<string>();
        /// <summary>
        /// Awaited at the start of every CargaDatos, before any table is registered, so the caller
        /// can fill or adjust the data first.
        /// </summary>
        public EventHandlerAsync EventoCargaDatos;
        public delegate Task EventHandlerAsync(PreImpresion mPreImpresion, System.EventArgs e);
        /// <summary>
        /// Client tables from GetClienteDTReportesNoAsync, cached and reloaded only when the key in
        /// LastFiltroResportesFijos changes.
        /// </summary>
        private List<DataTable> dtsResportesFijos;
        private string LastFiltroResportesFijos = string.Empty;
        /// <summary>
        /// Names already registered on the current report. AddTabla ignores a name that is already
        /// listed, so the first source to register a name keeps it.
        /// </summary>
        private List<String> Tablas = new List<string>();
        /// <summary>
        /// Parameters parsed from the report description by CargaFrx, with lowercased keys and
        /// trimmed values; AddTabla, AnadeRows, LoadRows and CargaForm read them.
        /// </summary>
        public Dictionary<String, String> ReporteParams = new Dictionary<string, string>();
        /// <summary>
        /// CliEMail of a single-row _Clientes table; the Email button adds it to the recipients and
        /// the Firmar button passes it to Firmar.
        /// </summary>
        String EmailAlumno = string.Empty;

        public PreImpresion()
        {
            InitializeComponent();
            // The instance registers itself as Current as soon as it is constructed, before it is
            // loaded.
            PreImpresion.Current = this;
            Loaded += PreImpresion_Loaded;
            // Clears Current unconditionally, even if a newer instance has replaced it in the
            // meantime.
            Unloaded += (b, c) => { PreImpresion.Current = null; };
        }

        /// <summary>
        /// Restores the two checkboxes, adds the edit and modal buttons, fills the printer combo,
        /// and on the first load creates the viewer and the report lists after a short delay.
        /// </summary>
        private void PreImpresion_Loaded(object sender, RoutedEventArgs e)
        {
            ComboFirma.IsChecked = ConfigLocal.Read("FirmaDirector", true);
            CheckShowPrintSettings.IsChecked = ConfigLocal.Read("ShowPrintSettings", true);
            // The signature checkbox is shown and wired only for Cartas and Impresos, because
            // ModoNormal is false only for those two types.
            if (!ModoNormal) {
                ComboFirma.Visibility = Visibility.Visible;
                ComboFirma.Click += ComboFirma_Click;
            }

            Botonera2.AddBoton("Nuevo", MahApps.Metro.IconPacks.PackIconModernKind.Add, this.ButtonAdd_Click, false, false, false);
            Botonera2.AddBoton("Diseñar", MahApps.Metro.IconPacks.PackIconModernKind.Design, this.ButtonMod_Click, false, false, false);
            Botonera2.AddBoton("Nombre", MahApps.Metro.IconPacks.PackIconModernKind.Cards, this.ButtonNombre_Click, false, false, false);
            Botonera2.AddBoton("Eliminar", MahApps.Metro.IconPacks.PackIconModernKind.Close, this.ButtonDel_Click, false, false, false);
            // The edit buttons need the print privilege on Reportes here, but CargaFrx makes them
            // visible again for every report not in LibreOffice mode.
            Botonera2.Visibility = GetPrivilegio("Reportes", TiposPrivilegio.Imprimir) ? Visibility.Visible : Visibility.Collapsed;

            LabelNombre.Content = this.TipoImpresion + " " + Tabla;

            // The modal action buttons are added only when the control is hosted in a BaseModal.
            if (BaseModal != null) {
                if (GetPrivilegio("OcultarReportes")) {
                    BaseModal.Botonera.AddBoton("Ver/ocultar|Reportes", MahApps.Metro.IconPacks.PackIconMaterialKind.Eye, OcultarReportes_Click);
                }

                BaseModal.Botonera.AddBoton("Soporte|Incidencias", MahApps.Metro.IconPacks.PackIconModernKind.Calendar, this.AbrirAyuda);
                // The Firmar button is added only when LicApp is above 1000.
                if (Controles.Base.DbCore.LicApp > 1000) {
                    BaseModal.Botonera.AddBoton("Firmar", MahApps.Metro.IconPacks.PackIconModernKind.PenwriterEdit, (b, c) => {
                        // Each action button checks in the same order: whether a report is still
                        // loading, whether one is selected and loaded, and then whether the
                        // LibreOffice mode allows the action.
                        if (CargandoFrx) { Alertas.Toast("El reporte se está cargando, espere...", ToastTipos.Info); return; }
                        if (FicheroReporteSeleccionado == null || mBaseFrx == null) { Alertas.Toast("No hay ningún reporte seleccionado para realizar esta operación.", ToastTipos.Info); return; }

                        if (!this.LibreOffice) { mBaseFrx.Firmar(EmailAlumno,NombreReporteSeleccionado); }
                        else { Alertas.Toast("Use el botón de LibreOffice para los reportes de este tipo.", ToastTipos.Info); }
                    });
                }
                BaseModal.Botonera.AddBoton("Email", MahApps.Metro.IconPacks.PackIconModernKind.Email, (b, c) => {
                    if (CargandoFrx) { Alertas.Toast("El reporte se está cargando, espere...", ToastTipos.Info); return; }
                    if (FicheroReporteSeleccionado == null || mBaseFrx == null) { Alertas.Toast("No hay ningún reporte seleccionado para realizar esta operación.", ToastTipos.Info); return; }

                    if (!this.LibreOffice) {
                        // Because ListaEmails is set to null after each send, a second click
                        // starts from a new list that holds only the client address, or passes
                        // null when there is no client address.
                        if (!String.IsNullOrEmpty(EmailAlumno)) {
                            if (ListaEmails == null)
                            {
                                ListaEmails = new List<string>();
                            }
                            ListaEmails.Add(EmailAlumno);
                        }
                        mBaseFrx.EMail(this.ListaEmails);
                        ListaEmails = null;
                        // The collected invoice ids are marked as sent without awaiting the call.
                        if (listaFraIds.Count() > 0) { DbCore.setFraEnviadaAsync(listaFraIds); }                    
                    }
                    else { Alertas.Toast("Use el botón de LibreOffice para los reportes de este tipo.", ToastTipos.Info); }
                });
                BaseModal.Botonera.AddBoton("PDF", MahApps.Metro.IconPacks.PackIconModernKind.DocumentPDF, (b, c) => {
                    if (CargandoFrx) { Alertas.Toast("El reporte se está cargando, espere...", ToastTipos.Info); return; }
                    if (FicheroReporteSeleccionado == null || mBaseFrx == null) { Alertas.Toast("No hay ningún reporte seleccionado para realizar esta operación.", ToastTipos.Info); return; }

                    if (!this.LibreOffice) { mBaseFrx.Pdf(); }
                    else { Alertas.Toast("Use el botón de LibreOffice para los reportes de este tipo.", ToastTipos.Info); }
                });
                BaseModal.Botonera.AddBoton("Word", MahApps.Metro.IconPacks.PackIconModernKind.DocumentWord, (b, c) => {
                    if (CargandoFrx) { Alertas.Toast("El reporte se está cargando, espere...", ToastTipos.Info); return; }
                    if (FicheroReporteSeleccionado == null || mBaseFrx == null) { Alertas.Toast("No hay ningún reporte seleccionado para realizar esta operación.", ToastTipos.Info); return; }

                    if (!this.LibreOffice) { mBaseFrx.Rtf(); }
                    else { Alertas.Toast("Use el botón de LibreOffice para los reportes de este tipo.", ToastTipos.Info); }
                });
                BaseModal.Botonera.AddBoton("Excel", MahApps.Metro.IconPacks.PackIconModernKind.DocumentExcel, (b, c) => {
                    if (CargandoFrx) { Alertas.Toast("El reporte se está cargando, espere...", ToastTipos.Info); return; }
                    if (FicheroReporteSeleccionado == null || mBaseFrx == null) { Alertas.Toast("No hay ningún reporte seleccionado para realizar esta operación.", ToastTipos.Info); return; }

                    if (!this.LibreOffice) { mBaseFrx.Excel(); }
                    else { Alertas.Toast("Use el botón de LibreOffice para los reportes de este tipo.", ToastTipos.Info); }
                });
                BaseModal.Botonera.AddBoton("Editar", MahApps.Metro.IconPacks.PackIconModernKind.DocumentWordEdit, (b, c) => {
                    if (CargandoFrx) { Alertas.Toast("El reporte se está cargando, espere...", ToastTipos.Info); return; }
                    if (FicheroReporteSeleccionado == null || mBaseFrx == null) { Alertas.Toast("No hay ningún reporte seleccionado para realizar esta operación.", ToastTipos.Info); return; }

                    if (!this.LibreOffice) { mBaseFrx.Preview(); }
                    else { Alertas.Toast("Use el botón de LibreOffice para los reportes de este tipo.", ToastTipos.Info); }
                });
                BaseModal.Botonera.AddBoton("LibreOffice", MahApps.Metro.IconPacks.PackIconSimpleIconsKind.LibreOffice, (b, c) => {
                    if (CargandoFrx) { Alertas.Toast("El reporte se está cargando, espere...", ToastTipos.Info); return; }
                    if (FicheroReporteSeleccionado == null || mBaseFrx == null) { Alertas.Toast("No hay ningún reporte seleccionado para realizar esta operación.", ToastTipos.Info); return; }
                    // Only the LibreOffice action asks the hosted form to validate first, and it
                    // stops quietly when that validation fails.
                    if (MBaseForm != null && !MBaseForm.ValidacionPreviaImpresion())
                    {
                        return;
                    }

                    if (LibreOffice) { mBaseFrx.LibreOffice(); }
                    else { Alertas.Toast("Este reporte no es del tipo LibreOffice.", ToastTipos.Info); }
                });
            }

            // A printer saved for this report group is preferred over the system default. With
            // installed printers A, B and C, default B and saved C, index 2 is chosen; if the
            // saved name is not installed, index 1 is chosen; if neither matches, the index is -1
            // and nothing is selected.
            String PrinterName = ConfigLocal.Read("Impresion", "Impresora_" + GrupoReporte, "");
            // A new PrinterSettings holds the system default printer name, which the loop compares
            // against.
            PrinterSettings settings = new PrinterSettings();
            DataTable dt = ComboUtils.DtVacio();
            int Indice = -1;
            int IndiceCfg = -1;
            for (int i = 0; i < PrinterSettings.InstalledPrinters.Count; i++)
            {
                DataRow dr = dt.NewRow();
                dr["Display"] = PrinterSettings.InstalledPrinters[i];
                if (settings.PrinterName == PrinterSettings.InstalledPrinters[i])
                {
                    Indice = i;
                }
                if (PrinterName == PrinterSettings.InstalledPrinters[i])
                {
                    IndiceCfg = i;
                }
                dt.Rows.Add(dr);
            }
            ComboUtils.CargaCombo(ComboImpresoras, dt, true, true);
            ComboImpresoras.SelectedIndex = IndiceCfg >= 0 ? IndiceCfg : Indice;

            // The viewer and the report lists are built only on the first load, so a later Loaded
            // event does not add a second viewer to PanelFastReport.
            if (PrimerLoaded)
            {
                // The delay is 600 ms for the first viewer of the process and 100 ms after that,
                // as set by the static flag.
                LanzaEnOtroHilo(FastReportPreCargado ? 100 : 600, (b, c) =>
                {
                    BaseFastReport1 = new BaseFastReport();
                    PanelFastReport.Children.Add(BaseFastReport1);
                    CargarListadoReportes();
                    FastReportPreCargado = true;
                });
            }            
        }

        private void OcultarReportes_Click(object sender, RoutedEventArgs e)
        {
            // Closes this modal as cancelled before opening the editor for hidden reports, passing
            // this instance to it.
            Cancelar_Click(sender, null);
            OcultarReportes.Abre(this);
        }

        /// <summary>
        /// Example: TipoImpresion "Cartas" with an empty Tabla gives "Cartas"; a null TipoImpresion
        /// with Tabla "Clientes" gives " Clientes", which is trimmed to "Clientes".
        /// </summary>
        public String GrupoReporte { get { return (this.TipoImpresion + " " + this.Tabla).Trim(); } }
        public String DirReporte { get { return Path.Combine(BaseFrx.DirReportes, GrupoReporte); } }
        /// <summary>
        /// Empty when DirAux is empty; otherwise a second folder under the reports root that
        /// CargarListadoReportes reads as well.
        /// </summary>
        public String DirReporteAux { get { return DirAux != String.Empty ? Path.Combine(BaseFrx.DirReportes, DirAux) : string.Empty; } }

        /// <summary>
        /// Wraps a single table in a new DataSet and opens with no auxiliary folder, no recipients
        /// and no data event.
        /// </summary>
        public static Boolean Abre(String TipoImpresion, String Tabla, DataTable dt)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return PreImpresion.Abre(TipoImpresion, Tabla, ds, "", null, null);
        }
        /// <summary>
        /// Builds the control, rejects empty data in normal mode, prepares the data set, shows the
        /// modal and returns true only when the user accepts.
        /// </summary>
        public static Boolean Abre(String TipoImpresion,String Tabla, DataSet ds=null, String DirAux = "", List<string> ListaEmails = null, EventHandlerAsync EventoCargaDatos = null, params DataView[] dws)
        {
            PreImpresion mPreImpresion = new PreImpresion();
            mPreImpresion.TipoImpresion = TipoImpresion;
            mPreImpresion.ListaEmails = ListaEmails;
            mPreImpresion.EventoCargaDatos = EventoCargaDatos;

            mPreImpresion.Tabla = Tabla;
            mPreImpresion.DirAux = DirAux;
            // In Cartas or Impresos mode the modal opens even without data; ModoNormal can be
            // checked here only because TipoImpresion was assigned above.
            if ((ds == null || ds.Tables.Count == 0) && (dws == null || dws.Length == 0))
            {
                if (mPreImpresion.ModoNormal)
                {
                    // si no hay nada que imprimir... para que modo libre
                    Alertas.Toast("No hay nada que imprimir", ToastTipos.Info);
                    return false;
                }
            }

            // A table named information_schema.columns is removed so that CargaDatos does not
            // register it on the report.
            if (ds != null && ds.Tables.Contains("information_schema.columns"))
            {
                ds.Tables.Remove("information_schema.columns");
            }

            mPreImpresion.ds = ds;
            mPreImpresion.dws = dws;

            // Runs on ds before the modal opens, so every later CargaDatos sees the processed
            // tables.
            DbCore.TrataDNIs(ds);

            bool? resultado = new BaseModal() { AllowsTransparency = false }.Abre("Imprimir", mPreImpresion, null, "Imprimir", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.Printer, MahApps.Metro.IconPacks.PackIconMaterialKind.Close);

            // The result is a nullable bool; a closed or cancelled modal gives null or false, and
            // both return false.
            return resultado == true;
        }

        private Boolean ModoCartas { get { return this.TipoImpresion == "Cartas"; } }
        private Boolean ModoImpresos { get { return this.TipoImpresion == "Impresos"; } }
        /// <summary>
        /// Normal mode is any TipoImpresion other than "Cartas" or "Impresos", including null.
        /// </summary>
        private Boolean ModoNormal { get { return !ModoCartas && !ModoImpresos; } }

        /// <summary>
        /// Fills the general list from .frx files, filtered by the hidden list, the client type and
        /// the section product code, restores the last selection from config, and loads the
        /// personal reports asynchronously.
        /// </summary>
        private async void CargarListadoReportes()
        {
            // -1 means no client-type filter, and it stays -1 when the selected client has no row
            // in the query.
            Int32 PTiCode = -1;
            // por defecto mostrará todos a menos que el reporte indique el tipo/producto de cliente
            DataTable dtCliente = await DbCore.getTable("Clientes",DbCore.IdSeleccionado, "inner join ClienteTipos on CliTipId = TipId", "");
            if (dtCliente.Rows.Count > 0)
            {
                PTiCode = (int)dtCliente.Rows[0]["TipPTiCode"];
            }

            // The reports root is created if needed, but a missing group folder ends the method
            // here with a toast, leaving both lists empty.
            Directory.CreateDirectory(BaseFrx.DirReportes);
            if (!Directory.Exists(this.DirReporte))
            {
                Alertas.Toast("Carpeta sin reportes: \n" + this.DirReporte, ToastTipos.Info, true, true);
                return;
            }

            List<String> GeneralesOcultos = GetGeneralesOcultos();
            DataTable dtListGenerales = ComboUtils.DtVacio(String.Empty, String.Empty);
            dtListGenerales.Columns.Add("Nombre");
            // A file is listed when it is not hidden, when there is no client type or the report
            // gives no types or its types contain the client's, and when the report gives no
            // product codes or contains the section's.
            foreach (String Fichero in Directory.GetFiles(this.DirReporte, "*.frx"))
            {
                if (!GeneralesOcultos.Contains(Path.GetFileNameWithoutExtension(Fichero)))
                {
                    InfoRpt info = new InfoRpt();
                    await info.LoadAsync(Fichero);
                    if (PTiCode < 0 || info.PTiCode.Length == 0 || info.PTiCode.Contains(Convert.ToString(PTiCode)))
                    {
                        if (info.ProCode.Length == 0 || info.ProCode.Contains(Convert.ToString(DbCore.SecProCode)))
                        {
                            // Adds the file name without extension, read back later as Display,
                            // the full path, read back as Value, and the report's title as Nombre.
                            dtListGenerales.Rows.Add(Path.GetFileNameWithoutExtension(Fichero), Fichero, info.Nombre);
                        }
                    }
                }
            }
            // Files from the auxiliary folder pass the same filters and are appended after the
            // group's own reports.
            if (DirReporteAux != string.Empty && Directory.Exists(this.DirReporteAux))
            {
                foreach (String Fichero in Directory.GetFiles(this.DirReporteAux, "*.frx"))
                {
                    if (!GeneralesOcultos.Contains(Path.GetFileNameWithoutExtension(Fichero)))
                    {
                        InfoRpt info = new InfoRpt();
                        await info.LoadAsync(Fichero);
                        if (PTiCode < 0 || info.PTiCode.Length == 0 || info.PTiCode.Contains(Convert.ToString(PTiCode)))
                        {
                            if (info.ProCode.Length == 0 || info.ProCode.Contains(Convert.ToString(DbCore.SecProCode)))
                            {
                                dtListGenerales.Rows.Add(Path.GetFileNameWithoutExtension(Fichero), Fichero, info.Nombre);
                            }
                        }
                    }
                }
            }
            
            // With no general reports, the general row is collapsed to zero pixels and the
            // personal panel takes its space.
            if (dtListGenerales.Rows.Count == 0)
            {
                PanelGenerales.Visibility = Visibility.Collapsed;
                this.GridPrincipal.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Pixel);
                this.GridPrincipal.RowDefinitions[2].Height = new GridLength(50, GridUnitType.Star);
                this.PanelPersonalizados.VerticalAlignment = VerticalAlignment.Stretch;
            }

            ComboUtils.CargaItemsSource(ListGenerales, dtListGenerales);
            // EsPersonal is "" before the first print in this group, so the first general report
            // is selected; "0" restores the last general report by name and "1" restores a
            // personal one in the callback below.
            if (ReadCfg("EsPersonal") == "" && dtListGenerales.Rows.Count > 0)
            {
                ListGenerales.SelectedIndex = 0;
            }
            if (ReadCfg("EsPersonal") == "0")
            {
                LanzaEnOtroHilo(100, (b, c) =>
                {
                    // If several rows match, the loop keeps the last one; the copy count is then
                    // read for whichever report ends up selected.
                    String Nombre = ReadCfg("Reporte");
                    for (Int32 i = 0; i < dtListGenerales.Rows.Count; i++)
                    {
                        if (dtListGenerales.Rows[i]["Display"].ToString() == Nombre)
                        {
                            ListGenerales.SelectedIndex = i;
                        }
                    }
                    Copias.Value = Fun.ToInt(ReadCfg("Copias_" + NombreReporteSeleccionado), 1);
                });
            }

            // The personal reports for this group load asynchronously, and the callback runs once
            // the list's source is set.
            ComboUtils.CargaItemsSourceAsync(ListPersonalizados, DbCore.GetReportesPersonales(this.GrupoReporte), (b, c) =>
            {
                List<String> PersonalesOcultos = GetPersonalesOcultos();
                DataTable dtListPersonalizados = (ListPersonalizados.ItemsSource as DataView).Table;
                // Hidden personal reports are marked deleted, and AcceptChanges then removes them
                // from the table bound to the list.
                foreach (DataRow dr in dtListPersonalizados.Rows)
                {
                    if (PersonalesOcultos.Contains(dr["RPeNombre"].ToString()))
                    {
                        dr.Delete();
                    }
                }
                dtListPersonalizados.AcceptChanges();

                PanelPersonalizados.Visibility = dtListPersonalizados.Rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (dtListPersonalizados.Rows.Count > 0)
                {
                    // When there are personal reports, their row is given a minimum height of 200.
                    GridPrincipal.RowDefinitions[2].MinHeight = 200;
                }

                // EsPersonal "1" means the last print in this group used a personal report, which
                // is selected again by its RPeNombre.
                if (ReadCfg("EsPersonal") == "1")
                {
                    LanzaEnOtroHilo(100, (d, r) =>
                    {
                        String Nombre = ReadCfg("Reporte");
                        for (Int32 i = 0; i < dtListPersonalizados.Rows.Count; i++)
                        {
                            if (dtListPersonalizados.Rows[i]["RPeNombre"].ToString() == Nombre)
                            {
                                ListPersonalizados.SelectedIndex = i;
                            }
                        }
                        Copias.Value = Fun.ToInt(ReadCfg("Copias_" + NombreReporteSeleccionado), 1);
                    });
                }
            });
        }

        /// <summary>
        /// Registers all data on the current report in a fixed order: the caller's ds tables, the
        /// dws views, the client tables and the hosted form's tables.
        /// </summary>
        private async Task CargaDatos(bool LimpiezaPrevia = false)
        {
            // With LimpiezaPrevia, the data sources registered under the previous names are
            // deleted from the report before Tablas is reset.
            if (LimpiezaPrevia)
            {
                foreach (String Tabla in Tablas)
                {
                    mBaseFrx.report.GetDataSource(Tabla)?.Delete();
                }
            }

            // The caller's event is awaited before anything is registered, so it can still change
            // ds or dws.
            if (this.EventoCargaDatos != null) await this.EventoCargaDatos.Invoke(this, new System.EventArgs());

            // The client id comes from BaseTab when EspecialClientes is on and a client is
            // selected there, and from DbCore.IdSeleccionado otherwise.
            Guid CliId = BaseTab.EspecialClientes && BaseTab.CliIdSeleccionado != Guid.Empty
                                    ? BaseTab.CliIdSeleccionado
                                    : DbCore.IdSeleccionado;

            // Both lists are rebuilt on every call, so AddTabla registers every name again on the
            // reloaded report.
            this.listaFraIds = new List<string>();
            this.Tablas = new List<string>();

            if (ds != null && ds.Tables != null)
            {
                foreach (DataTable dt in this.ds.Tables)
                {
                    // Field<Guid> needs a non-null Guid in every FraId; the distinct ids are kept
                    // for marking invoices as printed or sent.
                    if (dt.TableName.Equals("FraCab"))
                        listaFraIds.AddRange(dt.AsEnumerable().Select(row => row.Field<Guid>("FraId").ToString()).Distinct().ToList());

                    AddTabla(dt, dt.TableName);
                }
                // The first row of RelacionClientes, when present and with a ReCCliId column,
                // overrides the client id used for the client tables.
                if (ds.Tables.Contains("RelacionClientes") && ds.Tables["RelacionClientes"].Rows.Count > 0 && ds.Tables["RelacionClientes"].Columns.Contains("ReCCliId"))
                {
                    CliId = (Guid)ds.Tables["RelacionClientes"].Rows[0]["ReCCliId"];
                }
            }

            if (this.dws != null)
            {
                foreach (DataView dv in this.dws)
                {
                    AddTabla(dv, dv.Table.TableName);
                }
            }
            // Cache key example: client id G, Cartas mode and a checked signature box give G +
            // "False" + "True"; toggling the box changes the key, so the client tables are queried
            // again.
            if (dtsResportesFijos == null || LastFiltroResportesFijos != CliId.ToString() + ModoNormal.ToString() + ComboFirma.IsChecked.ToString())
            {
                LastFiltroResportesFijos = CliId.ToString() + ModoNormal.ToString() + ComboFirma.IsChecked.ToString();
                this.dtsResportesFijos = DbCore.GetClienteDTReportesNoAsync(CliId, ModoNormal, ComboFirma.IsChecked == true);
            }
            if (dtsResportesFijos != null)
            {
                foreach (DataTable dt in this.dtsResportesFijos)
                {
                    // EmailAlumno changes only when _Clientes has exactly one row; with zero or
                    // several rows it keeps its previous value.
                    if (dt.TableName == "_Clientes" && dt.Rows.Count == 1)
                    {
                        EmailAlumno = Fun.DBToString(dt.Rows[0]["CliEMail"]);
                    }
                    AddTabla(dt, dt.TableName);
                }
            }

            // The form's tables are registered last, so a name already used by ds, dws or the
            // client tables keeps its earlier source.
            if (MBaseForm != null && MBaseForm.dsForm != null)
            {
                foreach (DataTable dt in this.MBaseForm.dsForm.Tables)
                {
                    AddTabla(dt, dt.TableName);
                }
            }
        }

        /// <summary>
        /// Pads the table as the report parameters ask, registers it under the given name, and
        /// registers a "Copy" duplicate when "tablecopy" lists that name.
        /// </summary>
        public void AddTabla(DataTable dt, string Nombre)
        {
            // A name that is already registered is ignored, so a table is neither padded nor
            // copied twice in one load.
            if (Tablas.Contains(Nombre))
                return;

            AnadeRows(dt);

            Tablas.Add(Nombre);
            mBaseFrx.report.RegisterData(dt, Nombre);

            // Example: with "tablecopy=Alumnos,Notas", registering "ALUMNOS" also registers
            // "ALUMNOSCopy"; names match case-insensitively, and the copy is taken after padding,
            // so it includes the blank rows.
            if (ReporteParams.ContainsKey("tablecopy"))
            {
                foreach (String TablaCopy in ReporteParams["tablecopy"].Split(','))
                {
                    if (TablaCopy.ToLower().Equals(Nombre.ToLower()))
                    {
                        DataTable dtCopy = dt.Copy();
                        dtCopy.TableName = Nombre + "Copy";
                        Tablas.Add(dtCopy.TableName);
                        mBaseFrx.report.RegisterData(dtCopy, dtCopy.TableName);
                    }
                }
            }
        }

        /// <summary>
        /// Pads the view's underlying table and registers the view itself, but the "tablecopy"
        /// parameter does not apply to views.
        /// </summary>
        public void AddTabla(DataView dv, string Nombre)
        {
            if (Tablas.Contains(Nombre))
                return;

            AnadeRows(dv.Table);

            Tablas.Add(Nombre);
            mBaseFrx.report.RegisterData(dv, Nombre);
        }

        /// <summary>
        /// Removes the name from Tablas, if present, and deletes its data source from the report
        /// even when the name was not listed.
        /// </summary>
        public void DelTabla(String Nombre)
        {
            if (Tablas.Contains(Nombre))
            {
                Tablas.Remove(Nombre);
            }
            mBaseFrx.report.GetDataSource(Nombre)?.Delete();
        }

        /// <summary>
        /// Pads a table with blank rows so that its row count fits page blocks set by
        /// "rows&lt;name&gt;" and "initrows&lt;name&gt;", where the name is the lowercased table
        /// name, for example "rowsnotas".
        /// </summary>
        private void AnadeRows(DataTable dt)
        {
            String TablaLower = dt.TableName.ToLower();
            // Nothing is padded unless the "rows" key exists; "initrows" alone has no effect.
            if (ReporteParams.ContainsKey("rows" + TablaLower))
            {
                int RowsIni = 0;

                // With initrows 5, the table is first filled up to 5 rows and then given one more
                // row, so even a full table grows by one.
                if (ReporteParams.ContainsKey("initrows" + TablaLower))
                {
                    RowsIni = Fun.ToInt(ReporteParams["initrows" + TablaLower], 0);
                    while (dt.Rows.Count < RowsIni)
                    {
                        dt.Rows.Add(dt.NewRow());
                    }
                    // Worked case, initrows 5 and rows 15: 2 rows become 5, then 6; the loop below
                    // then adds rows until (count - 5) is a multiple of 10, which ends at 15.
                    dt.Rows.Add(dt.NewRow());
                }

                // A value that does not parse as a number is read as 0, which skips the block
                // padding below.
                Int32 Rows = Fun.ToInt(ReporteParams["rows" + TablaLower], 0);
                if (Rows > 0)
                {
                    if (dt.Rows.Count == 0) dt.Rows.Add(dt.NewRow());
                    // Without initrows, 3 rows with rows 10 grow to 10 rows and 12 rows grow to
                    // 20; an empty table first gets one row, so it also reaches 10 instead of
                    // staying empty.
                    while ((dt.Rows.Count - RowsIni) % (Rows - RowsIni) != 0)
                    {
                        dt.Rows.Add(dt.NewRow());
                    }

                    // Padding changes the caller's table, and AcceptChanges marks the added blank
                    // rows as unchanged.
                    dt.AcceptChanges();
                }
            }
        }

        /// <summary>
        /// Loads the selected template into a new BaseFrx, parses its parameters, sets the
        /// LibreOffice mode, and then has the form or AplicaDatosAsync load the data; callers do
        /// not await it.
        /// </summary>
        private async void CargaFrx()
        {
            try
            {
                // The flag is raised first, and the finally block resets it on every exit,
                // including the early return below.
                this.EnCargaFrx = true;
			    mBaseFrx = new BaseFrx();

                // With nothing selected, the method leaves a new, empty BaseFrx in place.
                if (FicheroReporteSeleccionado == null) { return; }
			    mBaseFrx.CargaReporte(FicheroReporteSeleccionado);
			    mBaseFrx.report.FileName = GrupoReporte;
                // The dictionary is cleared for each report, so parameters from the previous
                // selection do not carry over.
                lock (ReporteParams)
                {
                    this.ReporteParams.Clear();
                    // Example: the description "MascaraNombre = Acta_{0}" followed by
                    // "rowsnotas=20" gives the keys "mascaranombre" and "rowsnotas"; lines without
                    // '=' or with an empty key are skipped.
                    foreach (string Info in mBaseFrx.report.ReportInfo.Description.Split('\n'))
                    {
                        // Only the text between the first and second '=' is kept, so "a=b=c"
                        // stores "b".
                        string[] aux = Info.Replace("\r", "").Split('=');
                        if (aux[0].Trim() != string.Empty && aux.Length >= 2)
                        {
                            ReporteParams.Add(aux[0].Trim().ToLower(), aux[1].Trim());
                        }
                    }
                }
                // The name mask takes {0}, the date in "mascarafecha" format (default ddMMyy),
                // {1}, SecNAE without spaces, and {2}, SecSeccion without spaces and left-padded
                // with zeros to two digits, so " 7" becomes "07".
                if (ReporteParams.ContainsKey("mascaranombre"))
                {
                    String MascaraFecha = "ddMMyy";
                    if (ReporteParams.ContainsKey("mascarafecha"))
                    {
                        MascaraFecha = ReporteParams["mascarafecha"];
                    }
                    // The date is RelFechaIni from the first Relaciones row when there is one;
                    // otherwise it is Ahora.Now.
                    if (ds != null && ds.Tables.Contains("Relaciones") && ds.Tables["Relaciones"].Rows.Count > 0)
                    {                        
                        mBaseFrx.MascaraNombre = string.Format(ReporteParams["mascaranombre"], ((DateTime)ds.Tables["Relaciones"].Rows[0]["RelFechaIni"]).ToString(MascaraFecha), DbCore.Cache.drSeccion["SecNAE"].ToString().Replace(" ", "").Trim(), DbCore.Cache.drSeccion["SecSeccion"].ToString().Replace(" ", "").Trim().PadLeft(2, '0'));
                    }
                    else
                    {
                        mBaseFrx.MascaraNombre = string.Format(ReporteParams["mascaranombre"], Ahora.Now.ToString(MascaraFecha), DbCore.Cache.drSeccion["SecNAE"].ToString().Replace(" ", "").Trim(), DbCore.Cache.drSeccion["SecSeccion"].ToString().Replace(" ", "").Trim().PadLeft(2, '0'));
                    }
                }
                if (ReporteParams.ContainsKey("doctabla")) mBaseFrx.DocTabla = ReporteParams["doctabla"];
			
			    // LoadRows pads or trims the ds tables in place before CargaDatos registers them.
			    LoadRows(this.ReporteParams);

                // Without the parameter, the report runs in FastReport mode; with it,
                // Convert.ToBoolean expects "true" or "false", in any case, and throws on other
                // text.
                if (!ReporteParams.ContainsKey("libreoffice"))
                {
			        BaseFastReport1.fpViewer.Visibility = Visibility.Visible;
			        Botonera2.Visibility = Visibility.Visible;
                    LibreOffice = false;
                }
                else
                {
                    // LibreOffice mode hides the viewer and the edit buttons; otherwise both are
                    // shown, whatever privilege Loaded checked.
                    LibreOffice = Convert.ToBoolean(ReporteParams["libreoffice"]);
                    BaseFastReport1.fpViewer.Visibility = LibreOffice ? Visibility.Collapsed : Visibility.Visible;
                    Botonera2.Visibility = LibreOffice ? Visibility.Collapsed : Visibility.Visible;
                }

                // CargaForm returns true only after it has started AplicaDatosAsync itself;
                // otherwise the data is applied here, and in both cases without awaiting.
                if (! await CargaForm()) { AplicaDatosAsync(); }
            }
            finally
            {
                this.EnCargaFrx = false;
            }

        }

        // retorno si no hubo excepción aunque pudo haber errores en el frx.
        private async Task<bool> AplicaDatosAsync()
        {
            try
            {
                // The modal buttons stay disabled while the data loads, and the finally block
                // enables them again on every exit.
                Disabled(BaseModal.Botonera);

                await CargaDatos();

                // The result is the viewer's own result, so true can still come with errors inside
                // the frx.
                return BaseFastReport1.VisualizaReporte(mBaseFrx.report, false);
            }
            catch (Exception e)
            {
                // An exception with this exact message, the Spanish null-reference text, is not
                // shown; any other is shown as a toast, and both cases return false.
                if (!(e.Message.Equals("Referencia a objeto no establecida como instancia de un objeto.")))
                {
                    Alertas.Toast("Error en reporte CargaDatos", e);
                }
            }
            finally
            {
                EndDisabled(BaseModal.Botonera);
            }

            return false;

        }

        /// <summary>
        /// Reloads the same template file into the existing BaseFrx, registers the data again and
        /// shows it, keeping the ReporteParams parsed by the last CargaFrx.
        /// </summary>
        public async void Refresh()
        {
            if (FicheroReporteSeleccionado == null || mBaseFrx == null) { Alertas.Toast("No hay ningún reporte seleccionado para realizar esta operación.", ToastTipos.Info); return; }
            if (CargandoFrx) { return; }
            // Reloading from disk means a report saved by the designer is shown with its latest
            // changes.
            mBaseFrx.CargaReporte(FicheroReporteSeleccionado);
            mBaseFrx.report.FileName = GrupoReporte;
            try
            {
                Disabled(BaseModal.Botonera);

                // This is awaited without LimpiezaPrevia, on a report just reloaded from its file.
                await CargaDatos();

                BaseFastReport1.VisualizaReporte(mBaseFrx.report);
            }
            catch (Exception e)
            {
                if (!(e.Message.Equals("Referencia a objeto no establecida como instancia de un objeto.")))
                {
                    Alertas.Toast("Error en reporte Refresh", e);
                }
            }
            finally
            {
                EndDisabled(BaseModal.Botonera);
            }
        }

        /// <summary>
        /// Null when no form is hosted or when the hosted child is not a BaseForm.
        /// </summary>
        public BaseForm MBaseForm { get { return this.BorderBaseForm.Child as BaseForm; } }

        /// <summary>
        /// Hides the form border when there is no form; otherwise docks the form panel below the
        /// viewer at full width, or to its left at a quarter of the control's current width.
        /// </summary>
        private void ColocaColumnasGrid()
        {
            if (MBaseForm == null)
            {
                BorderBaseForm.Visibility = Visibility.Collapsed;
                return;
            }

            BorderBaseForm.Visibility = Visibility.Visible;
            // When EnParteSuperior is true the panel docks at the bottom, and a NaN width lets it
            // stretch.
            if (MBaseForm.EnParteSuperior)
            {
                PanelBaseForm.SetValue(DockPanel.DockProperty, Dock.Bottom);
                MBaseForm.Width = Double.NaN;
            }
            else
            {
                PanelBaseForm.SetValue(DockPanel.DockProperty, Dock.Left);
                MBaseForm.Width = ActualWidth / 4;
                MBaseForm.Height = Double.NaN;
            }
        }

        /// <summary>
        /// Tables padded by "minrowstable", kept so that a later report without that parameter can
        /// remove their blank rows.
        /// </summary>
        private List<string> TablasMod = new List<string>();
        /// <summary>
        /// Example: "minrowstable=Notas:10,Faltas:5" fills ds.Notas up to 10 rows and ds.Faltas up
        /// to 5; entries that are not exactly name:count, or that name a table missing from ds, are
        /// skipped.
        /// </summary>
        private bool LoadRows(Dictionary<string, string> ReporteParams)
        {
            int Rows = 0;
            try
            {
                // Any exception, such as a count that does not parse or a null ds, is swallowed
                // and returns false; tables padded before the failure stay padded, and CargaFrx
                // ignores the result.
                if (ReporteParams.ContainsKey("minrowstable"))
                {
                    foreach (String Info in ReporteParams["minrowstable"].Split(','))
                    {
                        string[] aux = Info.Split(':');
                        if (aux[0].Trim() != string.Empty && aux.Length == 2 && ds.Tables.Contains(aux[0]))
                        {
                            Rows = Convert.ToInt32(aux[1]);
                            TablasMod.Add(aux[0]);
                            while (ds.Tables[aux[0]].Rows.Count < Rows)
                            {
                                ds.Tables[aux[0]].Rows.Add(ds.Tables[aux[0]].NewRow());
                            }
                        }
                    }
                }
                else
                {
                    // Only a report without "minrowstable" clears the padding left by an earlier
                    // one, and the tracking list is then reset.
                    if (this.TablasMod.Count > 0)
                    {
                        // borra todas las filas vacías de las tablas modificadas
                        foreach (String TablaMod in TablasMod)
                        {
                            if (ds.Tables.Contains(TablaMod))
                            {
                                // A row whose values are all null or empty joins to "", and only
                                // such rows are removed; the rows are copied to a list first, so
                                // removing them does not change the collection being enumerated.
                                ds.Tables[TablaMod].Rows.Cast<DataRow>().ToList().FindAll(Row => String.IsNullOrEmpty(string.Join("", Row.ItemArray)))
                                    .ForEach(Row => ds.Tables[TablaMod].Rows.Remove(Row));
                            }
                        }
                        TablasMod = new List<string>();
                    }
                }

                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Replaces the hosted form with the one named by the "form" parameter, loads it, starts
        /// AplicaDatosAsync and returns true; without that parameter, or on any exception, it
        /// returns false and the caller applies the data.
        /// </summary>
        private async Task<Boolean> CargaForm()
        {
            try
            {
                // The previous form is disposed and removed even when the new report has no form,
                // so forms never carry over between reports.
                if (this.BorderBaseForm.Child != null)
                {
                    (this.BorderBaseForm.Child as BaseForm).Dispose();
                }
                this.BorderBaseForm.Child = null;

                if (ReporteParams.ContainsKey("form"))
                {
                    String FormName = ReporteParams["form"];
                    // The "form" parameter names a type in the VelneMex.Impresion namespace that
                    // has a parameterless constructor.
                    Type t = Type.GetType("VelneMex.Impresion." + FormName);
                    // An unknown name makes GetNewObject return null, so MBaseForm is null and the
                    // next line throws; the empty catch then returns false and CargaFrx applies
                    // the data itself.
                    this.BorderBaseForm.Child = (BaseForm)GetNewObject(t);
                    MBaseForm.mPreImpresion = this;
                    MBaseForm.Fichero = this.NombreReporteSeleccionado;

                    // The form finishes its initial load before data is registered, because
                    // CargaDatos reads the form's dataset.
                    await MBaseForm.CargaInicial();

                    // Not awaited, so true is returned while the data is still loading.
                    AplicaDatosAsync();
                    return true;
                }
            }
            catch
            {
            }
            finally { ColocaColumnasGrid(); }
            return false;
        }

        /// <summary>
        /// Invokes the type's parameterless constructor; a null type, a missing constructor or a
        /// failing constructor all give null.
        /// </summary>
        private object GetNewObject(Type t)
        {
            try
            {
                return t.GetConstructor(new Type[0]).Invoke(new object[0]);
            }
            catch { }
            return null;
        }



        /// <summary>
        /// A general selection gives its full path; a personal one gives the shared
        /// ReportePersonalizado.frx file in the reports root, which GeneraFicheroPersonalizado
        /// rewrites for each personal selection.
        /// </summary>
        private String FicheroReporteSeleccionado
        {
            get
            {
                DataRowView GenSel = ListGenerales.SelectedItem as DataRowView;
                if (GenSel == null)
                {
                    if (ListPersonalizados.SelectedItem == null)
                    {
                        return null;
                    }

                    return Path.Combine(BaseFrx.DirReportes, "ReportePersonalizado.frx");
                }
                return GenSel["Value"].ToString();
            }
        }

        /// <summary>
        /// Display of the general row or RPeNombre of the personal row; it keys the "Copias_"
        /// setting and is passed to the form and to ImpresoCorrecto.
        /// </summary>
        private String NombreReporteSeleccionado
        {
            get
            {
                DataRowView GenSel = ListGenerales.SelectedItem as DataRowView;
                if (GenSel == null)
                {
                    DataRowView PerSel = ListPersonalizados.SelectedItem as DataRowView;
                    if (PerSel == null)
                    {
                        return null;
                    }
                    return PerSel["RPeNombre"].ToString();
                }
                return GenSel["Display"].ToString();
            }
        }
        private Boolean CargandoFrx
        {
            get
            {
                // A control that has not yet loaded any report counts as loading, so actions are
                // refused until the first CargaFrx has started.
                return this.EnCargaFrx || mBaseFrx == null;
            }
            set
            {
                this.EnCargaFrx = value;
            }
        }

        /// <summary>
        /// Selecting a general report enables Aceptar, clears the personal selection and starts
        /// loading; the personal list's handler does nothing for the resulting null selection.
        /// </summary>
        private void ListGenerales_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListGenerales.SelectedItem != null)
            {
                BaseModal.BtnAceptar.IsEnabled = true;
                ListPersonalizados.SelectedIndex = -1;
                CargaFrx(); // no se ejecuta como asincrono a pose
                // The copy count is read right after CargaFrx starts, using the name of the newly
                // selected report.
                Copias.Value = Fun.ToInt(ReadCfg("Copias_" + NombreReporteSeleccionado), 1);
            }
        }

        /// <summary>
        /// Clears the general selection, writes the report's bytes from the database to the shared
        /// file, and only then starts loading it.
        /// </summary>
        private async void ListPersonalizados_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListPersonalizados.SelectedItem != null)
            {
                BaseModal.BtnAceptar.IsEnabled = true;
                ListGenerales.SelectedIndex = -1;
                // Must finish before CargaFrx, because CargaFrx reads the file that this writes.
                await GeneraFicheroPersonalizado();
                CargaFrx(); // no se ejecuta como asincrono a pose
                Copias.Value = Fun.ToInt(ReadCfg("Copias_" + NombreReporteSeleccionado), 1);
            }
        }

        /// <summary>
        /// Overwrites the shared ReportePersonalizado.frx with the selected personal report's
        /// bytes; the general selection was cleared first, so the path is that shared file.
        /// </summary>
        private async Task GeneraFicheroPersonalizado()
        {
            DataRowView drSel = (DataRowView)ListPersonalizados.SelectedItem;

            // The old file is deleted before the new bytes are written.
            File.Delete(FicheroReporteSeleccionado);
            String Fichero = FicheroReporteSeleccionado;
            Byte[] Bytes = await DbCore.GetReportesPersonalesFichero((Guid)drSel["RPeId"]);
            File.WriteAllBytes(Fichero, Bytes);
        }

        /// <summary>
        /// After the designer closes, reads the shared file back and uploads it only when its MD5
        /// differs from the stored RPeMd5; returns true only when it saved something.
        /// </summary>
        private async Task<Boolean> CargaFicheroPersonalizado()
        {
            try
            {
                DataRowView drSel = ListPersonalizados.SelectedItem as DataRowView;
                if (drSel != null)
                {
                    // Any failure, such as reading the file, is shown in a dialog and gives false.
                    Byte[] Datos = File.ReadAllBytes(FicheroReporteSeleccionado);
                    InfoRpt Info = new InfoRpt(FicheroReporteSeleccionado);

                    drSel["RPeDescripcion"] = Info.Nombre;
                    // The row's description is updated from the file's title even when the content
                    // has not changed.
                    if (DbBase.GetMD5(Datos) != drSel["RPeMd5"].ToString())
                    {
                        await DbCore.SetReportesPersonalesFichero((Guid)drSel["RPeId"], Info.Nombre, Datos);
                        NotificarDatosGuardados(1, "ReportesPersonales");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                await Alertas.Aviso(e.Message, null, Alertas.Animaciones.Si, false, true);
                return false;
            }
        }

        /// <summary>
        /// Copies the selected report, general or personal, into a new personal report under a
        /// user-given name, reloads the lists and opens the new report in the designer.
        /// </summary>
        private async void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            if (LibreOffice) { Alertas.Toast("Los reportes de LibreOffice no se pueden personalizar.", ToastTipos.Info); return;}
            if (NombreReporteSeleccionado == null) { Alertas.Toast("Es necesario seleccionar un reporte", ToastTipos.Info); return; }
            if (!PedirPrivilegio("Reportes", TiposPrivilegio.Crear)) { return; }

            // The new id is created before the user names the report, and it is used only if the
            // name is accepted.
            Guid RPeId = Guid.NewGuid();
            Byte[] Bytes = null;
            //si el origen es general
            if (ListGenerales.SelectedItem != null)
            {
                Bytes = File.ReadAllBytes(this.FicheroReporteSeleccionado);
            }
            // si el origen es personalizado
            DataRowView drSel = ListPersonalizados.SelectedItem as DataRowView;
            // The bytes of a personal report come from the database, not from the shared file, so
            // unsaved changes in that file are not copied.
            if (drSel != null)
            {
                Bytes = await DbCore.GetReportesPersonalesFichero((Guid)drSel["RPeId"]);
            }

            Modal.CurrentModal = BaseModal;
            // A general report is suggested as "<name> Personalizado" and a personal one under its
            // own name; a null result means the user cancelled.
            String Nombre = ModalTexto.Abre(NombreReporteSeleccionado + (ListGenerales.SelectedItem != null ? " Personalizado" : ""), "Reporte personalizado", "Nombre");
            if (Nombre != null)
            {
                // The name must pass the file-name check and be at most 50 characters long.
                if (!Fun.ValidarNombreArchivoSinExtension(Nombre))
                {
                    Alertas.Toast("Nombre del reporte incorrecto (permitido letras, números, guiones bajos y espacios)", ToastTipos.Warning);
                    return;
                }
                else
                {
                    if (Nombre.Length > 50)
                    {
                        Alertas.Toast("El nombre del reporte supera los 50 caracteres (Actualmente " + Nombre.Length.ToString() + " caracteres).", ToastTipos.Warning);
                        return;
                    }
                }

                // si ya existía un reporte con el mismo nombre, avisa y vuelve
                DataTable dtListPersonalizados = (ListPersonalizados.ItemsSource as DataView).Table;
                // Only names still in the list table are checked, and hidden personal reports were
                // deleted from that table when it was loaded.
                if (dtListPersonalizados.Select("RPeNombre = '" + Nombre + "'").Length > 0)
                {
                    Alertas.Toast("Nombre repetido.", ToastTipos.Info);
                    return;
                }

                await DbCore.AddReportesPersonalesNombre(RPeId, this.GrupoReporte, Nombre, Bytes);
                // The list reload is not awaited; the lookup below runs 100 ms later, and if the
                // new name is not found by then, nothing is selected or designed.
                CargarListadoReportes();

                LanzaEnOtroHilo(100, (b, c) =>
                 {
                     dtListPersonalizados = (ListPersonalizados.ItemsSource as DataView).Table;
                     for (Int32 i = 0; i < dtListPersonalizados.Rows.Count; i++)
                     {
                         if (dtListPersonalizados.Rows[i]["RPeNombre"].ToString() == Nombre)
                         {
                             ListPersonalizados.SelectedIndex = i;
                             // The original sender is passed, so the designer still asks for the
                             // privilege.
                             ButtonMod_Click(sender, e);
                             return;
                         }
                     }
                 });
            }
        }

        /// <summary>
        /// Opens the selected report in the designer, uploads a changed personal report and then
        /// reloads the preview; without a personal selection, only AdminEditorReportes allows it.
        /// </summary>
        private async void ButtonMod_Click(object sender, RoutedEventArgs e)
        {
            if (LibreOffice) { Alertas.Toast("Los reportes de LibreOffice no se pueden personalizar.", ToastTipos.Info); return; }
            if (ListPersonalizados.SelectedItem == null && !ConfigLocal.AdminEditorReportes)
            {
                Alertas.Toast("Es necesario seleccionar un reporte personalizado", ToastTipos.Info); return;
            }
            // A null sender skips the privilege request.
            if (sender != null && !PedirPrivilegio("Reportes", TiposPrivilegio.Imprimir)) { return; }
            // The designer saves to the selected file: the shared file for a personal report, or
            // the template itself for a general one.
            mBaseFrx.report.FileName = FicheroReporteSeleccionado;
            mBaseFrx.DesignReport();
            // For a general report there is no personal selection, so nothing is uploaded.
            await CargaFicheroPersonalizado();
            try
            {
                Refresh();
            }
            catch (Exception ex)
            {
                Alertas.Toast("Error en reporte", ex);
            }
        }

        /// <summary>
        /// Renames the selected personal report in the database and in its list row after checking
        /// that the name is present, valid and at most 50 characters long.
        /// </summary>
        private void ButtonNombre_Click(object sender, RoutedEventArgs e)
        {
            if (LibreOffice) { Alertas.Toast("Los reportes de LibreOffice no se pueden personalizar.", ToastTipos.Info); return; }
            DataRowView drSel = ListPersonalizados.SelectedItem as DataRowView;
            if (drSel != null)
            {
                if (!PedirPrivilegio("Reportes", TiposPrivilegio.Imprimir)) { return; }

                // A cancelled or empty name stops the rename with a warning.
                String Nombre = ModalTexto.Abre(drSel["RPeNombre"].ToString(), "Reporte personalizado", "Nombre");
                if (String.IsNullOrEmpty(Nombre))
                {
                    Alertas.Toast("Nombre del reporte requerido)", ToastTipos.Warning);
                    return;
                }

                if (!Fun.ValidarNombreArchivoSinExtension(Nombre))
                {
                    Alertas.Toast("Nombre del reporte incorrecto (permitido letras, números, guiones bajos y espacios)", ToastTipos.Warning);
                    return;
                }
                else
                {
                    if (Nombre.Length > 50)
                    {
                        Alertas.Toast("El nombre del reporte supera los 50 caracteres (Actualmente " + Nombre.Length.ToString() + " caracteres).", ToastTipos.Warning);
                        return;
                    }
                }
                // The save is not awaited, and the row is updated at once, so the list shows the
                // new name.
                DbCore.SetReportesPersonalesNombre((Guid)drSel["RPeId"], Nombre);
                drSel["RPeNombre"] = Nombre;
            }
            else
            {
                Alertas.Toast("Es necesario seleccionar un reporte personalizado", ToastTipos.Info);
            }
        }

        /// <summary>
        /// Deletes the selected personal report after confirmation and reloads the lists only when
        /// the delete call reports success.
        /// </summary>
        private async void ButtonDel_Click(object sender, RoutedEventArgs e)
        {
            if (LibreOffice) { Alertas.Toast("Los reportes de LibreOffice no se pueden personalizar.", ToastTipos.Info); return; }
            Object drData = ListPersonalizados.SelectedItem;
            DataRowView drSel = drData as DataRowView;
            if (drSel != null)
            {
                if (!PedirPrivilegio("Reportes", TiposPrivilegio.Eliminar)) { return; }

                try
                {
                    Modal.CurrentModal = this.BaseModal;
                    // The viewer is hidden while the question is open, and the finally block shows
                    // it again whatever the answer.
                    BaseFastReport1.Visibility = Visibility.Hidden;
                    if (await Alertas.Pregunta("¿Está seguro de querer ELIMINAR?\n\n(No podrá deshacer esta acción)", Alertas.TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
                    {
                        if (await DbCore.delRow(DbCore.TablaReportesPersonales, (Guid)drSel["RPeId"], "RPeId"))
                        {
                            Alertas.Toast("Eliminado con éxito", ToastTipos.Success);
                            CargarListadoReportes();
                        }
                    }
                }
                finally { BaseFastReport1.Visibility = Visibility.Visible; }
            }
            else
            {
                Alertas.Toast("Es necesario seleccionar un reporte personalizado", ToastTipos.Info);
            }
        }
        /// <summary>
        /// Keys take the form Key_Group in the "Impresion" section, for example
        /// "Copias_Acta_Cartas"; the printer read in Loaded uses the same pattern with the key
        /// "Impresora".
        /// </summary>
        private String ReadCfg(String Key)
        {
            return ConfigLocal.Read("Impresion", Key + "_" + GrupoReporte);
        }
        /// <summary>
        /// Writes only when the value differs from the stored one.
        /// </summary>
        private void WriteCfg(String Key, String Valor)
        {
            if (ConfigLocal.Read("Impresion", Key + "_" + GrupoReporte) != Valor)
            {
                ConfigLocal.Write("Impresion", Key + "_" + GrupoReporte, Valor);
            }
        }

        /// <summary>
        /// Saves the checkbox and refreshes; the box is part of the client-table cache key, so the
        /// refresh queries those tables again.
        /// </summary>
        private void ComboFirma_Click(object sender, RoutedEventArgs e)
        {
            ConfigLocal.Write("FirmaDirector", ComboFirma.IsChecked == true);
            Refresh();        
        }

        /// <summary>
        /// Prints the loaded report with the chosen printer and copy count, marks collected
        /// invoices as printed, and lets any hosted form decide whether the modal closes.
        /// </summary>
        public async override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every guard shows a dialog and returns, leaving the modal open.
                if (CargandoFrx) { await Alertas.Aviso("El reporte se está cargando, espere..."); return; }
                if (NombreReporteSeleccionado == null || mBaseFrx == null) { await Alertas.Aviso("Seleccione un reporte"); return; }
                // A LibreOffice report is never printed from here; the user prints it from the
                // generated file.
                if (LibreOffice) { await Alertas.Aviso("Imprima desde LibreOffice al generar y abrir el archivo para impresión."); return; }

                // Saving the config and applying printer, copies and duplex must happen before
                // printing, because the print uses these settings.
                ConfigurarImpresora();
                // ReportInfo.Version "Matricial" selects the dot-matrix print path.
                if (mBaseFrx.report.ReportInfo.Version == "Matricial") { mBaseFrx.PrintReportMatricial(); }
                else { mBaseFrx.PrintReport(); }
                
                // The invoice ids are marked as printed without awaiting the call.
                if (listaFraIds.Count() > 0)
                    DbCore.setFraImpresaAsync(listaFraIds);

                if (MBaseForm != null)
                {
                    // When the form does not confirm the print, the whole accept path runs again,
                    // including another print, until it confirms or an exception occurs.
                    if (await MBaseForm.ImpresoCorrecto(NombreReporteSeleccionado)) { base.Aceptar_Click(sender, e); }
                    else { Aceptar_Click(sender, e); }
                }
                else { base.Aceptar_Click(sender, e); }
            }
            catch (Exception ex)
            {
                Fun.RegistraError("PreImpresion.Aceptar_Click", Fun.RemoveInvalidXmlChars(ex.Message) + Environment.NewLine, Fun.RemoveInvalidXmlChars(ex.StackTrace), DbCore.BBDD, DbCore.Maquina, DbCore.AppVersion.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Stores the printer, the list the report came from, the report name and its copy count
        /// for this group, then applies printer, copies and duplex to the report.
        /// </summary>
        private void ConfigurarImpresora()
        {
            // actualiza propiedades en caché            
            WriteCfg("Impresora", ComboImpresoras.Text);
            // "0" marks a general report and "1" a personal one, matching the values that
            // CargarListadoReportes reads back.
            WriteCfg("EsPersonal", ListGenerales.SelectedItem != null ? "0" : "1");
            WriteCfg("Reporte", this.NombreReporteSeleccionado);
            // The copy count is stored per report name, so each report in a group keeps its own
            // count.
            WriteCfg("Copias_" + this.NombreReporteSeleccionado, Copias.Value.ToString());

            // actualiza propiedades reporte
            if (mBaseFrx != null && mBaseFrx.report != null)
            {
                // The print dialog is shown only when the "show settings" checkbox is checked.
                PrintSettings Propiedades = mBaseFrx.report.PrintSettings;
                Propiedades.ShowDialog = CheckShowPrintSettings.IsChecked == true;
                mBaseFrx.report.PrintSettings.Printer = ComboImpresoras.Text;
                mBaseFrx.report.PrintSettings.Copies = Convert.ToInt16(Copias.Value);
                // Duplex is reset before each print and then taken from the first page, when that
                // page is a ReportPage.
                mBaseFrx.report.PrintSettings.Duplex = Duplex.Default; // Reset
                if ((mBaseFrx.report.Pages as IList).Count > 0)
                {
                    ReportPage Pagina = (mBaseFrx.report.Pages as IList)[0] as ReportPage;
                    if (Pagina != null)
                    {
                        mBaseFrx.report.PrintSettings.Duplex = Pagina.Duplex;
                    }
                }
            }
        }

        /// <summary>
        /// Names of hidden general reports for this group, compared with file names without
        /// extension; "Acta|Boletin" gives two names.
        /// </summary>
        public List<String> GetGeneralesOcultos()
        {
            // siempre privilegio usuario -ya que es del usuario-
            String Con = DbCore.Privilegios.GetConfig("GeneralesOcultos_" + GrupoReporte, true);
            // An empty setting gives an empty list, so no report is hidden.
            if (Con != String.Empty)
            {
                return Con.Split('|').ToList<String>();
            }
            return new List<string>();
        }

        /// <summary>
        /// Joins the names with the '|' separator that GetGeneralesOcultos splits on, and stores
        /// them under this group's key.
        /// </summary>
        public void SetGeneralesOcultos(List<String> Valores)
        {
            StringBuilder sb = new StringBuilder();
            foreach (String Valor in Valores)
            {
                Fun.Concatena(ref sb, Valor, "|", true);
            }

            DbCore.Privilegios.SetConfig("GeneralesOcultos_" + GrupoReporte, sb.ToString());
        }

        /// <summary>
        /// Names of hidden personal reports for this group, compared with RPeNombre in the personal
        /// list.
        /// </summary>
        public List<String> GetPersonalesOcultos()
        {
            // siempre privilegio usuario -ya que es del usuario-
            String Con = DbCore.Privilegios.GetConfig("PersonalesOcultos_" + GrupoReporte, true);
            if (Con != String.Empty)
            {
                return Con.Split('|').ToList<String>();
            }
            return new List<string>();
        }

        /// <summary>
        /// Stores the hidden personal names for this group with the same '|' separator that
        /// GetPersonalesOcultos splits on.
        /// </summary>
        public void SetPersonalesOcultos(List<String> Valores)
        {
            StringBuilder sb = new StringBuilder();
            foreach (String Valor in Valores)
            {
                Fun.Concatena(ref sb, Valor, "|", true);
            }

            DbCore.Privilegios.SetConfig("PersonalesOcultos_" + GrupoReporte, sb.ToString());
        }

        /// <summary>
        /// Saved locally; Loaded restores it and ConfigurarImpresora uses it to decide whether the
        /// print dialog appears.
        /// </summary>
        private void CheckShowPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            ConfigLocal.Write("ShowPrintSettings", CheckShowPrintSettings.IsChecked == true);
        }
    }
}
