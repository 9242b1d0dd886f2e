/*
 * Detail page for the Jefaturas table. The constructor names the table and hands MainPanel to
 * BaseDetalle as the field container, and loading and editing come unchanged from the base class.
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
    /// Lógica de interacción para DetJefaturas.xaml
    /// </summary>
    public partial class DetJefaturas : BaseDetalle
    {
        public DetJefaturas() 
        {
            InitializeComponent();
            this.Tabla = "Jefaturas";
            this.PanelCampos = MainPanel;
        }

        protected override async Task OnLoaded()
        {
            bool vDias = this.PrimerLoaded;
            await base.OnLoaded();
        }
    }
}
