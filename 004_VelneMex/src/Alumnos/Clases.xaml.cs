/*
 * Code-behind for a WPF detail page showing one client's classes, the exercises of the selected
 * class, and per-client summaries, all read through DbCore for the id in DbCore.IdSeleccionado.
 * OnLoaded builds two button bars whose handlers change the selected class's state, open exercise,
 * diary, voucher and track windows, and add, edit, delete or reorder exercises. After each change
 * the handlers call CargaDatos, which runs ProcesoCarga to rebuild the grids and the shared dsBase
 * data set used for printing. Selecting a class loads its exercises. When DbCore.IsSinVales is
 * set, every voucher column, panel and button is hidden.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;



namespace VelneMex.Alumnos
{
    /// <summary>Lógica de interacción para Clases.xaml</summary>
    public partial class Clases : BaseDetalle
    {

        /// <summary>
        /// Row of DataGridClases to select, kept between loads so that ContentRendered can select
        /// it again; it stays at its last value when the preselected class is not found.
        /// </summary>
        int index = -1;

        /// <summary>
        /// Constructor: Iniciar el componente
        /// </summary>
        public Clases()
        {
            InitializeComponent();
            
            // Sets two members of the base class: the print-letters flag and the table name
            // "Clientes".
            conBtnImprimirCartas = true;
            Tabla = "Clientes";

            // In voucher-less mode the voucher columns are collapsed here, as soon as the
            // component exists, before any data is bound.
            if (DbCore.IsSinVales)
            {
                ColNVale.Visibility = Visibility.Collapsed;
                ColumnFaltaVale.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>Cuando carga  la pagina-ventana comienza su proceso</summary>
        protected async override Task OnLoaded()
        {
            // The base class finishes loading first, so the button bars and panels used below
            // already exist.
            await base.OnLoaded();

            try
            {

                // Without vouchers, the classes panel moves to row 0 and spans four rows to fill
                // the space left by the collapsed voucher panel.
                if (DbCore.IsSinVales)
                {
                    PanelVales.Visibility = Visibility.Collapsed;
                    PanelClases.SetValue(Grid.RowProperty, 0);
                    PanelClases.SetValue(Grid.RowSpanProperty, 4);
                }



                // The first AddBoton call takes only a text and acts as the bar's title; each
                // later call also wires an icon and a click handler.
                BotoneraRecibidas.AddBoton("Clases recibidas");
                if (!DbCore.IsSinVales)
                {
                    BotoneraRecibidas.AddBoton("Introducir vale", PackIconMaterialKind.TicketOutline, IntroVales_Click);
                }

                // The diary shortcut is offered only while the main window's navigation count is
                // below 3, for example at count 2 but not at count 3.
                if (MainWindow.Current.NavegacionCount < 3)
                {
                    BotoneraRecibidas.AddBoton("Ir al diario", PackIconModernKind.CalendarDay, (object b, RoutedEventArgs c) =>
                    {
                        IrDiario();
                    });
                }

                // Each state button passes its fixed state code to CambioEstado; the double-click
                // handler instead passes -1, so the user picks the code from a list.
                BotoneraRecibidas.AddBotonImage("Sin revisar", "EEs0_24.png", (object b, RoutedEventArgs c) => { CambioEstado(0); });
                BotoneraRecibidas.AddBotonImage("A. confirmada", "EEs11_32.png", (object b, RoutedEventArgs c) => { CambioEstado(11); });
                BotoneraRecibidas.AddBotonImage("Recibida", "EEs1_24.png", (object b, RoutedEventArgs c) => { CambioEstado(1); });
                BotoneraRecibidas.AddBotonImage("F. justificada", "EEs3_24.png", (object b, RoutedEventArgs c) => { CambioEstado(3); });
                BotoneraRecibidas.AddBotonImage("F. sin justificar", "EEs4_24.png", (object b, RoutedEventArgs c) => { CambioEstado(4); });
                if (!DbCore.IsSinVales)
                {
                    BotoneraRecibidas.AddBotonImage("F. vale", "EEs10_24.png", (object b, RoutedEventArgs c) => { CambioEstado(10); });
                }
                // Track opens the web tracking page for the selected class; see AbrirTrack.
                BotoneraRecibidas.AddBoton("Track", PackIconModernKind.BookmarkOutline, AbrirTrack);

                Botonera1.AddBoton("Ejercicios de la Clase");

                Botonera1.AddBoton("", PackIconModernKind.New, Nuevo_Ejercicio_Click);

                Botonera1.AddBoton("", PackIconModernKind.Write, Edit_Ejercicio_Click);
                Botonera1.AddBoton("", PackIconModernKind.Remove, Baja_Ejercicio_Click);

                Botonera1.AddBoton("", PackIconModernKind.ChevronUp, ButtonArriba_Ejercicio_Click);
                Botonera1.AddBoton("", PackIconModernKind.ChevronDown, ButtonAbajo_Ejercicio_Click);

            }
            finally
            {
                // Runs even if building the bars throws: with no preselected class id, both
                // summary grids select their first row.
                if (DbCore.IdSeleccionado_aux.Equals(System.Guid.Empty)) 
                {
                    DataGridResumen.SelectedIndex = 0;
                    DataGridResumen2.SelectedIndex = 0;
                }

            }

        }

        /// <summary>
        /// Opens the exercise editor for a new exercise in the selected class, placed at the next
        /// order number, then reloads the page.
        /// </summary>
        protected virtual void Nuevo_Ejercicio_Click(object sender, RoutedEventArgs e)
        {
            System.Data.DataRowView Fila = DataGridClases.SelectedItem as System.Data.DataRowView;

            if (Fila != null)
            {
                int ordenN;
                // An empty exercise grid means the new exercise is first, so its order is 1.
                if (DataGridClaseEjercicios.Items.Count == 0)
                {
                    ordenN = 1;
                }
                else
                {
                    var table = ((System.Data.DataView)DataGridClaseEjercicios.DataContext).Table;
                    table.DefaultView.Sort = "EjeOrden";
                    try
                    {
                        // The order is read from the last row of the table's Rows collection plus
                        // one; for example, a last row with EjeOrden 4 gives 5.
                        ordenN = (int)table.Rows[table.Rows.Count - 1]["EjeOrden"] + 1;
                    }
                    catch
                    {
                        // Any failure reading that value, such as a null or non-integer EjeOrden,
                        // falls back to order 1.
                        ordenN = 1;
                    }

                }
                // DbCore.ConstanteNuevoId marks the call as creating a record rather than editing
                // one.
                EjercicioDet.Abre(DbCore.ConstanteNuevoId, (System.Guid)Fila["ClaId"], ordenN);
                CargaDatos();
            }
            else
            {
                Alertas.Toast("Por favor seleccione una clase.");
            }

        }
        /// <summary>
        /// Needs both a class and an exercise selected; if either is missing, control falls through
        /// to the toast.
        /// </summary>
        protected virtual void Edit_Ejercicio_Click(object sender, RoutedEventArgs e)
        {
            System.Data.DataRowView Fila = DataGridClases.SelectedItem as System.Data.DataRowView;
            if (Fila != null)
            {
                var FilaEje = DataGridClaseEjercicios.SelectedItem as System.Data.DataRowView;
                if (FilaEje != null)
                {
                    // The early return after the reload keeps the warning toast from showing on
                    // success.
                    EjercicioDet.Abre((System.Guid)FilaEje["EjeId"], (System.Guid)Fila["ClaId"]);
                    CargaDatos();
                    return;
                }
            }
            Alertas.Toast("Por favor seleccione una clase y ejercicio.");
        }

        /// <summary>
        /// Deletes the selected exercise after a confirmation dialog; cancelling leaves everything
        /// unchanged.
        /// </summary>
        protected async virtual void Baja_Ejercicio_Click(object sender, RoutedEventArgs e)
        {
            object Fila = DataGridClaseEjercicios.SelectedItem;
            if (Fila is System.Data.DataRowView dr)
            {
                var res = await Alertas.Pregunta("¿Está seguro de eliminar?", Alertas.TiposPregunta.AceptarCancelar);
                if (res == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                {
                    // The delete is awaited before the change is announced and the grids reload,
                    // so the reload cannot show the deleted row.
                    await DbCore.delRow("Ejercicios", (System.Guid)dr["EjeId"]);

                    NotificarDatosGuardados(1, "Ejercicios");
                    CargaDatos();
                }

            }
            else
            {
                Alertas.Toast("Por favor seleccione un ejercicio.");
            }
            
        }

        /// <summary>
        /// Moves the selected exercise up one place in order, announces the change to "Ejercicios"
        /// and reloads.
        /// </summary>
        protected async void ButtonArriba_Ejercicio_Click(object sender, RoutedEventArgs e)
        {
            var Fila = DataGridClaseEjercicios.SelectedItem as System.Data.DataRowView;
            if (Fila != null)
            {
                // dbAccess.DirOrden.Subir is passed explicitly here; the move-down handler omits
                // the direction argument.
                await DbCore.ordenRow("Ejercicios", (System.Guid)Fila["EjeId"], dbAccess.DirOrden.Subir);
                NotificarDatosGuardados(1, "Ejercicios");
                CargaDatos();
            }
            else
            {
                Alertas.Toast("Por favor seleccione un ejercicio.");
            }
        }
        /// <summary>
        /// Moves the selected exercise down one place by calling ordenRow with its default
        /// direction, then announces and reloads.
        /// </summary>
        protected async void ButtonAbajo_Ejercicio_Click(object sender, RoutedEventArgs e)
        {
            var Fila = DataGridClaseEjercicios.SelectedItem as System.Data.DataRowView;
            if (Fila != null)
            {
                await DbCore.ordenRow("Ejercicios", (System.Guid)Fila["EjeId"]);
                NotificarDatosGuardados(1, "Ejercicios");
                CargaDatos();
            }
            else
            {
                Alertas.Toast("Por favor seleccione un ejercicio.");
            }
        }


        /// <summary>
        /// Opens the diary window on the selected class's date, with that class's ClaPrfUsuId as
        /// the selected id.
        /// </summary>
        private void IrDiario()
        {

            // The current selected id is captured before the child window opens so it can be put
            // back afterwards.
            var TempIdSeleccionado = DbCore.IdSeleccionado;

            try
            {
                System.Data.DataRowView Fila = DataGridClases.SelectedItem as System.Data.DataRowView;
                if (Fila != null)
                {


                    VelneMex.Diario.Diario Win = new VelneMex.Diario.Diario();
                    // Start and end are both the class date, so the week view opens on that single
                    // day.
                    Win.CalendarView.WeekViewStartDate = (System.DateTime)Fila["ClaFecha"];
                    Win.CalendarView.WeekViewEndDate = (System.DateTime)Fila["ClaFecha"];
                    Win.SaveDiarioVisualizacion = 0;
                    Win.SaveDiarioSelId = (System.Guid)Fila["ClaPrfUsuId"];

                    AbrirVentanaHija(Win);

                    // When the diary window unloads, the captured id is restored and the page
                    // reloads, so changes made in the diary appear here.
                    Win.Unloaded += delegate (object b, RoutedEventArgs c) {
                        DbCore.IdSeleccionado = TempIdSeleccionado;
                        CargaDatos();
                    };
                }
                else
                {
                    Alertas.Toast("Por favor seleccione una clase.");
                }
            }
            finally
            {
                // The captured id is also restored as soon as this method exits, whether or not a
                // class was selected or an exception was thrown.
                DbCore.IdSeleccionado = TempIdSeleccionado;
            }
        }

        /// <summary>
        /// Sets the selected class's state code; a negative code first asks the user for one
        /// through a combo dialog.
        /// </summary>
        private void CambioEstado(int CEsCode)
        {
            System.Data.DataRowView Fila = DataGridClases.SelectedItem as System.Data.DataRowView;
            if (Fila != null)
            {
                // Si no llega el código de estado, preguntamos qué quiere poner
                if (CEsCode < 0)
                {
                    // The combo opens with the row's current ClaCEsCode selected; a null result
                    // means the user cancelled, and nothing changes.
                    object res = ModalCombo.Abre("Estado de la clase", DbCore.getComboClaseEstados(false), Fila["ClaCEsCode"]);
                    if (res == null)
                    {
                        return;
                    }
                    else
                    {
                        CEsCode = (int)res;
                    }
                }


                // The automatic charge for the new state is applied to the diary first, then the
                // class state is stored.
                DbCore.DiarioCargoAuto((System.Guid)Fila["ClaId"], CEsCode, DbCore.SecSaldAut, -1);
                DbCore.SetClaseEstado((System.Guid)Fila["ClaId"], CEsCode);

                // The row is updated in place and its state icon recomputed, so the class grid
                // shows the change without reloading the class list.
                Fila["ClaCEsCode"] = CEsCode;
                FunImage.ColImagenesEstados(((System.Data.DataView)DataGridClases.DataContext).Table, "ClaCEsCode", "ImageFilePath");
                // Announces saved data for the four affected tables, with the final argument set
                // to true.
                NotificarDatosGuardados(1, new List<string> { "Clases", "Cargo", "Pagos", "Movimientos" }, true);

                // Passing true reloads only the summaries; the class list was already updated in
                // place above.
                ProcesoCarga(true);

                return;
            }
            Alertas.Toast("Por favor seleccione una clase.");

        }

        /// <summary>
        /// Starts a full reload; ProcesoCarga is async void, so this returns before loading ends.
        /// </summary>
        protected override async Task CargaDatos()
        {
            ProcesoCarga(false);
        }

        /// <summary>
        /// Rebuilds the page's grids; with SoloResumen true the class list is kept and only the
        /// exercise and evaluation summaries are read again.
        /// </summary>
        private async void ProcesoCarga(bool SoloResumen = false)
        {




            System.Data.DataTable dt;
            if (!SoloResumen)
            {
                // A full reload replaces dsBase, so the tables it held for printing are rebuilt
                // from scratch.
                dsBase = new System.Data.DataSet();

                // Clases del alumno
                dt = await DbCore.GetClienteClases(DbCore.IdSeleccionado);
                FunImage.ColImagenesEstados(dt, "ClaCEsCode", "ImageFilePath");
                // Each ColImagenesEstados call adds an image path column from a code column; the
                // format string picks the rating icons.
                FunImage.ColImagenesEstados(dt, "_ClaEjeEvaluacion", "ImageFilePath2", "/Assets/Iconos/{0}Rating{1}_16.png");
                FunImage.ColImagenesEstados(dt, "_ClaEjeEEsCode", "ImageFilePath3");


                DataGridClases.DataContext = dt.DefaultView;
                dsBase.Tables.Add(dt);
                // Si tiene id por defecto seleccionado
                if (!DbCore.IdSeleccionado_aux.Equals(System.Guid.Empty))
                {

                    // The preselected class is looked up by ClaId; when found, its position
                    // becomes the row selected in DataGridClases.
                    var drSel = dt.Select("ClaId='" + DbCore.IdSeleccionado_aux + "'");
                    if (drSel.Count() > 0)
                    {
                        index = dt.Rows.IndexOf(drSel[0]);
                    }
                }

                DataGridIr(DataGridClases, index);

            }



            // Ejercicios resumidos
            dt = await DbCore.GetClienteEjerciciosResumen(DbCore.IdSeleccionado);
            // The per-exercise summary gets rating icons from its EjeEvaluacion column.
            FunImage.ColImagenesEstados(dt, "EjeEvaluacion", "ImageFilePath", "/Assets/Iconos/{0}Rating{1}_16.png");

            DataGridResumenEjercicios.DataContext = dt.DefaultView;


            // Ejercicios resumidos Totales
            dt = await DbCore.GetClienteEjerciciosResumenTotal(DbCore.IdSeleccionado);
            FunImage.ColImagenesEstados(dt, "EjeEvaluacion", "ImageFilePath", "/Assets/Iconos/{0}Rating{1}_16.png");

            DataGridResumenEjerciciosTotal.DataContext = dt.DefaultView;
            
            // The totals grids are set to row 0 so their single row shows as selected.
            DataGridResumenEjerciciosTotal.SelectedIndex = 0;


            // Resumen evaluaciones

            dt = await DbCore.GetClienteClasesResumen(DbCore.IdSeleccionado);
            DataGridResumen.DataContext = dt.DefaultView;
            DataGridResumen2.DataContext = dt.DefaultView;

            // Any earlier copy of this table is removed before adding, since a DataSet cannot hold
            // two tables with the same name; a summary-only reload reuses the old dsBase.
            if (dsBase.Tables.Contains("Resumen"))
            {
                dsBase.Tables.Remove("Resumen");
            }
            dsBase.Tables.Add(dt);



            // tablas de sumatorio
            System.Data.DataTable dtTotal = dt.Clone();
            // The totals table is a clone of the summary's columns with no rows, holding one sum
            // row labelled "Total" in ConNombre.
            dtTotal.TableName = "Total";
            System.Data.DataRow drTot = dtTotal.NewRow();
            drTot["ConNombre"] = "Total";


            // Columns whose names start with "ConN" or end with "Id" are skipped; every other
            // column is set to 0 and later summed as an int.
            foreach (System.Data.DataColumn dc in dt.Columns)
            {
                if (!dc.ColumnName.StartsWith("ConN") && !dc.ColumnName.EndsWith("Id")) // Ñapa para evitar todas las columnas de texto
                {
                    drTot[dc.ColumnName] = 0;
                }
            }


            foreach (System.Data.DataRow dr in dt.Rows)
            {
                foreach (System.Data.DataColumn dc in dt.Columns)
                {
                    if (!dc.ColumnName.StartsWith("ConN") && !dc.ColumnName.EndsWith("Id")) // Ñapa para evitar todas las columnas de texto
                    {
                        // Sums each counted column over all summary rows; for example, values 3
                        // and 5 in two rows give 8 in the total row.
                        drTot[dc.ColumnName] = (int)drTot[dc.ColumnName] + (int)dr[dc.ColumnName];
                    }
                }
            }

            // The total row is added only after every row has been summed, so the table holds
            // exactly one row.
            dtTotal.Rows.Add(drTot);


            // Sólo queremos un registro

            if (dsBase.Tables.Contains("Total"))
            {
                dsBase.Tables.Remove("Total");
            }
            dsBase.Tables.Add(dtTotal);

            // Both total grids bind to the same one-row view and select its only row.
            DataGridResumenTotal.DataContext = dtTotal.DefaultView;
            DataGridResumenTotal.SelectedIndex = 0;


            DataGridResumenTotal2.DataContext = dtTotal.DefaultView;
            DataGridResumenTotal2.SelectedIndex = 0;

            // Clearing the override cursor restores the normal mouse pointer once loading ends.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// After rendering, the class row chosen during the last load is selected again.
        /// </summary>
        protected override void ContentRendered()
        {
            DataGridIr(DataGridClases, index);
        }


        /// <summary>
        /// The page has no fields of its own to save, so saving always reports success.
        /// </summary>
        protected override bool GrabaDatos()
        {
            return true;
        }

        /// <summary>
        /// Adds the exercise summary and its totals to dsBase under fixed names, prints through the
        /// base class, then removes both tables.
        /// </summary>
        protected async override void Imprimir_Click(object sender, RoutedEventArgs e)
        {

            // Resumen de ejercicios
            System.Data.DataTable dt = await DbCore.GetClienteEjerciciosResumen(DbCore.IdSeleccionado);
            // Named tables let the printing code find them in dsBase; any earlier copy is removed
            // first so Add does not fail on a duplicate name.
            dt.TableName = "EjerciciosResumen";
            if (dsBase.Tables.Contains(dt.TableName))
            {
                dsBase.Tables.Remove(dt.TableName);
            }
            dsBase.Tables.Add(dt);

            dt = await DbCore.GetClienteEjerciciosResumenTotal(DbCore.IdSeleccionado);
            dt.TableName = "EjerciciosResumenTotal";
            if (dsBase.Tables.Contains(dt.TableName))
            {
                dsBase.Tables.Remove(dt.TableName);
            }
            dsBase.Tables.Add(dt);


            // The base print is not awaited here; the two tables are removed right after the call
            // returns.
            base.Imprimir_Click(sender, e);


            if (dsBase.Tables.Contains("EjerciciosResumen"))
            {
                dsBase.Tables.Remove("EjerciciosResumen");
            }
            if (dsBase.Tables.Contains("EjerciciosResumenTotal"))
            {
                dsBase.Tables.Remove("EjerciciosResumenTotal");
            }
        }

        private void DataGrid2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// A double-click on a class asks for its new state through the combo dialog, because -1 is
        /// negative.
        /// </summary>
        private void DataGridClases_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CambioEstado(-1);
        }

        /// <summary>
        /// Keeps a class always selected and loads the exercises and exercise totals of the newly
        /// selected class.
        /// </summary>
        private async void DataGridClases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid dataGrid = sender as DataGrid;
            if (dataGrid != null)
            {
                // If a change removed the selection without adding a new row, the removed row is
                // selected again, so a click cannot leave the grid empty.
                if (e.AddedItems.Count == 0 && e.RemovedItems.Count > 0)
                {
                    dataGrid.SelectedItem = e.RemovedItems[0];
                }
            }

            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                System.Data.DataRowView drv = e.AddedItems[0] as System.Data.DataRowView;
                if (drv != null)
                {
                    System.Guid ClaId = (System.Guid)drv["ClaId"];

                    System.Data.DataTable dt = await DbCore.GetClaseEjercicios(ClaId);
                    // A class with no exercises clears both exercise grids and skips the totals
                    // query.
                    if (dt.Rows.Count == 0)
                    {
                        DataGridClaseEjercicios.DataContext = null;
                        DataGridClaseEjerciciosTotal.DataContext = null;
                        return;
                    }
                    // The totals get a state icon and a rating icon, each in its own image column.
                    System.Data.DataTable dtt = await DbCore.GetClaseEjerciciosTotal(ClaId);
                    FunImage.ColImagenesEstados(dtt, "EjeEEsCodeTot", "ImageFilePath");
                    FunImage.ColImagenesEstados(dtt, "EjeEvaluacionTot", "ImageFilePath2", "/Assets/Iconos/{0}Rating{1}_16.png");

                    FunImage.ColImagenesEstados(dt, "EjeEvaluacion", "ImageFilePath", "/Assets/Iconos/{0}Rating{1}_16.png");

                    DataGridClaseEjercicios.DataContext = dt.DefaultView;
                    DataGridClaseEjerciciosTotal.DataContext = dtt.DefaultView;
                    DataGridClaseEjerciciosTotal.SelectedIndex = 0;
                    
                    // Both exercise grids are bound before the first exercise row is selected.
                    DataGridIr(DataGridClaseEjercicios, 0);
                }
            }
        }

        /// <summary>
        /// Double-clicking an exercise opens it for editing in its class and reloads the page;
        /// without both selections, nothing happens.
        /// </summary>
        private void DataGridClaseEjercicios_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Data.DataRowView Fila = DataGridClases.SelectedItem as System.Data.DataRowView;
            if (Fila != null)
            {
                var FilaEje = DataGridClaseEjercicios.SelectedItem as System.Data.DataRowView;
                if (FilaEje != null)
                {
                    EjercicioDet.Abre((System.Guid)FilaEje["EjeId"], (System.Guid)Fila["ClaId"]);
                    CargaDatos();
                }
            }

        }

        private void IntroVales_Click(object sender, System.EventArgs e)
        {
            System.Data.DataRowView Fila = DataGridClases.SelectedItem as System.Data.DataRowView;
            if (Fila != null)
            {
                // Opens voucher entry for the selected class's date and the current client,
                // passing empty GUIDs for the two other ids and true as the last flag.
                Diario.IntroVales.Abre((System.DateTime)Fila["ClaFecha"], System.Guid.Empty, DbCore.IdSeleccionado, System.Guid.Empty, true);
                CargaDatos();
            }
            else
            {
                Alertas.Toast("Por favor seleccione una clase.");
            }
        }

        /// <summary>
        /// Opens a modal web view of the tracking page for the selected class, or shows a toast
        /// when no class is selected.
        /// </summary>
        public void AbrirTrack(object sender, RoutedEventArgs e)
        {
            var Fila = DataGridClases.SelectedItem as System.Data.DataRowView;
            if (Fila != null)
            {
                // The URL adds to ConfigLocal.AdminUrl the Track query with the database name and
                // the class id.
                ModalWeb.Abre("Track Clase", ConfigLocal.AdminUrl + string.Format("/Track?Track=getInfo&BBDD={0}&ClaId={1}", DbCore.BBDD, Fila["ClaId"].ToString()));
            }
            else
            {
                Alertas.Toast("Por favor seleccione una clase.");
            }
        }

        private void DataGridSinSeleccion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
