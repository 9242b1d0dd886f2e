/*
 * Edits the contract fields of the selected tarifa. On load it shows TextBoxTraDuraContra only
 * when the selected section's SecTarDurContra value is true, and collapses it otherwise. It then
 * builds the three-line header of permit type, permit and tarifa name before awaiting
 * base.OnLoaded.
 */
using System.Threading.Tasks;
using System.Windows;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetTarifasContrato.xaml
    /// </summary>
    public partial class DetTarifasContrato : Controles.BaseDetalle
    {
        #region Constructor
        public DetTarifasContrato()
        {
            InitializeComponent();
            this.Tabla = "Tarifas";
            PanelCampos = MainPanel;
        }
          

        #endregion

        #region Cargadatos
        protected override async Task OnLoaded()
        {
            // Collapsed, unlike Hidden, also frees the layout space the box would take.
            TextBoxTraDuraContra.Visibility = (bool)await Controles.Base.DbCore.GetCampo("Secciones", "SecTarDurContra", Controles.Base.DbCore.SecIdSeleccionada)
                                              ? Visibility.Visible : Visibility.Collapsed;

            TituloSel1.Nombre = Traduce("Tipo de permiso: ") + BusTarifas.PTiNombre + System.Environment.NewLine +
                                Traduce("Permiso: ") + BusTarifas.PerNombre + System.Environment.NewLine +
                                Traduce("Tarifa: ") + await Controles.Base.DbCore.GetCampoSeleccionado("Tarifas", "Nombre");
            await base.OnLoaded();
        }

        #endregion
    }


}
