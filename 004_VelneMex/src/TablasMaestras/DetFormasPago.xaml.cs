/*
 * Detail form that points the shared detail editor at the PagoFormas table and gives it the XAML
 * MainPanel as its field container, leaving loading to the base class.
 */
using VelneMex.Controles;
using Dal;
using VelneMex.Herramientas;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetFormasPago.xaml
    /// </summary>
    public partial class DetFormasPago : BaseDetalle
    {
        
        public DetFormasPago()
        {
            InitializeComponent();
            Tabla = "PagoFormas";
            // Assigned after InitializeComponent, because MainPanel is only populated once the
            // XAML has been built.
            PanelCampos = MainPanel;
           
        }

        protected override async Task OnLoaded()
        {
           

            await base.OnLoaded();
        }

    }
}
