/*
 * Shows login history for a date range, section and user, with the total connected time. Users
 * with the VerAuditoria access privilege also see the audit records of the selected login and the
 * field detail of the selected audit record. OnLoaded reads the privilege once, seeds and binds
 * the filter row, and then either loads the table and operation combos or collapses the audit
 * controls. Selecting a login loads its audit rows, and selecting an audit row loads its detail,
 * so the three grids form a chain driven by selection events.
 */
using TorleLio;
using VelneMex.Controles;
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

#pragma warning disable 1591

namespace VelneMex.Historiales
{
    /// <summary>
    /// Interaction logic for HisLogin.xaml
    /// </summary>
    public partial class HisLogin :  BaseListado, IComponentConnector
    {
        #region Declaraciones
        /// <summary>
        /// Set once in OnLoaded; decides whether the table and operation combos are loaded and
        /// whether the audit grids stay visible.
        /// </summary>
        bool VerAuditoria;
        #endregion

        public HisLogin()
        {
            InitializeComponent();
            Tabla = "Historico";
      
            this.ConBtnSoloFiltro();
            ComboTablas.DropDownOpened += ComboTablas_DropDownOpened;
        }


        protected override async Task OnLoaded()
        {

            await base.OnLoaded();
            ConAutoBusqueda = false;//La busqueda es a través de eventos. Si estuviese a true al cambiar los filtros se dispara una busqueda

            VerAuditoria= base.GetPrivilegio("VerAuditoria", TiposPrivilegio.Acceso);
            Filtro.drFiltro["SecId"] = Controles.Base.DbCore.SecIdSeleccionada;
            Filtro.drFiltro["UsuId"] = Controles.Base.DbCore.UsuIdSeleccionada;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

         
            ComboUtils.CargaComboAsync(ComboUsuario, Controles.Base.DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboSeccion, Controles.Base.DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);
            if (VerAuditoria)
            {
                // The first table list uses the selected user and today for both dates;
                // ComboTablas_DropDownOpened replaces it with the combo's user and the filter's
                // current range.
                ComboUtils.CargaComboAsync(ComboTablas, Controles.Base.DbCore.getComboTablas(Controles.Base.DbCore.UsuIdSeleccionada, Ahora.Today, Ahora.Today),null, true, null, true);
                ComboUtils.CargaCombo(ComboOperacion, DtComboOperacion(), true, true);
            }

            // TabId and OpeId are recreated as string columns, so the filter row holds DBNull in
            // both until a choice is made. Remove throws ArgumentException if either column is
            // missing.
            Filtro.dtFiltro.Columns.Remove("TabId");
            Filtro.dtFiltro.Columns.Add("TabId", typeof(string));
            Filtro.dtFiltro.Columns.Remove("OpeId");
            Filtro.dtFiltro.Columns.Add("OpeId", typeof(string));

            // Without the privilege, DataGrid1 spans three columns and two rows to fill the space
            // of the collapsed audit grids.
            if(!VerAuditoria)
            {
                DataGrid1.SetValue(Grid.ColumnSpanProperty, 3);
                DataGrid1.SetValue(Grid.RowSpanProperty, 2);
                DataGridAuditoria.Visibility = Visibility.Collapsed;
                DataGridAuditoriaDetalle.Visibility = Visibility.Collapsed;
                ComboTablas.Visibility = Visibility.Collapsed;
                ComboOperacion.Visibility = Visibility.Collapsed;
            }

            Controles.Base.LanzaEnOtroHilo((b, c) => {
                GDesdeHasta1.FechaReferencia = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });

          
            
        }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
           
            if (this.Filtro == null || this.Filtro.dtFiltro == null)
            {
                EndWait(DataGrid1, DataGridAuditoria, DataGridAuditoriaDetalle, DataGridTotal);
                return;
            }

            DataRow drFiltro = this.Filtro.drFiltro;
            Wait(DataGrid1, DataGridAuditoria, DataGridAuditoriaDetalle, DataGridTotal);
            FiltroTexto = Filtro.FiltroTexto;

            if (!GDesdeHasta1.Validate())
            {
                EndWait(DataGrid1, DataGridAuditoria, DataGridAuditoriaDetalle, DataGridTotal);
                return;
            }

