/*
 * Edits one zone record and the users attached to it. The first load refreshes the shared
 * zone-user data before the base load runs. CargaCombos fills the user list for the selected id,
 * then adds its table to dsBase and recomputes the hash with it included. Each save refreshes the
 * zone-user data again.
 */
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    public partial class DetZonas : BaseDetalle
    {
        public DetZonas()
        {
            InitializeComponent();
            Tabla = "Zonas";
            PanelCampos = MainPanel;
        }

        protected override async System.Threading.Tasks.Task OnLoaded()
        {
            if (PrimerLoaded)
            {
                Base.DbCore.RellenaZonaUsuarios();
            }
            await base.OnLoaded();
        }

        protected override async System.Threading.Tasks.Task CargaCombos()
        {
            var zonaUsuarios = Base.DbCore.getListBoxZonaUsuarios(Base.DbCore.IdSeleccionado);
            // The callback runs once the items are loaded, so the list's table joins dsBase before
            // the hash is recomputed.
            ComboUtils.CargaItemsSourceAsync(ListProfesores, zonaUsuarios, (object b, System.EventArgs c) => {
                dsBase.Tables.Add(((System.Data.DataView)ListProfesores.ItemsSource).Table);
                CalculaHash(true);
            });
        }

        void ListSecciones_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A click flips every column whose name ends in "Activo" on the clicked row.
            if (e.AddedItems.Count > 0)
            {
                System.Data.DataRowView r = (System.Data.DataRowView)e.AddedItems[0];
                foreach (System.Data.DataColumn c in r.DataView.Table.Columns)
                {
                    if (c.ColumnName.EndsWith("Activo"))
                    {
                        r[c.Ordinal] = !(bool)r[c.Ordinal];
                    }
                }
            }
            ((ListBox)sender).SelectedItem = null;
        }

        protected override void PosGrabaDatos()
        {
            // Refreshes the shared zone-user data after a save.
            Base.DbCore.RellenaZonaUsuarios();
        }
    }
}
