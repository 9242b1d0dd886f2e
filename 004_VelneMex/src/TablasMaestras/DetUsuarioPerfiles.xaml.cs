/*
 * Edits one user profile and its privilege rows, which are shown in two grids over one table that
 * is added to dsBase as UsuarioPerfilPrivilegios: DataGrid1 for ordinary privileges and DataGrid2
 * for special ones. Picking a theme fills the group list, and the selected group narrows both
 * grids to that group and theme. Copying from another profile swaps in that profile's rows,
 * re-keyed to this one, and PreGrabaDatos deletes the old stored rows just before saving. After
 * saving, the privilege data is restarted.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    public partial class DetUsuarioPerfiles : BaseDetalle
    {
        /// <summary>
        /// Profile whose privileges were replaced by Copiar_Click; its stored privileges are
        /// deleted only when the copy is saved, so cancelling leaves them as they were.
        /// </summary>
        private System.Guid UsPIdCopiado;

        public DetUsuarioPerfiles()
        {
            InitializeComponent();
            Tabla = "UsuarioPerfiles";

            this.PanelCampos = MainPanel;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
        }

        protected override async Task CargaCombos()
        {
            ComboUtils.CargaComboAsync(ComboTema,
                DbCore.getComboPrivilegiosTemas(true),
                    (s, ev) =>
                    {
                        ComboTema.SelectedValue = "General";
                    });
        }

        protected override void CargarBotones()
        {
            Botonera.AddBoton("Copiar de|otro perfil", PackIconMaterialKind.ContentCopy, Copiar_Click);
        }

        protected async void Copiar_Click(object sender, RoutedEventArgs e)
        {
            if (!PedirPrivilegio(GetCode(), TorleLio.TiposPrivilegio.Editar))
                return;

            object perfil = ModalCombo.Abre("Copiar de otro perfil", DbCore.getComboUsuarioPerfiles());
            if (perfil != null)
            {
                // The loaded table is added to dsBase under this name, and a DataSet can't hold
                // two tables with the same name, so the old one goes first.
                if (dsBase.Tables.Contains("UsuarioPerfilPrivilegios"))
                    dsBase.Tables.Remove("UsuarioPerfilPrivilegios");

                // Remembers this profile so PreGrabaDatos deletes its stored privileges once the
                // copy is saved.
                UsPIdCopiado = DbCore.IdSeleccionado;

                await UsuarioPerfilPriviliegios((System.Guid)perfil);

                // Each copied row gets a new key and is pointed at the current profile, so saving
                // adds them as this profile's rows and leaves the source profile untouched.
                foreach (DataRow dr in dsBase.Tables["UsuarioPerfilPrivilegios"].Rows)
                {
                    dr[0] = System.Guid.NewGuid();
                    dr["UPPUsPId"] = DbCore.IdSeleccionado;
                }
                // Re-applies the group and theme filter to the new views; the handler ignores its
                // arguments.
                ComboGrupo_SelectionChanged(null, null);
            }
        }

        protected override async Task<bool> NuevosDatos()
        {
            if (!await base.NuevosDatos())
                return false;
            
            UsuarioPerfilPriviliegios(DbCore.IdSeleccionado);
            return true;
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            UsuarioPerfilPriviliegios(DbCore.IdSeleccionado);
        }        

        private async Task UsuarioPerfilPriviliegios(System.Guid UsPId)
        {
            DataTable dt = await DbCore.getUsuarioPerfilPriviliegios(UsPId);
            // Both views share dt, so edits in either grid land in the same table; the RowFilter
            // set just below replaces each constructor filter, and ComboGrupo_SelectionChanged
            // later puts PriEspeciales back into it.
            DataGrid1.DataContext = new DataView(dt, "PriEspeciales = false", "", DataViewRowState.CurrentRows);
            DataGrid2.DataContext = new DataView(dt, "PriEspeciales = true", "", DataViewRowState.CurrentRows);
            ((DataView)DataGrid1.DataContext).RowFilter = "PriGrupo = null";
            ((DataView)DataGrid2.DataContext).RowFilter = "PriGrupo = null";

            dsBase.Tables.Add(dt);
            // The hash is taken as soon as the table joins dsBase, before rows without a key in
            // the first column get a new Guid below.
            CalculaHash(false);

            foreach (DataRow dr in dt.Rows)
            {
                if (dr[0] == System.DBNull.Value)
                    dr[0] = System.Guid.NewGuid();
            }

            // Any row change, including the re-keying done by Copiar_Click, enables the Cancel
            // button.
            dt.RowChanged += (s, ev) => { BtnCancelar.IsEnabled = true; };
        }

        protected override void PreGrabaDatos()
        {
            // Guid.Empty means no copy is pending; otherwise the copied profile's old privileges
            // are deleted before the new rows are stored, and the pending id is cleared in both
            // cases.
            if (UsPIdCopiado != System.Guid.Empty)
                NotificarDatosGuardados(DbCore.DelUsuarioPerfilPriviliegios(UsPIdCopiado)
                    , "UsuarioPerfilPrivilegios");
            UsPIdCopiado = System.Guid.Empty;
        }

        protected override void PosGrabaDatos()
        {
            DbCore.Privilegios.Inicia();
        }

        private void ComboTema_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid1.AplicaTipoCampos();

            // A cleared selection has no theme to load groups for, so the group list keeps its
            // items.
            if (e.AddedItems.Count == 0)
                return;

            DataRowView row = (DataRowView)e.AddedItems[0];
            // Loads the groups of the chosen theme, then selects the first one through
            // LanzaEnOtroHilo once loading is done.
            ComboUtils.CargaItemsSourceAsync(ListGrupo, DbCore.getComboPrivilegiosGrupos(true, row["value"].ToString()), (s, ev) =>
            {
                LanzaEnOtroHilo((s2, ev2) =>
                {
                    ListGrupo.SelectedIndex = 0;
                });
            });
        }

        private void ComboGrupo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataView dv1 = DataGrid1.DataContext as DataView;
            if (dv1 != null)
            {
                DataView dv2 = DataGrid2.DataContext as DataView;
                if (dv2 != null)
                {
                    // Filters are reset first, so with no group selected both grids keep the reset
                    // filter.
                    dv1.RowFilter = "PriGrupo = null";
                    dv2.RowFilter = "PriGrupo = null";
                    DataRowView dr = ListGrupo.SelectedItem as DataRowView;
                    if (dr != null)
                    {
                        // Example: group A under theme General gives PriGrupo = 'A' and PriTema=
                        // followed by ToSql of General, then PriEspeciales=False; the second grid
                        // gets the same with True.
                        dv1.RowFilter = "PriGrupo = '" + dr["Value"] + "' and PriTema=" + ComboTema.SelectedValue.ToString().ToSql() + " and PriEspeciales=" + false.ToString();
                        dv2.RowFilter = "PriGrupo = '" + dr["Value"] + "' and PriTema=" + ComboTema.SelectedValue.ToString().ToSql() + " and PriEspeciales=" + true.ToString();

                        // A grid with no rows for the group is disabled and drawn at half opacity.
                        DataGrid1.IsEnabled = dv1.Count > 0;
                        DataGrid1.Opacity = DataGrid1.IsEnabled ? 1 : 0.5;

                        DataGrid2.IsEnabled = dv2.Count > 0;
                        DataGrid2.Opacity = DataGrid2.IsEnabled ? 1 : 0.5;
                    }
                }
            }
        }
        
    }
}
