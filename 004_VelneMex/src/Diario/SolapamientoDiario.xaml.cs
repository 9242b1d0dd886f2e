/*
 * Lists class overlaps from `DbCore.SolapamientoDiario`, filtered by date range, teacher, zone and
 * a `Pendiente` flag. The selected overlap can be authorized or toggled, or opened in the `Diario`
 * window on its date and teacher. Each search stores its result in `dt`, which the send action and
 * the `DataGrid2` detail view also read. Within a run of consecutive rows for the same teacher and
 * date, every row after the first has its teacher identifier and `ClaFecha` blanked. Loading the
 * zones selects the current section's zone and then fills the teacher combo from it.
 */
using System;
using System.Data;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.Diario
{
    /// <summary>
    /// Lógica de interacción para SolapamientoDiario.xaml
    /// </summary>
    public partial class SolapamientoDiario : BaseListado
    {
        /// <summary>
        /// Holds the latest search result and stays null until the first search finishes.
        /// </summary>
        DataTable dt;
        public SolapamientoDiario()
        {
            InitializeComponent();

            Tabla = "Solapamiento";
            ConBtnSoloFiltro();
            ComboProfesor.SelectionChanged += ComboProfesor_SelectionChanged;

            IrAlumnosTabNombre = "Clases";

        }


        protected async override Task OnLoaded()
        {
            await base.OnLoaded();

            // The send action hands the current `dt` to `PreEmisor` under "Cli".
            SetEventoEnviar((b, c) =>
            {
                VelneMex.Enviar.PreEmisor.Abre("Cli", dt, null, null);
            });

            ConAutoBusqueda = false;
            Filtro.drFiltro["Pendiente"] = true;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            // Once zones load, the zone of the selected section is chosen before the handler is
            // attached, so that choice fires nothing. The explicit call then loads the teacher
            // list once.
            ComboUtils.CargaComboAsync(ComboZona, DbCore.getComboZonas(true), async (b, c) =>
            { 
                ComboZona.SelectedValue = (Guid)await DbCore.GetCampo("Secciones", "SecZonId", DbCore.SecIdSeleccionada); 
                ComboZona.SelectionChanged += ComboZona_SelectionChanged;
                ComboZona_SelectionChanged(null, null);
            }, true, null, true);

            // Only users with the `DiarioTodasZonas` privilege can change the zone.
            ComboZona.IsEnabled = GetPrivilegio("DiarioTodasZonas", TorleLio.TiposPrivilegio.Visibilidad);

            Base.LanzaEnOtroHilo(100, (b, c) =>
            {
                // `Pendiente` starts true, so the date, teacher and zone filters start hidden,
                // matching `CheckBox_Click`.
                GDesdeHasta1.Visibility = ComboProfesor.Visibility = ComboZona.Visibility = Visibility.Collapsed;
                GDesdeHasta1.FechaReferencia = DateTime.Now.AddMonths(-1);
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });
        }

        protected override void CargarBotonesInicio()
        {
            Botonera.AddBoton("Autorizar", MahApps.Metro.IconPacks.PackIconMaterialKind.CheckAll, (b, c) =>
            {
                Autorizar();
            }, false, false, false);

            Botonera.AddBoton("Ir al diario", MahApps.Metro.IconPacks.PackIconModernKind.AlignLeft, (b, c) =>
            {
                IrDiario();
            }, false, false, false);
        }

        private void Autorizar()
        {
            DataRowView r = DataGrid1.SelectedItem as DataRowView;

            // Without the `SolapamientoAutoriza` privilege nothing happens and no message is
            // shown; the toast appears only when no row is selected.
            if (r != null && GetPrivilegio("SolapamientoAutoriza", TorleLio.TiposPrivilegio.Visibilidad))
            {
                // Passes the negation of `ClaSolapado`, so each call flips the row's current
                // state. The list is then refreshed and the result is reported for "Clases".
                int res = Base.DbCore.SolapamientoAutorizar((Guid)r["ClaId"], false, !((bool)r["ClaSolapado"]));
                Buscar_Click(null, null);
                NotificarDatosGuardados(res, new System.Collections.Generic.List<string>() { "Clases" }, true);
            }
            else if (r == null)
                Base.Alertas.Toast("Por favor seleccione un solapamiento.", ToastTipos.Info, true);
        }

        private void IrDiario()
        {
            DataRowView r = DataGrid1.SelectedItem as DataRowView;

            if (r != null)
            {
                var w = new Diario();
                // Uses `_ClaFecha` rather than `ClaFecha`, because the search blanks `ClaFecha` on
                // grouped rows. Start and end are equal, so the week view covers that single day.
                w.CalendarView.WeekViewStartDate = (DateTime)r["_ClaFecha"];
                w.CalendarView.WeekViewEndDate = (DateTime)r["_ClaFecha"];
                w.SaveDiarioVisualizacion = 0;
                w.SaveDiarioSelId = (Guid)r["ClaPrfUsuId"];
                AbrirVentanaHija(w);
                // Closing the child window reruns the search so authorizations made there show up.
                w.Unloaded += (b, c) =>
                {
                    Buscar_Click(null, null);
                };
            }
            else
                Base.Alertas.Toast("Por favor seleccione un solapamiento.", ToastTipos.Info, true);
        }

        private void ComboProfesor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ComboZona_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no zone selected the teacher combo gets the general user list, otherwise only
            // that zone's users.
            if (ComboZona.SelectedValue == null)
                ComboUtils.CargaComboAsync(ComboProfesor, DbCore.getComboUsuariosAsync(false, true, true, true, false), null, true, null, true);
            else
                ComboUtils.CargaComboAsync(ComboProfesor, DbCore.getComboZonaUsuarios((Guid)ComboZona.SelectedValue), null, true, null, true);
        }

        protected override void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            IrAlumno_Click(sender, e);
        }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null)
                return;

            FiltroTexto = Filtro.FiltroTexto;

            if (!GDesdeHasta1.Validate(false))
                return;

            DataGrid1.AplicaTipoCampos();

            DataRow f = Filtro.drFiltro;
            dt = await DbCore.SolapamientoDiario((DateTime)f["Desde"], (DateTime)f["Hasta"], f["PrfUsuId"], DBNull.Value, f["ZonId"], false, (bool)f["Pendiente"]);

            // These start values open the first group. Only consecutive rows are compared, so
            // grouping follows the order the query returns. For example, rows (A, d1), (A, d1),
            // (A, d2) blank only the second row.
            Guid prfUsuId = Guid.Empty;
            DateTime fecha = DateTime.MinValue;

            foreach (DataRow r in dt.Rows)
            {
                // The comparison reads `ClaFecha` before it is blanked, and `fecha` keeps the
                // group's date.
                if ((Guid)r["ClaPrfUsuId"] != prfUsuId || (DateTime)r["ClaFecha"] != fecha)
                {
                    prfUsuId = (Guid)r["ClaPrfUsuId"];
                    fecha = (DateTime)r["ClaFecha"];
                }
                else
                {
                    r["_PrfUsuIdentificador"] = DBNull.Value;
                    r["ClaFecha"] = DBNull.Value;
                }
            }

            FunImage.ColImagenesEstados(dt, "ClaCEsCode", "ImageFilePath");
            DataGrid1.DataContext = dt.DefaultView;
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Checking `Pendiente` hides the date, teacher and zone filters, and unchecking shows
            // them again.
            bool pend = (bool)Filtro.drFiltro["Pendiente"];
            GDesdeHasta1.Visibility = pend ? Visibility.Collapsed : Visibility.Visible;
            ComboProfesor.Visibility = pend ? Visibility.Collapsed : Visibility.Visible;
            ComboZona.Visibility = pend ? Visibility.Collapsed : Visibility.Visible;
        }

        protected override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            base.DataGrid1_SelectionChanged(sender, e);
            // Ignores deselection and any item that is not a `DataRowView`.
            if (e.AddedItems.Count == 0 || e.AddedItems[0].GetType() != typeof(DataRowView))
                return;
            DataRowView r = (DataRowView)e.AddedItems[0];

            if (r[0] != DBNull.Value)
            {
                Guid Id = (Guid)r["ClaId"];
                // `OriginalRows` shows the rows as they were before the grouping pass blanked
                // them, so the detail grid still shows the full teacher and date for the selected
                // `ClaId`.
                DataView dv = new DataView(dt, "ClaId ='" + Id.ToString() + "'", "", DataViewRowState.OriginalRows);
                DataGrid2.ItemsSource = dv;

            }
        }
    }
}
