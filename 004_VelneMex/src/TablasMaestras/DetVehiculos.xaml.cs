/*
 * Detail page for the Vehiculos table. The constructor gives BaseDetalle the table name and field
 * panel, and CargaCombos fills the type and transmission combos from DbCore. EsTodoValido adds a
 * type-length check ahead of the base validation.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;


namespace VelneMex.TablasMaestras
{
    public partial class DetVehiculos : BaseDetalle
    {
        public DetVehiculos()
        {
            InitializeComponent();
            Tabla = "Vehiculos";
            PanelCampos = MainPanel;
        }

        protected override async Task OnLoaded()
        {
            if (PrimerLoaded) { }

            await base.OnLoaded();
        }

        async void EnAviso(string Mensaje)
        {
            await Controles.Base.Alertas.Aviso(Mensaje, null, Controles.Alertas.Animaciones.Si, false, true);
        }

        /// <summary>
        /// A 21-character type shows a warning and returns false, so base validation never runs.
        /// Exactly 20 characters passes on to the base check.
        /// </summary>
        public override bool EsTodoValido()
        {
            if (ComboTipo.Text.Length > 20)
            {
                EnAviso("La longitud máxima del tipo de vehículo son 20 caracteres.");
                return false;
            }

            return base.EsTodoValido();
        }

        protected async override Task CargaCombos()
        {
            ComboUtils.CargaComboAsync(ComboTipo, Controles.Base.DbCore.getComboVehiculoTipos(), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboTipoTransmision, Controles.Base.DbCore.getComboVehiculoTipoTransmision(), null, true, null, true);
        }
    }
}
