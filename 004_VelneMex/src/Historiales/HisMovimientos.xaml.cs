/*
 * Movement history listing with three grids. On load it restores six status checkboxes from local
 * config, sets the grouping flags, applies an optional initial user id and fills the filter
 * combos. After the delayed post-load step it runs the first search. Each search turns the filter
 * row into a database query and shows the detail rows, a summary per status and concept, and
 * per-status totals with a running sum. The type and permission combos cascade into the
 * permission, concept and tariff lists. The checkbox choices are saved again on Dispose.
 */
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Historiales
{
   public partial class HisMovimientos : BaseListado
   {
      /// <summary>
      /// Static, so a value set before the screen loads is applied in PostCarga as the date range
      /// control's reference date; it defaults to Ahora.Today.
      /// </summary>
      public static DateTime        FechaInicial   = Ahora.Today;

      /// <summary>
      /// When this is not Guid.Empty, OnLoaded copies it into the filter's PrfUsuId field.
      /// </summary>
      public static Guid            PrfUsuIdInicial = Guid.Empty;

      /// <summary>
      /// The order matters: TipoOrden casts the index of the last checked Agrupa flag (0 to 4) to
      /// this enum, and Buscar_Click passes the same int to the query.
      /// </summary>
      public enum TiposOrden
      {
         EstadoFechaConcepto,
         FechaEstadoConcepto,
         ConceptoEstadoFecha,
         AlumnoEstadoFecha,
         UsuarioEstadoFecha,
      }

      public HisMovimientos()
      {
         InitializeComponent();
         Tabla = "Historico";

         ConBtnSoloFiltro();

         // Changing the type reloads permissions and concepts, and changing the permission reloads
         // tariffs.
         ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
         ComboPermiso.SelectionChanged += ComboPermiso_SelectionChanged;

         IrAlumnosTabNombre = "Ficha económica";
      }

      /// <summary>
      /// Suffixes of the six status flags EEs0 to EEs5, used for filter columns, config keys and
      /// icon paths; Buscar_Click lists the same six by hand.
      /// </summary>
      private readonly string[] NumerosCampos = new[] { "0", "1", "2", "3", "4", "5" };

      public override void Dispose()
      {
         // Guarded because the filter table may not exist if the screen never loaded; each flag is
         // saved under "HisMovimientosEEs" plus its suffix.
         if (Filtro != null && Filtro.dtFiltro != null) {
            foreach (var num in NumerosCampos) {
               ConfigLocal.Write("HisMovimientosEEs" + num, (bool)Filtro.drFiltro["EEs" + num]);
            }
         }

         base.Dispose();
      }

      protected async override System.Threading.Tasks.Task OnLoaded()
      {
         await base.OnLoaded();

         // Kept false while the filter row is filled in, and set back to true in PostCarga just
         // before the first explicit search.
         ConAutoBusqueda = false;
         FunImage.dtAddIconoSource(Filtro.dtFiltro, NumerosCampos, "/Assets/Iconos/{0}MovEEs{1}_16.png");
         foreach (var num in NumerosCampos) {
            // Defaults to true, so with no saved setting every status is checked.
            Filtro.drFiltro["EEs" + num] = ConfigLocal.Read("HisMovimientosEEs" + num, true);
         }
         // Only Agrupa0 is set, so TipoOrden starts as EstadoFechaConcepto.
         Filtro.drFiltro["Agrupa0"] = true;
         Filtro.drFiltro["Agrupa1"] = false;
         Filtro.drFiltro["Agrupa2"] = false;
         Filtro.drFiltro["Agrupa3"] = false;
         Filtro.drFiltro["Agrupa4"] = false;

         if (PrfUsuIdInicial != Guid.Empty) {
            Filtro.drFiltro["PrfUsuId"] = PrfUsuIdInicial;
         }

         // Bound only after every default is written into the row.
         Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

         SetPostCarga(5, 100);

         ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, true, false));
         ComboUtils.CargaComboAsync(ComboGrupo, DbCore.getComboGrupoClientes(true, false));
         ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTiposPTi(true));
         ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true));
         ComboUtils.CargaComboAsync(ComboZona, DbCore.getComboZonas(true));
      }

      protected override void PostCarga()
      {
         // The reference date is applied before the first search so that search uses it.
         GDesdeHasta1.FechaReferencia = FechaInicial;
         ConAutoBusqueda = true;
         Buscar_Click(null, null);
      }

      private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // Both the row and its value are needed: the row supplies TipPTiCode for concepts and the
         // value is the type Guid for permissions. Clearing the type empties both dependent lists.
         if (ComboTipo.SelectedItem != null && ComboTipo.SelectedValue != null) {
            // Por tipo
            int TipPTiCode = (int)((DataRowView)ComboTipo.SelectedItem)["TipPTiCode"];

            ComboUtils.CargaComboAsync(ComboPermiso, DbCore.getComboPermisos(true, false, (Guid)ComboTipo.SelectedValue));
            ComboUtils.CargaComboAsync(ComboConcepto, DbCore.getComboConceptos(true, false, TipPTiCode));
         } else {
            ComboPermiso.ItemsSource = null;
            ComboConcepto.ItemsSource = null;
         }
      }
      private void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // Tariffs depend on both the permission and the type Guid, so either one missing empties
         // the tariff list.
         if (ComboTipo.SelectedValue != null && ComboPermiso.SelectedValue != null) {
            // Por tipo y permiso
            ComboUtils.CargaComboAsync(ComboTarifa, DbCore.getComboTarifas(true, false, (Guid)ComboPermiso.SelectedValue, (Guid)ComboTipo.SelectedValue));
         } else {
            ComboTarifa.ItemsSource = null;
         }
      }

      /// <summary>
      /// Later flags override earlier ones, so the highest checked index wins and none checked
      /// gives 0. For example, Agrupa1 and Agrupa3 both true give 3, AlumnoEstadoFecha.
      /// </summary>
      private TiposOrden TipoOrden
      {
         get {
            int ret = 0;
            if ((bool)Filtro.drFiltro["Agrupa1"]) ret = 1;
            if ((bool)Filtro.drFiltro["Agrupa2"]) ret = 2;
            if ((bool)Filtro.drFiltro["Agrupa3"]) ret = 3;
            if ((bool)Filtro.drFiltro["Agrupa4"]) ret = 4;
            return (TiposOrden)ret;
         }
      }

      /// <summary>
      /// Key of the last search that was run. It is reset to empty when no status is checked, so
      /// the next search with statuses always queries again.
      /// </summary>
      private string LastBuscar_Click = string.Empty;
      protected async override void Buscar_Click(object sender, RoutedEventArgs e)
      {
         if (Filtro == null || Filtro.dtFiltro == null) {
            return;
         }
         DataRow drFiltro = Filtro.drFiltro;

         // Builds the status list for the query. For example, EEs0 and EEs2 checked give "0,2,",
         // and the trailing comma is then cut to "0,2".
         string EEs =
            ((bool)drFiltro["EEs0"] ? "0," : "") +
            ((bool)drFiltro["EEs1"] ? "1," : "") +
            ((bool)drFiltro["EEs2"] ? "2," : "") +
            ((bool)drFiltro["EEs3"] ? "3," : "") +
            ((bool)drFiltro["EEs4"] ? "4," : "") +
            ((bool)drFiltro["EEs5"] ? "5," : "");

         if (EEs != string.Empty) {
            EEs = EEs.Substring(0, EEs.Length - 1);
         } else {
            // With no status checked the grids are cleared without querying.
            DataGrid1.DataContext = null;
            DataGridResumen.DataContext = null;
            DataGridTotal.DataContext = null;
            LastBuscar_Click = string.Empty;
            EndWait(DataGrid1, DataGridResumen, DataGridTotal);
            return;
         }

         // Joins every value sent to the query plus the order into one key; when it equals the
         // previous key, the search ends without querying.
         var Strbuscar =
            drFiltro["Desde"].ToString() +
            drFiltro["Hasta"]?.ToString() +
            drFiltro["PerId"]?.ToString() +
            drFiltro["ConId"]?.ToString() +
            drFiltro["SecId"]?.ToString() +
            drFiltro["TipId"]?.ToString() +
            drFiltro["TarId"]?.ToString() +
            drFiltro["GruId"]?.ToString() +
            drFiltro["ZonId"]?.ToString() +
            EEs.ToString() +
            drFiltro["UsuId"]?.ToString() +
            TipoOrden.ToString();
         if (Strbuscar == LastBuscar_Click) {
            EndWait(DataGrid1, DataGridResumen, DataGridTotal);
            return;
         }
         LastBuscar_Click = Strbuscar;
         Wait(DataGrid1, DataGridResumen, DataGridTotal);

         FiltroTexto = Filtro.FiltroTexto;
         if (!GDesdeHasta1.Validate()) {
            EndWait(DataGrid1, DataGridResumen, DataGridTotal);
            return;
         }
         DataGrid1.AplicaTipoCampos();

         var dt = await DbCore.HisMovimientos((DateTime)drFiltro["Desde"], (DateTime)drFiltro["Hasta"], drFiltro["PerId"], drFiltro["ConId"], drFiltro["SecId"],
                                                 drFiltro["TipId"], drFiltro["TarId"], drFiltro["GruId"], drFiltro["ZonId"], EEs, drFiltro["UsuId"], (int)TipoOrden);
         // An empty result clears the grids and ends the wait, like the other early exits.
         if (dt.Rows.Count == 0) {
            DataGrid1.DataContext = null;
            DataGridResumen.DataContext = null;
            DataGridTotal.DataContext = null;
            EndWait(DataGrid1, DataGridResumen, DataGridTotal);
            return;
         }

         // Both derived tables are built from the fetched rows before any of them is bound.
         var dtResumen = GetdtResumen(dt);
         var dtTotal = GetdtTotal(dt);

         FunImage.ColImagenesEstados(dt, "_MovEsCode", "ImageFilePath", "/Assets/Iconos/{0}MovEEs{1}_16.png");
         AsignarDataGrid(DataGrid1, dt);

         FunImage.ColImagenesEstados(dtResumen, "_MovEsCode", "ImageFilePath", "/Assets/Iconos/{0}MovEEs{1}_16.png");
         AsignarDataGrid(DataGridResumen, dtResumen);
         // Shows the summary by status code, then by the concept's ConOrden.
         dtResumen.DefaultView.Sort = "_MovEsCode, ConOrden";

         // The totals table holds the status code in its Value column, not _MovEsCode.
         FunImage.ColImagenesEstados(dtTotal, "Value", "ImageFilePath", "/Assets/Iconos/{0}MovEEs{1}_16.png");
         AsignarDataGrid(DataGridTotal, dtTotal);
      }

      /// <summary>
      /// Builds one fixed row per status code 0 to 5. Numero sums the Numero of detail rows with
      /// that _MovEsCode, and Sumatorio is the running total in row order. For example, counts 3, 0
      /// and 2 give Sumatorio 3, 3 and 5; a status with no rows gets 0.
      /// </summary>
      private DataTable GetdtTotal(DataTable dt)
      {
         var dtTotal = ComboUtils.DtVacio();

         ComboUtils.AddTodt("Mov. Saldado", "0", dtTotal, false);
         ComboUtils.AddTodt("Mov. Saldo Parcial", "1", dtTotal, false);
         ComboUtils.AddTodt("Mov. No Saldado", "2", dtTotal, false);
         ComboUtils.AddTodt("Mov. Abonado", "3", dtTotal, false);
         ComboUtils.AddTodt("Mov. Anulado", "4", dtTotal, false);
         ComboUtils.AddTodt("Pago a Cuenta", "5", dtTotal, false);
         dtTotal.TableName = "Total";

         dtTotal.Columns.Add("Numero", typeof(int));
         dtTotal.Columns.Add("Sumatorio", typeof(int));

         int sum = 0;
         foreach (DataRow dr in dtTotal.Rows) {
            DataRow[] drs = dt.Select("_MovEsCode='" + dr["Value"]?.ToString() + "'");
            int yy = 0;
            foreach (var jj in drs) {
               yy = yy + (int)jj["Numero"];
            }
            sum = sum + yy;
            dr["Numero"] = yy;
            dr["Sumatorio"] = sum;
         }

         return dtTotal;
      }
      /// <summary>
      /// Merges detail rows that share the same status code and concept id, adding their Numero.
      /// For example, (0,A,2), (0,A,3) and (1,A,1) give (0,A,5) and (1,A,1). The clone's primary
      /// key lets Rows.Find locate an existing pair.
      /// </summary>
      private DataTable GetdtResumen(DataTable dt)
      {
         var dtR = dt.Clone();
         dtR.TableName = "Resumen";
         dtR.PrimaryKey = new DataColumn[] {
            dtR.Columns["_MovEsCode"],
            dtR.Columns["MovConId"]
         };
         foreach (DataRow item in dt.Rows) {
            DataRow drR = dtR.Rows.Find(new[] { item["_MovEsCode"], item["MovConId"] });
            if (drR != null) {
               drR["Numero"] = (int)drR["Numero"] + (int)item["Numero"];
            } else {
               // Clona los datos
               drR = dtR.NewRow();
               // A new pair takes all column values from its first detail row, so every column
               // except Numero keeps that row's values.
               drR.ItemArray = item.ItemArray;
               dtR.Rows.Add(drR);
            }
         }
         return dtR;
      }
   }
}
