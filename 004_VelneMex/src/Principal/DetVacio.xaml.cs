/*
 * Detail form for Horarios records: the constructor gives the shared base its table and MainPanel
 * as field container, and new records get default start date and hours once the base has prepared
 * them.
 */
using VelneMex.Controles;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Principal
{
    /// <summary>
    /// Lógica de interacción para DetVacio.xaml
    /// </summary>
    public partial class DetVacio : BaseDetalle
    {
        public DetVacio()
        {
            InitializeComponent();
            Tabla = "Horarios";
            PanelCampos = MainPanel;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
        }

        protected async override Task<bool> NuevosDatos()
        {
            // Defaults are written only when the base step succeeds.
            if (await base.NuevosDatos() == false) return false;
            DrBase["HorFInicio"] = Ahora.Today;
            DrBase["HorHInicio"] = "0";
            DrBase["HorHFinal"] = "0";
            return true;
        }
    }
}
