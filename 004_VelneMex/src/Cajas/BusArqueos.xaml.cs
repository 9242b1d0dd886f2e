/*
 * Lists cash counts (arqueos) for a section, and optionally a user, within a date range, with a
 * second grid of totals per payment form. The constructor reads the amounts privilege. On first
 * load, OnLoaded sets column visibility, default filter values and the combo contents, then leaves
 * the first search to PostCarga; later loads search directly. Buscar_Click reads the shared filter
 * row, fetches the rows, masks older amounts for users without the non-blind privilege, builds the
 * totals and inserts blank separator rows. Delete, the review buttons and PostCarga all refresh
 * through Buscar_Click.
 */
using TorleLio;
using VelneMex.Controles;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using static VelneMex.Controles.Base;

namespace VelneMex.Cajas
{
    /// <summary>
    /// Busca Arqueo de Caja
    /// </summary>
    public partial class BusArqueos : BaseListado
    {
        /// <summary>
        /// Set once in the constructor from the ArqueoConImportes privilege; when false, printing
        /// is disabled and, on first load, every amount column and the totals grid are collapsed.
        /// </summary>
        readonly bool ArqueoConImportes;
                
        public BusArqueos()
        {
            InitializeComponent();

            Tabla = "Arqueos";
            conBtnOrden = false;
            conBtnDefecto = false;
            conBtnNuevo = true;
            conBtnBaja = true;

            ComboSeccion.SelectionChanged += ComboSeccion_SelectionChanged;
            ComboUsuario.IsVisibleChanged += ComboUsuario_IsVisibleChanged;

            ArqueoConImportes = GetPrivilegio("ArqueoConImportes", TiposPrivilegio.NoVer);
            if (!ArqueoConImportes) { conBtnImprimir = false; }


        }


        protected override void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            // Printing also needs ArqueoNoCiego, asked at click time, on top of ArqueoConImportes,
            // which already decides whether the button exists.
            if (PedirPrivilegio("ArqueoNoCiego", TiposPrivilegio.NoVer))
            {
                base.Imprimir_Click(sender, e);
            }
        }

        protected async override void Baja_Click(object sender, RoutedEventArgs e)
        {
            // Deletion goes ahead only when DbCore reports the last count; the list is then
            // reloaded so the removed row disappears.
            if (await DbCore.esArqueoUltimo())
            {
                base.Baja_Click(sender, e);
                Buscar_Click(null, null);
            } else
            {
                await Alertas.Aviso("Solo se puede eliminar el último arqueo");
            }

        }


