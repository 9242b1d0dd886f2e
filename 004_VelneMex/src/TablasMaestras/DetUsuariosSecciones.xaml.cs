/*
 * Shows the sections of the user in DbCore.IdSeleccionado as a list box, where clicking an item
 * flips its "Activo" columns. The list's table is added to dsBase only after the async load
 * finishes. The hash is then taken, and rows without a UsSId get a new Guid. Loading and saving
 * otherwise defer to the base class, and NuevosDatos always reports true.
 */
using MahApps.Metro.IconPacks;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetUsuariosSecciones.xaml
    /// </summary>
    public partial class DetUsuariosSecciones : BaseDetalle
    {

        public DetUsuariosSecciones() : base()
        {
            InitializeComponent();
            Tabla = "Usuarios";
            if (TabUsuarios.SoloProfesores)
            {
                PrivilegiosTabla = "Profesores";
            }
            // Field binding comes from MainPanel.
            PanelCampos = MainPanel;
        }

        protected override async Task OnLoaded()
        {
            TituloSel1.Nombre = BusUsuarios.NombreSel;
            bool s = PrimerLoaded;
            await base.OnLoaded();
        }

        protected override async Task CargaCombos()
        {
            // The callback runs after the list is filled, and only then does the table join
            // dsBase.
            ComboUtils.CargaItemsSourceAsync(ListSecciones, DbCore.getListBoxUsuarioSecciones(DbCore.IdSeleccionado), ((b, c) =>
            {
                System.Data.DataTable dtSel = ((DataView)ListSecciones.ItemsSource).Table;
                dsBase.Tables.Add(dtSel);
                // The hash is taken before the missing UsSId values are filled below.
                CalculaHash(false);
                foreach (DataRow r in dtSel.Rows)
                {
                    // Rows with no UsSId get a fresh id, so every row has one.
                    if (r["UsSId"] == DBNull.Value)
                    {
                        r["UsSId"] = Guid.NewGuid();
                    }
                }
            }));
        }

        protected override async Task<bool> NuevosDatos()
        {
            return true;
        }

        protected override async Task CargaDatos()
        {
            base.CargaDatos();
        }

        protected override bool GrabaDatos()
        {
            return base.GrabaDatos();
        }

       
        private void ListUsuarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                //Actualizamos los que están a True -> el componente bool ponemos 2 veces IsChecked y no funciona bien.
                var drv = (DataRowView)e.AddedItems[0];
                foreach (DataColumn c in drv.DataView.Table.Columns)
                {
                    // Every column whose name ends in "Activo" is flipped, so a true value becomes
                    // false and the reverse.
                    if (c.ColumnName.EndsWith("Activo"))
                    {
                        drv[c.Ordinal] = !((bool)drv[c.Ordinal]);
                    }
                }
            }
            ((ListBox)sender).SelectedItem = null;
        }
    }
}
