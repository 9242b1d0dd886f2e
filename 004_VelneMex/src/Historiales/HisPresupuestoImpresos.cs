/*
 * Lists printed budgets for a date range, section, user, client type, permission and rate.
 * OnLoaded seeds and binds the filter row, loads the user, section and client-type combos, and
 * runs the first search through a callback. The permission and rate combos are filled only by a
 * cascade of selection handlers: choosing a type loads its permissions, and choosing a permission
 * loads the rates for that permission and type. Buscar_Click validates the dates, queries
 * DbCore.HisPresupuestoImpresos and binds the result to DataGrid1.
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
    /// Interaction logic for HisPresupuestoImpresos.xaml
    /// </summary>
    public partial class HisPresupuestoImpresos :  BaseListado, IComponentConnector
    {

   


        #region Init

        public HisPresupuestoImpresos()
        {

            InitializeComponent();
            Tabla = "Historico";
            ConBtnSoloFiltro();
            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            ComboPermiso.SelectionChanged += ComboPermiso_SelectionChanged;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();

            // Automatic search stays off while the filter row is written and the combos start
            // loading; the callback below turns it back on after setting today as the date
            // reference.
            ConAutoBusqueda = false;

            Filtro.drFiltro["SecId"] = Controles.Base.DbCore.SecIdSeleccionada;
            Filtro.drFiltro["UsuId"] = Controles.Base.DbCore.UsuIdSeleccionada;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
            ComboUtils.CargaComboAsync(ComboUsuario, Controles.Base.DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboSeccion, Controles.Base.DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);

            ComboUtils.CargaComboAsync(ComboTipo, Controles.Base.DbCore.getComboClienteTiposPTi(true), null, true, null, true);

            Controles.Base.LanzaEnOtroHilo((b, c) => {
                GDesdeHasta1.FechaReferencia = Ahora.Today;
                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });

        }


        #endregion



        #region Eventos

        private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is unboxed as Guid, so the type combo's values must be Guids; with no
            // selection the permission list is emptied.
            DataRowView drSelected = ComboTipo.SelectedItem as DataRowView;
            if (drSelected != null)
            {
                int code =(int) drSelected["TipPTiCode"];
                ComboUtils.CargaComboAsync(ComboPermiso, Controles.Base.DbCore.getComboPermisos(true, false, (Guid)ComboTipo.SelectedValue, null));
            }
            else
            {
                ComboPermiso.ItemsSource = null;
            }
        }
        private void ComboPermiso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rates depend on both permission and type, so both must be selected; otherwise the
            // rate list is emptied.
            if (ComboTipo.SelectedValue != null && ComboPermiso.SelectedValue != null)
            {
                ComboUtils.CargaComboAsync(ComboTarifa, Controles.Base.DbCore.getComboTarifas(true, false, (Guid)ComboPermiso.SelectedValue,(Guid) ComboTipo.SelectedValue));
            }
            else
            {
                ComboTarifa.ItemsSource = null;
            }
        }
        #endregion
        #region Metodos

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (this.Filtro == null || this.Filtro.dtFiltro == null)
            {
                EndWait(DataGrid1);
                return;
            }

            DataRow drFiltro = this.Filtro.drFiltro;

            FiltroTexto = Filtro.FiltroTexto;
            Wait(DataGrid1);

            if (!GDesdeHasta1.Validate())
            {
                EndWait(DataGrid1);
                return;
            }

            // TipId, PerId and TarId are read as object, so an unset choice is forwarded as
            // DBNull; only Desde and Hasta must hold dates.
            DataTable dt = await Controles.Base.DbCore.HisPresupuestoImpresos((DateTime)drFiltro["Desde"], (DateTime)drFiltro["Hasta"], drFiltro["SecId"], drFiltro["UsuId"], drFiltro["TipId"], drFiltro["PerId"],drFiltro["TarId"]);

            DataGrid1.DataContext = dt.DefaultView;

            EndWait(DataGrid1);
        }
        #endregion
    }
}

#pragma warning restore 1591
