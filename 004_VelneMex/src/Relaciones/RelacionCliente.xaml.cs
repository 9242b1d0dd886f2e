/*
 * Shows and edits one client's entry in a relation group inside a modal, which Abre opens with the
 * relation, group, entry and client ids. On load it reads the relation row, the entry row, the
 * client row and the group row. The relation's type code and type names decide which panels,
 * combos and fee selectors appear, and the load also builds alerts that can block acceptance. The
 * entry row sits in dsBase and is reached through DrBase, which the later handlers read and write.
 * Aceptar_Click validates, may release or use a fee and may print, and Grabar then saves dsBase,
 * adds charges for new entries and runs any queued SQL.
 */
using TorleLio;
using static TorleLio.dbAccess;

using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Impresion;

using MahApps.Metro.IconPacks;

using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MahApps.Metro.Controls.Dialogs;

namespace VelneMex.Relaciones
{
    /// <summary>
    /// Lógica de interacción para RelacionCliente.xaml
    /// </summary>
    public partial class RelacionCliente : BaseControlModal
    {
        /// <summary>
        /// Both buttons are set only by InitializeButtons, which the Loaded handler calls first.
        /// Handlers that enable them or hide their parent StackPanel depend on loading having run.
        /// </summary>
        private Button BtnImp, BtnBloqueo;
        /// <summary>
        /// Abre fills these ids. A ReCId equal to DbCore.ConstanteNuevoId is replaced during
        /// loading by the loaded row's own id. CliId is overwritten from the row when an existing
        /// entry is opened.
        /// </summary>
        public System.Guid ReCId, RelId, ReAId, CliId;
        /// <summary>
        /// Holds only the entry table once loading reaches it. Grabar sends this whole set to
        /// setDataSet, and Imprimir_Click prints from a copy of it.
        /// </summary>
        private DataSet dsBase;
        /// <summary>
        /// Gives the first row of the first table, or null while dsBase is unset or empty. This is
        /// why Aceptar_Click checks it for null before anything else.
        /// </summary>
        public DataRow DrBase => dsBase != null && dsBase.Tables.Count > 0 && dsBase.Tables[0].Rows.Count > 0 ? dsBase.Tables[0].Rows[0] : null;
        /// <summary>
        /// drReT is the relation row and drReA the group row. Both are kept after loading for
        /// alerts, validation and printing.
        /// </summary>
        private DataRow drReT, drReA;
        /// <summary>
        /// ReCRTECodeOld keeps ReCRTECode as it stood at the end of loading, so Aceptar_Click can
        /// detect a move away from "N". SqlPost holds the SQL returned by the DGT convocation
        /// lookup, and Grabar executes it after saving whenever it is not empty.
        /// </summary>
        private string ReCRTECodeOld = string.Empty, SqlPost = string.Empty;
        public int CodPosSeleccionado;
        private bool EsCursoA { get; set; }
        private bool EsPxP { get; set; }
        private bool EsDGT { get; set; }
        private bool EsManiobra { get; set; }
        private bool EsTeorica { get; set; }
        private bool EsCirculacion { get; set; }
        /// <summary>
        /// Becomes true only when the loaded entry row has no ReCReAId. It then drives the
        /// defaults, the numbering, the capacity warnings and the extra validation for new entries.
        /// </summary>
        private bool EsNuevo { get; set; }

        public RelacionCliente()
        {
            InitializeComponent();
            // Button creation and all data loading happen in the Loaded handler rather than in the
            // constructor.
            Loaded += RelacionCliente_Loaded;
        }

        /// <summary>
        /// The modal's button bar and back title start hidden, and the Loaded handler shows them
        /// again whether loading ends or fails. The title becomes "Añadir a relación" when ReCId is
        /// the new-id constant. The result is true only when m.Abre returns exactly true, so a null
        /// or false result counts as not accepted.
        /// </summary>
        public static bool Abre(System.Guid RelId, System.Guid ReAId, System.Guid ReCId, System.Guid CliId)
        {
            var ctlViewBase = new RelacionCliente { ReCId = ReCId, RelId = RelId, ReAId = ReAId, CliId = CliId };
            BaseModal m = new BaseModal { Botonera = { Visibility = Visibility.Hidden } };
            m.TitleVolver.Visibility = Visibility.Hidden;

            string title = "Detalle de relación";
            if (ReCId == DbCore.ConstanteNuevoId)
                title = "Añadir a relación";

            return m.Abre(title, ctlViewBase, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.FileEdit, MahApps.Metro.IconPacks.PackIconMaterialKind.DotsHorizontal, false, false) == true;
        }

        protected virtual void ImprimirCartas_Click(object sender, RoutedEventArgs e)
        {
            // Temporarily points the shared DbCore.IdSeleccionado at this client so the
            // "Cartas"/"Clientes" preview works on it. The finally block restores the previous
            // value even if the preview throws.
            var p = DbCore.IdSeleccionado;
            DbCore.IdSeleccionado = CliId;
            try
            {
                PreImpresion.Abre("Cartas", "Clientes", new DataSet());
            }
            finally { DbCore.IdSeleccionado = p; }
        }
        protected virtual void ImprimirImpresos_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same swap and restore of DbCore.IdSeleccionado as ImprimirCartas_Click,
            // here for the "Impresos"/"oficiales" preview.
            var p = DbCore.IdSeleccionado;
            DbCore.IdSeleccionado = CliId;
            try
            {
                PreImpresion.Abre("Impresos", "oficiales", new DataSet());
            }
            finally { DbCore.IdSeleccionado = p; }
        }

