/*
 * Edits one "ClienteTipos" record tied to the permission type currently selected in
 * BusClienteTipos. On load it titles the form with that type's name, and shows or hides the
 * duration box from a flag on the selected section. A new row is stamped with the type's code.
 * After a new record is saved, tariffs and initial contract variables are filled in and listeners
 * for both tables are notified.
 */
using System;
using System.Threading.Tasks;
using VelneMex.Controles;
using static VelneMex.Controles.Base;

using static VelneMex.Controles.Base.Fun;
using System.Windows;

namespace VelneMex.TablasMaestras
{
    public partial class DetClienteTipos : BaseDetalle
    {
        public DetClienteTipos()
        {
            this.InitializeComponent();
            this.Tabla = "ClienteTipos";
            this.PanelCampos = this.MainPanel;
        }
        protected override async Task OnLoaded()
        {
            TituloSel1.Nombre = Traduce("Tipos de permiso: ") + BusClienteTipos.PTiNombre;
            // The section field SecTarDurContra is cast straight to bool, so it must hold a
            // boolean. When it is true, the duration box is collapsed.
            TextBoxTraDuraContra.Visibility = (bool)await (Task<object>)DbCore.GetCampo("Secciones", "SecTarDurContra", DbCore.SecIdSeleccionada) ? Visibility.Collapsed : Visibility.Visible;
            bool PrimerLoadedTemp = this.PrimerLoaded;
            await base.OnLoaded();
        }

        protected async override Task<bool> NuevosDatos()
        {
            if (await base.NuevosDatos() == false)
                return false;
            // Links the new row to the selected permission type. Nothing is set if the base step
            // returned false.
            DrBase["TipPTiCode"] = BusClienteTipos.PTiCode;

            return true;
        }

        protected async override Task CargaCombos()
        {
            ComboUtils.CargaComboAsync(this.ComboNumeracion, DbCore.getComboNumeraciones(true));
        }
        protected override void PosGrabaDatos()
        {
            // This runs only after saving a record that was new, so editing an existing type never
            // refills tariffs or resets contract variables.
            if (EsNuevo)
            {
                DbCore.RellenaTarifaClienteTipos();
                DbCore.setDetUsuarioVarContratoInicial(DbCore.IdSeleccionado);
                NotificarDatosGuardados(1, "TarifaClienteTipos", "VarContrato");
            }
        }
    }
}
