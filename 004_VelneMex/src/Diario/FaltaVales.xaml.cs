/*
 * Lists pending vales from `DbCore.ValesPendientes` in `DataGrid1`, with one summed row in
 * `DataGridResumenTotal`. The query is filtered by section, group, date range, type, permiso,
 * concepto, tarifa, the negative/positive flags, the `ComboFiltro` mode and the `ComboActivo`
 * state. `OnLoaded` writes the filter defaults with auto-search off and fills the combos. A
 * delayed callback then sets a one-month range, turns auto-search back on and runs the first
 * search. Choosing a type reloads the permiso and concepto combos, choosing a permiso reloads
 * tarifas, and changes in `ComboFiltro` or `ComboActivo` rerun the search.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Enviar;

namespace VelneMex.Diario
{
    /// <summary>
    /// Lógica de interacción para FaltaVales.xaml
    /// </summary>
    public partial class FaltaVales : BaseListado
    {

        public FaltaVales()
        {
            InitializeComponent();

            Tabla = "Falta";
            ConBtnSoloFiltro();
            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            ComboPermiso.SelectionChanged += ComboPermiso_SelectionChanged;
            ComboActivo.SelectionChanged += ComboActivo_SelectionChanged;
            IrAlumnosTabNombre = "Vales";
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
            // Auto-search stays off while the filter row and combos get their defaults, and is
            // only turned back on in the delayed callback below, right before the explicit first
            // search.
            ConAutoBusqueda = false;
            Filtro.drFiltro["Negativo"] = true;
            Filtro.drFiltro["Positivo"] = false;
            // Binds the filter panel to the first row view of the filter table, so the
            // `Negativo`/`Positivo` defaults just written are what it shows.
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            ComboUtils.CargaComboAsync(ComboGrupo, DbCore.getComboGrupoClientes(true, true), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTiposPTi(true), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);

            ComboFiltro.Items.Clear();
            ComboFiltro.Items.Add(Base.Traductor.Traduce("Ninguno"));
            ComboFiltro.Items.Add(Base.Traductor.Traduce("Última clases"));
            ComboFiltro.Items.Add(Base.Traductor.Traduce("Último vale "));
            ComboFiltro.Items.Add(Base.Traductor.Traduce("Ambos"));
            // The selected index goes straight to `ValesPendientes` as its first argument: 0 none,
            // 1 last class, 2 last vale, 3 both. It is set before the handler is attached, so this
            // default does not start a search.
            ComboFiltro.SelectedIndex = 1;
            ComboFiltro.SelectionChanged += ComboFiltro_SelectionChanged;

            // The date range is filled here, after the delay, ending at `Ahora.Today` and starting
            // one month earlier.
            Base.LanzaEnOtroHilo(100, (b, c) =>
            {
                GDesdeHasta1.Desde = Ahora.Today.AddMonths(-1);
                GDesdeHasta1.Hasta = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });
        }

        private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView r = ComboTipo.SelectedItem as DataRowView;
            // Both a selected row and a selected value are needed, because the row supplies
            // `TipPTiCode` for the concepto list and the value supplies the type id for the
            // permiso list; otherwise both dependent combos are emptied.
            if (r != null && ComboTipo.SelectedValue != null)
            {
                int TipPTiCode = (int)r["TipPTiCode"];
                ComboUtils.CargaComboAsync(ComboPermiso, DbCore.getComboPermisos(true, false, (Guid)ComboTipo.SelectedValue), null, true, null, true);
                ComboUtils.CargaComboAsync(ComboConcepto, DbCore.getComboConceptos(true, false, TipPTiCode, "1, 2, 3", false), null, true, null, true);
            }
            else
            {
                ComboPermiso.ItemsSource = null;
                ComboConcepto.ItemsSource = null;
            }
        }

        private void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tarifas depend on both the permiso and the type id, so a missing one clears the
            // tarifa combo instead.
            if (ComboTipo.SelectedValue != null && ComboPermiso.SelectedValue != null)
                ComboUtils.CargaComboAsync(ComboTarifa, DbCore.getComboTarifas(true, false, (Guid)ComboPermiso.SelectedValue, (Guid)ComboTipo.SelectedValue), null, true, null, true);
            else
                ComboTarifa.ItemsSource = null;
        }

        protected async override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null)
                return;

            DataRow r = Filtro.drFiltro;
            FiltroTexto = Filtro.FiltroTexto;

            // An invalid date range ends the search before any query runs.
            if (!GDesdeHasta1.Validate(false))
                return;

            DataGrid1.AplicaTipoCampos();

            // `Desde`, `Hasta`, `Negativo` and `Positivo` are cast directly, so the filter row
            // must hold non-null values of those types.
            DataTable dt = await DbCore.ValesPendientes(ComboFiltro.SelectedIndex, r["SecId"], r["GruId"], (DateTime)r["Desde"], (DateTime)r["Hasta"],
                     r["TipId"], r["PerId"], r["ConId"], r["TarId"], (bool)r["Negativo"], (bool)r["Positivo"], ComboActivo.SelectedIndex);

            DataGrid1.DataContext = dt.DefaultView;

            // `Clone` copies only the columns, so the total table has the same schema as the
            // results but no rows.
            DataTable Total = dt.Clone();
            Total.TableName = "Total";
            DataRow T = Total.NewRow();
            T["ConNombre"] = "Total";

            // A new row holds `DBNull` in every column, and the cast in the summing loop would
            // fail on it. Each int column therefore starts at 0.
            foreach (DataColumn c in dt.Columns)
                if (c.DataType == typeof(int))
                    T[c.ColumnName] = 0;

            // Each int column is summed over all result rows, e.g. values 2, 5 and 0 give 7.
            // Non-int columns other than `ConNombre` stay empty.
            foreach (DataRow c in dt.Rows)
                foreach (DataColumn d in dt.Columns)
                    if (d.DataType == typeof(int))
                        T[d.ColumnName] = (int)T[d.ColumnName] + (int)c[d.ColumnName];

            Total.Rows.Add(T);

            DataGridResumenTotal.DataContext = Total.DefaultView;
            // Selects the single total row.
            DataGridResumenTotal.SelectedIndex = 0;
        }

        private void ComboFiltro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Buscar_Click(null, null);
        }

        private void ComboActivo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Buscar_Click(null, null);
        }
    }
}
