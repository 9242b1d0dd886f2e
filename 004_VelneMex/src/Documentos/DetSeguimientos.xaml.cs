/*
 * Detail form for the "Seguimientos" table: loading passes the selected id to mCamposSeguimiento,
 * and saving is delegated to its Graba.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Documentos;
using VelneMex.Properties;
using System.Data;
using System.Threading.Tasks;

namespace VelneMex.Documentos
{
    /// <summary>Formulario donde se muestran los datos de los seguimientos.</summary>
    public partial class DetSeguimientos : BaseDetalle
    {
        #region Constructor
        /// <summary>Método que inicializa las clases de la lógica de este formulario.</summary>
        public DetSeguimientos()
        {
            InitializeComponent();

            Tabla = "Seguimientos";

        }
        #endregion

        #region Eventos Base

        protected async override Task OnLoaded()
        {
            // Set before awaiting the base load so the id is already in place while that load
            // runs.
            mCamposSeguimiento.SegId = DbCore.IdSeleccionado;

            await base.OnLoaded();

            BtnCancelar.IsEnabled = true;
        }
        protected async override Task CargaDatos()
        {
            // No rows are read; the empty DataSet keeps dsBase non-null so GrabaDatos reaches
            // Graba.
            dsBase = new DataSet();
        }
        protected override bool GrabaDatos()
        {
            // Returns true without saving if the app is closing, the edit was cancelled, the form
            // is disabled or dsBase is null.
            return App.Cerrando ||
                   Cancelado ||
                   !IsEnabled ||
                   dsBase == null ||
                   mCamposSeguimiento.Graba();
        }

        #endregion
    }
}