        /// <summary>
        /// Each checkbox enables only its own convocation box, and a null IsChecked counts as
        /// unchecked.
        /// </summary>
        private void CheckPrueba_Click(object sender, RoutedEventArgs e) => TextPrueba.IsEnabled = CheckPrueba.IsChecked == true;
        private void CheckPruebaAux_Click(object sender, RoutedEventArgs e) => TextPruebaAux.IsEnabled = CheckPruebaAux.IsChecked == true;

        private void InitializeButtons()
        {
            // Of the four buttons added to the modal's bar, only the print and unlock buttons are
            // kept in fields.
            BtnImp = BaseModal.Botonera.AddBoton("Imprimir|solicitud", MahApps.Metro.IconPacks.PackIconMaterialKind.FileDocumentEditOutline, Imprimir_Click);
            BaseModal.Botonera.AddBoton("Cartas e|informes", MahApps.Metro.IconPacks.PackIconModernKind.EmailOutline, ImprimirCartas_Click);
            BaseModal.Botonera.AddBoton("Impresos|oficiales", MahApps.Metro.IconPacks.PackIconModernKind.PrintPreview, ImprimirImpresos_Click);
            BtnBloqueo = BaseModal.Botonera.AddBoton("Saltarse|bloqueo", MahApps.Metro.IconPacks.PackIconFontAwesomeKind.UnlockAltSolid, Bloqueo_Click);
        }
        /// <summary>
        /// The steps run in a fixed order: buttons, relation row and flags, entry row, client row,
        /// group row, alerts, then fees. The type flags must be set before the entry row is filled,
        /// because the new-entry defaults read EsCursoA. On any exception the detail panel, bar and
        /// title are still shown and the loading panel hidden before the exception is rethrown.
        /// </summary>
        private async void RelacionCliente_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                InitializeButtons();
                EsNuevo = false;
                DataTable dtRel = await DbCore.getTable("vistaRelaciones", RelId);
                // Adds an extra column so the group label found later (teacher or section) can
                // bind through GridRelacion's data context.
                dtRel.Columns.Add("_Agrupacion");
                drReT = dtRel.Rows[0];
                // A ReTReRCode of 1, 2 or 3 marks a DGT relation, and each of those values sets
                // exactly one of EsTeorica, EsManiobra and EsCirculacion. A code of 4, for
                // example, leaves all four flags false.
                EsDGT = (int)drReT["ReTReRCode"] >= 1 && (int)drReT["ReTReRCode"] <= 3;
                EsManiobra = (int)drReT["ReTReRCode"] == 2; // Maniobra
                EsTeorica = (int)drReT["ReTReRCode"] == 1; // Teorica
                EsCirculacion = (int)drReT["ReTReRCode"] == 3; // Circulacion
                GridRelacion.DataContext = dtRel.DefaultView[0];
                GridDGT.Visibility = EsDGT.BoolToVisibility();
                // These are two independent name checks on the relation type. If both were true,
                // the Curso A branch below would win and GridPxP would not be touched.
                EsCursoA = await DbCore.EsReTNombre((System.Guid)drReT["ReTId"], "Curso A");
                EsPxP = await DbCore.EsReTNombre((System.Guid)drReT["ReTId"], "PxP");
                if (EsCursoA)
                {
                    // The three class combos are filled without awaiting. AreClassesSelected later
                    // requires a selection in each one for new Curso A entries.
                    ComboUtils.CargaComboAsync(ComboTeorica, DbCore.getComboClases(true, (System.Guid)drReT["RelId"], "TEÓRICO"));
                    ComboUtils.CargaComboAsync(ComboManiobras, DbCore.getComboClases(true, (System.Guid)drReT["RelId"], "MANIOBRAS"));
                    ComboUtils.CargaComboAsync(ComboCirculacion, DbCore.getComboClases(true, (System.Guid)drReT["RelId"], "CIRCULACIÓN"));
                    GridClasesCurso.Visibility = Visibility.Visible;
                    GridNumCur.Visibility = Visibility.Visible;
                    PanelTasa3.Visibility = Visibility.Visible;
                    PanelTasa1.Visibility = Visibility.Collapsed;
                }
                else
                {
                    GridPxP.Visibility = EsPxP.BoolToVisibility();
                    if (EsPxP)
                    {
                        CargaComboReCPxPPerfil();
                        CargaComboReCPxPTipo();
                    }

                    GridClasesCurso.Visibility = Visibility.Collapsed;
                    GridNumCur.Visibility = Visibility.Collapsed;
                    PanelTasa3.Visibility = Visibility.Collapsed;
                    PanelTasa1.Visibility = Visibility.Visible;
                    // Outside Curso A, the vehicle grid moves to row 4 with a row span of 3.
                    GridVehiculo.SetValue(Grid.RowSpanProperty, 3);
                    GridVehiculo.SetValue(Grid.RowProperty, 4);
                }

