using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    public partial class BusRelacionTipos : BaseListado
    {
        /// <summary>
        /// Static, so the chosen permit type and names persist across screens and are read by
        /// DetRelacionTipos; defaults to type 1.
        /// </summary>
        public static int PTiCode = 1;
        public static string PTiNombre = string.Empty;
        public static string NombreSel = string.Empty;

        public BusRelacionTipos()
          {
                 InitializeComponent();

                Tabla = "RelacionTipos";
                    conBtnBuscar = false;
                    conBtnDefecto = false;

                // Must be rebuilt whenever PTiCode changes, as Rb_Click does.
                FiltroOrden = "ReTPTiCode = " + PTiCode.ToString();



        }

         protected override async Task OnLoaded()
        {

            await base.OnLoaded();

            AsignarDataGrid(DataGrid1, await DbCore.getBusRelacionTipos(PTiCode, ComboActivo.SelectedIndex), true, false);
            // One radio button per permit type, with PTiCode preselected; the chosen name feeds
            // PTiNombre.
            var combo = ComboUtils.ComboToRadio(await DbCore.getComboPermisoTipos(), PanelFiltro, PTiCode, Rb_Click);
            PTiNombre = combo.Nombre;

            FiltroTexto = "Tipo de permiso: " + combo.Nombre + (ComboActivo.SelectedIndex >= 0 ? ", Activos: " + ComboActivo.Text : "");
        }
        async void Rb_Click(object sender, EventArgs e)
        {
            // Clears the remembered selection so no row from the previous type stays selected.
            DbCore.IdSeleccionado = Guid.Empty;
            RadioButton rb = (RadioButton)sender;
            PTiCode = Convert.ToInt32(rb.Tag);
            PTiNombre = rb.Content.ToString();
            FiltroOrden = "ReTPTiCode = " + PTiCode.ToString();
            AsignarDataGrid(DataGrid1, await DbCore.getBusRelacionTipos(PTiCode, ComboActivo.SelectedIndex), true, false);
        }
        protected override void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            base.DataGrid1_SelectionChanged(sender, e);

            // Ignores deselection and non-row items such as placeholder rows.
            if (e.AddedItems.Count == 0 || e.AddedItems[0].GetType() != typeof(DataRowView))
                return;

            NombreSel = ((DataRowView)e.AddedItems[0])["ReTNombre"].ToString();
        }
    }
}
