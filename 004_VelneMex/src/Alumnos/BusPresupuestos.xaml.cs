/*
 * Budget search page that picks a permit type and a permit from generated radio buttons and lists
 * the matching budgets in DataGrid1. The current type code, type name, permit id and permit name
 * are kept in static fields, so they persist across instances and loads. OnLoaded builds the type
 * radios, Rb_Click builds the permit radios for the current type, and Rb2_Click switches permit.
 * Each path ends by reloading the grid and rewriting FiltroTexto.
 */
using Dal;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Alumnos
{
    /// <summary>
    /// Lógica de interacción para BusPresupuestos.xaml
    /// </summary>
    public partial class BusPresupuestos : BaseListado
    {
        /// <summary>
        /// The type code defaults to 1 until a type radio is clicked.
        /// </summary>
        public static int PTiCode = 1;
        public static string PTiNombre = string.Empty;
        public static Guid PerId = Guid.Empty;
        public static string PerNombre = string.Empty;

        public BusPresupuestos()
        {
            InitializeComponent();

            Tabla = "Presupuestos";

            conBtnBuscar = false;
            conBtnOrden = false;
            conBtnDefecto = false;
        }

        protected override async Task OnLoaded()
        {
            //Tipo permiso
            PTiNombre = ComboUtils.ComboToRadio(await DbCore.getComboPermisoTipos(), PanelFiltroTipo, PTiCode, Rb_Click).Nombre;

            await base.OnLoaded();

            // A null sender loads permits for the stored type without resetting the stored permit.
            Rb_Click(null, null);
        }

        private async void Rb_Click(object sender, EventArgs e)
        {
            // A real click on a type radio resets the selected id and stored permit. It reads the
            // type code from the radio's Tag and its name from its Content.
            if (sender != null)
            {
                DbCore.IdSeleccionado = Guid.Empty;
                RadioButton rb = (RadioButton)sender;
                PTiCode = Convert.ToInt32(rb.Tag);
                PTiNombre = rb.Content.ToString();
                PerId = Guid.Empty;
                PerNombre = string.Empty;
            }

            //Permisos
            var c = ComboUtils.ComboToRadio(await DbCore.getComboPermisos(true, true, PTiCode), PanelFiltro, PerId == Guid.Empty ? null : (object)PerId, Rb2_Click);
            // When no permit was stored, null is passed as the preselection. If ComboToRadio then
            // reports an Id, that Id and its name become the current permit.
            if (c.Id != null)
            {
                PerId = (Guid)c.Id;
                PerNombre = c.Nombre;
            }

            AsignarDataGrid(DataGrid1, await DbCore.GetBusPresupuestos(PerId, ComboActivo.SelectedIndex));
            // Produces, for example, "Tipo de permiso: A, Permiso: B, Activos: Sí". The Activos
            // part appears only when ComboActivo has a selection.
            FiltroTexto = "Tipo de permiso: " + PTiNombre + ", " +
                "Permiso: " + PerNombre +
                (ComboActivo.SelectedIndex >= 0 ? ", Activos: " + ComboActivo.Text : "");
        }

        private async void Rb2_Click(object sender, EventArgs e)
        {
            DbCore.IdSeleccionado = Guid.Empty;
            RadioButton rb = (RadioButton)sender;
            // Permit radios carry the permit Guid in their Tag as text.
            PerId = new Guid(rb.Tag.ToString());
            PerNombre = rb.Content.ToString();
            AsignarDataGrid(DataGrid1, await DbCore.GetBusPresupuestos(PerId, ComboActivo.SelectedIndex));
            FiltroTexto = "Tipo de permiso: " + PTiNombre + ", " +
                "Permiso: " + PerNombre +
                (ComboActivo.SelectedIndex >= 0 ? ", Activos: " + ComboActivo.Text : "");
        }

        protected override async void GComboActivo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilds both radio panels through OnLoaded, then reloads the grid with the new
            // ComboActivo index.
            await OnLoaded();
            AsignarDataGrid(DataGrid1, await DbCore.GetBusPresupuestos(PerId, ComboActivo.SelectedIndex));
            FiltroTexto = "Tipo de permiso: " + PTiNombre + ", " +
                "Permiso: " + PerNombre +
                (ComboActivo.SelectedIndex >= 0 ? ", Activos: " + ComboActivo.Text : "");
        }
    }
}
