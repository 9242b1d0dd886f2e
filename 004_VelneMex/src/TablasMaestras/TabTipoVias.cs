/*
 * Detail form for road types, together with the tab that shows it next to its listing. DetTipoVias
 * binds itself to the "TipoVias" table and uses its XAML MainPanel as the field container.
 * TabTipoVias registers only two pages, Listado and Detalles.
 */
using System;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;

using VelneMex.Controles;


namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetTipoVias.xaml
    /// </summary>
    public partial class DetTipoVias : BaseDetalle
    {
        public DetTipoVias()
        {
            InitializeComponent();

            Tabla = "TipoVias";
            // This assignment must follow InitializeComponent, because MainPanel is created by the
            // XAML loading that InitializeComponent performs.
            PanelCampos = MainPanel;
        }




        /// <summary>
        /// Adds nothing beyond awaiting the base OnLoaded.
        /// </summary>
        protected async override Task OnLoaded()
        {
            await base.OnLoaded();
        }
    }

    class TabTipoVias : BaseTab
    {
        public TabTipoVias()
        {
            ConFoto = false;

            Titulo = "Tipo de vias";

            AddBase("Listado", typeof(BusTipoVias));
            AddBase("Detalles", typeof(DetTipoVias));
        }
    }
}
