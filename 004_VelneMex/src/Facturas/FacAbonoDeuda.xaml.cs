/*
 * A listing of invoices with unpaid debt, filtered by invoice series and a cut-off date from the
 * filter panel, from which chosen debts are credited. Choosing a series sets the reference date,
 * shows the last invoice dates and runs the search. The search fills ds with the debt rows for
 * DataGrid1 and a totals row for DataGridTotal. Double-clicking or pressing the button toggles a
 * row's Activo flag and recomputes the ticked total. Abonar gathers the ticked invoices and passes
 * them to FacAbonar.
 */
using System;
using MahApps.Metro.Controls.Dialogs;
using Dal;
using static VelneMex.Controles.Base;
using static VelneMex.Controles.Alertas;
using System.Windows;
using System.Windows.Input;
using System.Data;
using System.Data.SqlTypes;
using VelneMex.Alumnos;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VelneMex.Facturas
{
    public partial class FacAbonoDeuda : BaseListado
    {

        /// <summary>
        /// Table 0 holds the debt rows (Activo, FraId, CliId, _Deuda) and table 1 holds the totals
        /// row. It stays null until the first search.
        /// </summary>
        DataSet ds;

        public override bool SinControlPrivilegios()
        {
            return true;
        }

        public FacAbonoDeuda()
        {
            InitializeComponent();

            Tabla = string.Empty;

            ConBtnSoloFiltro();
            ConAutoBusqueda = false;
            conBtnBuscar = false;
            conBtnImprimir = true;
        }

        private void FacMensual_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// On first load only, the series combo is enabled when both write privileges are granted,
        /// and otherwise stays fixed.
        /// </summary>
        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            if (PrimerLoaded)
            {
                ComboSerie.IsEnabled = GetPrivilegio("TodoGrupos", TiposPrivilegio.Escritura) &&
                                        GetPrivilegio("Todas_Series_Ingresos", TiposPrivilegio.Escritura);

                ComboSerie.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Prefijo serie");
                ComboUtils.CargaComboAsync(ComboSerie, DbCore.getComboFraSeries(true, true, false, -1, "Fra"), null, true, null, true);

                Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

                Wait(DataGrid1);
            }
        }
        
        protected override void CargarBotones()
        {
            Botonera.AddBoton("Abonar|deudas", MahApps.Metro.IconPacks.PackIconModernKind.Paypal, Abonar_Click);
            Botonera1.AddBoton("Deudas no satisfechas de más de 6 meses desde su factura     ");
            Botonera1.AddBoton("Marcar/Desmarcar    ", MahApps.Metro.IconPacks.PackIconMaterialKind.CheckboxMultipleMarked, Activar_Click);
     
            Botonera1.AddBoton("Ficha del alumno", MahApps.Metro.IconPacks.PackIconModernKind.User, IrAlumnos);
        }

        /// <summary>
        /// An invoice id that appears on several ticked rows is added once. An empty selection
        /// stops with a warning before any question is asked.
        /// </summary>
        private async void Abonar_Click(object sender, RoutedEventArgs e)
        {
            List<Guid> FraIds = new List<Guid>();
            if (ds != null)
                foreach (DataRow Dr in ds.Tables[0].Rows)
                    if((bool)Dr["Activo"] && !FraIds.Contains((Guid)Dr["FraId"]))
                        FraIds.Add((Guid)Dr["FraId"]);
            
            if(FraIds.Count==0)
            {
                Alertas.Aviso("Es obligatoria alguna selección");
                return;
            }

            if (await Alertas.Pregunta("Se van a generar y emitir facturas rectificativas en borrador de abono. ¿Desea continuar?", TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
            {
                FacAbonar.Abre("Abonar", FraIds);
                // Searches again after FacAbonar.Abre returns, so the grid reflects the credited
                // invoices.
                Buscar_Click(null, null);
            }

        }

        /// <summary>
        /// Nothing happens without a selected row. Otherwise the flag flips and the total is
        /// rebuilt at once.
        /// </summary>
        private void Activar_Click(object sender, RoutedEventArgs e)
        {
            DataRowView Vista = DataGrid1.SelectedItem as DataRowView;
            if (Vista != null)
            {
                Vista["Activo"] = !(bool)Vista["Activo"];
                SumaTotal();
            }
        }

        protected override void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Activar_Click(null, null);
        }

        private void IrAlumnos(object sender, EventArgs e)
        {
            DataRowView Vista = DataGrid1.SelectedItem as DataRowView;
            if (Vista != null)
                TabAlumnos.Abrir("Ficha económica", (Guid)Vista["CliId"]);
        }

        /// <summary>
        /// Without a series or a cut-off date in the filter, this returns before touching the grid.
        /// Each search replaces ds, which drops any ticks.
        /// </summary>
        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
           if (Filtro == null || Filtro.dtFiltro == null || Fun.IsNullOrDbNull(Filtro.drFiltro["FrSId"]) || Fun.IsNullOrDbNull(Filtro.drFiltro["Hasta"]))
                return;

            
            Wait(DataGrid1);

            DataRow Dr = Filtro.drFiltro;
            ds = await DbCore.FacturarClientesAbonarDeuda((Guid)Dr["FrSId"], (DateTime)Dr["Hasta"]);
            DataGrid1.DataContext = ds.Tables[0].DefaultView;
            DataGridTotal.DataContext = ds.Tables[1].DefaultView;

            // Selects the single totals row.
            DataGridTotal.SelectedIndex = 0;

            EndWait(DataGrid1);
        }

        /// <summary>
        /// The total is rebuilt from zero rather than adjusted. For example, ticked rows of 40 and
        /// 60.5 give 100.5, and unticking the 40 gives 60.5. It needs ds loaded, which
        /// Activar_Click ensures by requiring a selected grid row.
        /// </summary>
        private void SumaTotal()
        {

            DataRow dr = ds.Tables[1].Rows[0];
            dr["_Deuda"] = 0;
            foreach (DataRow Dr in ds.Tables[0].Rows)
            {
                if ((bool)Dr["Activo"])
                    dr["_Deuda"] = (decimal)dr["_Deuda"] + (decimal)Dr["_Deuda"];
            }
        }

        private async void ComboSerie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboSerie.SelectedValue != null)
            {
                ConAutoBusqueda = false;

                DateTime dtLastFchFra = await DbCore.getMaxFechaFacturaAsync((Guid)ComboSerie.SelectedValue, true, null);
                // SqlDateTime.MinValue comes back when the series has no invoices, and the
                // reference date then falls back to today. Otherwise it is the day after the
                // latest invoice.
                if (dtLastFchFra.Equals(SqlDateTime.MinValue.Value) == true)
                    GDesdeHasta1.FechaReferencia = Ahora.Today;
                else
                    GDesdeHasta1.FechaReferencia = dtLastFchFra.AddDays(1);

                this.LabelUltFecha.Text = "Fecha última factura: " + await DbCore.getMaxFechaFacturaString((Guid)ComboSerie.SelectedValue, false) + Environment.NewLine + "Fecha última facturación mensual: " + await DbCore.getMaxFechaFacturaString((Guid)ComboSerie.SelectedValue, true, DbCore.SecIdSeleccionada);

                // Buscar_Click is async void, so the flag below is turned back on once the search
                // reaches its first await, before the results arrive.
                Buscar_Click(null, null);
                ConAutoBusqueda = true;
            }
        }
    }
}
