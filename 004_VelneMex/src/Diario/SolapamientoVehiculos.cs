/*
 * List screen of overlapping vehicle bookings. It queries overlaps by date range, vehicle and
 * pending flag, shows them grouped by vehicle and date, and lets the user authorise an overlap or
 * open the diary on its day. OnLoaded starts with the pending filter on and the range and vehicle
 * filters hidden, then runs the first search after a short delay. Buscar_Click replaces dt, which
 * the send action, the detail grid and both toolbar actions read.
 */
using TorleLio;
using VelneMex.Comun;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Diario;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Diario
{
    /// <summary>
    /// Interaction logic for SolapamientosVehiculo.xaml
    /// </summary>
    public partial class SolapamientoVehiculos : BaseListado
    {
        /// <summary>
        /// Latest search result, shown in DataGrid1 and filtered by ClaId for DataGrid2.
        /// </summary>
        DataTable dt;

        public SolapamientoVehiculos()
        {
            InitializeComponent();
            Tabla = "Solapamiento";
            ConBtnSoloFiltro();
            IrAlumnosTabNombre = "Clases";
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();

            SetEventoEnviar((b, c) => Enviar.PreEmisor.Abre("Cli", dt));

            // Automatic search stays off while the filter defaults are set and is switched back on
            // in the delayed block, just before the first explicit search.
            ConAutoBusqueda = false;
            Filtro.drFiltro["Pendiente"] = true;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
            ComboUtils.CargaComboAsync(ComboVehiculo, DbCore.getComboVehiculos(true), null, true, null, true);

            Base.LanzaEnOtroHilo(100, (b, c) =>
            {
                GDesdeHasta1.Visibility = Visibility.Collapsed;
                ComboVehiculo.Visibility = Visibility.Collapsed;
                // FechaReferencia is set one month before now; the range control stays hidden
                // while Pendiente is on.
                GDesdeHasta1.FechaReferencia = DateTime.Now.AddMonths(-1);
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });

        }

        protected override void CargarBotonesInicio()
        {
            Botonera.AddBoton("Autorizar", MahApps.Metro.IconPacks.PackIconMaterialKind.Calendar, (b, c) => Autorizar());
            Botonera.AddBoton("Ir al diario", MahApps.Metro.IconPacks.PackIconModernKind.Calendar, (b, c) => IrDiario());
        }


        /// <summary>
        /// Needs a selected row and the SolapamientoAutoriza privilege; without the privilege
        /// nothing happens. The third argument is the row's ClaSolapado negated; the list is then
        /// searched again and the result is reported for 'Clases'.
        /// </summary>
        private void Autorizar()
        {
            if (DataGrid1.SelectedItem is DataRowView drv)
            {
                if (GetPrivilegio("SolapamientoAutoriza", TiposPrivilegio.Barra))
                {
                    int Retorno= DbCore.SolapamientoAutorizar((Guid)drv["ClaId"], true, !(bool)drv["ClaSolapado"]);
                    Buscar_Click(null, null);
                    NotificarDatosGuardados(Retorno, new List<string>() { "Clases" }, true);
                }
            }
            else
                Alertas.Toast("Por favor seleccione un solapamiento.", ToastTipos.Info, true, false);
        }

        /// <summary>
        /// Opens the diary as a child window on the row's day, with view 0 and SaveDiarioSelId set
        /// to ClaPrfUsuId. When that window unloads, the list is searched again so that changes
        /// made there show up.
        /// </summary>
        private void IrDiario()
        {
            if (DataGrid1.SelectedItem is DataRowView drv)
            {
                Diario V = new Diario();
                // _ClaFecha is used because Buscar_Click blanks ClaFecha on repeated rows of a
                // group.
                V.CalendarView.WeekViewStartDate = (DateTime)drv["_ClaFecha"];
                V.CalendarView.WeekViewEndDate = (DateTime)drv["_ClaFecha"];
                V.SaveDiarioVisualizacion = 0;
                V.SaveDiarioSelId = (Guid)drv["ClaPrfUsuId"];
                AbrirVentanaHija(V);
                V.Unloaded += (b, c) =>
                {
                    Buscar_Click(null, null);
                };
            }
            else
                Alertas.Toast("Por favor seleccione un solapamiento.", ToastTipos.Info, true, false);

        }

        protected override void DataGrid1_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            IrAlumno_Click(sender, e);
        }

        protected async override void Buscar_Click(object sender, RoutedEventArgs e)
        {
            FiltroTexto = Filtro.FiltroTexto;
            // Stops without searching when the date range does not validate.
            if (!GDesdeHasta1.Validate(false))
                return;

            DataGrid1.AplicaTipoCampos();

            dt = await DbCore.SolapamientoDiario((DateTime)Filtro.drFiltro["Desde"], (DateTime)Filtro.drFiltro["Hasta"],
                DBNull.Value, Filtro.drFiltro["VehId"], DBNull.Value,
                true, (bool)Filtro.drFiltro["Pendiente"]);

            Guid VehId = Guid.Empty;
            DateTime Fecha = DateTime.MinValue;

            // Adjacent rows with the same ClaVehId and ClaFecha form a group, and only the first
            // row keeps the vehicle name and date. For example, three adjacent rows for vehicle A
            // at 10:00 show A and 10:00 on the first row and blanks on the next two.
            foreach (DataRow dr in dt.Rows)
            {
                if ((Guid)dr["ClaVehId"] != VehId || (DateTime)dr["ClaFecha"] != Fecha)
                {
                    VehId = (Guid)dr["ClaVehId"];
                    Fecha = (DateTime)dr["ClaFecha"];
                }
                else
                {
                    dr["_VehNombre"] = DBNull.Value;
                    dr["ClaFecha"] = DBNull.Value;
                }
            }
            FunImage.ColImagenesEstados(dt, "ClaCEsCode", "ImageFilePath");

            DataGrid1.DataContext = dt.DefaultView;
        }

        /// <summary>
        /// Pending mode hides the date range and vehicle filters; turning it off shows them again.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            bool Pen = (bool)Filtro.drFiltro["Pendiente"];

            GDesdeHasta1.Visibility = Pen ? Visibility.Collapsed : Visibility.Visible;
            ComboVehiculo.Visibility = Pen ? Visibility.Collapsed : Visibility.Visible;
        }

        protected override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            base.DataGrid1_SelectionChanged(sender, e);

            // Ignores deselection and selected items that are not DataRowView.
            if (e.AddedItems.Count == 0 || e.AddedItems[0].GetType() != typeof(DataRowView))
                return;

            DataRowView DataRowV = (DataRowView)e.AddedItems[0];

            if (DataRowV[0] != DBNull.Value)
            {
                Guid ClaId = (Guid)DataRowV["ClaId"];
                // OriginalRows makes the view read original row versions, so rows blanked by
                // Buscar_Click show their vehicle and date from before that change.
                DataGrid2.ItemsSource = new DataView(dt, "ClaId ='" + ClaId + "'",
                    "", DataViewRowState.OriginalRows);
            }
        }

    }
}