            // Only Desde and Hasta are unboxed and must hold dates; the other values go through as
            // object, so DBNull is forwarded.
            DataTable dt = await Controles.Base.DbCore.HisLogin((DateTime)drFiltro["Desde"], (DateTime)drFiltro["Hasta"], drFiltro["SecId"], drFiltro["UsuId"], drFiltro["OpeId"], drFiltro["TabId"]);
            DataGrid1.DataContext = dt.DefaultView;

            // With no logins, no row can be selected to refresh the audit grids, so their previous
            // contents are cleared here.
            if(dt.Rows.Count == 0)
            {
                DataGridAuditoria.DataContext = null;
                DataGridAuditoriaDetalle.DataContext = null;
            }

            DataTable dttotal = new DataTable("Total");//necesita tabla para despues actualizar
            dttotal.Columns.Add("Tiempo");

            // Minutes are summed while DBNull is skipped; the unbox to int needs the column to
            // hold Int32 values.
            int total = 0;
            foreach (DataRow item in dt.Rows)
            {
                if(item["Minutos"] != DBNull.Value)
                {
                    total += (int)item["Minutos"];
                }
                
            }
            // Integer division splits the minutes into hours and remainder. For example, 135 gives
            // 2 and 135 - 120 = 15, shown as "2H 15M  ".
            dttotal.Rows.Add((total / 60) + "H " + (total - (Convert.ToInt32(total / 60) * 60)) + "M  ");
            DataGridTotal.DataContext = dttotal.DefaultView;

            EndWait(DataGrid1, DataGridAuditoria, DataGridAuditoriaDetalle, DataGridTotal);

            DataGridIr(DataGrid1, 0);
        }

        private void ComboTablas_DropDownOpened(object sender, EventArgs e)
        {
            if (this.Filtro == null || this.Filtro.dtFiltro == null)
            {
                return;
            }

            DataRow drFiltro = this.Filtro.drFiltro;

            ComboUtils.CargaComboAsync(ComboTablas, Controles.Base.DbCore.getComboTablas(ComboUsuario.SelectedValue, (DateTime)drFiltro["Desde"], (DateTime)drFiltro["Hasta"]), null, true, null, true);

        }

        protected async override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Exits when nothing was added or when the added item is not exactly a DataRowView,
            // since only such rows carry LogId.
            if (e.AddedItems.Count == 0 || e.AddedItems[0].GetType() != typeof(DataRowView))
                return;
        
            Guid LogId = (Guid)(((DataRowView)e.AddedItems[0])["LogId"]);

            DataTable dt= await Controles.Base.DbCore.getAuditoria(LogId, ComboOperacion.SelectedValue, ComboTablas.SelectedValue);
            DataGridAuditoria.DataContext = dt.DefaultView;

            DataGridIr(DataGridAuditoria, 0);

        }

        private async void DataGridAuditoria_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0 || e.AddedItems[0].GetType() != typeof(DataRowView))
                return;

            DataRowView drSelected = (DataRowView)e.AddedItems[0];

            Guid AudPrimaryKeyValue = (Guid)drSelected["AudPrimaryKeyValue"];
            DateTime AudUpdateDate = (DateTime)drSelected["AudUpdateDate"];
            string AudType = (string)drSelected["AudType"];

            ColAudOldValue.Visibility = Controles.Base.Fun.BoolToVisibility(AudType.Equals("U") || AudType.Equals("D"));
            ColAudNewValue.Visibility = Controles.Base.Fun.BoolToVisibility(AudType.Equals("U") || AudType.Equals("I"));

            DataTable dt= await Controles.Base.DbCore.getAuditoriaDetalle(AudPrimaryKeyValue, AudUpdateDate);

            DataGridAuditoriaDetalle.DataContext = dt.DefaultView;

            DataGridIr(DataGridAuditoriaDetalle, 0);
        }

        private DataTable DtComboOperacion()
        {

            DataTable dt = ComboUtils.DtVacio("Inserción", "I");
            ComboUtils.AddTodt("Borrado", "D",dt, true);
            ComboUtils.AddTodt("Actualización", "U", dt, true);
            return dt;
        }
    }

}
#pragma warning restore 1591