                TextReCNClases.Visibility = ((bool)drReT["ReTDepenPrf"]).BoolToVisibility();
                dsBase = new DataSet();
                DataTable dt = await DbCore.getTable("RelacionClientes", ReCId);
                // The _Alertas column starts as an empty string on the single entry row.
                dt.Columns.Add("_Alertas");
                dt.Rows[0]["_Alertas"] = string.Empty;
                // A missing ReCReAId means the fetched row is not stored yet. It is filled with
                // the group, client, current user, next order number and class count.
                if (dt.Rows[0]["ReCReAId"].IsNullOrDbNull())
                {
                    EsNuevo = true;
                    dt.Rows[0]["ReCReAId"] = ReAId;
                    dt.Rows[0]["ReCCliId"] = CliId;
                    dt.Rows[0]["ReCUsuId"] = DbCore.UsuIdSeleccionada;
                    dt.Rows[0]["ReCOrden"] = await DbCore.MaxOrdenRelacionClientes(ReAId);
                    dt.Rows[0]["ReCNClases"] = await DbCore.GetClasesRelacionCliente(CliId, (System.Guid)drReT["RelId"]);
                    // Takes the next Curso A certificate number with step 1. Cancelar_Click gives
                    // it back with step -1 when the numbering grid is visible for a new entry, so
                    // the two calls must stay paired.
                    if (EsCursoA && EsNuevo)
                        dt.Rows[0]["ReCNumCur"] = DbCore.setNumeraciones(DbCore.ConstanteNumeracionCertificadoCursoAId, DbCore.SecIdSeleccionada, 1);
                }
                else
                {
                    // For an existing entry the client comes from the stored row, replacing the
                    // CliId that Abre passed in.
                    CliId = (System.Guid)dt.Rows[0]["ReCCliId"];
                    if (dt.Rows[0]["ReCNClases"].IsNullOrDbNull()) dt.Rows[0]["ReCNClases"] = await DbCore.GetClasesRelacionCliente(CliId, (System.Guid)drReT["RelId"]);
                }
                DataTable dtCli = await DbCore.getTable("vistaClientes", CliId, "inner join Permisos on PerId = CliPerId inner join ClienteTipos on TipId = CliTipId");
                // Builds a two-line display value: the identifier, a newline, then the full name.
                dtCli.Rows[0]["_CliIdentificador"] = $"{dtCli.Rows[0]["_CliSoloIdentificador"]?.ToString()}{Environment.NewLine}{dtCli.Rows[0]["_CliNombreCompleto"]?.ToString()}";
                GridAlumno.DataContext = dtCli.DefaultView[0];
                // From here on ReCId holds the row's real id instead of the new-id constant.
                if (ReCId == DbCore.ConstanteNuevoId)
                    ReCId = (System.Guid)dt.Rows[0]["ReCId"];
                DataContext = dt.DefaultView[0];
                // DrBase returns a row only after this Add. Everything that reads DrBase therefore
                // depends on loading having reached this point.
                dsBase.Tables.Add(dt);
                FotoCli.ImaOrigenId = CliId;

                #region Vehiculos

                // The auxiliary vehicle label comes from the client's permission:
                // PerLitVehAuxManiobra for manoeuvre relations and PerLitVehAuxCirculacion
                // otherwise. A null or empty label hides PanelVehAux, which also drops its
                // required-vehicle check in EsTodoValido.
                var perLit = "PerLitVehAuxCirculacion";
                if (EsManiobra)
                    perLit = "PerLitVehAuxManiobra";
                if (dtCli.Rows[0][perLit].IsNullOrDbNull() || string.IsNullOrEmpty(dtCli.Rows[0][perLit].ToString()))
                    PanelVehAux.Visibility = Visibility.Collapsed;
                else
                {
                    LitVehAux.Content = dtCli.Rows[0][perLit].ToString();
                    // New entries whose permission has PerVehAuxCompartido get the auxiliary
                    // vehicle prefilled from the group.
                    if (EsNuevo && (bool)dtCli.Rows[0]["PerVehAuxCompartido"])
                        dt.Rows[0]["ReCVehIdAux"] = await DbCore.GetRelacionClientesVehAcompanamiento(ReAId);
                }

                #endregion Vehiculos

