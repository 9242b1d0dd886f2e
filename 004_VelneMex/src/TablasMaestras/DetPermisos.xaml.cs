/*
 * Shows and edits one row of the Permisos table for the permit type held in BusPermisos. On load
 * it builds the header from BusPermisos.PTiNombre. When BusPermisos.PTiCode is not 1, it changes
 * one field's watermark and hides another field and all four combos. For type 1, CargaCombos fills
 * each combo from DbCore.getComboPermisosPruebas, keyed by a column name. A new row takes its
 * PerPTiCode from the same code, so the layout, the combo contents and new rows all follow one
 * shared type value.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.Controls;
using System;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetPermisos.xaml
    /// </summary>
    public partial class DetPermisos : Controles.BaseDetalle
    {
        #region Constructor
        public DetPermisos()
        {
            InitializeComponent();
            // Tabla and PanelCampos are assigned right after InitializeComponent, because
            // MainPanel only exists once the XAML has been built.
            Tabla = "Permisos";
            PanelCampos = MainPanel;
        }

        #endregion

        #region Cargadatos
        protected override async Task OnLoaded()
        {
            TituloSel1.Nombre = Traduce("Tipo de permiso: ") + BusPermisos.PTiNombre;

            // Every code other than 1 takes this branch, so the same layout serves all non-1
            // types.
            if (BusPermisos.PTiCode != 1)
            {
                PerLitVehAuxCirculacion.SetValue(TextBoxHelper.WatermarkProperty, Traduce("Literal vehículo auxiliar (Blanco para desactivar)"));
                PerLitVehAuxManiobra.Visibility = System.Windows.Visibility.Hidden;
            }


            // The field changes are made before base.OnLoaded is awaited, so the base load already
            // finds them in place.
            await base.OnLoaded();
        }

        protected override async Task CargaCombos()
        {
            if (BusPermisos.PTiCode != 1)
            {
                ComboComun.Visibility = System.Windows.Visibility.Hidden;
                ComboEspecifico.Visibility = System.Windows.Visibility.Hidden;
                ComboManiobra.Visibility = System.Windows.Visibility.Hidden;
                ComboCirculacion.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                // The four calls differ only in the target combo and the column name passed to
                // getComboPermisosPruebas. None of them is awaited here.
                ComboUtils.CargaComboAsync(ComboComun, DbCore.getComboPermisosPruebas(BusPermisos.PTiCode, "PerComun"), null, true, null, true);
                ComboUtils.CargaComboAsync(ComboEspecifico, DbCore.getComboPermisosPruebas(BusPermisos.PTiCode, "PerEspecifico"), null, true, null, true);
                ComboUtils.CargaComboAsync(ComboManiobra, DbCore.getComboPermisosPruebas(BusPermisos.PTiCode, "PerManiobra"), null, true, null, true);
                ComboUtils.CargaComboAsync(ComboCirculacion, DbCore.getComboPermisosPruebas(BusPermisos.PTiCode, "PerCirculacion"), null, true, null, true);
            }
        }

        protected override async Task<bool> NuevosDatos()
        {
            if (!await base.NuevosDatos()) return false;
            // This runs only after base.NuevosDatos returns true. It stamps the new first row with
            // the current type code, so a new permit always belongs to BusPermisos.PTiCode.
            dsBase.Tables[0].Rows[0]["PerPTiCode"] = BusPermisos.PTiCode;
            return true;
        }

        #endregion
    }
}
