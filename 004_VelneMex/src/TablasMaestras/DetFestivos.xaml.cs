/*
 * Detail page for the holiday tab: it binds the MainPanel fields to the "Horarios" table through
 * BaseDetalle and fills new records with default start values.
 */
using TorleLio;
using static TorleLio.BaseWS;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetFiestas.xaml
    /// </summary>
    public partial class DetFiestas : BaseDetalle
    {
        public DetFiestas()
        {
            InitializeComponent();
            this.Tabla = "Horarios";
            this.PanelCampos = MainPanel;
        }

        protected override async Task OnLoaded()
        {
            bool vDias = this.PrimerLoaded;
            await base.OnLoaded();
        }

        protected override async Task<bool> NuevosDatos()
        {
            if (await base.NuevosDatos() == false)
                return false;

            // Runs only after the base has prepared a new row. The start date defaults to today,
            // and both hour fields default to the text "0".
            DrBase["HorFInicio"] = Ahora.Today;
            DrBase["HorHInicio"] = "0";
            DrBase["HorHFinal"] = "0";
            return true;
        }
    }
}