        private void ComboUsuario_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Filtro?.dtFiltro == null) { return; }

            // Keeps the filter's UsuId in step with the combo: a visible combo filters by the
            // session's selected user, while a collapsed one clears it to DBNull so no user is
            // passed to the search.
            Filtro.drFiltro["UsuId"] = ComboUsuario.Visibility == Visibility.Visible ? (object)DbCore.UsuIdSeleccionada : DBNull.Value;
        }


        private async void ComboSeccion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboSeccion.SelectedValue != null)
            {
                Guid guid = (Guid)ComboSeccion.SelectedValue;
                // The section's SecArqueoPorUsuario flag decides whether the user combo is shown;
                // that visibility change then sets UsuId through ComboUsuario_IsVisibleChanged.
                ComboUsuario.Visibility = (bool)(await DbCore.GetCampo("Secciones", "SecArqueoPorUsuario", guid)) ? 
                    Visibility.Visible : Visibility.Collapsed;
                // The creator combo is the alternative filter and shows only when the user combo
                // is not visible.
                ComboUsuarioCreador.Visibility = !ComboUsuario.IsVisible ? 
                    Visibility.Visible : Visibility.Collapsed;
            }
        }

        #region ========================= CARGA
        protected async override Task OnLoaded()
        {
            await base.OnLoaded();


            // PrimerLoaded limits the setup below to the first load; later loads only search
            // again.
            if (PrimerLoaded)
            {

                // visibilidad columnas de importes
                ColTipoPagos.Visibility = ArqueoConImportes ? Visibility.Visible : Visibility.Collapsed;
                // All amount columns and the totals grid copy ColTipoPagos here;
                // VisibilidadColumnas, called below, then resets ColTipoPagos itself from the
                // payment-form filter.
                ColIngreso.Visibility = ColTipoPagos.Visibility;
                ColGasto.Visibility = ColTipoPagos.Visibility;
                ColArqArTCode.Visibility = ColTipoPagos.Visibility;
                ColDescuadreIcono.Visibility = ColTipoPagos.Visibility;
                ColArqueo.Visibility = ColTipoPagos.Visibility;
                ColDescuadre.Visibility = ColTipoPagos.Visibility;
                ColCaja.Visibility = ColTipoPagos.Visibility;
                DataGridTotal.Visibility = ColTipoPagos.Visibility;



                // La arqueo no ciego se ve los importes de los datosmodel, por tanto copiamos a esa columna
                if (!GetPrivilegio("ArqueoNoCiego", TiposPrivilegio.NoVer))
                {
                    // Without ArqueoNoCiego the columns show the string copies built in
                    // Buscar_Click, where amounts older than the control date are replaced by a
                    // mask.
                    ColIngreso.Binding = new Binding("_SArLIngreso");
                    ColGasto.Binding = new Binding("_SArLGasto");
                    ColArqueo.Binding = new Binding("_SArLArqueo");
                    ColCaja.Binding = new Binding("_SArLCaja");
                    ColTIngreso.Visibility = Visibility.Collapsed;
                    ColTGasto.Visibility = Visibility.Collapsed;
                }

                // Without ArqueoCualquierSeccion the section and user filters stay at the session
                // values set below.
                ComboSeccion.IsEnabled = GetPrivilegio("ArqueoCualquierSeccion", TiposPrivilegio.NoVer);
                ComboUsuario.IsEnabled = GetPrivilegio("ArqueoCualquierSeccion", TiposPrivilegio.NoVer);
                

                // Auto search is switched off here and back on in PostCarga, after the reference
                // date has been set.
                ConAutoBusqueda = false;

                VisibilidadColumnas();
                Filtro.drFiltro["SecId"] = DbCore.SecIdSeleccionada;
                Filtro.drFiltro["UsuId"] = DbCore.UsuIdSeleccionada;

                // The filter controls bind to the first row of the filter table's default view.
                Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

                // PostCarga runs after a retraso of 100 and performs the first search.
                SetPostCarga(retraso: 100);

                ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, inactivo: true), (b, c) =>
                {
                    // Once the user combo has loaded, the creator combo reuses its table, so both
                    // list the same users.
                    ComboUtils.CargaCombo(ComboUsuarioCreador, ((DataView)ComboUsuario.ItemsSource).Table, true, true);
                }, true);

                ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, false), null, true);

                ComboUtils.CargaComboAsync(ComboPago, DbCore.getComboPagoFormas(true, false, false), (b, c) =>
                {
                    DataTable dt = ((DataView)ComboPago.ItemsSource).Table;
                    DataRow dr = dt.NewRow();

                    dr["Display"] = "Todas";
                    dr["Value"] = Guid.Empty;
                    dr["Activo"] = true;
                    // Todas with Guid.Empty is inserted at the top first, then Agrupado with
                    // DBNull is inserted above it, so Agrupado ends up first. A DBNull FPaId makes
                    // VisibilidadColumnas hide the payment-form columns.
                    dt.Rows.InsertAt(dr, 0);

                    dr = dt.NewRow();
                    dr["Display"] = "Agrupado";
                    dr["Value"] = DBNull.Value;
                    dr["Activo"] = true;
                    dt.Rows.InsertAt(dr, 0);

                    // AcceptChanges marks the two inserted rows as unchanged, so the table holds
                    // no pending inserts.
                    dt.AcceptChanges();
                }, true);
            }
            else
            {
                Buscar_Click(null, null);
            }

        }

        protected override void PostCarga()
        {
    
            // The date range control gets a reference date seven days before today before auto
            // search is re-enabled.
            GDesdeHasta1.FechaReferencia = Ahora.Today.AddDays(-7);
            ConAutoBusqueda = true;
            Buscar_Click(null, null);
        }

        /// <summary>
        /// Carga los botones específicos de este control
        /// </summary>
        protected override void CargarBotones()
        {

            Botonera.AddBoton("Revisar", MahApps.Metro.IconPacks.PackIconMaterialKind.CheckboxMarkedCircleOutline,
                (b, c) =>
                {
                    // Both buttons act on DbCore.IdSeleccionado, where Guid.Empty means nothing is
                    // selected.
                    if (DbCore.IdSeleccionado == Guid.Empty)
                    {
                        Alertas.Toast("No hay selección");
                        return;
                    }

                    if (PedirPrivilegio("ArqueoRevisar", TiposPrivilegio.NoVer))
                    {
                        // After marking the count as reviewed, the list reloads and the selection
                        // moves one row down unless it is already on the last row, so counts can
                        // be reviewed one after another.
                        DbCore.setCampo("Arqueos", DbCore.IdSeleccionado, "ArqRevisado", true);
                        Buscar_Click(null, null);
                        if (DataGrid1.SelectedIndex < DataGrid1.Items.Count - 1)
                        { DataGrid1.SelectedIndex++;  }
                    }
                }, false, false, false);


            Botonera.AddBoton("Sin|revisar", MahApps.Metro.IconPacks.PackIconMaterialKind.CheckboxBlankCircleOutline,
                (b, c) =>
                 {
                     if (DbCore.IdSeleccionado == Guid.Empty)
                     {
                         Alertas.Toast("No hay selección");
                         return;
                     }

                     if (PedirPrivilegio("ArqueoRevisar", TiposPrivilegio.NoVer))
                     {
                         // Same flow as Revisar, with ArqRevisado cleared.
                         DbCore.setCampo("Arqueos", DbCore.IdSeleccionado, "ArqRevisado", false);
                         Buscar_Click(null, null);
                         if (DataGrid1.SelectedIndex < DataGrid1.Items.Count - 1)
                         { DataGrid1.SelectedIndex++; }
                     }

                 }, false, false, false);
        }

        private void VisibilidadColumnas()
        {
            if (Filtro?.dtFiltro == null) { return; }

            DataRow dr = Filtro.drFiltro;

            // Hidden rather than Collapsed keeps the column's space. The columns show for a
            // specific payment form or for Todas (Guid.Empty), and are hidden only for Agrupado,
            // which stores DBNull.
            ColTipoPagos.Visibility = (dr["FPaId"] != DBNull.Value) ? Visibility.Visible : Visibility.Hidden;
            ColTipoPagosTotal.Visibility = (dr["FPaId"] != DBNull.Value) ? Visibility.Visible : Visibility.Hidden;

            DataGrid1.AplicaTipoCampos();
            DataGridTotal.AplicaTipoCampos();
        }
        #endregion

        /// <summary>
        /// Obtiene los datos para los datagrid
        /// </summary>
        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {

            if (Filtro?.dtFiltro == null) { return; }

            // Moving focus to the grid and back to the previously focused control ends any edit in
            // progress, so its value is in the filter row before it is read.
            Control control = (Control)System.Windows.Input.FocusManager.GetFocusedElement(MainWindow.Current);
            DataGrid1.Focus();    // Para finalizar la edición en curso
            control?.Focus();

            DataRow dr = Filtro.drFiltro;
            VisibilidadColumnas();

            FiltroTexto = Filtro.FiltroTexto;

            // An invalid date range stops the search without reloading.
            if (!GDesdeHasta1.Validate(false)) { return; }

            LabelUltFecha.Text = "Fecha último arqueo: " + await DbCore.getFechaArqueoUltimo(dr["SecId"], dr["UsuId"]);
                
            // Desde and Hasta are cast to DateTime once Validate has passed; the other filter
            // values are passed as objects and may be DBNull.
            DataTable dt = await DbCore.getCajasBusArqueos((DateTime)dr["Desde"], (DateTime)dr["Hasta"], dr["SecId"], dr["UsuId"], dr["FPaId"],dr["CreadorUsuId"]) 
                ;
            
            // Adds image path columns derived from the Cuadrado and ArqRevisado booleans for the
            // icon columns.
            FunImage.ColImagenesBoolean(dt, "Cuadrado", "EEs1", "EEs2", "ImageFilePath", "/Assets/Iconos/{0}{1}_16.png");
            FunImage.ColImagenesBoolean(dt, "ArqRevisado", "Check", "NoCheck", "ImageFilePathRevisado", "/Assets/Iconos/{0}{1}_16.png");

            // Si es ciego solo ve los importes dentro del plazo de control
            if (!GetPrivilegio("ArqueoNoCiego", TiposPrivilegio.NoVer))
            {
                // The cutoff is the date returned for the previous count of this section and user;
                // when no DateTime comes back, today is used, so every row dated before today is
                // masked.
                var diasmaxcontrolctj = await DbCore.getArqueosFechaAntertior(Ahora.Today, dr["SecId"], dr["UsuId"]);
                DateTime desdecontrolctj = Ahora.Today;

                if (diasmaxcontrolctj != null && diasmaxcontrolctj.GetType() == typeof(DateTime))
                { desdecontrolctj = (DateTime)diasmaxcontrolctj; }

                ColIngreso.Binding = new Binding("_SArLIngreso");
                ColGasto.Binding = new Binding("_SArLGasto");
                ColArqueo.Binding = new Binding("_SArLArqueo");
                ColCaja.Binding = new Binding("_SArLCaja");

                // Each masked field is a string copy of the column named without the _S prefix,
                // e.g. _SArLIngreso copies ArLIngreso. Columns added with only a name are string
                // columns.
                string[] campos = { "_SArLIngreso", "_SArLGasto", "_SArLArqueo", "_SArLCaja" };

                foreach (string campo in campos)
                {
                    if (!dt.Columns.Contains(campo)) { dt.Columns.Add(campo); }
                }

                foreach (DataRow dr1 in dt.Rows)
                {
                    foreach (string campo in campos)
                    {
                        // DBNull becomes an empty string here, so a null amount shows blank rather
                        // than masked.
                        dr1[campo] = dr1[campo.Replace("_S", "")].ToString();

                    }
                    
                    // Excepto IN y OUT
               
                    if (dr1["ArqArTCode"].ToString() != "+" && dr1["ArqArTCode"].ToString() != "-" && dr1["ArLArqueo"] != DBNull.Value
                        && (DateTime)dr1["ArqFecha"] < desdecontrolctj)
                    { dr1["_SArLArqueo"] = "*****.**"; }

                    // _SArLIngreso, _SArLGasto, _SArLCaja
                    if ((DateTime)dr1["ArqFecha"] < desdecontrolctj)
                    {

                        // For rows dated before the cutoff, ingreso and gasto are hidden where
                        // present and caja is always hidden. The arqueo amount was hidden above
                        // unless the type code is + or -. E.g. with a cutoff on the 10th, a row
                        // from the 9th is masked and one from the 10th is not.
                        if (dr1["ArLIngreso"] != DBNull.Value) { dr1["_SArLIngreso"] = "*****.**"; }
                        if (dr1["ArLGasto"] != DBNull.Value) { dr1["_SArLGasto"] = "*****.**"; }
                        dr1["_SArLCaja"] = "*****.**";
                    }
                }

            }



            // The grid gets the table now; the totals are built next, and the blank separator rows
            // are inserted into this same table afterwards.
            AsignarDataGrid(DataGrid1, dt, true,true);

            // Totales
            DataTable dtt = dt.Clone();
            // Clone copies the columns of the results but none of the rows.
            dtt.TableName = "Totales";
            foreach (DataRow dr1 in dt.Rows)
            {

                // There is one totals row per ArLFPaId, found by a string filter and created with
                // zero amounts the first time that payment form appears.
                DataRow[] drs = dtt.Select("ArLFPaId='" + dr1["ArLFPaId"] + "'");
                DataRow dr2;

                if (drs.Length == 0)
                {
                    dr2 = dtt.NewRow();
                    dr2["ArLFPaId"] = dr1["ArLFPaId"];
                    dr2["FPaNombre"] = dr1["FPaNombre"];

                    dr2["ArLIngreso"] = 0;
                    dr2["ArLGasto"] = 0;
                    dr2["ArLArqueo"] = 0;
                    dr2["ArLDescuadre"] = 0;

                    dtt.Rows.Add(dr2);
                } else
                {
                    dr2 = drs[0];
                }

                // Only rows with type code Z add to ingreso, gasto and descuadre; ArLArqueo stays
                // at zero in the totals.
                if (dr1["ArqArTCode"].ToString() == "Z")
                {
                    if (dr1["ArLIngreso"] != DBNull.Value) { dr2["ArLIngreso"] = (decimal)dr2["ArLIngreso"] + (decimal)dr1["ArLIngreso"]; }
                    if (dr1["ArLGasto"] != DBNull.Value) { dr2["ArLGasto"] = (decimal)dr2["ArLGasto"] + (decimal)dr1["ArLGasto"]; }
                    if (dr1["ArLDescuadre"] != DBNull.Value) { dr2["ArLDescuadre"] = (decimal)dr2["ArLDescuadre"] + (decimal)dr1["ArLDescuadre"]; }
                }
            }

            // Separación por grupos
            string grupo = null;
            // Walking backwards, a blank row goes after the last row of each run of equal
            // ArLFPaId; inserting at n+1 leaves rows 0..n-1, still to be visited, in place. E.g.
            // A,A,B becomes A,A,blank,B. This runs after the totals, so the blank rows are not
            // counted.
            for (int n = dt.Rows.Count - 1; n >= 0; n--)
            {
                if (dt.Rows[n]["ArLFPaId"].ToString() != grupo)
                { 
                    if (grupo != null){ dt.Rows.InsertAt(dt.NewRow(), n + 1); }
                    grupo = dt.Rows[n]["ArLFPaId"].ToString();
                }
            }

            // The totals grid binds to the default view of the totals table.
            DataGridTotal.DataContext = dtt.DefaultView;

        }

    }
}
