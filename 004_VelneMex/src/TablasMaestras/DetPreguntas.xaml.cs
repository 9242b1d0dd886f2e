/*
 * Edits one row of the Preguntas table and carries that question's answers as a second table
 * inside dsBase. Creating a record and loading an existing one both finish in CargaRespuestas. It
 * replaces any earlier answers table with a fresh one for DbCore.IdSeleccionado, binds it to
 * Respuestas sorted by PrROrden, and calls CalculaHash. Saving first cuts names to length and then
 * refuses to save while any name is empty.
 */
using TorleLio;
using VelneMex.Controles;
using System.Data;
using System.Threading.Tasks;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para DetPreguntas.xaml
    /// </summary>
    public partial class DetPreguntas : BaseDetalle
    {
        #region Constructor
        public DetPreguntas()
        {
            InitializeComponent();
            Tabla = "Preguntas";
            PanelCampos = MainPanel;
        }

        #endregion

        #region Cargadatos

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
        }
        protected override async Task<bool> NuevosDatos()
        {
            if (!await base.NuevosDatos()) return false;
            await CargaRespuestas();
            return true;
        }
        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            await CargaRespuestas();
        }

        #endregion

        #region Grabar

        protected override bool GrabaDatos()
        {
            // Because && short-circuits, base.GrabaDatos runs only when Valida returns true.
            return Valida(dsBase.Tables["Preguntas"]) && base.GrabaDatos();
        }

        private bool Valida(DataTable dt)
        {
            if (dt == null)
                return true;

            foreach (DataRow dr in dt.Rows)
            {
                // Each name is cut to at most 50 characters through Fun.MaxLength before the empty
                // check runs.
                dr["PrgNombre"] = Controles.Base.Fun.MaxLength(dr["PrgNombre"], 50);
            }

            // Rows with an empty name are rejected before saving.
            DataRow[] rows = dt.Select("PrgNombre = ''");
            // The method returns at the first matching row, so one toast is shown however many
            // rows have an empty name.
            for (int i = 0; i < rows.Length; i++)
            {
                Alertas.Toast("La pregunta es obligatoria", ToastTipos.Warning, true, false);
                return false;
            }

            return true;
        }

        #endregion

        #region Varios
        async Task CargaRespuestas()
        {
            // An earlier PreguntaRespuestas table is removed first, so repeated loads never leave
            // two answer tables in dsBase.
            if (dsBase.Tables.Contains("PreguntaRespuestas"))
                dsBase.Tables.RemoveAt(dsBase.Tables.IndexOf("PreguntaRespuestas"));
            DataTable dt = await Controles.Base.DbCore.getDetPreguntaRespuestas(Controles.Base.DbCore.IdSeleccionado);
            dt.DefaultView.Sort = "PrROrden";
            Respuestas.DataContext = dt.DefaultView;
            dsBase.Tables.Add(dt);
            // CalculaHash is called only after the answers table has been added to dsBase.
            CalculaHash(false);
        }

        #endregion
    }
}
