/*
 * Edits a tarifa row that belongs to the permit in BusTarifas. Three list boxes load the client
 * types, user profiles and sections for DbCore.IdSeleccionado. Each load callback adds its table
 * to dsBase and calls CalculaHash(true). Clicking a user entry toggles its Activo columns instead
 * of leaving it selected. A new tarifa gets its TarPerId plus a first TarifaOpciones row.
 * CopiarTarifa.Abre(false) runs after a new record saves successfully.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;


namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetTarifas.xaml
    /// </summary>
    public partial class DetTarifas : Controles.BaseDetalle
    {
        #region Constructor
        public DetTarifas()
        {
            InitializeComponent();
            Tabla = "Tarifas";
            PanelCampos = MainPanel;
        }

        #endregion

        #region Evenos

        private void ListUsuarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                DataRowView dr = (DataRowView)(e.AddedItems[0]);
                // Every column whose name ends in Activo is inverted, so one click flips all such
                // flags on that row. For example, a row with two flags set to true, false becomes
                // false, true.
                foreach (DataColumn col in ((DataRowView)e.AddedItems[0]).DataView.Table.Columns)
                {
                    if (col.ColumnName.EndsWith("Activo")) dr[col.Ordinal] = !(bool)dr[col.Ordinal];
                }

            }
            ((ListBox)sender).SelectedItem = null;
        }
        #endregion

        #region CargaDatos

        protected override async Task OnLoaded()
        {
            TituloSel1.Nombre = Traduce("Tipo de permiso: ") + BusTarifas.PTiNombre + System.Environment.NewLine +
                                Traduce("Permiso: ") + BusTarifas.PerNombre + System.Environment.NewLine +
                                Traduce("Tarifa: ") + await Controles.Base.DbCore.GetCampoSeleccionado("Tarifas", "Nombre");
            await base.OnLoaded();
        }

        protected override async Task CargaCombos()
        {
            try
            {
                // ListTipoAlumnos is the only list whose query also takes BusTarifas.PTiCode. The
                // other two lists are keyed by the tarifa id alone.
                ComboUtils.CargaItemsSourceAsync(ListTipoAlumnos, Controles.Base.DbCore.getListBoxTarifaTipoClientes(Controles.Base.DbCore.IdSeleccionado, BusTarifas.PTiCode),
                                          (s, e) => { dsBase.Tables.Add(((DataView)(ListTipoAlumnos.ItemsSource)).Table); CalculaHash(true); },
                                          null);
                ComboUtils.CargaItemsSourceAsync(ListUsuarios, Controles.Base.DbCore.getListBoxTarifaUsuarioPerfiles(Controles.Base.DbCore.IdSeleccionado),
                                          (s, e) => { dsBase.Tables.Add(((DataView)(ListUsuarios.ItemsSource)).Table); CalculaHash(true); },
                                          null);
                ComboUtils.CargaItemsSourceAsync(ListSecciones, Controles.Base.DbCore.getListBoxTarifaSecciones(Controles.Base.DbCore.IdSeleccionado),
                                          (s, e) => { dsBase.Tables.Add(((DataView)(ListSecciones.ItemsSource)).Table); CalculaHash(true); },
                                          null);
            }
            catch { }
        }

        protected override async Task<bool> NuevosDatos()
        {
            if (!await base.NuevosDatos()) return false;
            DrBase["TarPerId"] = BusTarifas.PerId;
            // The first row of the new TarifaOpciones table is linked to DbCore.IdSeleccionado
            // through TaOTarId. CalculaHash(false) then runs with that table already in dsBase.
            DataTable dt = await Controles.Base.DbCore.getTable("TarifaOpciones", DbCore.ConstanteNuevoId);
            dt.Rows[0]["TaOTarId"] = DbCore.IdSeleccionado;
            dsBase.Tables.Add(dt);
            CalculaHash(false);

            return true;
        }


        protected override bool GrabaDatos()
        {
            //si es nuevo los hash ya han sido creados ahora hace falta cancelarlos para que los coja el insert y no vuelva a salir falso update
            if (EsNuevo) CancelaHash();
            if (!base.GrabaDatos()) return false;
            // This line is reached only when base.GrabaDatos returned true, so a failed save never
            // opens CopiarTarifa.
            if (EsNuevo) CopiarTarifa.Abre(false);

            return true;
        }
        #endregion
    }

}
