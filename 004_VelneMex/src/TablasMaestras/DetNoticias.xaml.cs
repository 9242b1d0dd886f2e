/*
 * Read-only detail page for the Noticias table. It hides the print, accept, cancel and edit
 * buttons, skips privilege checks, and loads the selected record through a web service call
 * instead of the base loading.
 */
using TorleLio;
using static TorleLio.BaseWS;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetNoticias.xaml
    /// </summary>
    public partial class DetNoticias : BaseDetalle
    {
        public override bool SinControlPrivilegios()
        {
            return true;
        }

        public DetNoticias() 
        {
            InitializeComponent();
            this.Tabla = "Noticias";
            this.conBtnImprimir = false;
            this.conBtnAceptar = false;
            this.conBtnCancelar = false;
            this.conBtnEditar = false;
            this.PanelCampos = MainPanel;
            this.SoloLectura = true;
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

            return true;

        }

        protected override async Task CargaDatos()
        {
            // Fetches the row for DbCore.IdSeleccionado and wraps it in a new DataSet that
            // replaces any earlier dsBase. The result must hold at least one row, because
            // DefaultView[0] throws on an empty table.
            DataTable dt = await WS.getDataTableDetNoticiasAsync(DbCore.IdSeleccionado);
            
            dsBase = new DataSet();
            dsBase.Tables.Add(dt);
         
            this.DataContext = dsBase.Tables[0].DefaultView[0];
        }

        protected override bool GrabaDatos()
        {
            return true;
        }
    }
}
