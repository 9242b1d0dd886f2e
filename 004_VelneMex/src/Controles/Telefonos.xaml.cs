using System;
using System.Data;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    /// <summary>
    /// Teléfonos de un registro (origen OriId), editables en una tabla.
    /// </summary>
    public partial class Telefonos : UserControl
    {
        public Guid OriId = Guid.Empty;

        public Telefonos()
        {
            InitializeComponent();
        }

        /// <summary>Asocia los teléfonos nuevos al origen; un teléfono vacío no es válido.</summary>
        public bool Valida(DataTable dt)
        {
            if (dt == null) return true;
            foreach (DataRow dr in dt.Rows)
            {
                if (dr.RowState == DataRowState.Deleted) continue;
                if (dt.Columns.Contains("OrigenId") && dr["OrigenId"] == DBNull.Value) dr["OrigenId"] = OriId;
                if (dt.Columns.Contains("Telefono") && dr["Telefono"].ToString().Trim() == string.Empty)
                {
                    Base.Alertas.Toast("Hay un teléfono vacío", ToastTipos.Warning);
                    return false;
                }
            }
            return true;
        }
    }
}
