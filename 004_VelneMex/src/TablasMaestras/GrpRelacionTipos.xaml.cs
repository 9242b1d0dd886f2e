using System;
using System.Data;
using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Grupos de relación del tipo de relación seleccionado; se graban con la base (dsBase).
    /// </summary>
    public partial class GrpRelacionTipos : BaseDetalle
    {
        public GrpRelacionTipos()
        {
            InitializeComponent();
            Tabla = "RelacionTipos";
            dsBaseCargaLibre = true;
        }

        protected override async Task OnLoaded()
        {
            TituloSel1.Nombre = Traduce("Tipo de relación: ") + BusRelacionTipos.NombreSel;
            await base.OnLoaded();
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();
            if (dsBase == null)
                return;
            DataTable dt = await DbCore.getDetRelacionGrupos(DbCore.IdSeleccionado);
            dt.TableName = "RelacionGrupos";
            // Las filas nuevas quedan enlazadas al tipo de relación seleccionado.
            dt.TableNewRow += (s, e) =>
            {
                e.Row["ReGId"] = Guid.NewGuid();
                e.Row["ReGReTId"] = DbCore.IdSeleccionado;
                e.Row["ReGActivo"] = true;
                e.Row["ReGOrden"] = dt.Rows.Count + 1;
            };
            dsBase.Tables.Add(dt);
            DataGrid1.DataContext = dt.DefaultView;
            CalculaHash(false);
        }
    }
}
