/*
 * Lists rates through a two-level filter plus the active combo. The first level is a permission
 * type chosen from PanelFiltroTipo, and the second is a permission chosen from PanelFiltro.
 * Rb_Click rebuilds the permission list for the current type and reloads the grid, while Rb2_Click
 * changes only the permission. The static fields keep the last choices between openings.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Interaction logic for BusTarifas.xaml
    /// </summary>
    public partial class BusTarifas : BaseListado
    {
        public static int PTiCode = 1;
        public static string PTiNombre = String.Empty;
        public static Guid PerId = Guid.Empty;
        public static string PerNombre = String.Empty;

        public BusTarifas()
        {
            InitializeComponent();
            Tabla = "Tarifas";
            conBtnBuscar = false;
            conBtnDefecto = false;
        }

        protected async override Task OnLoaded()
        {
            PTiNombre = ComboUtils.ComboToRadio(await DbCore.getComboPermisoTipos(), PanelFiltroTipo,
                PTiCode, Rb_Click).Nombre;
            await base.OnLoaded();
            // Called with a null sender, so the permission list and grid load from the stored
            // PTiCode and PerId without resetting them.
            Rb_Click(null, null);
        }

        private async void Rb_Click(object sender, EventArgs e)
        {
            if (sender != null)
            {
                DbCore.IdSeleccionado = Guid.Empty;
                var rb = (System.Windows.Controls.RadioButton)sender;
                PTiCode = Convert.ToInt32(rb.Tag);
                PTiNombre = rb.Content.ToString();
                // A new type invalidates the old permission, so ComboToRadio below is given null
                // instead of a preselected id.
                PerId = Guid.Empty;
            }
            var dtPermisos = await DbCore.getComboPermisos(true, true, PTiCode);
            var Resultado = ComboUtils.ComboToRadio(dtPermisos, PanelFiltro, PerId != Guid.Empty ? (object)PerId : null, Rb2_Click);
            // When Resultado.Id is null, PerId is left as is; after a type change it stays
            // Guid.Empty, and the grid is queried with Guid.Empty.
            if (Resultado.Id != null)
            {
                PerId = (Guid)Resultado.Id;
                PerNombre = Resultado.Nombre;
            }
            AsignarDataGrid(DataGrid1, await DbCore.getBusTarifas(PerId, ComboActivo.SelectedIndex), true);
            FiltroTexto = "Tipo de permiso: " + PTiNombre + ", Permiso: " + PerNombre +
                (ComboActivo.SelectedIndex >= 0 ? ", Activos: " + ComboActivo.Text : "");
        }

        private async void Rb2_Click(object sender, EventArgs e)
        {
            DbCore.IdSeleccionado = Guid.Empty;
            var rb = (System.Windows.Controls.RadioButton)sender;
            // Tag must hold text in a format the Guid constructor accepts.
            PerId = new Guid(rb.Tag.ToString());
            PerNombre = rb.Content.ToString();
            AsignarDataGrid(DataGrid1, await DbCore.getBusTarifas(PerId, ComboActivo.SelectedIndex), true);
        }


    }


    

}
