/*
 * Drives a window for browsing dated relations of students and managing the students in each one.
 * ContentRendered fills the permit-type and jefatura combos. Choosing a permit type loads the
 * relation types, and choosing a type loads its RelacionTipos row into drReT, sets the type flags
 * and grid columns, and calls CargaFechas. CargaFechas builds a short window of dates around
 * FechaIniSel and calls CargaCabeceras, which loads the relation row and its groupings into
 * DataGridPrfSec. Selecting a grouping sets ReAId, and CargaDetalles then fills DataGrid1 with its
 * students; selecting a student loads that client's detail panel. RelId, ReAId, CliId, drReT,
 * dtRel and dtReCSel are shared by every handler, and the remembered grid indexes restore the
 * selection after each reload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorleLio;
using VelneMex.Controles;
using VelneMex.Enviar;
using VelneMex.Impresion;
using VelneMex.Alumnos;

namespace VelneMex.Relaciones
{
    /// <summary>
    /// Interaction logic for Relaciones.xaml
    /// </summary>
    public partial class Relaciones : Base
    {
        #region Propiedades

        /// <summary>
        /// Code of the selected permit type, taken from ComboPTi's Value column. The jefatura combo
        /// is shown only while this equals 1.
        /// </summary>
        public int PTiCode = 1;
        /// <summary>
        /// Set to true by the selection handlers and cleared at their end or in their catch.
        /// Imprimir_Click_Aux refuses to print while it is true.
        /// </summary>
        private Boolean EnCargaDatos { get; set; }

        /// <summary>
        /// JptId and ReTId are the jefatura and relation type that filter the date search. ReGId is
        /// the group of the chosen date entry; CargaFechas uses it to land on the same group again,
        /// and a type change clears it.
        /// </summary>
        public Guid JptId = Guid.Empty;
        public Guid ReTId = Guid.Empty;
        public Guid ReGId = Guid.Empty;

        public String PTiNombre = String.Empty;
        public String JptNombre = String.Empty;
        public String ReTNombre = String.Empty;
        public String ReGNombre = String.Empty;

        /// <summary>
        /// RelId is the relation loaded by CargaCabeceras. ReAId is the grouping selected in
        /// DataGridPrfSec. CliId is the client of the selected DataGrid1 row and is passed to
        /// printing.
        /// </summary>
        Guid RelId = Guid.Empty;
        Guid ReAId = Guid.Empty;
        Guid CliId = Guid.Empty;

        /// <summary>
        /// Number of date entries shown on each side of the selected one. CargaFechas recalculates
        /// it on every call.
        /// </summary>
        int nRegFechas = 3;

        /// <summary>
        /// Date the list is centred on. A FechaFinSel equal to today stands for a relation with no
        /// end date when CargaFechas looks for an exact match.
        /// </summary>
        DateTime FechaIniSel = Ahora.Today;
        DateTime FechaFinSel = Ahora.Today;

        /// <summary>
        /// Id of the relation CargaCabeceras last loaded, so a second call for the same relation
        /// does nothing. It is reset to Guid.Empty whenever the date list empties, so the next load
        /// is not skipped.
        /// </summary>
        Guid LastCargaCabecerasRelId = Guid.Empty;
        /// <summary>
        /// Ids of every grouping in the current relation, formatted with Fun.ToSql. DatosImprimir
        /// passes them to GetRelacionClientesNoAsync.
        /// </summary>
        List<String> ReAIds = new List<String>();

        /// <summary>
        /// RelacionTipos row of the selected type. ConfigColumnas, Botones, printing, CambioEstado
        /// and Baja_Click read it; it stays null until a type is chosen, and Botones returns early
        /// in that case.
        /// </summary>
        DataRow drReT;
        #endregion

        #region Constructor
        public Relaciones()
        {
            InitializeComponent();

            // AutoSalida comes from the local setting AutoSalidaRelaciones and falls back to 5
            // when that setting is absent.
            AutoSalida = (Int32)ConfigLocal.Read("AutoSalidaRelaciones", 5);
            // Tabla is the table name used when reordering students and in the
            // NotificarDatosGuardados lists.
            Tabla = "RelacionClientes";

            Loaded += Relaciones_Loaded;
            ComboPTi.SelectionChanged += ComboPTi_SelectionChanged;
            ListBoxTipo.SelectionChanged += ListBoxTipo_SelectionChanged;
            ComboJefatura.SelectionChanged += ComboJefatura_SelectionChanged;
            ListBoxFechas.SelectionChanged += ListBoxFechas_SelectionChanged;
            DataGrid1.SelectionChanged += DataGrid1_SelectionChanged;
            DataGrid1.MouseDoubleClick += DataGrid1_MouseDoubleClick;

            LabelTitulo.Text = Traduce(LabelTitulo.Text);
        }

        /// <summary>
        /// Builds the top toolbar once the window is loaded. The two Enviar buttons are kept in
        /// fields so ListBoxTipo_SelectionChanged can enable the professor one only for
        /// professor-dependent types.
        /// </summary>
        private void Relaciones_Loaded(object sender, RoutedEventArgs e)
        {
            Botonera1.AddBoton("Ir fecha", MahApps.Metro.IconPacks.PackIconOcticonsKind.Calendar, IrFecha_Click);

            Botonera1.AddBoton("Imprimir|Relación", MahApps.Metro.IconPacks.PackIconMaterialKind.FilePdf, ImprimirRel_Click);
            Botonera1.AddBoton("Listados|y resúmenes", MahApps.Metro.IconPacks.PackIconModernKind.ListNumbered, ImprimirLis_Click);

            BtnEnviar = Botonera1.AddBoton("Enviar", MahApps.Metro.IconPacks.PackIconModernKind.MessageText, Enviar_Click);
            BtnEnviarPrf = Botonera1.AddBoton("Enviar|Profesor", MahApps.Metro.IconPacks.PackIconModernKind.Mail, EnviarPrf_Click);
            Botonera1.AddBoton("Registro|Electrónico", MahApps.Metro.IconPacks.PackIconMaterialKind.Office, new RoutedEventHandler((b, c) => { System.Diagnostics.Process.Start("https://rec.redsara.es/registro/action/are/acceso.do"); }));

            Botonera1.AddBoton("Soporte|Incidencias", MahApps.Metro.IconPacks.PackIconModernKind.Lifebuoy, AbrirAyuda);

            // The shared send action opens PreEmisor with the current student table. dtReCSel is
            // null until CargaDetalles has run at least once.
            SetEventoEnviar(new EventHandler((b, c) =>
            {
                PreEmisor.Abre("Cli", dtReCSel);
            }));
        }

        Button BtnEnviarPrf;
        /// <summary>
        /// Runs only for professor-dependent types once a relation is loaded. It reads the row of
        /// the selected grouping and opens the sender aimed at that row's ReAPrfUsuId.
        /// </summary>
        private void EnviarPrf_Click(object sender, RoutedEventArgs e)
        {
            if (DepenPrf && RelId != Guid.Empty)
            {
                var dt = DbCore.getTableNoAsync("RelacionAgrupaciones", this.ReAId, "");
                // An empty or missing grouping row means there is no professor to send to, so the
                // user is told and the method stops.
                if (dt == null || dt.Rows.Count == 0) 
                {
                    Alertas.Aviso("No hay nada que enviar.");
                    return;
                }
                PreEmisor.Abre("Usu", null, dt.Rows[0]["ReAPrfUsuId"]);
            }
        }
        #endregion

        /// <summary>
        /// Builds the DataSet handed to the report viewer and to ModalTexto. Which tables it holds
        /// depends on EsCursoA, EsPxP and DepenPrf, and a non-empty CliIdSel adds the selected
        /// client's tables. dtReCSel and dtRel must already be loaded and ComboJefatura must have a
        /// selected value, because the (Guid) unboxing cast throws on null.
        /// </summary>
        private DataSet DatosImprimir(Guid CliIdSel)
        {
            DataSet Ds = new DataSet();
            DataTable dt;

            // Complete student list of the relation across all grouping ids in ReAIds, not only
            // the selected grouping.
            dt = DbCore.GetRelacionClientesNoAsync(ReTId, ReAId, ReAIds);
            dt.TableName = "RelacionClientesCompleto";
            Ds.Tables.Add(dt);

            Ds.Tables.Add(DbCore.getTableNoAsync("Jefaturas", (Guid)ComboJefatura.SelectedValue, "", ""));
            // Copies are added because a DataTable can belong to only one DataSet, and these two
            // tables stay bound to the window's grids.
            Ds.Tables.Add(dtReCSel.Copy());
            Ds.Tables.Add(dtRel.Copy());
   

            // For Curso A types, each class row becomes its own one-row table named "Clases" plus
            // its ReClCodigo. For example, codes T1 and M1 give tables ClasesT1 and ClasesM1. The
            // codes must differ within the relation, because table names in a DataSet must be
            // unique.
            if (EsCursoA)
            {
                dt = DbCore.GetRelClasesImpAgrupNoAsync(RelId);
                foreach (DataRow dr in dt.Rows) 
                {
                    var dtP = dt.Clone();
                    dtP.ImportRow(dr);
                    dtP.TableName = "Clases" + (String)dr["ReClCodigo"];
                    Ds.Tables.Add(dtP);
                }
                
                dt = DbCore.GetRelClasesImpNoAsync(RelId);
                dt.TableName = "RelacionClases";
                Ds.Tables.Add(dt);
            }
            
            // Row 0 of this grouping table is read below for ReASecId or ReAPrfUsuId, so ReAId
            // must point at an existing grouping.
            var dtAgrup = DbCore.getTableNoAsync("RelacionAgrupaciones", this.ReAId, "");
            Ds.Tables.Add(dtAgrup);

            if (CliIdSel != Guid.Empty) 
            {
                // The selected client is added under the name _Clientes, separate from the
                // relation-wide client tables.
                DataTable dtCliSel = DbCore.getTableNoAsync("vistaClientes", CliIdSel, "", ""); 
                dtCliSel.TableName = "_Clientes"; // para la impresión del seleccionado
                Ds.Tables.Add(dtCliSel);
            }

            //Si es de profesor las Secciones cambian por profesor
            if (!DepenPrf)
            {
                // Section-based path: it adds the grouping's section and the full section list of
                // the relation, then picks the professor source by type. Every branch leaves its
                // result in dt so a single rename to Profesores covers all of them.
                dt = DbCore.getTableNoAsync("vistaSecciones", (Guid)dtAgrup.Rows[0]["ReASecId"], "", "");
                dt.TableName = "Secciones";
                Ds.Tables.Add(dt);

                dt = DbCore.GetSecRelacionNoAsync(RelId, ReAId);
                dt.TableName = "SeccionesCompleto";
                Ds.Tables.Add(dt);

                if (EsCursoA)
                {
                    dt = DbCore.GetRelacionVehiculosImpNoAsync(RelId);
                    Ds.Tables.Add(dt);
                    dt = DbCore.GetRelacionVehiculosAuxImpNoAsync(RelId);
                    Ds.Tables.Add(dt);

                    dt = DbCore.GetPrfRelacionClienteClasesNoAsync(ReAId);
                }
                else if (EsPxP)
                {
                    // Tariff lines are added only when a student is selected, because they belong
                    // to that one client.
                    if (CliIdSel != Guid.Empty) 
                    {
                        DataTable dtTa = DbCore.GetClienteTarifaLineasNoAsync(CliIdSel);
                        Ds.Tables.Add(dtTa);
                    }

                    DataTable dtClientes = DbCore.GetRelacionClientesPxP(ReAId);
                    Ds.Tables.Add(dtClientes);

                    DataTable dtclasesPxP = DbCore.GetRelacionClasesPxP(RelId);
                    Ds.Tables.Add(dtclasesPxP);

                    dt = DbCore.GetRelacionFormadoresPxP(RelId);
                }
                else
                    dt = DbCore.GetPrfCirculacionRelSeccionNoAsync(ReAId);

                dt.TableName = "Profesores";
                Ds.Tables.Add(dt);
            }
            else
            {
                // Professor-dependent path. The Usuarios table is read for UsuSecId before dt is
                // reassigned, so the two statements must stay in this order.
                dt = DbCore.getTableNoAsync("vistaUsuarios", (Guid)dtAgrup.Rows[0]["ReAPrfUsuId"], "", "");
                dt.TableName = "Usuarios";
                Ds.Tables.Add(dt);

                dt = DbCore.getTableNoAsync("vistaSecciones", (Guid)dt.Rows[0]["UsuSecId"], "", "");
                dt.TableName = "Secciones";
                Ds.Tables.Add(dt);


                dt = DbCore.GetUsuRelacionNoAsync(RelId, ReAId);
                dt.TableName = "UsuariosCompleto";
                Ds.Tables.Add(dt);

                dt = DbCore.GetRelacionAlumnosImpNoAsync(RelId);
                Ds.Tables.Add(dt);

                dt = DbCore.GetRelacionProfesoresImpNoAsync(RelId);
                Ds.Tables.Add(dt);

                dt = DbCore.GetRelacionVehiculosImpNoAsync(RelId);
                Ds.Tables.Add(dt);

                dt = DbCore.GetRelacionSolicitudesImpNoAsync(RelId);
                Ds.Tables.Add(dt);
            }

            return Ds;
        }

        /// <summary>
        /// Shared print routine. Aux picks the ReTDisAuxReportes folder of the type instead of
        /// ReTDirReportes.
        /// </summary>
        private void Imprimir_Click_Aux(Boolean Aux)
        {
            String DirReports = drReT["ReTDirReportes"].ToString();
            if (Aux) DirReports = drReT["ReTDisAuxReportes"].ToString();

            // Printing needs a loaded relation with its detail panel showing. CargaFechas hides
            // the panel whenever no dates are found.
            if (GridDetalle.Visibility == Visibility.Hidden || RelId == Guid.Empty)
            {
                Alertas.Aviso("No hay ninguna relación seleccionada para imprimir.");
                return;
            }

            if (EnCargaDatos)
            {
                Alertas.Aviso("La relación se esta cargado, espere para imprimir.");
                return;
            }

            // Passing CliId adds the current student's tables, so reports can print the selected
            // student.
            PreImpresion.Abre(DirReports, "", DatosImprimir(CliId));
        }
        private void ImprimirRel_Click(object sender, RoutedEventArgs e)
        {
            Imprimir_Click_Aux(false);
        }
        private void ImprimirLis_Click(object sender, RoutedEventArgs e)
        {
            Imprimir_Click_Aux(true);
        }

        private void IrFecha_Click(object sender, RoutedEventArgs e)
        {
            // Calendario.Abre returns null when the user cancels. Only the start date changes, so
            // CargaFechas may fall back from an exact match to the first date on or after the
            // chosen one.
            var dt = Calendario.Abre(FechaIniSel);
            if (dt != null)
            {
                FechaIniSel = (DateTime)dt;
                CargaFechas();
            }
        }

        protected override void ContentRendered()
        {
            // Selecting index 0 once the items arrive raises ComboPTi_SelectionChanged, which
            // starts the whole loading chain.
            ComboUtils.CargaComboAsync(ComboPTi, DbCore.getComboPermisoTipos(), delegate { ComboPTi.SelectedIndex = 0; });

            ComboUtils.CargaComboAsync(ComboJefatura ,DbCore.getComboJefaturas(true) , delegate
            {
                // The Tag marks this selection as programmatic. ComboJefatura_SelectionChanged
                // then records JptId but skips CargaFechas, and the permit-type chain does the
                // loading. The default jefatura comes from the cached section row.
                ComboJefatura.Tag = "NoRecarga";
                ComboJefatura.SelectedValue = DbCore.Cache.drSeccion["SecJptId"];
                ComboJefatura.Tag = null;
            });
        }

        /// <summary>
        /// Handles a permit-type change: it records the code and name and reloads the relation
        /// types of that permit.
        /// </summary>
        private async void ComboPTi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                var Row = e.AddedItems[0] as DataRowView;
                if (Row != null)
                {
                    try
                    {
                        EnCargaDatos = true;
                        PTiCode = (Int32)Row["Value"];
                        PTiNombre = Row["Display"].ToString();

                        var dt = await DbCore.getComboRelacionTipos(true, PTiCode, false);
                        ComboUtils.CargaItemsSource(ListBoxTipo, dt);

                        // With no types, the date list and detail panel are cleared and the header
                        // memo is reset. Otherwise selecting the first type raises
                        // ListBoxTipo_SelectionChanged, which rebuilds everything else.
                        if (dt.Rows.Count == 0)
                        {
                            ListBoxFechas.ItemsSource = null;
                            GridDetalle.Visibility = System.Windows.Visibility.Hidden;
                            LastCargaCabecerasRelId = Guid.Empty;
                        } else ListBoxTipo.SelectedIndex = 0;

                        ComboJefatura.Visibility = PTiCode == 1 ? Visibility.Visible: Visibility.Collapsed;
                        
                        EnCargaDatos = false;
                        
                    }
                    catch (Exception ex)
                    {
                        EnCargaDatos = false;
                        App.ShowException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a jefatura change. It resets the grouping index so the first grouping is
        /// selected after the reload, and reloads dates only for user-made selections.
        /// </summary>
        private void ComboJefatura_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                var Row = e.AddedItems[0] as DataRowView;
                if (Row != null)
                {
                    try
                    {
                        EnCargaDatos = true;
                        LastIndexPrfSec = 0;

                        JptNombre = Row["Display"].ToString();
                        JptId = (Guid)Row["Value"];

                        if (ComboJefatura.Tag == null) CargaFechas();
                        
                        EnCargaDatos = false;

                    }
                    catch (Exception ex)
                    {
                        EnCargaDatos = false;
                        App.ShowException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Type flags derived from drReT in ListBoxTipo_SelectionChanged. Column setup, printing,
        /// the buttons and the grouping query all read them.
        /// </summary>
        Boolean EsCursoA = false;
        private Boolean EsPxP = false;
        private Boolean EsDGT = false;
        Boolean DepenPrf = false;

        /// <summary>
        /// Handles a relation-type change. It loads the type row, works out the flags, adapts the
        /// form and columns, and reloads the dates last so they use the new settings.
        /// </summary>
        private async void ListBoxTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                var Row = e.AddedItems[0] as DataRowView;
                if (Row != null)
                {
                    try
                    {
                        EnCargaDatos = true;

                        LastIndexPrfSec = 0; // Si cambia obliga que vaya arriba

                        ReTNombre = Row["Display"].ToString();
                        ReTId = (Guid)Row["Value"];
                        // Rows[0] assumes the selected type id exists in RelacionTipos.
                        drReT = (await DbCore.getTable("RelacionTipos", ReTId, "")).Rows[0];

                        DepenPrf = (Boolean)drReT["ReTDepenPrf"];
                        // Curso A and PxP are decided by a name check against the type id. EsDGT
                        // holds for ReTReRCode values 1 to 3 inclusive; for example 2 gives true,
                        // while 0 or 4 gives false.
                        EsCursoA = await DbCore.EsReTNombre((Guid)drReT["ReTId"], "Curso A");
                        EsPxP = await DbCore.EsReTNombre((Guid)drReT["ReTId"], "PxP");
                        EsDGT = (Int32)drReT["ReTReRCode"] >= 1 && (Int32)drReT["ReTReRCode"] <= 3;

                        // PxP types move the blocked checkbox to column 3 and label the code box
                        // as the course code.
                        if (!EsPxP)
                        {
                            CkBloqueado.SetValue(Grid.ColumnProperty, 1);
                            TbCodigo.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Código");
                        }
                        else
                        {
                            CkBloqueado.SetValue(Grid.ColumnProperty, 3);
                            TbCodigo.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Código del curso:");
                        }

                        // Clears the remembered group so CargaFechas does not look for a group
                        // that belongs to the previous type.
                        ReGId = Guid.Empty;
                        ReGNombre = String.Empty;

                        // The date boxes take their watermarks from the type's labels.
                        // RetResaltarFechaFin decides which of the two dates is shown in bold.
                        FechaIni.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, drReT["ReTLitFechaIni"].ToString());
                        FechaFin.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, drReT["ReTLitFechaFin"].ToString());

                        if ((Boolean)drReT["RetResaltarFechaFin"])
                        {
                            FechaIni.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal);
                            FechaFin.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                        }
                        else
                        {
                            FechaIni.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                            FechaFin.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal);
                        }

                        // Types with an empty end-date label have no end date, so that box is
                        // hidden.
                        FechaFin.Visibility = drReT["ReTLitFechaFin"].ToString() != string.Empty ? Visibility.Visible : Visibility.Collapsed;

                        // Columns are set up before the dates reload, so the student grid already
                        // matches the new type when rows arrive.
                        ConfigColumnas();

                        // Professor-dependent types list professors in the side grid, show the
                        // photo and reorder buttons, and give observations 3 columns. Other types
                        // list sections and give observations 4 columns.
                        if (DepenPrf)
                        {
                            LabelPrfSec.Content = Traduce("Profesor");
                            FotoPrf.Visibility = Visibility.Visible;
                            ButtonArribaPrfSec.Visibility = Visibility.Visible;
                            ButtonAbajoPrfSec.Visibility = Visibility.Visible;

                            TbObs.SetValue(Grid.ColumnSpanProperty, 3);
                        }
                        else
                        {
                            LabelPrfSec.Content = Traduce("Sección"); ;
                            FotoPrf.Visibility = Visibility.Collapsed;


                            ButtonArribaPrfSec.Visibility = Visibility.Collapsed;
                            ButtonAbajoPrfSec.Visibility = Visibility.Collapsed;

                            TbObs.SetValue(Grid.ColumnSpanProperty, 4);
                        }

                        BtnEnviarPrf.IsEnabled = DepenPrf;

                        CargaFechas(); //La ultima

                        // CargaFechas is async void and is not awaited, so the flag is cleared
                        // before the date loading finishes.
                        EnCargaDatos = false;
                    }
                    catch (Exception ex)
                    {
                        EnCargaDatos = false;
                        App.ShowException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides student-grid columns by type. The later steps override the earlier ones:
        /// the auxiliary-test columns first take EsDGT and are then set again from ReTLitAuxPrueba.
        /// </summary>
        private void ConfigColumnas()
        {
            ColNSol.Visibility = Fun.BoolToVisibility(EsDGT);
            ColCSol.Visibility = Fun.BoolToVisibility(EsDGT);
            ColConv.Visibility = Fun.BoolToVisibility(EsDGT);
            ColConvAux.Visibility = Fun.BoolToVisibility(EsDGT);
            ColExp.Visibility = Fun.BoolToVisibility(EsDGT);
           
            ColPer.Visibility = Fun.BoolToVisibility(!EsCursoA);
            ColClaTeo.Visibility = Fun.BoolToVisibility(EsCursoA);
            ColClaMan.Visibility = Fun.BoolToVisibility(EsCursoA);
            ColClaCir.Visibility = Fun.BoolToVisibility(EsCursoA);

            // The reserve column appears only for ReTReRCode 3, which matches the Reserva button
            // added in Botones.
            ColRva.Visibility = Fun.BoolToVisibility((Int32)drReT["ReTReRCode"] == 3);
            ColConv.Header = drReT["ReTLitPrueba"];

            // A non-empty auxiliary-test label shows both the auxiliary test column and its state
            // column, with the label as the header, whatever EsDGT is.
            if (drReT["ReTLitAuxPrueba"].ToString() != string.Empty)
            {
                ColConvAux.Header = drReT["ReTLitAuxPrueba"];
                ColConvAux.Visibility = Visibility.Visible;
                ColEstadoAux.Visibility = Visibility.Visible;
            }
            else
            {
                ColConvAux.Visibility = Visibility.Collapsed;
                ColEstadoAux.Visibility = Visibility.Collapsed;
            }

            Boolean EsAsiVeh = (Boolean)drReT["ReTAsignaVeh"];
            // Appointment columns: codes 2 and 3 show circuit, professor and plate, with the
            // examiner added only for 3; code 1 shows only the classroom. ColCitEstado and
            // ColCitHoraExamen are changed only in the non-DGT branch, which hides them.
            if (EsDGT) 
            {
                if ((Int32)drReT["ReTReRCode"] == 3 || (Int32)drReT["ReTReRCode"] == 2) //Prueba Circulación
                {
                    ColCitCircuito.Visibility = Visibility.Visible;
                    ColCitDoiProfesor.Visibility = Visibility.Visible;
                    ColCitMatricula.Visibility = Visibility.Visible;
                    ColCitAula.Visibility = Visibility.Collapsed;

                    if ((Int32)drReT["ReTReRCode"] == 3) ColCitExaminador.Visibility = Visibility.Visible;
                    else ColCitExaminador.Visibility = Visibility.Collapsed;
                }
                if ((Int32)drReT["ReTReRCode"] == 1) //Prueba teoria
                {
                    ColCitCircuito.Visibility = Visibility.Collapsed;
                    ColCitExaminador.Visibility = Visibility.Collapsed;
                    ColCitDoiProfesor.Visibility = Visibility.Collapsed;
                    ColCitMatricula.Visibility = Visibility.Collapsed;
                    ColCitAula.Visibility = Visibility.Visible;
                }
            }
            else
            {
                ColCitCircuito.Visibility = Visibility.Collapsed;
                ColCitExaminador.Visibility = Visibility.Collapsed;
                ColCitDoiProfesor.Visibility = Visibility.Collapsed;
                ColCitMatricula.Visibility = Visibility.Collapsed;
                ColCitAula.Visibility = Visibility.Collapsed;
                ColCitEstado.Visibility = Visibility.Collapsed;
                ColCitHoraExamen.Visibility = Visibility.Collapsed;
            }

            ColPxPTip.Visibility = Fun.BoolToVisibility(EsPxP);
            ColPxPPer.Visibility = Fun.BoolToVisibility(EsPxP);
            ColPxPCod.Visibility = Fun.BoolToVisibility(EsPxP);

            // Vehicle and professor columns follow the ReTAsignaVeh flag of the type.
            ColVeh.Visibility = Fun.BoolToVisibility(EsAsiVeh);
            ColVehAux.Visibility = Fun.BoolToVisibility(EsAsiVeh);
            ColPrf.Visibility = Fun.BoolToVisibility(EsAsiVeh); ;

            // Field types are reapplied after the column changes above.
            DataGrid1.AplicaTipoCampos();
        }

        private async void CargaFechas()
        {
            //Importante esto en DataGrid1_SelectionChanged no es necesario carga una vez y cargaCabecera es lo que es necesario por eso en 
            //en ListBoxFechas_SelectionChanged llamo a cargo Cabecera
            nRegFechas = 3;

            // Entries per side depend on window height: 2 below 800, 4 above 980, otherwise 3.
            if (ActualHeight < 800) nRegFechas = 2;
            if (ActualHeight > 980) nRegFechas = 4;

            // Counts the relations that start exactly on FechaIniSel. If there are more than
            // nRegFechas, the window widens so all of them fit; for example, at a height of 900
            // with 5 relations that day it becomes 5.
            DataTable dt = DbCore.BusRelacionesNoAsync((Int32)PTiCode, (Object)JptId, ReTId, DBNull.Value, FechaIniSel.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), FechaIniSel.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),null,null); //Conto cuantos hay

            if (nRegFechas < dt.Rows.Count) nRegFechas = dt.Rows.Count;

            // Fetches up to three times the per-side count around FechaIniSel; with 5 per side
            // that is up to 15 rows.
            dt = await DbCore.GetRelacionesFechas((Int32)PTiCode, JptId, FechaIniSel, ReTId, nRegFechas * 3);
            
            // With no rows, the list and detail panel are cleared and the header memo is reset, so
            // a later load for any relation is not skipped.
            if (dt.Rows.Count == 0)
            {
                ListBoxFechas.ItemsSource = null;
                GridDetalle.Visibility = System.Windows.Visibility.Hidden;
                LastCargaCabecerasRelId = Guid.Empty;
                return;
            }

            // These default to the current selection and are replaced only when no exact match is
            // found.
            DateTime FechaIniSel2 = FechaIniSel;
            DateTime FechaFinSel2 = FechaFinSel;

            /*Busca exactamente lo que este selecionado*/
            Boolean encontrado = false;
            // Looks for an exact match, in three cases: an open-ended relation starting on
            // FechaIniSel while FechaFinSel is today; a relation with the same start and end; or
            // any open-ended relation with the same start.
            for (int rr = 0; rr < dt.Rows.Count; rr++)
            {
                if ((DateTime)dt.Rows[rr]["RelFechaIni"] == FechaIniSel && dt.Rows[rr]["RelFechaFin"] == DBNull.Value && FechaFinSel == Ahora.Today)
                {
                    encontrado = true;
                    break;
                }

                if ((DateTime)dt.Rows[rr]["RelFechaIni"] == FechaIniSel && dt.Rows[rr]["RelFechaFin"] != DBNull.Value && (DateTime)dt.Rows[rr]["RelFechaFin"] == FechaFinSel)
                {
                    encontrado = true;
                    break;
                }

                /* El Fin es distinto vigente*/
                if ((DateTime)dt.Rows[rr]["RelFechaIni"] == FechaIniSel && dt.Rows[rr]["RelFechaFin"] == DBNull.Value)
                {
                    encontrado = true;
                    break;
                }
            }

            /*Busca la primera fecha igual o posterior*/
            if (!encontrado)
            {

                // Falls back to the first row in table order whose start is on or after
                // FechaIniSel. The end date is taken only when that row has one.
                for (int rr = 0; rr < dt.Rows.Count; rr++)
                {
                    if ((DateTime)dt.Rows[rr]["RelFechaIni"] >= FechaIniSel)
                    {
                        FechaIniSel2 = (DateTime)dt.Rows[rr]["RelFechaIni"];
                        if (dt.Rows[rr]["RelFechaFin"] != DBNull.Value) FechaFinSel2 = (DateTime)dt.Rows[rr]["RelFechaFin"];

                        encontrado = true;
                        break;
                    }
                }
            }

            /*Busca la ultima fecha*/
            if (!encontrado && dt.Rows.Count > 0)
            {
                FechaIniSel2 = (DateTime)dt.Rows[dt.Rows.Count - 1]["RelFechaIni"];
                if (dt.Rows[dt.Rows.Count - 1]["RelFechaFin"] != DBNull.Value) FechaFinSel2 = (DateTime)dt.Rows[dt.Rows.Count - 1]["RelFechaFin"];
            }

            // Finds the row with the chosen start and either no end or the chosen end. If none
            // matches, pos stays 0. In the condition, && binds tighter than ||.
            int pos = 0;
            for (int rr = 0; rr < dt.Rows.Count; rr++)
            {
                if ((DateTime)dt.Rows[rr]["RelFechaIni"] == FechaIniSel2 && dt.Rows[rr]["RelFechaFin"] == DBNull.Value ||
                    (DateTime)dt.Rows[rr]["RelFechaIni"] == FechaIniSel2 && (DateTime)dt.Rows[rr]["RelFechaFin"] == FechaFinSel2)
                {
                    pos = rr;
                    break;
                }
            }

            //Busca el grupo 
            if (pos >= 0 && ReGId != Guid.Empty)
            {
                while (pos < (dt.Rows.Count - 1) && (Guid)dt.Rows[pos]["ReGId"] != ReGId) pos++;
            }

            // The _nRow value of the chosen row is kept so the same entry can be found again in
            // the trimmed table. That lookup compares column 0, so _nRow must be the first column
            // of the result.
            int indice = Convert.ToInt32(dt.Rows[pos]["_nRow"]);

            // Copies up to nRegFechas rows before pos. n counts down, so they are added in their
            // original order.
            DataTable dtNue = dt.Clone();
            for (int n = nRegFechas; n > 0; n--)
            {
                if (pos - n >= 0) dtNue.Rows.Add(dt.Rows[pos - n].ItemArray);
            }

            // Unused slots before the selection move to the side after it. For example, with 3 per
            // side and pos 1, only 1 earlier row exists, so nRegFechas becomes 3 + (3 - 1) = 5 and
            // up to 5 later rows are added.
            nRegFechas = nRegFechas + (nRegFechas -dtNue.Rows.Count) ; // Recalcuja los enteriores por si es menor

            dtNue.Rows.Add(dt.Rows[pos].ItemArray);

            /* Los posteriores */
            for (int n = 1; n <= nRegFechas; n++)
            {
                if (pos + n <= dt.Rows.Count - 1) dtNue.Rows.Add(dt.Rows[pos + n].ItemArray);
            }

            // Display columns are added after copying, since Clone copies only the source schema.
            // They show weekday, day and month name in the current culture.
            dtNue.Columns.Add("sRelFechaIni");
            dtNue.Columns.Add("sRelFechaFin");

            foreach (DataRow dr1 in dtNue.Rows)
            {
                if (dr1["RelFechaIni"] != DBNull.Value)                
                    dr1["sRelFechaIni"] = String.Format("{0:dddd}, {0:d }de {0:MMMM}", dr1["RelFechaIni"]);

                if (dr1["RelFechaFin"] != DBNull.Value)
                    dr1["sRelFechaFin"] = String.Format("{0:dddd}, {0:d }de {0:MMMM}", dr1["RelFechaFin"]);
            }

            ComboUtils.CargaItemsSource(ListBoxFechas, dtNue);

            //Selecciona el elemento adecuado.
            try
            {
                // The flag makes ListBoxFechas_SelectionChanged ignore this programmatic
                // selection. Otherwise it would call CargaFechas again.
                ListBoxFechasIgnora = true;
                //Busca el elemento adecuado para el sender
                for (int i2 = 0; i2 < dtNue.Rows.Count; i2++)
                {
                    if (Convert.ToInt32(dtNue.Rows[i2][0]) == indice)
                    {
                        ListBoxFechas.SelectedIndex = i2;
                        break;
                    }
                }
            }
            finally
            {
                ListBoxFechasIgnora = false;
                // The relation of row pos is loaded whether or not the list item was found.
                // CargaCabeceras does nothing if that relation is already loaded.
                if (pos >= 0) CargaCabeceras((Guid)dt.Rows[pos]["RelId"]); //Esto para que no recargue dos veces
            }
        }

        Boolean ListBoxFechasIgnora = false;
        /// <summary>
        /// Handles a user's date choice. The list is disabled and re-enabled through
        /// LanzaEnOtroHilo with a delay of 100, which damps repeated clicks.
        /// </summary>
        private void ListBoxFechas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBoxFechas.IsEnabled = false;
            LanzaEnOtroHilo(100, delegate { ListBoxFechas.IsEnabled = true; });

            if (!ListBoxFechasIgnora && e.AddedItems != null && e.AddedItems.Count > 0)
            {
                var Row = e.AddedItems[0] as DataRowView;
                if (Row != null)
                {
                    try
                    {
                        EnCargaDatos = true;
                        // The group is remembered so CargaFechas returns to the same group, and
                        // any group other than Normal is shown in bold.
                        ReGId = (Guid)Row["ReGId"];
                        ReGNombre = Row["ReGNombre"].ToString();
                        if (ReGNombre != "Normal")
                        {
                            TextBoxGrupo.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                        }
                        else
                        {
                            TextBoxGrupo.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal);
                        }

                        FechaIniSel = (DateTime)Row["RelFechaIni"];
                        // A relation with no end date stores today as its end, which is the value
                        // CargaFechas treats as open-ended.
                        FechaFinSel = Ahora.Today;
                        if ((Object)Row["RelFechaFin"] != DBNull.Value) FechaFinSel = (DateTime)Row["RelFechaFin"];

                        CargaFechas(); //Para actualizar la tabla
                        // Loads the clicked relation at once. The call that CargaFechas makes
                        // later for the same relation is then skipped by the memo.
                        CargaCabeceras((Guid)Row["RelId"]);

                        EnCargaDatos = false;
                    }
                    catch (Exception ex)
                    {
                        EnCargaDatos = false;
                        App.ShowException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// One-row view of the current relation. It feeds GridDetalle, CambioEstado and the printed
        /// DataSet.
        /// </summary>
        DataTable dtRel;
        /// <summary>
        /// True when the relation's group is one of the three AUES constants. Botones then limits
        /// adding, deleting and moving.
        /// </summary>
        bool IsAues = false;

        /// <summary>
        /// Loads the relation's header and its groupings, and selects a grouping so its students
        /// load. Repeated calls for the same relation do nothing.
        /// </summary>
        private async void CargaCabeceras(Guid RelId)
        {
            if (LastCargaCabecerasRelId == RelId) return; //Estaba cargado

            LastCargaCabecerasRelId = RelId;

            Mouse.OverrideCursor = Cursors.Wait;

            Wait(DataGrid1, DataGridPrfSec, Botonera1, Botonera2);

            this.RelId = RelId;

            dtRel = await DbCore.getTable("vistaRelaciones", RelId, "");
            dtRel.TableName = "Relaciones";

            DataRow dr = dtRel.Rows[0];
            if (dr == null) return;
            
            // IsAues must be set before Botones runs, because Botones reads it to build the
            // student toolbar.
            IsAues = DbCore.ConstanteRelacionGruposAUESTeorico .Equals((Guid)dr["RelReGId"]) || DbCore.ConstanteRelacionGruposAUESDestreza.Equals((Guid)dr["RelReGId"]) || DbCore.ConstanteRelacionGruposAUESCirculacion.Equals((Guid)dr["RelReGId"]);
            Botones();

            GridDetalle.DataContext = dtRel.DefaultView[0];

            // Groupings are professors or sections depending on DepenPrf. Their Value column is
            // the grouping id used as ReAId.
            var dtAgru = await DbCore.GetRelacionAgrupacionesRelacion(DepenPrf, RelId);

            ReAIds = new List<string>();
            foreach (DataRow dtr in dtAgru.Rows)
            {
                ReAIds.Add(Fun.ToSql(dtr["Value"]));
            }

            DataGridPrfSec.DataContext = dtAgru.DefaultView;
            // The remembered grouping index is clamped to the new row count; for example, 4 with 3
            // rows becomes 2. Changing the selection raises DataGridPrfSec_SelectionChanged, which
            // loads the students. With no rows the index becomes -1 and nothing is selected.
            if (LastIndexPrfSec > dtAgru.Rows.Count - 1) LastIndexPrfSec = dtAgru.Rows.Count - 1;
            DataGridPrfSec.SelectedIndex = LastIndexPrfSec;

            EndWait(DataGrid1, DataGridPrfSec, Botonera1, Botonera2);

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Students of the selected grouping. The table is bound to DataGrid1 and reused by
        /// printing and sending.
        /// </summary>
        DataTable dtReCSel = null;
        /// <summary>
        /// Reloads the students of ReAId and reselects a row. Nuevo jumps to the last row.
        /// </summary>
        async void CargaDetalles(bool Nuevo = false)
        {
            GridDetalle.Visibility = Visibility.Visible;

            Mouse.OverrideCursor = Cursors.Wait;

            Wait(DataGrid1, DataGridPrfSec, Botonera1, Botonera2);

            if (DepenPrf)
            {
                DataRowView drvp = DataGridPrfSec.SelectedItem as DataRowView;
                // For professor groupings, the photo follows the OrigenId of the selected grouping
                // when it has one.
                if (drvp != null && drvp["OrigenId"] != DBNull.Value) FotoPrf.ImaOrigenId = (Guid)drvp["OrigenId"];
            }

            // The query runs on the thread pool so the window stays responsive while it loads.
            dtReCSel = await System.Threading.Tasks.Task.Run(() => DbCore.GetRelacionClientesPxP(ReAId));
            if (dtReCSel.Rows.Count == 0)
            {
                FotoCli.ImaOrigenId = Guid.Empty;
                GridAlumno.DataContext = null;
            }

            // Adds image path columns for the two state codes and the reserve flag so the grid can
            // show icons.
            FunImage.ColImagenesEstados(dtReCSel, "ReCReECode", "ImageFilePath");
            FunImage.ColImagenesEstados(dtReCSel, "ReCReECodeAux", "ImageFilePathAux");
            FunImage.ColImagenesBoolean(dtReCSel, "ReCEsRva", "EEsR", "", "ImageFilePathRva");
            DataGrid1.DataContext = dtReCSel.DefaultView;

            // The index is clamped to the rows. With 6 rows, Nuevo or a saved 7 gives 5, and an
            // empty table gives -1 with no selection. A -1 left by Up_Click on the first row
            // becomes 0 when rows exist.
            if (Nuevo || LastDataGrid1Index > dtReCSel.Rows.Count - 1) LastDataGrid1Index = dtReCSel.Rows.Count - 1;
            if (LastDataGrid1Index < 0 && dtReCSel.Rows.Count > 0) LastDataGrid1Index = 0;
            
            DataGrid1.SelectedIndex = LastDataGrid1Index;

            EndWait(DataGrid1, DataGridPrfSec, Botonera1, Botonera2);

            Mouse.OverrideCursor = null;
            
        }

        private void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Evita el error al borrar o eliminar y puede seleccionar nulo
            if (DataGrid1 != null && e.AddedItems.Count == 0 && e.RemovedItems.Count > 0)
            {
                // Putting the removed item back keeps a row selected, so the detail panel and
                // CliId keep a valid student.
                DataGrid1.SelectedItem = e.RemovedItems[0];
            }

            DataRowView dr = DataGrid1.SelectedItem as DataRowView;
            if (dr != null)
            {
                // DbCore.IdSeleccionado holds the selected student row for the edit, move, order
                // and state calls.
                DbCore.IdSeleccionado = (Guid)dr["ReCId"];

                CliId = (Guid)dr["CliId"];
                // Loads the client with permit and client type joined for the detail panel.
                // DefaultView[0] assumes the client exists.
                var dt = DbCore.getTableNoAsync("vistaClientes", CliId, "inner join Permisos on PerId = CliPerId inner join ClienteTipos on TipId = CliTipId", "");

                GridAlumno.DataContext = dt.DefaultView[0];
                FotoCli.ImaOrigenId = (Guid)dr["CliId"];

                // Remembered so CargaDetalles can select the same position after a reload.
                LastDataGrid1Index = DataGrid1.SelectedIndex;
            }
        }

        /// <summary>
        /// Rebuilds the student toolbar for the current type and relation. Add, Borrar and Mover
        /// appear only when the relation is not AUES or when EsSqlWS is on and ModoSqlWS is off.
        /// </summary>
        private void Botones()
        {
            if (drReT == null) return;

            Botonera2.Clear();
            //Esta condición es porque esto creaba los registros de reccli y lo vamos a poner seobre el dentro alta
            //En principio el localStart para mano de obra, porque el local normalmente no utilizar el servicio web.
            //Aprintir del 05/03/2018 ponemos en los aues se controla manualmente el modoSqlWS,
            if (!IsAues || (DbCore.EsSqlWS && !DbCore.ModoSqlWS)) Botonera2.AddBoton("Añadir", MahApps.Metro.IconPacks.PackIconModernKind.Add, Nuevo_Click);
            Botonera2.AddBoton("Editar", MahApps.Metro.IconPacks.PackIconModernKind.Edit, Edit_Click);
            if (!IsAues || (DbCore.EsSqlWS && !DbCore.ModoSqlWS)) Botonera2.AddBoton("Borrar", MahApps.Metro.IconPacks.PackIconModernKind.DeleteSweep, Baja_Click);
            if (!IsAues || (DbCore.EsSqlWS && !DbCore.ModoSqlWS)) Botonera2.AddBoton("Mover", MahApps.Metro.IconPacks.PackIconModernKind.MoveToFolder, Mover_Click );

            // A blank label with no icon or handler acts as a spacer between button groups.
            Botonera2.AddBoton("  ", (FrameworkElement)null, null);

            Botonera2.AddBoton("Resultado", MahApps.Metro.IconPacks.PackIconMaterialKind.FileOutline, Resultado_Click);
            Botonera2.AddBoton("  ", (FrameworkElement)null, null);

            Botonera2.AddBoton("Ficha del alumno", MahApps.Metro.IconPacks.PackIconModernKind.DisplayScreen, IrAlumno_Click);
            Botonera2.AddBoton("  ", (FrameworkElement)null, null);

            if ((Int32)drReT["ReTReOCode"] == 0 /* 0 posinternodiff, 4 posnumerico*/)
            {
                // Up and down buttons are offered only when ReTReOCode is 0.
                Botonera2.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.ArrowUp, Up_Click);
                Botonera2.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.ArrowDown, Down_Click);
                Botonera2.AddBoton("  ", (FrameworkElement)null, null);
            }
            
            // The first state button is always present. States 1 to 5 get a button only when the
            // type gives them a label, and each calls CambioEstado with its number.
            Botonera2.AddBotonImage(drReT["ReTLitReE0"].ToString(), "EEs0_24.png", delegate { CambioEstado(0); });
            if (drReT["ReTLitReE1"].ToString() != string.Empty) Botonera2.AddBotonImage(drReT["ReTLitReE1"].ToString(), "EEs1_24.png", delegate { CambioEstado(1); });
            if (drReT["ReTLitReE2"].ToString() != string.Empty) Botonera2.AddBotonImage(drReT["ReTLitReE2"].ToString(), "EEs2_24.png", delegate { CambioEstado(2); });
            if (drReT["ReTLitReE3"].ToString() != string.Empty) Botonera2.AddBotonImage(drReT["ReTLitReE3"].ToString(), "EEs3_24.png", delegate { CambioEstado(3); });
            if (drReT["ReTLitReE4"].ToString() != string.Empty) Botonera2.AddBotonImage(drReT["ReTLitReE4"].ToString(), "EEs4_24.png", delegate { CambioEstado(4); });
            if (drReT["ReTLitReE5"].ToString() != string.Empty) Botonera2.AddBotonImage(drReT["ReTLitReE5"].ToString(), "EEs5_24.png", delegate { CambioEstado(5); });

            // The reserve toggle appears only for ReTReRCode 3.
            if ((Int32)drReT["ReTReRCode"] == 3) Botonera2.AddBotonImage("Reserva", "EEsR_24.png", delegate { CambioRva(); });
        }

        /// <summary>
        /// Lets the user edit the free-text result of the selected student. The dialog gets that
        /// student's print DataSet, and a null return leaves the stored value unchanged.
        /// </summary>
        private async void Resultado_Click(object sender, RoutedEventArgs e)
        {
            var obj = DataGrid1.SelectedItem;

            DataRowView dr = obj as DataRowView;
            if (dr != null)
            {
                object ob = await DbCore.GetCampo("RelacionClientes", "ReCResultado", (Guid)dr["ReCId"]);

                String sResultado = ob == null ? String.Empty :  ob.ToString();

                sResultado = ModalTexto.Abre(sResultado, "Resultado", "Descripción", true, null, DatosImprimir((Guid)dr["CliId"]));
                if (sResultado != null)
                {
                    DbCore.setCampo("RelacionClientes", (Guid)dr["ReCId"], "ReCResultado", sResultado);
                }
            }
            else
            {
                Alertas.Toast("No hay ningún alumno seleccionado.", ToastTipos.Info);
            }
        }

        /// <summary>
        /// Sets a state code on the selected student. For relation codes 2 and 3 it first updates
        /// the client's date through SetCliFOpt, then asks which tests the state applies to.
        /// </summary>
        private async void CambioEstado(Int32 CEsCode)
        {
            if (DataGrid1.SelectedValue == null)
            {
                Alertas.Toast("No hay ningún alumno seleccionado.", ToastTipos.Info);
                return;
            }
          
            DataRowView drv = (DataRowView)DataGrid1.SelectedValue;
            DataRow drRel = dtRel.Rows[0];
            
            if ((Int32)drRel["ReTReRCode"] == 2 || (Int32)drRel["ReTReRCode"] == 3)
            {
                // State 1 on a relation with an end date stores that end date. If the permit needs
                // both maneuver and circulation, the date is stored only when the student is also
                // apt in the other test: code 2 checks 3 and code 3 checks 2. For example, a
                // code-2 relation whose student is not apt in 3 clears the date.
                if (CEsCode == 1 && drRel["RelFechaFin"] != DBNull.Value) //Apto
                {
                    DataRow drPer = (await DbCore.GetRelaciones_PermisosDGT((Guid)drv["ReCCliId"])).Rows[0];
                    if ((Boolean)drPer["PerManiobra"] && (Boolean)drPer["PerCirculacion"]) //El permiso necesita maniobra y circulación
                    {
                        if ((Int32)drRel["ReTReRCode"] == 2 && DbCore.EsApto((Guid)drv["ReCCliId"], 3) || (Int32)drRel["ReTReRCode"] == 3 && DbCore.EsApto((Guid)drv["ReCCliId"], 2)) //Apto también en la otra prueba
                        {
                            // The date is sent as dd/MM/yyyy in the invariant culture.
                            DbCore.SetCliFOpt((Guid)drv["ReCCliId"], ((DateTime)drRel["RelFechaFin"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture).ToString());
                        }
                        else
                        {
                            DbCore.SetCliFOpt((Guid)drv["ReCCliId"], null);
                        }
                    }
                    else 
                    {
                        DbCore.SetCliFOpt((Guid)drv["ReCCliId"], ((DateTime)drRel["RelFechaFin"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture).ToString());
                    }
                }
                else 
                {
                    // Any state other than 1, or a relation with no end date, clears the client's
                    // date.
                    DbCore.SetCliFOpt((Guid)drv["ReCCliId"], null);
                }
            }

            DbCore.IdSeleccionado = (Guid)drv["ReCId"];

            // The dialog's answer decides whether the main test, the auxiliary test or both get
            // the state code.
            RelacionPruAux.PruebasConfirmacion res = RelacionPruAux.Abre(drv,drReT);
            
            // When a row changes, the selection moves to the next student, so states can be set
            // down the list one after another.
            if (await DbCore.SetRelacionClientesEstados(DbCore.IdSeleccionado, res == RelacionPruAux.PruebasConfirmacion.Prueba || res == RelacionPruAux.PruebasConfirmacion.Ambas, 
                                                                               res == RelacionPruAux.PruebasConfirmacion.PruebaAux || res == RelacionPruAux.PruebasConfirmacion.Ambas,
                                                                               CEsCode) > 0)
            {
                LastDataGrid1Index++;
                CargaDetalles();
            }

            // The table is reported as saved even when no row changed.
            NotificarDatosGuardados(1, new List<string>() { Tabla });
        }

        /// <summary>
        /// Toggles the reserve flag of the selected student and moves to the next one when a row
        /// changes.
        /// </summary>
        private async void CambioRva()
        {
            DataRowView drv = DataGrid1.SelectedItem as DataRowView;
            if (drv != null)
            {
                DbCore.IdSeleccionado = (Guid)drv["ReCId"];
                if (await DbCore.ChangeRelacionClientesRva(DbCore.IdSeleccionado) > 0)
                {
                    LastDataGrid1Index++;
                    CargaDetalles();
                }

                NotificarDatosGuardados(1, new List<string>() { Tabla });
            }
            else
            {
                Alertas.Toast("No hay ningún alumno seleccionado.", ToastTipos.Info);
            }
        }

        private async void Down_Click(object sender, RoutedEventArgs e)
        {
            DataRowView drv = DataGrid1.SelectedItem as DataRowView;
            if (drv != null)
            {
                DbCore.IdSeleccionado = (Guid)drv["ReCId"];
                // Moves the selected row down within the current grouping's order. The remembered
                // index follows it before the reload.
                await DbCore.ordenSeleccionado(Tabla, TorleLio.dbAccess.DirOrden.Abajo, "ReCReAId = '" + ReAId + "'");
                LastDataGrid1Index++;
                CargaDetalles();

                NotificarDatosGuardados(1, new List<string>() { Tabla });
            }
            else
            {
                Alertas.Toast("No hay ningún alumno seleccionado.", ToastTipos.Info);
            }
        }

        private async void Up_Click(object sender, RoutedEventArgs e)
        {
            DataRowView drv = DataGrid1.SelectedItem as DataRowView;
            if (drv != null)
            {
                DbCore.IdSeleccionado = (Guid)drv["ReCId"];
                // Moves the selected row up. From the first row the index becomes -1, which
                // CargaDetalles turns back into 0.
                await DbCore.ordenSeleccionado(Tabla, TorleLio.dbAccess.DirOrden.Arriba, "ReCReAId = '" + ReAId + "'");
                LastDataGrid1Index--;
                CargaDetalles();

                NotificarDatosGuardados(1, new List<string>() { Tabla });
            }
            else
            {
                Alertas.Toast("No hay ningún alumno seleccionado.", ToastTipos.Info);
            }
        }

        private void IrAlumno_Click(object sender, RoutedEventArgs e)
        {
            DataRowView drv = DataGrid1.SelectedItem as DataRowView;
            if (drv != null)
            {
                DbCore.IdSeleccionado = (Guid)drv["ReCId"];
                // Opens the student's record on its exam and course tab. The callback reloads the
                // students when that tab reports back.
                TabAlumnos.Abrir("Exámenes y cursos", (Guid)drv["ReCCliId"], null, delegate
                {
                    CargaDetalles();
                });
            }
            else
            {
                Alertas.Toast("No hay ningún alumno seleccionado.", ToastTipos.Info);
            }
        }

        /// <summary>
        /// Adds a student to the grouping after the privilege check. For AUES relations outside the
        /// web-service mode it only shows a warning and then carries on.
        /// </summary>
        private void Nuevo_Click(object sender, RoutedEventArgs e)
        {
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Nuevo))
            {
                if (IsAues && DbCore.EsSqlWS && !DbCore.ModoSqlWS) Alertas.Toast("Operación solo permitida desde MODO SERVICIO WEB", ToastTipos.Warning);

                // The search screen is flagged for refresh when this permit type differs from
                // DbCore.LastPTiCode.
                BaseTab.NecesitaActualizacionBusqueda = !(PTiCode == DbCore.LastPTiCode);

                Guid CliId2 = SelAlumno.Abre((Int32)PTiCode);
                // SelAlumno returns Guid.Empty when no student is chosen.
                if (CliId2 != Guid.Empty)
                {
                    // Students without a tariff (CliTarId null or DBNull) cannot be added.
                    if (Fun.IsNullOrDbNull(DbCore.GetCampoNoAsync("Clientes", "CliTarId", CliId2)))
                    {
                        Alertas.Aviso("El alumno no tiene ninguna tarifa asignada, debe asignar una para añadir a la relación.");
                    }
                    else 
                    {
                        // ConstanteNuevoId makes the dialog create a new row. CargaDetalles(true)
                        // then selects the last row.
                        RelacionCliente.Abre(RelId, ReAId, DbCore.ConstanteNuevoId, CliId2);
                        CargaDetalles(true); // no recarga todos los datos solo la posicion
                    }
                }
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            DataRowView drv = DataGrid1.SelectedItem as DataRowView;
            if (drv != null)
            {
                DbCore.IdSeleccionado = (Guid)drv["ReCId"];

                if(PedirPrivilegio(GetCode(), TiposPrivilegio.Modificacion))
                {
                    if (IsAues && DbCore.EsSqlWS && !DbCore.ModoSqlWS) Alertas.Toast("Operación solo permitida desde MODO SERVICIO WEB", ToastTipos.Warning);

                    // Opens the dialog on the existing row and reloads the list afterwards,
                    // keeping the same position.
                    RelacionCliente.Abre(RelId, ReAId, DbCore.IdSeleccionado, Guid.Empty);
                    CargaDetalles();
                }
            }
            else
            {
                Alertas.Toast("No hay ningún alumno seleccionado.", ToastTipos.Info);
            }
        }

        private void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click runs the same path as the Editar button, with null arguments.
            Edit_Click(null, null);
        }

        /// <summary>
        /// Moves the selected student out of this grouping. It needs both a grouping and a student
        /// selected, and passes the current filters and the grouping's position and OrigenId.
        /// </summary>
        private void Mover_Click(object sender, RoutedEventArgs e)
        {
            DataRowView drvp = DataGridPrfSec.SelectedItem as DataRowView;
            if (drvp != null)
            {
                DataRowView drv = DataGrid1.SelectedItem as DataRowView;
                if (drv != null)
                {
                    DbCore.IdSeleccionado = (Guid)drv["ReCId"];
                    if (PedirPrivilegio(GetCode(), TiposPrivilegio.Modificacion))
                    {
                        RelacionClienteMover.Abre(RelId, PTiCode, JptId,ReTId, DepenPrf, DbCore.IdSeleccionado, DataGridPrfSec.SelectedIndex, (Guid)drvp["OrigenId"]);
                        CargaDetalles();
                    }
                }
            }
        }

        private async void Baja_Click(object sender, RoutedEventArgs e)
        {
            var obj = DataGrid1.SelectedItem;

            DataRowView drv = obj as DataRowView;
            if (drv != null)
            {
                if (PedirPrivilegio(GetCode(), TiposPrivilegio.Baja))
                {
                    DbCore.IdSeleccionado = (Guid)drv["ReCId"];

                    // Relations with ReTReRCode 0 can carry a tax that may be released after
                    // deletion.
                    Boolean EsTasa = 0 == (Int32)drReT["ReTReRCode"];
                    Boolean EsTasUso = false;
                    // In the restricted AUES mode, the user is warned and, if the row has a tax,
                    // asked to confirm; declining stops here.
                    if (IsAues && DbCore.EsSqlWS && !DbCore.ModoSqlWS) 
                    {
                        Alertas.Toast("Operación solo permitida desde MODO SERVICIO WEB", ToastTipos.Warning);

                        EsTasUso = !Fun.IsNullOrDbNull(drv["RecTasId"]);
                        if (EsTasUso) if (await Alertas.Pregunta("Esta Relación del alumno tiene una Tasa asociada.\n\n¿Desea continuar?") != MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative) return;
                    }

                    // The student toolbar is disabled during the dialogs. The finally block
                    // re-enables it and reloads the students, even when the user cancels.
                    Botonera2.IsEnabled = false;
                    try
                    {
                        if (await Alertas.Pregunta("¿Confirma que desea ELIMINAR?\n\n(No podrá deshacer esta acción)") == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                        {
                            // A false result means the row was not deleted; the message that
                            // follows explains that a credit was created instead.
                            if(DbCore.DelRelacionClientes(DbCore.IdSeleccionado))
                            {
                                if (EsTasa)
                                {
                                    EsTasUso = !Fun.IsNullOrDbNull(drv["RecTasId"]);
                                    if (EsTasUso) EsTasUso = await Alertas.Pregunta("El alumno tiene una Tasa 2.3 asociada.\n\nPulse aceptar para cambiar a estado sin usar") == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative;
                                    if (EsTasUso) 
                                    {
                                        // After confirmation, the tax's usage fields are cleared
                                        // with DBNull, which the message describes as marking it
                                        // unused.
                                        DbCore.SetUsoTasa((Guid)drv["ReCTasId"], DBNull.Value, DBNull.Value, DBNull.Value);
                                        NotificarDatosGuardados(1, new List<string>() { "Tasas" });
                                    }
                                }

                                Alertas.Toast("Eliminado con éxito", ToastTipos.Success);
                            }
                            else 
                            {
                                await Alertas.Aviso("No es posible eliminar el cargo económico está arqueado o facturado.\n\nSe ha creado un abono del cargo y los pagos si existen se han pasado a 'Pago a cuenta'");
                            }

                            // Deleting can affect charges, payments, movements and taxes, so all
                            // of those tables are reported as changed.
                            NotificarDatosGuardados(1, new List<string>() { Tabla, "Pagos", "Cargos", "Movimientos", "Tasas" });
                        }
                    }
                    finally
                    {
                        Botonera2.IsEnabled = true;
                        CargaDetalles();
                    }
                }
            }
            else
            {
                Alertas.Toast("No hay ningún alumno seleccionado.", ToastTipos.Info);
            }
        }

        private void Tile_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the previous screen through the main window's navigation.
            MainWindow.Current.BackNavegacion(false);
        }
        /// <summary>
        /// Remembered grid positions. A jefatura or type change resets the grouping index to 0.
        /// </summary>
        Int32 LastIndexPrfSec = 0;
        Int32 LastDataGrid1Index = 0;
        private void DataGridPrfSec_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// A new grouping selection records its index, sets ReAId from the Value column and reloads
        /// its students.
        /// </summary>
        private void DataGridPrfSec_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                DataRowView drv = e.AddedItems[0] as DataRowView;
                if (drv != null)
                {
                    LastIndexPrfSec = DataGridPrfSec.SelectedIndex;
                    ReAId = (Guid)drv["Value"];

                    CargaDetalles();
                }
            }
        }

        private async void ButtonArriba_Click(object sender, RoutedEventArgs e)
        {
            var obj = DataGridPrfSec.SelectedItem;

            DataRowView dr = obj as DataRowView;
            if (dr != null)
            {
                DataGridPrfSec.Focus();
                try
                {
                    // Moves the grouping up within the current relation, then rebinds the
                    // refreshed list. The finally block reselects it by id, so the selection
                    // follows the moved row even if the move fails.
                    await DbCore.ordenRow("RelacionAgrupaciones", (Guid)dr["Value"], TorleLio.dbAccess.DirOrden.Arriba, "ReARelId = '" + RelId + "'");
                    var dt = await DbCore.GetRelacionAgrupacionesRelacion(DepenPrf, RelId);
                    DataGridPrfSec.DataContext = dt.DefaultView;
                    DataGridPrfSec.Items.Refresh();

                    NotificarDatosGuardados((Int32)1, new List<string>() { "RelacionAgrupaciones" });
                }
                finally
                {
                    SeleccionaDataGrid((DataGrid)DataGridPrfSec, (Guid)dr["Value"]);
                }
            }
            else
            {
                Alertas.Toast("No hay ningún profesor seleccionado.", ToastTipos.Info);
            }
        }

        private async void ButtonAbajo_Click(object sender, RoutedEventArgs e)
        {
            var obj = DataGridPrfSec.SelectedItem;

            DataRowView dr = obj as DataRowView;
            if (dr != null)
            {
                DataGridPrfSec.Focus();
                try
                {
                    // Same as ButtonArriba_Click but moves the grouping down one place.
                    await DbCore.ordenRow("RelacionAgrupaciones", (Guid)dr["Value"], TorleLio.dbAccess.DirOrden.Abajo, "ReARelId = '" + RelId + "'");

                    var dt = await DbCore.GetRelacionAgrupacionesRelacion(DepenPrf, RelId);
                    DataGridPrfSec.DataContext = dt.DefaultView;
                    DataGridPrfSec.Items.Refresh();
                
                    NotificarDatosGuardados((Int32)1, new List<string>() { "RelacionAgrupaciones" });
                }
                finally
                {
                    SeleccionaDataGrid((DataGrid)DataGridPrfSec, (Guid)dr["Value"]);
                }
            }
            else
            {
                Alertas.Toast("No hay ningún profesor seleccionado.", ToastTipos.Info);
            }
        }

    }
}
