/*
 * Lists addresses of the type held in TabDirecciones.DrTCode, filtered by search text, section and
 * active state, and binds the DbCore result to DataGrid1. The first load binds the filter row and
 * fills the section combo, and later loads search again. Outside selection mode, client and
 * supplier types get buttons that pass the selected row's DirDni through
 * TabFacturas.BusquedaForzada and switch the parent tab. A host can take over double-clicks
 * through EventoDblClick.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Facturas
{
    /// <summary>
    /// Interaction logic for BusDirecciones.xaml
    /// </summary>
    public partial class BusDirecciones : BaseListado
    {
        /// <summary>
        /// When true, CargarBotones adds no navigation buttons, so a picker shows only the list.
        /// </summary>
        public bool EnModoSeleccion { get; set; }
        /// <summary>
        /// Set by a host such as SelDirecciones. When non-null it replaces the base double-click
        /// behaviour.
        /// </summary>
        public EventHandler EventoDblClick;
        
        public BusDirecciones() : base()
        {
            InitializeComponent();
            Tabla = "Direcciones";
            PrivilegiosTabla = TabDirecciones.DrTCode.ToString();
            conBtnBuscar = false;
            conBtnDefecto = false;
            conBtnOrden = false;
        }

        protected override async System.Threading.Tasks.Task OnLoaded()
        {
            await base.OnLoaded();
            if (PrimerLoaded)
            {
                // Auto-search is switched off while the first filter row is bound and switched
                // back on right after.
                ConAutoBusqueda = false;

                Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
                ConAutoBusqueda = true;

                //Combo Seccion
                ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true));
            }
            else Buscar();
        }

        protected override void CargarBotones()
        {
            // En modo selección nunca
            bool VerBotones = !EnModoSeleccion;

            //Tipos compatibles
            if (VerBotones && (TabDirecciones.DrTCode == Direcciones.DireccionTipos.Cliente_Ingresos || TabDirecciones.DrTCode == Direcciones.DireccionTipos.Proveedor_Gastos))
            {
                if (TabDirecciones.DrTCode == Direcciones.DireccionTipos.Cliente_Ingresos)
                    Botonera.AddBoton("Ver sus|recibos", PackIconEntypoKind.TextDocument, (object sender, RoutedEventArgs args) => {
                        // Nothing happens when no row is selected. Otherwise the row's DirDni
                        // becomes the forced search of the target tab.
                        if (DataGrid1.SelectedItem is DataRowView drv)
                        {
                            TabFacturas.BusquedaForzada = drv["DirDni"].ToString();
                            FindParentBaseMasterTab().CambiarTab("Recibos");
                        }
                    });
                else
                    Botonera.AddBoton("Ver sus|albaranes", PackIconEntypoKind.TextDocument, (object sender, RoutedEventArgs args) => {
                        if (DataGrid1.SelectedItem is DataRowView drv)
                        {
                            TabFacturas.BusquedaForzada = drv["DirDni"].ToString();
                            FindParentBaseMasterTab().CambiarTab("Albaranes");
                        }
                    });
                Botonera.AddBoton("Ver sus|facturas", PackIconEntypoKind.TextDocumentInverted, (object sender, RoutedEventArgs args) => {
                    if (DataGrid1.SelectedItem is DataRowView drv)
                    {
                        TabFacturas.BusquedaForzada = drv["DirDni"].ToString();
                        FindParentBaseMasterTab().CambiarTab("Facturas");
                    }
                });
            }
        }

        // -----------------------------------------------------------------------
        // INI | EVENTOS PRINCIPALES
        // -----------------------------------------------------------------------

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            await Buscar();
        }

        public async System.Threading.Tasks.Task Buscar()
        {
            // The summary text is "Activos: " plus the combo's shown text. Index -1, meaning
            // nothing is selected, gives an empty string.
            FiltroTexto = ComboActivo.SelectedIndex >= 0 ? "Activos: " + ComboActivo.Text : "";

            // The selected index of ComboActivo, not its value, is passed as the active filter,
            // and the address type is passed as its int value.
            AsignarDataGrid(DataGrid1, await DbCore.getBusDirecciones(
                    Filtro.drFiltro["Busqueda"].ToString(),
                    (int)TabDirecciones.DrTCode,
                    ComboSeccion.SelectedValue,
                    ComboActivo.SelectedIndex
                    ));
        }

        protected override void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A host handler takes over completely, and the base double-click runs only when none
            // is set.
            if (EventoDblClick != null) EventoDblClick(sender, e);
            else base.DataGrid1_MouseDoubleClick(sender, e);
        }
    }
}