                DataTable dtReA = await DbCore.getTable("RelacionAgrupaciones", ReAId);
                drReA = dtReA.Rows[0];
                // ReTDepenPrf decides whether the group is labelled by its teacher (photo and user
                // identifier) or by its section. The watermark text follows the same choice.
                if ((bool)drReT["ReTDepenPrf"])
                {
                    FotoPrf.Visibility = Visibility.Visible;
                    FotoPrf.ImaOrigenId = (System.Guid)dtReA.Rows[0]["ReAPrfUsuId"];
                    dtRel.Rows[0]["_Agrupacion"] = await DbCore.GetCampo("vistaUsuarios", "_UsuIdentificador", (System.Guid)drReA["ReAPrfUsuId"]);
                    TextBoxAgrupacion.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, Traduce("Profesor"));
                }
                else
                {
                    dtRel.Rows[0]["_Agrupacion"] = await DbCore.GetCampo("vistaSecciones", "_SecIdentificador", (System.Guid)drReA["ReASecId"]);
                    TextBoxAgrupacion.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, Traduce("Sección"));
                }
                FechaIni.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, drReT["ReTLitFechaIni"].ToString());
                FechaFin.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, drReT["ReTLitFechaFin"].ToString());
                TextPrueba.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Convocatoria " + drReT["ReTLitPrueba"].ToString());
                // An empty ReTLitAuxPrueba hides the secondary convocation box. SetReECodeAux uses
                // the same literal to decide whether ReCReECodeAux gets a value.
                if (!string.IsNullOrEmpty(drReT["ReTLitAuxPrueba"].ToString()))
                    TextPruebaAux.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Convocatoria " + drReT["ReTLitAuxPrueba"].ToString());
                else
                    TextPruebaAux.Visibility = Visibility.Collapsed;

                GridVehiculo.Visibility = ((bool)drReT["ReTAsignaVeh"]).BoolToVisibility();
                PanelRva.Visibility = (EsCirculacion).BoolToVisibility();
                if (GridVehiculo.Visibility == Visibility.Visible)
                {
                    // A null teacher id on the group falls back to Guid.Empty when the vehicle
                    // lists are requested.
                    var PerIdProf = dtReA.Rows[0].Field<System.Guid?>("ReAPrfUsuId") ?? System.Guid.Empty;
                    // The lists load asynchronously. The callback selects the first item only for
                    // new entries with at least one item, so existing entries keep their bound
                    // selection.
                    ComboUtils.CargaItemsSourceAsync(ListBoxVeh, DbCore.getComboVehiculos(dt.Rows[0]["ReCVehId"], new List<string> { Fun.ToSql(dtCli.Rows[0]["PerId"]) }, PerIdProf), (b, c) => {
                        if (EsNuevo && ListBoxVeh.Items.Count > 0)
                            ListBoxVeh.SelectedIndex = 0;
                    });
                    if (PanelVehAux.Visibility == Visibility.Visible)
                        ComboUtils.CargaItemsSourceAsync(ListBoxVehAux, DbCore.getComboVehiculos(dt.Rows[0]["ReCVehIdAux"], new List<string> { Fun.ToSql(dtCli.Rows[0]["PerId"]) }, PerIdProf), (b, c) => {
                            if (EsNuevo && ListBoxVehAux.Items.Count > 0)
                                ListBoxVehAux.SelectedIndex = 0;
                        });
                    // The teacher picker appears only for circulation relations whose ReTDepenPrf
                    // is false.
                    PanelProfesor.Visibility = (!(bool)drReT["ReTDepenPrf"] && EsCirculacion).BoolToVisibility();
                    if (PanelProfesor.Visibility == Visibility.Visible)
                        ComboUtils.CargaItemsSourceAsync(ListBoxProfesor, DbCore.getComboUsuariosAsync(false, false, true, true), (b, c) => {
                            if (EsNuevo && ListBoxProfesor.Items.Count > 0)
                                ListBoxProfesor.SelectedIndex = 0;
                        });
                }

                // drPer stays null unless the relation is DGT and the entry is new. It is passed
                // to GetAlertasRelacion in every case.
                DataRow drPer = null;
                if (EsDGT)
                {
                    ComboUtils.CargaComboAsync(ComboExpediente, DbCore.getComboRelacionTExp());
                    if (EsDGT && EsNuevo)
                        drPer = (await DbCore.GetRelaciones_PermisosDGT(CliId)).Rows[0];
                    if (EsTeorica && EsNuevo)
                    {
                        // A new theory entry shows only the boxes its permission allows: PerComun
                        // keeps the main box and PerEspecifico keeps the auxiliary box. If neither
                        // flag is set, both boxes come back without checkboxes. If both are set,
                        // both checkboxes also appear so the user chooses.
                        TextPrueba.Visibility = (bool)drPer["PerComun"] ? TextPrueba.Visibility : Visibility.Collapsed;
                        TextPruebaAux.Visibility = (bool)drPer["PerEspecifico"] ? TextPruebaAux.Visibility : Visibility.Collapsed;
                        if (TextPrueba.Visibility == Visibility.Collapsed && TextPruebaAux.Visibility == Visibility.Collapsed)
                        {
                            TextPrueba.Visibility = Visibility.Visible;
                            TextPruebaAux.Visibility = Visibility.Visible;
                        }
                        else if ((bool)drPer["PerComun"] && (bool)drPer["PerEspecifico"])
                        {
                            CheckPrueba.Visibility = Visibility.Visible;
                            CheckPruebaAux.Visibility = Visibility.Visible;
                        }
                    }
                    // An existing entry shows a box only when its stored code is not DBNull. A new
                    // entry instead runs the DGT convocation lookup, appends any message as
                    // information, and keeps the returned SQL for Grabar.
                    if (!EsNuevo)
                    {
                        TextPrueba.Visibility = (dt.Rows[0]["ReCReECode"] != DBNull.Value).BoolToVisibility();
                        TextPruebaAux.Visibility = (dt.Rows[0]["ReCReECodeAux"] != DBNull.Value).BoolToVisibility();
                    }
                    else
                    {
                        var result = await DbCore.GetRelaciones_ConvocatoriasDGT(CliId, (System.Guid)drReT["ReTId"], dt.Rows[0]);
                        if (!string.IsNullOrEmpty(result.Mensaje))
                            AppendText("Información: " + result.Mensaje);
                        SqlPost = result.SqlPost;
                    }
                }

                bool EsAlertas = false;
                // Alertas.
                foreach (AlertaRelacion a in DbCore.GetAlertasRelacion(EsNuevo, dtCli.Rows[0], drReT, dt.Rows[0], drReA, drPer))
                {
                    EsAlertas = true;
                    AppendText(a.Bloquea ? "BLOQUEO: " + a.Mensaje : "Advertencia: " + a.Mensaje, a.Bloquea ? Brushes.Red : null);
                    if (a.Bloquea)
                    {
                        BaseModal.BtnAceptar.IsEnabled = false;
                        MainPanel.IsEnabled = false;
                    }
                    if (a.NuevaSolitud)
                    {
                        if (dt.Rows[0]["ReCRTECode"].ToString() != "N")
                        {
                            dt.Rows[0]["ReCRTECode"] = "N";
                            dt.Rows[0]["ReCNExp"] = (int)dt.Rows[0]["ReCNExp"] + 1;
                            dt.Rows[0]["ReCCExp"] = 1;
                        }
                    }
                }

                // The alert text area and the "Alertas" button appear only when at least one alert
                // was produced.
                rtb.Visibility = EsAlertas.BoolToVisibility();
                if (EsAlertas)
                    BaseModal.Botonera.AddBoton("Alertas", MahApps.Metro.IconPacks.PackIconModernKind.WarningFull, Alertas_Click);

                if (EsNuevo) // Clientes con impresión bloqueada.
                    BtnImp.IsEnabled = BaseModal.BtnAceptar.IsEnabled;
                if (BaseModal.BtnAceptar.IsEnabled)
                    ((StackPanel)BtnBloqueo.Parent).Visibility = Visibility.Collapsed;

                #region Tasas

                if (EsDGT)
                {
                    // A DGT entry with a stored fee initialises ComboTasa1, and one without a fee
                    // hides it.
                    if (!dt.Rows[0]["ReCTasId"].IsNullOrDbNull())
                        await ComboTasa1.Inicia(System.Guid.Empty);
                    else ComboTasa1.Visibility = Visibility.Collapsed;
                }
                if (EsPxP)
                {
                    // The PxP profile is hidden for the "Parcial" type, matching
                    // ComboReCPxPTipo_SelectionChanged.
                    ComboReCPxPPerfil.Visibility = (dt.Rows[0]["ReCPxPTipo"].ToString() != "Parcial").BoolToVisibility();
                }

                if (EsCursoA)
                {
                    // For Curso A, a stored fee is shown locked. Otherwise ComboTasa3 is
                    // initialised with flags that differ between new and existing entries.
                    if (!dt.Rows[0]["ReCTasId"].IsNullOrDbNull())
                    {
                        await ComboTasa3.Inicia((System.Guid)dt.Rows[0]["ReCTasId"]);
                        ComboTasa3.IsEnabled = false;
                    }
                    else if (EsNuevo)
                        await ComboTasa3.Inicia(true, true);
                    else
                    {
                        await ComboTasa3.Inicia(false, true);
                        ComboTasa1.SelectedIndex = 0;
                    }
                }

                #endregion Tasas

                // Taken after the alerts ran, so an alert's reset to "N" counts as the original
                // value in Aceptar_Click.
                ReCRTECodeOld = DrBase["ReCRTECode"].ToString();

                PanelDetalle.Visibility = Visibility.Visible;
                BaseModal.Botonera.Visibility = Visibility.Visible;
                BaseModal.TitleVolver.Visibility = Visibility.Visible;
                PanelCargando.Visibility = Visibility.Collapsed;
            }
            catch (Exception ee)
            {
                PanelDetalle.Visibility = Visibility.Visible;
                BaseModal.Botonera.Visibility = Visibility.Visible;
                BaseModal.TitleVolver.Visibility = Visibility.Visible;
                PanelCargando.Visibility = Visibility.Collapsed;
                throw ee;
            }
        }
        private void CargaComboReCPxPPerfil()
        {
            // Profile list A to H, where each value equals its display text.
            DataTable dt = ComboUtils.DtVacio();
            ComboUtils.AddTodt("A", "A", dt);
            ComboUtils.AddTodt("B", "B", dt);
            ComboUtils.AddTodt("C", "C", dt);
            ComboUtils.AddTodt("D", "D", dt);
            ComboUtils.AddTodt("E", "E", dt);
            ComboUtils.AddTodt("F", "F", dt);
            ComboUtils.AddTodt("G", "G", dt);
            ComboUtils.AddTodt("H", "H", dt);
            ComboUtils.CargaCombo(ComboReCPxPPerfil, dt);
        }
        private void CargaComboReCPxPTipo()
        {
            // Fixed type list. Choosing "Parcial" hides the profile and clears it in
            // ComboReCPxPTipo_SelectionChanged.
            DataTable dt = ComboUtils.DtVacio();
            ComboUtils.AddTodt("B1", "B1", dt);
            ComboUtils.AddTodt("B2", "B2", dt);
            ComboUtils.AddTodt("B3", "B3", dt);
            ComboUtils.AddTodt("Adicional", "Adicional", dt);
            ComboUtils.AddTodt("Parcial", "Parcial", dt);
            ComboUtils.CargaCombo(ComboReCPxPTipo, dt);
        }
        private void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            // Prints only after a successful save, then disables Cancel. The relation row is
            // copied into a table named "Relaciones" and added to a copy of dsBase, so the preview
            // gets both the entry and the relation without changing the live set. The modal then
            // closes through the base accept handler, not this class's override.
            if (!Grabar())
                return;

            BaseModal.BtnCancelar.IsEnabled = false;

            DataTable dt = drReT.Table.Copy();
            dt.TableName = "Relaciones";

            DataSet ds = dsBase.Copy();
            ds.Tables.Add(dt);
            PreImpresion.Abre("Impresos", "Solicitud", ds);
            base.Aceptar_Click(sender, e);
        }
        private void Bloqueo_Click(object sender, RoutedEventArgs e)
        {
            // Requires the "Saltarse bloqueo" privilege. It undoes a blocking alert by re-enabling
            // Aceptar, the main panel and printing, and hides its own button.
            if (PedirPrivilegio("Saltarse bloqueo"))
            {
                ((StackPanel)BtnBloqueo.Parent).Visibility = Visibility.Collapsed;
                BaseModal.BtnAceptar.IsEnabled = true;
                MainPanel.IsEnabled = true;
                BtnImp.IsEnabled = true;
            }
        }

        private void ComboExpediente_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The fee panel and the print button are visible only while the entry's ReCRTECode is
            // "N".
            PanelTasa1.Visibility = (DrBase["ReCRTECode"].ToString() == "N").BoolToVisibility();
            ((StackPanel)BtnImp.Parent).Visibility = (PanelTasa1.Visibility);
        }

        private void AppendText(string text, Brush color = null)
        {
            // Splits on Environment.NewLine and drops empty pieces, so each line becomes its own
            // coloured run.
            foreach (string t in text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                AppendTextItem(t, color);
            }
        }
        private void AppendTextItem(string text, Brush color = null)
        {
            // With no colour given, the text is black on the light theme and white otherwise. The
            // text is translated, added at the document end, coloured with any failure ignored,
            // and closed with "\r".
            color = color ?? (MainWindow.Current.TemaClaro ? Brushes.Black : Brushes.White);
            var tr = new TextRange(rtb.Document.ContentEnd, rtb.Document.ContentEnd) { Text = Traduce(text) };
            try
            {
                tr.ApplyPropertyValue(TextElement.ForegroundProperty, color);
            }
            catch { }
            rtb.AppendText("\r");
        }

        /// <summary>
        /// The steps run in this order: validation, fee release, capacity warnings for new entries,
        /// PxP requirements, the DGT path for entries at null or "N", Curso A fee use, and finally
        /// the save. The release case needs an existing entry that was "N" when loaded, has a fee,
        /// is DGT, and now has file type "P" or "R".
        /// </summary>
        public override async void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            if (DrBase == null || !EsTodoValido())
                return;

            // Liberar tasas, cuando se pasa de solicitada a excluida o rechazada
            if (!EsNuevo && ReCRTECodeOld == "N" && DrBase["ReCTasId"] != DBNull.Value
                && EsDGT && ComboExpediente.SelectedValue != null
                && (ComboExpediente.SelectedValue.ToString() == "P" || ComboExpediente.SelectedValue.ToString() == "R")
            )
            {
                // Only on confirmation is the fee's usage cleared and the entry's fee removed.
                // Declining aborts the whole accept.
                if (await Alertas.Pregunta($"La TASA: {ComboTasa1.Text} a estado sin usar.\n¿Desea continuar?", Controles.Alertas.TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
                {
                    DbCore.SetUsoTasa((System.Guid)DrBase["ReCTasId"], DBNull.Value, DBNull.Value, DBNull.Value);
                    DrBase["ReCTasId"] = DBNull.Value;
                    NotificarDatosGuardados(1, new List<string>() { "Tasas" });
                    Alertas.Toast("Tasa liberada con éxito", ToastTipos.Success);
                }
                else return;
            }

            if (EsNuevo)
            {
                // Twenty entries on the same vehicle (manoeuvre) or in the same group (PxP) only
                // triggers a warning. The accept stops only when the answer comes back as
                // Canceled.
                if (EsManiobra && DbCore.GetNumClientesVehiculoNoAsync((System.Guid)DrBase["ReCReAId"], (System.Guid)DrBase["ReCVehId"]) >= 20)
                    if (await Alertas.Pregunta("Ya existen 20 alumnos asignados a este vehículo.\n\n¿Desea continuar?", Controles.Alertas.TiposPregunta.SiNo) == MessageDialogResult.Canceled)
                        return;

                if (EsPxP && DbCore.GetNumClientesNoAsync((System.Guid)DrBase["ReCReAId"]) >= 20)
                    if (await Alertas.Pregunta("Ya existen 20 alumnos asignados a este curso.\n\n¿Desea continuar?", Controles.Alertas.TiposPregunta.SiNo) == MessageDialogResult.Canceled)
                        return;
            }
            if (EsPxP)
            {
                // A PxP type is always required, and a profile is required unless the chosen type
                // is "Parcial".
                if (ComboReCPxPTipo.SelectedIndex < 0)
                {
                    Alertas.Toast("El tipo de curso PxP es obligatorio", ToastTipos.Warning);
                    return;
                }
                if (ComboReCPxPPerfil.SelectedIndex < 0 && DrBase["ReCPxPTipo"].ToString() != "Parcial")
                {
                    Alertas.Toast("El perfil del curso PxP es obligatorio", ToastTipos.Warning);
                    return;
                }
            }

            // ReCRTECode == "N" ? Solicitada
            if (DrBase["ReCRTECode"] == DBNull.Value || DrBase["ReCRTECode"].ToString() == "N")
            {
                // For DGT entries at null or "N", a new entry may print instead, since
                // Imprimir_Click already saves and closes. If fees of kind "2.1" are available and
                // the entry is new or has no fee, the fee assistant opens. Grabar(true) then skips
                // validation, which already ran at the top. This branch always returns, so non-DGT
                // entries fall through.
                if (EsDGT)
                {
                    // Mensaje para confirmar impresión de solicitud
                    if (EsNuevo)
                        if (await Alertas.Pregunta("¿Desea imprimir la solicitud en PDF de prueba de aptitud?", Controles.Alertas.TiposPregunta.SiNo) == MessageDialogResult.Affirmative)
                        {
                            Imprimir_Click(sender, e);
                            return;
                        }

                    // Si hay una tasa disponible, se abre el asistente.
                    if (DbCore.HayTasasDisponiblesNoAsync("2.1") && (EsNuevo || DrBase["ReCTasId"] == DBNull.Value))
                    {
                        RelacionClienteTasa.Abre(DrBase);
                        if (!Grabar(true))
                            return;
                        base.Aceptar_Click(sender, e);
                    }
                    else
                    {
                        if (!Grabar())
                            return;
                        base.Aceptar_Click(sender, e);
                    }
                    return;
                }
            }
            // A Curso A entry with a fee marks it used today by the current user. The note records
            // the client's identifier, DNI and the current timestamp, and the usage is written
            // before the entry itself is saved.
            if (EsCursoA && !DrBase["ReCTasId"].IsNullOrDbNull()) // Usar tasa
            {
                var Cli = DbCore.getTableNoAsync("vistaClientes", (System.Guid)DrBase["RecCliId"]).Rows[0];
                DbCore.SetUsoTasa(
                    (System.Guid)DrBase["ReCTasId"], Ahora.Today, DbCore.UsuIdSeleccionada,
                    $"Curso A alumno: {Environment.NewLine}{Cli["_CliIdentificador"].ToString()} {Cli["CliDni"].ToString()}" +
                    $"{Environment.NewLine}Fecha: {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}"
                );
                NotificarDatosGuardados(1, new List<string>() { "Tasas" });
            }
            if (Grabar())
                base.Aceptar_Click(sender, e);
        }
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // Returns the certificate number taken during loading for a new Curso A entry.
            if (GridNumCur.IsVisible && EsNuevo)
                DbCore.setNumeraciones(DbCore.ConstanteNumeracionCertificadoCursoAId, DbCore.SecIdSeleccionada, -1);
            base.Cancelar_Click(sender, e);
        }
        /// <summary>
        /// Opens the alert document in a separate modal.
        /// </summary>
        private void Alertas_Click(object sender, RoutedEventArgs e) => ModalRichTextBox.Abre(rtb.Document, "Alertas", "Detalle", true);
        /// <summary>
        /// Returns false only when validation fails and IsValido is false. Otherwise it removes any
        /// information_schema.columns table, calls QuitarCamposDiferentePrefijo on the set and
        /// saves it. New entries outside the Curso A layout then get charges. SqlPost is executed,
        /// and "RelacionClientes" is notified before returning true.
        /// </summary>
        private bool Grabar(bool IsValido = false)
        {
            if (EsTodoValido() || IsValido)
            {
                if (dsBase.Tables.Contains("information_schema.columns"))
                    dsBase.Tables.Remove("information_schema.columns");
                Dal.DbBase.QuitarCamposDiferentePrefijo(dsBase);
                VelneMex.Controles.Base.DbCore.setDataSet(dsBase);

                #region Cargos

                if (EsNuevo && !GridClasesCurso.IsVisible && DbCore.SetRelacion_Cargos(DrBase, drReT, DbCore.SecSaldAut, DbCore.SecIdSeleccionada, DbCore.UsuIdSeleccionada))
                {
                    Alertas.Toast("Hay nuevos cargos económicos, revisa la ficha económica del alumno", ToastTipos.Success);
                    NotificarDatosGuardados(1, new string[] { "Cargos", "Pagos", "Movimientos", "Clases" });
                }

                #endregion Cargos
                
                if (SqlPost != string.Empty)
                    DbCore.SqlExecNonQuery(SqlPost);
            }
            else return false;

            NotificarDatosGuardados(1, new string[] { "RelacionClientes" });
            return true;
        }
        private void ComboReCPxPTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reacts only to a real DataRowView selection with a non-null value, so clearing the
            // combo changes nothing.
            if (ComboReCPxPTipo.SelectedItem is DataRowView && ComboReCPxPTipo.SelectedValue != null)
            {
                if (ComboReCPxPTipo.SelectedValue.ToString().Equals("Parcial"))
                {
                    ComboReCPxPPerfil.Visibility = Visibility.Collapsed;
                    DrBase["ReCPxPPerfil"] = string.Empty;
                }
                else
                    ComboReCPxPPerfil.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Validation also writes to the row: new entries get their convocation codes, and every
        /// run that passes all checks calls SetNCExa. Observations longer than 200 characters fail,
        /// so 201 is rejected and 200 passes. New DGT entries need a tariff on the client, and new
        /// Curso A entries need all three class combos selected. At least one convocation code is
        /// required. The vehicle, auxiliary vehicle and teacher are required only when their panels
        /// are visible.
        /// </summary>
        private bool EsTodoValido()
        {
            // Observaciones
            string reCObs = DrBase["ReCObs"]?.ToString();
            if (!string.IsNullOrEmpty(reCObs) && reCObs.Length > 200)
            {
                Alertas.Toast($"Las observaciones deben ser de 200 o menos caracteres (Actualmente {reCObs.Length}).", ToastTipos.Info);
                return false;
            }

            // Comprobación de tarifa para nuevos alumnos.
            if (EsNuevo && EsDGT && DbCore.GetCampoNoAsync("Clientes", "CliTarId", (System.Guid)DrBase["ReCCliId"]).IsNullOrDbNull())
            {
                Alertas.Toast("El alumno no tiene ninguna tarifa asignada, debe asignar una para añadir a la relación.", ToastTipos.Info);
                return false;
            }

            if (EsNuevo)
            {

                if (EsDGT) SetReECode(); // Convocatoria
                else SetReECodeAux();

                // Comprobar marcado de clases Teórica,Maniobra,Circulación
                if (EsCursoA && !AreClassesSelected())
                {
                    Alertas.Toast("Es obligatorio marcar alguna clase Teórica, de Maniobras, y de Circulación", ToastTipos.Warning);
                    return false;
                }
            }

            // Convocatoria
            if (DrBase["ReCReECode"] == DBNull.Value && DrBase["ReCReECodeAux"] == DBNull.Value)
            {
                Alertas.Toast("Es obligatorio marcar alguna prueba", ToastTipos.Warning);
                return false;
            }

            if (DrBase["ReCReECode"] == DBNull.Value && DrBase["ReCReECodeAux"] == DBNull.Value)
            {
                Alertas.Toast("Es obligatorio marcar alguna prueba", ToastTipos.Warning);
                return false;
            }

            // Profesor, vehiculo
            if (GridVehiculo.Visibility == Visibility.Visible)
            {
                if (DrBase["ReCVehId"] == DBNull.Value)
                {
                    Alertas.Toast("Es obligatorio seleccionar un Vehículo", ToastTipos.Warning);
                    return false;
                }
                if (PanelVehAux.Visibility == Visibility.Visible && DrBase["ReCVehIdAux"] == DBNull.Value)
                {
                    Alertas.Toast("Es obligatorio seleccionar un Vehículo secundario", ToastTipos.Warning);
                    return false;
                }
                if (PanelProfesor.Visibility == Visibility.Visible && DrBase["ReCPrfUsuId"] == DBNull.Value)
                {
                    Alertas.Toast("Es obligatorio seleccionar un Profesor", ToastTipos.Warning);
                    return false;
                }
            }

            SetNCExa();

            return true;
        }

        private void SetReECode()
        {
            // Visible boxes get 0 when checked and DBNull when not. Boxes that are not visible
            // keep whatever value the row already has.
            if (TextPrueba.IsVisible)
                DrBase["ReCReECode"] = CheckPrueba.IsChecked == true ? (object)0 : DBNull.Value;
            if (TextPruebaAux.IsVisible)
                DrBase["ReCReECodeAux"] = CheckPruebaAux.IsChecked == true ? (object)0 : DBNull.Value;
        }
        private void SetReECodeAux()
        {
            // For new non-DGT entries the main code is always 0, so they always pass the
            // at-least-one-convocation check.
            DrBase["ReCReECode"] = 0;
            if (!string.IsNullOrEmpty(drReT["ReTLitAuxPrueba"].ToString()))
                DrBase["ReCReECodeAux"] = 0;
        }
        private bool AreClassesSelected()
        {
            // True only when each of the three class combos has a selection.
            return
                ComboTeorica.SelectedIndex >= 0 &&
                ComboManiobras.SelectedIndex >= 0 &&
                ComboCirculacion.SelectedIndex >= 0;
        }
        private void SetNCExa()
        {
            // Clears the exam count of any convocation left without a code, so a dropped
            // convocation carries no count into the save.
            if (DrBase["ReCReECode"] == DBNull.Value)
                DrBase["ReCNCExa"] = DBNull.Value;
            if (DrBase["ReCReECodeAux"] == DBNull.Value)
                DrBase["ReCNCExaAux"] = DBNull.Value;
        }
    }
}
